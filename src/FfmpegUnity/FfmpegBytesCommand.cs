using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace FfmpegUnity
{
    /// <summary>
    /// An FfmpegCommand whose standard input takes the bytes handed to AddInputBytes, in order;
    /// stopping ends that input.
    /// </summary>
    public class FfmpegBytesCommand : FfmpegCommand
    {
        private readonly BlockingCollection<byte[]> input_ = new BlockingCollection<byte[]>();
        private int pending_;

        /// <summary>True once every byte added has been handed to ffmpeg.</summary>
        public bool InputBytesIsEmpty { get { return Volatile.Read(ref pending_) == 0; } }

        protected override void run(string options, System.Action<Stream> read)
        {
            base.run(options, read);
            new Thread(() =>
            {
                try
                {
                    Stream stream = process_.StandardInput.BaseStream;
                    foreach (byte[] bytes in input_.GetConsumingEnumerable())
                    {
                        stream.Write(bytes);
                        Interlocked.Decrement(ref pending_);
                    }
                    stream.Close();
                }
                catch (IOException)
                {
                    // ffmpeg has stopped reading.
                }
            }) { IsBackground = true }.Start();
        }

        public void AddInputBytes(byte[] bytes)
        {
            Interlocked.Increment(ref pending_);
            input_.Add(bytes);
        }

        public override void StopFfmpeg()
        {
            input_.CompleteAdding();
        }
    }
}
