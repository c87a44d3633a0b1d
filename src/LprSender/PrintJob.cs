/*
 * Holds the fixed data of one print job. LprBufferSender creates it in Initialize and hands it to
 * LprCommunicator, so each protocol step reads the same user, queue, names, length, output stream
 * and cancellation source.
 */
using System.Threading;

namespace LprSender
{
    internal class PrintJob
    {
       
        public readonly string UserName;
        public readonly string QueueName;
        public readonly string FileName;
        public readonly string Title;
        public readonly long Length;
        public readonly System.Net.Sockets.NetworkStream Output;
        public readonly int BufferSize;
        /// <summary>
        /// Linked to the caller's token. The communicator calls CancelAfter on it for timeouts, and
        /// Finalize disposes it.
        /// </summary>
        public readonly CancellationTokenSource CancellationSource;

        public PrintJob(string userName, 
                         string queueName, 
                         string fileName, 
                         string title, 
                         long length, 
                         System.Net.Sockets.NetworkStream output, 
                         int bufferSize,
                         CancellationTokenSource cancellationSource)
        {
            this.UserName = userName;
            this.QueueName = queueName;
            this.FileName = fileName;
            this.Title = title;
            this.Length = length;
            this.Output = output;
            this.BufferSize = bufferSize;
            this.CancellationSource = cancellationSource;
        }

    }
}
