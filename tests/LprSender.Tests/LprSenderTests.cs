/*
 * Tests LprSender and LprBufferSender against an LpdPeer on loopback and checks the exact bytes
 * the peer received. The tests cover the RFC 1179 order of queue command, control file and data
 * file, a streamed job of unknown length, refused and unanswered commands, cancellation and
 * timeouts, a port with no listener, and how the host name is resolved. Each test starts its own
 * peer on a port the system chooses.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace LprSender.Tests
{
    public class LprSenderTests
    {
        /// <summary>
        /// Sends the four ASCII bytes "data" for user alice; a length above 4 states more bytes
        /// than the stream holds.
        /// </summary>
        private static Task SendText(int port, string queue = "raw", string server = "127.0.0.1", double timeout = 30000, CancellationToken token = default, long? length = null)
        {
            var data = Encoding.ASCII.GetBytes("data");
            return new LprSender(server, port, networkOperationTimeoutInMiliSeconds: timeout)
                .Send("alice", queue, "job", "job", new MemoryStream(data), length ?? data.Length, token);
        }

        [Fact]
        public async Task Send_PrintsFile_InRfc1179Order()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "line 1\nline 2\n");
            var host = Dns.GetHostName();
            var control = $"H{host}\nPalice\nfdfA000{host}\nUdfA000{host}\nNnotes.txt\nTCafé\n";

            using (var peer = new LpdPeer())
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose))
            {
                var serving = peer.Serve();
                await new LprSender("127.0.0.1", peer.Port).Send("alice", "raw", "notes.txt", "Café", file);

                // Control file length is its UTF-8 byte count, so é counts as two bytes. Each file
                // ends with a zero byte, and the data file is announced as 14 bytes, seven per
                // line.
                var expected = $"\u0002raw\n\u0002{Encoding.UTF8.GetByteCount(control)} cfA000{host}\n{control}\0"
                             + $"\u000314 dfA000{host}\nline 1\nline 2\n\0";
                Assert.Equal(Encoding.UTF8.GetBytes(expected), await serving);
            }

            // A stream that ends before the length given fails instead of waiting for more.
            using (var peer = new LpdPeer())
            using (var cancellation = new CancellationTokenSource(5000))
            {
                _ = peer.Serve();
                // The stated length 5 exceeds the 4 bytes SendText supplies; the 5 s token ends
                // the call if it waits instead of throwing.
                await Assert.ThrowsAsync<EndOfStreamException>(() => SendText(peer.Port, token: cancellation.Token, length: 5));
            }
        }

        [Fact]
        public async Task BufferSender_StreamsJobOfUnknownLength_InPieces()
        {
            using (var peer = new LpdPeer())
            {
                // Four answers cover the queue command, control header, control file and data
                // header. After that, the peer reads the data file until the stream ends.
                var serving = peer.Serve(answers: 4);
                var sender = new LprBufferSender("127.0.0.1", peer.Port);

                // Length 0 makes the sender announce the data file with a fixed large length, the
                // one the assertion expects, so pieces can follow without a known total.
                await sender.Initialize("alice", "raw", "job", "job", CancellationToken.None, length: 0);
                await sender.SendBuffer(Encoding.ASCII.GetBytes("one,"));
                await sender.SendBuffer(Encoding.ASCII.GetBytes("two,"));
                await sender.CopyFile(new MemoryStream(Encoding.ASCII.GetBytes("three")), 5);
                await sender.Finalize(false);

                // The peer returns once it reads the end of the stream.
                var received = Encoding.UTF8.GetString(await serving);
                // The pieces arrive in call order, the five bytes from CopyFile included, followed
                // by the zero byte written by Finalize.
                Assert.EndsWith($"\u0003125899906843000 dfA000{Dns.GetHostName()}\none,two,three\0", received);
            }
        }

        [Fact]
        public async Task Send_FollowsServerAnswers()
        {
            using (var refusing = new LpdPeer())
            using (var closing = new LpdPeer())
            {
                // The peer answers the queue command with 1 instead of 0, so Send rejects the
                // reply.
                _ = refusing.Serve(answers: 1, answer: 1);
                var error = await Assert.ThrowsAsync<IOException>(() => SendText(refusing.Port, "nosuchqueue"));
                Assert.Equal("Invalid response from LPR server", error.Message);

                // No final answer after the data file: only logged.
                var serving = closing.Serve(answers: 4);
                await SendText(closing.Port);
                Assert.EndsWith("data\0", Encoding.ASCII.GetString(await serving));
            }
        }

        [Fact]
        public async Task Send_EndsOnCancellationAndTimeout_WhenServerHoldsBackItsAnswer()
        {
            using (var silent = new LpdPeer())
            {
                var watch = Stopwatch.StartNew();

                // Serve is never called, so the connection completes through the listener backlog
                // but no answer arrives. The 500 ms token, then the 500 ms timeout, must each end
                // Send well inside the 10 s check.
                using (var cancellation = new CancellationTokenSource(500))
                    await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SendText(silent.Port, token: cancellation.Token));

                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SendText(silent.Port, timeout: 500));
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), $"took {watch.Elapsed}");
            }
        }

        [Fact]
        public async Task Send_ToPortWithoutListener_ThrowsSocketException()
        {
            int port;
            // Disposing the peer stops its listener, so connecting to the port it held is refused.
            using (var peer = new LpdPeer())
                port = peer.Port;

            await Assert.ThrowsAsync<SocketException>(() => SendText(port));
        }

        [Fact]
        public async Task HostName_IsTheServerNameGiven_AndMustResolve()
        {
            // The peer listens on the address localhost resolves to. The H line and both file
            // names then carry the server name exactly as given.
            using (var peer = new LpdPeer(LprBufferSender.ParseIpAddress("localhost")))
            {
                var serving = peer.Serve();
                await SendText(peer.Port, server: "localhost");

                var received = Encoding.ASCII.GetString(await serving);
                Assert.Contains("Hlocalhost\n", received);
                Assert.Contains(" cfA000localhost\n", received);
                Assert.Contains(" dfA000localhost\n", received);
            }

            // Names under .invalid never resolve, so resolution fails with a SocketException.
            Assert.ThrowsAny<SocketException>(() => LprBufferSender.ParseIpAddress("no-such-host.invalid"));
        }

        [Fact]
        public void Assembly_ReportsVersionInformation()
        {
            // Version comes from the assembly attributes set in AssemblyInfo.
            Assert.Equal(new Version(1, 0, 0, 13), typeof(LprSender).Assembly.GetName().Version);
        }
    }
}
