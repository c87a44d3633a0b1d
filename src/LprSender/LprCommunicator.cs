/*
 * Writes the LPR protocol messages for one job onto an already open network stream.
 * LprBufferSender calls SendQueue, SendControlFile and BeginLprDataStream in that order, then
 * streams the payload with CopyDataFile or SendBuffer, then calls EndLprDataStream. Each command
 * goes through Send, which restarts the job's timeout and flushes. Most commands are followed by
 * CheckResponse, which requires a single zero byte back. The control and data file names are built
 * from the fixed job sequence and the host name, so they match between the control file and the
 * data-file header.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using NLog;

namespace LprSender
{
    internal class LprCommunicator
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Job number inserted into the cfA and dfA file names; with host "pc1" the data file is
        /// dfA000pc1.
        /// </summary>
        private const string jobSequence = "000";
        private readonly Encoding encoding;
        private readonly string hostName;

        private readonly TimeSpan networkOperationTimeout;
        private readonly int bufferSize;

        public LprCommunicator(string hostName, Encoding encoding, TimeSpan networkOperationTimeout, int bufferSize)
        {
            this.networkOperationTimeout = networkOperationTimeout;
            this.encoding = encoding;
            this.hostName = hostName;
            this.bufferSize = bufferSize;
        }

        
        /// <summary>
        /// Double-buffered copy: the read into one buffer overlaps the write of the other, and both
        /// are awaited before the next swap, so a buffer is never refilled while its write is
        /// pending. Only a stream that ends short of dataLength throws, so a dataLength of 0 never
        /// does.
        /// </summary>
        public async Task CopyDataFile(System.IO.Stream inputStream, long dataLength, NetworkStream outputStream, CancellationTokenSource cancellationTokenSource)
        {
            var cancellationToken = cancellationTokenSource.Token;

            var activeBuffer = 0;
            var totalBytesRead = 0L;
            var buffers = new[] { new byte[bufferSize], new byte[bufferSize] };
            Task writing = null;

            while (true)
            {
                // Restarting the timer on each pass makes the timeout apply per chunk rather than
                // to the whole copy.
                cancellationTokenSource.CancelAfter(networkOperationTimeout);

                var reading = inputStream.ReadAsync(buffers[activeBuffer], 0, buffers[activeBuffer].Length, cancellationToken);

                if (writing != null)
                {
                    await Task.WhenAll(reading, writing).ConfigureAwait(false);
                }

                // Every write that is started gets awaited in the following pass, so by the time a
                // zero-byte read ends the loop, all data has been handed to the stream.
                var readBytes = await reading.ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();

                totalBytesRead += readBytes;

                if (readBytes == 0)
                {
                    if (totalBytesRead < dataLength)
                    {
                        throw new System.IO.EndOfStreamException($"Input stream ended after {totalBytesRead} of {dataLength} bytes");
                    }
                    break;
                }

                writing = outputStream.WriteAsync(buffers[activeBuffer], 0, readBytes, cancellationToken);
                activeBuffer ^= 1;
            }
        }

        /// <summary>
        /// Writes raw payload without flushing. The timer is restarted before the cancellation
        /// check, so a source that is already cancelled still throws.
        /// </summary>
        public async Task SendBuffer(byte[] data, NetworkStream outputStream, CancellationTokenSource cancellationTokenSource)
        {
            cancellationTokenSource.CancelAfter(networkOperationTimeout);
            var cancellationToken = cancellationTokenSource.Token;
            cancellationToken.ThrowIfCancellationRequested(); 

            await outputStream.WriteAsync(data, 0, data.Length, cancellationToken).ConfigureAwait(false);
        }

        public async Task SendQueue(PrintJob printJob)
        {
            logger.Trace($"Sending queue [{printJob.QueueName}]");

            var data = encoding.GetBytes(FormatLprCommand("\x02", printJob.QueueName));

            await Send(data, printJob).ConfigureAwait(false);
            await CheckResponse(printJob).ConfigureAwait(false);
        }

        /// <summary>
        /// Newlines in the data become spaces so a value cannot end the command line early; ("N",
        /// "a\nb") yields "Na b\n".
        /// </summary>
        public static string FormatLprCommand(string command, string commandData)
        {
            commandData = commandData.Replace("\n", " ");
            return command + commandData + "\n";
        }

        /// <summary>
        /// Unlike SendBuffer, this checks cancellation before restarting the timer, then flushes so
        /// the server sees the command before a response is awaited.
        /// </summary>
        private async Task Send(byte[] data, PrintJob printJob)
        {
            var cancellationToken = printJob.CancellationSource.Token;
            cancellationToken.ThrowIfCancellationRequested();
            printJob.CancellationSource.CancelAfter(networkOperationTimeout);

            await printJob.Output.WriteAsync(data, 0, data.Length, cancellationToken).ConfigureAwait(false);
            await printJob.Output.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads exactly one byte. A short read (such as 0 when the server closed the connection)
        /// or any non-zero value throws IOException.
        /// </summary>
        private async Task CheckResponse(PrintJob printJob)
        {
            var cancellationToken = printJob.CancellationSource.Token;
            cancellationToken.ThrowIfCancellationRequested();
            var result = new byte[1];

            printJob.CancellationSource.CancelAfter(networkOperationTimeout);

            if (await printJob.Output.ReadAsync(result, 0, result.Length, cancellationToken).ConfigureAwait(false) != 1 ||
                result[0] != 0)
            {
                throw new System.IO.IOException("Invalid response from LPR server");
            }
        }

        public async Task SendControlFile(PrintJob printJob)
        {
            logger.Trace($"Sending control file [username = {printJob.UserName}, fileName = {printJob.FileName}, title = {printJob.Title}, hostname = {hostName}].");

            // The control file is encoded first because its byte count goes into the command: 40
            // bytes with host "pc1" gives "\x0240 cfA000pc1\n". After the acknowledgement the
            // content follows, then a zero byte that ends it, then a second acknowledgement.
            var controlFileData = this.encoding.GetBytes(GetLprControlFile(printJob.UserName, hostName, printJob.FileName, printJob.Title));
            var data = encoding.GetBytes(FormatLprCommand("\x02", controlFileData.Length + " cfA" + jobSequence + hostName));

            await Send(data, printJob).ConfigureAwait(false);
            await CheckResponse(printJob).ConfigureAwait(false);

            await Send(controlFileData, printJob).ConfigureAwait(false);
            await Send(new byte[1], printJob).ConfigureAwait(false);
            await CheckResponse(printJob).ConfigureAwait(false);
        }

        private string GetLprControlFile(string userName, string hostName, string fileName, string title)
        {
            var hostnameCommand = FormatLprCommand("H", hostName);
            // The H, f and U lines are always written; P, N and T are left out when their value is
            // null. The f and U lines name the same data file that BeginLprDataStream announces.
            var usernameCommand = userName != null ? FormatLprCommand("P", userName) : string.Empty;
            var printFormattedFileCommand = FormatLprCommand("f", "dfA" + jobSequence + hostName);
            var deleteDataFileCommand = FormatLprCommand("U", "dfA" + jobSequence + hostName);
            var documentNameCommand = fileName != null ? FormatLprCommand("N", fileName) : string.Empty;
            var titleCommand = title != null ? FormatLprCommand("T", title) : string.Empty;

            return hostnameCommand + usernameCommand + printFormattedFileCommand + deleteDataFileCommand + documentNameCommand + titleCommand;
        }
        
        public async Task BeginLprDataStream(PrintJob printJob)
        {
            logger.Trace($"Sending data file [length = {printJob.Length}].");

            // Command byte 3 announces the data file with printJob.Length, which is the large
            // default when the caller passed 0.
            var data = encoding.GetBytes(FormatLprCommand("\x03", printJob.Length + " dfA" + jobSequence + hostName));

            await Send(data, printJob).ConfigureAwait(false);
            await CheckResponse(printJob).ConfigureAwait(false);
        }

        public async Task EndLprDataStream(PrintJob printJob, bool waitForResponse)
        {
            // A single zero byte marks the end of the data file.
            await Send(new byte[1], printJob).ConfigureAwait(false);

            if (!waitForResponse)
            {
                // Without waiting, only bytes already buffered are drained and logged.
                await ReadIncomingDataIfAvailable(printJob.Output).ConfigureAwait(false);
                return;
            }

            try
            {
                // A missing or bad final acknowledgement is logged as a warning, not thrown.
                await CheckResponse(printJob).ConfigureAwait(false);
            }
            catch (Exception ex)
            {

                logger.Warn($"Final response after data file not received [{ex.Message}].");
            }
        }

        private async Task ReadIncomingDataIfAvailable(NetworkStream stream)
        {
            var readBuffer = new byte[bufferSize];

            while (stream.CanRead && stream.DataAvailable)
            {
                var readBytes = await stream.ReadAsync(readBuffer, 0, this.bufferSize).ConfigureAwait(false);
                logger.Debug($"Data read when printing [{encoding.GetString(readBuffer, 0, readBytes).Trim()}].");
            }
        }
    }
}
