using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LprSender.Tests
{
    // Test helper: plays the LPD side of RFC 1179 on a port of the given loopback address chosen by the system.
    internal sealed class LpdPeer : IDisposable
    {
        private readonly TcpListener listener;

        public LpdPeer(IPAddress address = null)
        {
            // Port 0 lets the system pick a free port, so tests never clash over a fixed one.
            this.listener = new TcpListener(address ?? IPAddress.Loopback, 0);
            this.listener.Start();
        }

        public int Port => ((IPEndPoint)this.listener.LocalEndpoint).Port;

        // Reads each command line or file and answers it with one byte, `answers` times; then reads one more
        // line or file, or up to the end of the stream, and closes; gives up after 10 s. Returns every byte received.
        public async Task<byte[]> Serve(int answers = 5, byte answer = 0)
        {
            using (var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            using (var client = await this.listener.AcceptTcpClientAsync(deadline.Token))
            {
                var stream = client.GetStream();
                var received = new List<byte>();
                var one = new byte[1];
                // A negative value means the next item is a line, not file content.
                var fileLength = -1L;

                // Item 0 is the queue command, so its line is never read as a file announcement.
                for (var i = 0; ; i++)
                {
                    var item = new List<byte>();

                    // A file is its length in bytes and one zero byte; anything else is a line.
                    while (fileLength >= 0 ? item.Count <= fileLength : item.Count == 0 || item[item.Count - 1] != '\n')
                    {
                        // A sender that closes early ends the read here, with what came so far.
                        if (await stream.ReadAsync(one, 0, 1, deadline.Token) == 0)
                            return received.ToArray();

                        item.Add(one[0]);
                        received.Add(one[0]);
                    }

                    // After the queue command, a line "\x02<n> cfA..." or "\x03<n> dfA..." announces a file of n bytes.
                    fileLength = fileLength < 0 && i > 0 ? long.Parse(Encoding.ASCII.GetString(item.ToArray(), 1, item.IndexOf((byte)' ') - 1)) : -1;

                    if (i == answers)
                        return received.ToArray();

                    stream.WriteByte(answer);
                }
            }
        }

        public void Dispose()
        {
            this.listener.Stop();
        }
    }
}
