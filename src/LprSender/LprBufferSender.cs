/*
 * Drives one LPR print job over a TCP connection to the server. The constructor resolves the
 * endpoint and builds an LprCommunicator. Initialize then connects and sends the queue, the
 * control file and the data-file header. After that, CopyFile or SendBuffer stream the payload,
 * and Finalize sends the end marker and closes everything. Initialize sets the stream, the job and
 * the client as instance state, so the other calls need it to have run first. Cancellation closes
 * the network stream to abort pending I/O, whether it comes from the caller or from the
 * per-operation timeout set on the job's linked source.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace LprSender
{
    public class LprBufferSender
    {
        /// <summary>
        /// Length announced in the data-file header when Initialize is given a length of 0.
        /// </summary>
        private const long defaultDataLength = 125899906843000;
        private readonly int connectionLingerTimeout;
        private readonly IPAddress ipAddress;
        private readonly LprCommunicator lprCommunicator;
        private readonly TimeSpan networkOperationTimeout;
        private readonly int portNumber;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private NetworkStream outputStream;
        private PrintJob printJob;
        private TcpClient tcpClient;

        public LprBufferSender(string serverAddress,
                               int portNumber = 515,
                               Encoding encoding = null,
                               double networkOperationTimeoutInMiliSeconds = 30000,
                               int connectionLingerTimeout = 0,
                               int sendBufferSize = 65536)
        {
            string hostName;

            // A literal IP is used as is, and the local machine's name goes into the LPR host
            // fields. A name is resolved through DNS, and the given name itself is then used as
            // the host.
            if (!IPAddress.TryParse(serverAddress, out this.ipAddress))
            {
                this.ipAddress = ParseIpAddress(serverAddress);
                hostName = serverAddress;
            }
            else
                hostName = Dns.GetHostName();

            this.portNumber = portNumber;
            this.connectionLingerTimeout = connectionLingerTimeout;
            encoding = encoding ?? Encoding.UTF8;
            // One timeout covers connecting. Through CancelAfter on the job's source, it also
            // covers each send, each read and each copied chunk.
            this.networkOperationTimeout = TimeSpan.FromMilliseconds(networkOperationTimeoutInMiliSeconds);
            this.lprCommunicator = new LprCommunicator(hostName, encoding, this.networkOperationTimeout, sendBufferSize);
        }

        public async Task Initialize(string userName, string queueName, string fileName, string title, CancellationToken cancellationToken, long length = 0)
        {
            logger.Debug($"Initializing LPR connection [username = {userName}, queue = {queueName}, fileName = {fileName}]");

            cancellationToken.ThrowIfCancellationRequested();
            await Connect(cancellationToken).ConfigureAwait(false);

            // The linked source lets the communicator call CancelAfter for timeouts without
            // touching the caller's token. Cancelling either one closes the stream, which makes
            // in-flight reads and writes fail.
            var linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            linkedCancellationTokenSource.Token.Register(() =>
                                  {
                                      logger.Warn($"Closing network stream by force because cancellation of printing of job [username = {userName}, queue = {queueName}, fileName = {fileName}] is requested.");
                                      this.outputStream.Close();
                                  
                                  }, false);

            // The TCP send buffer size is recorded with the job; the copy buffers instead use the
            // constructor's sendBufferSize.
            this.printJob = new PrintJob(userName,
                                         queueName,
                                         fileName,
                                         title,
                                         length == 0 ? defaultDataLength : length,
                                         this.outputStream,
                                         this.tcpClient.SendBufferSize,
                                         linkedCancellationTokenSource);

            // The order follows the LPR protocol: select the queue, send the control file, then
            // announce the data file. Each step waits for the server's zero-byte acknowledgement.
            await this.lprCommunicator.SendQueue(this.printJob).ConfigureAwait(false);
            await this.lprCommunicator.SendControlFile(this.printJob).ConfigureAwait(false);
            await this.lprCommunicator.BeginLprDataStream(this.printJob).ConfigureAwait(false);
        }

        private async Task Connect(CancellationToken cancellationToken)
        {
            this.tcpClient = new TcpClient();

            if (this.connectionLingerTimeout > 0)
            {
                logger.Debug($"Linger timeout set for LPR printing to [{this.connectionLingerTimeout} s]");
                tcpClient.LingerState = new LingerOption(true, this.connectionLingerTimeout);
            }
            
            // Connecting races the delay. If the delay finishes first, either the timeout expired
            // or the caller cancelled (the delay then ends cancelled), and the message adds the
            // timeout note only in the first case.
            var connect = tcpClient.ConnectAsync(ipAddress, portNumber);
            var cancel = Task.Delay(this.networkOperationTimeout, cancellationToken);
            var connectWithCancellation = Task.WhenAny(connect, cancel);

            if (await connectWithCancellation.ConfigureAwait(false) == cancel)
            {
                throw new OperationCanceledException($"Cancelled when connecting to endpoint [{ipAddress}:{portNumber}].{(cancel.IsCanceled ? "" : " Network operation timeout expired")}");
            }

            // Awaiting the finished connect task rethrows any connection error.
            await connect.ConfigureAwait(false);
            this.outputStream = tcpClient.GetStream();
            // Cancelling the caller's token after connecting also closes the stream.
            cancellationToken.Register(() =>
                            {
                                this.outputStream.Close();             
                            },false);
        }

        public async Task CopyFile(System.IO.Stream inputStream, long dataLength)
        {
            await this.lprCommunicator.CopyDataFile(inputStream, dataLength, this.outputStream, printJob.CancellationSource).ConfigureAwait(false);
        }

        public async Task SendBuffer(byte[] buffer)
        {
            await this.lprCommunicator.SendBuffer(buffer, this.outputStream, printJob.CancellationSource).ConfigureAwait(false);
        }

        /// <summary>
        /// Every member is null-checked, so Finalize can run even when Initialize failed part-way.
        /// The end-of-data marker is sent only while the stream is still writable.
        /// </summary>
        public async Task Finalize(bool waitForResponse = false)
        {
            if (this.outputStream?.CanWrite == true)
            {
                await this.lprCommunicator.EndLprDataStream(printJob, waitForResponse).ConfigureAwait(false);
            }

            this.outputStream?.Close();
            this.printJob?.CancellationSource?.Dispose();
            this.tcpClient?.Close();
            logger.Debug($"Closing LPR connection [username = {this.printJob?.UserName}, queue = {this.printJob?.QueueName}, fileName = {this.printJob?.FileName}]");
        }

        /// <summary>
        /// Returns the first address DNS gives for the name, and throws ArgumentException when none
        /// come back.
        /// </summary>
        public static IPAddress ParseIpAddress(string hostName)
        {
            var ips = Dns.GetHostAddresses(hostName);

            if (ips == null || ips.Length == 0)
                throw new ArgumentException($"Cannot resolve IP address of host: [{hostName}]");

            return ips[0];
        }
    }
}
