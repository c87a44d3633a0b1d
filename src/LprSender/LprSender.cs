/*
 * Prints a stream through LPR in a single call by wrapping one LprBufferSender built from the
 * constructor's arguments. Every Send overload ends in the full overload. That overload connects
 * and sends the job header, copies the data, then finalizes while waiting for the server's last
 * acknowledgement.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LprSender
{
    public class LprSender
    {
        private readonly LprBufferSender lprBufferSender;

        public LprSender(string serverAddress,
                         int portNumber = 515,
                         Encoding encoding = null,
                         double networkOperationTimeoutInMiliSeconds = 30000,
                         int connectionLingerTimeout = 0,
                         int sendBufferSize = 65536)
        {
            this.lprBufferSender = new LprBufferSender(serverAddress,
                portNumber,
                encoding,
                networkOperationTimeoutInMiliSeconds,
                connectionLingerTimeout,
                sendBufferSize);
        }

        /// <summary>
        /// The FileStream overloads take the byte count from jobData.Length, and the overloads
        /// without a token use CancellationToken.None.
        /// </summary>
        public Task Send(string userName, string queueName, string fileName, string title, FileStream jobData)
        {
            return Send(userName, queueName, fileName, title, jobData, jobData.Length, CancellationToken.None);
        }

        public Task Send(string userName, string queueName, string fileName, string title, FileStream jobData, CancellationToken cancellationToken)
        {
            return Send(userName, queueName, fileName, title, jobData, jobData.Length, cancellationToken);
        }

        public Task Send(string userName, string queueName, string fileName, string title, Stream jobData, long length)
        {
            return Send(userName, queueName, fileName, title, jobData, length, CancellationToken.None);
        }

        /// <summary>
        /// length is both the size announced to the server (or the default when it is 0) and the
        /// minimum the copy expects to read from jobData.
        /// </summary>
        public async Task Send(string userName, string queueName, string fileName, string title, Stream jobData, long length, CancellationToken cancellationToken)
        {
            await this.lprBufferSender.Initialize(userName, queueName, fileName, title, cancellationToken, length).ConfigureAwait(false);
            await this.lprBufferSender.CopyFile(jobData, length).ConfigureAwait(false);
            await this.lprBufferSender.Finalize(true).ConfigureAwait(false);
        }

    }
}
