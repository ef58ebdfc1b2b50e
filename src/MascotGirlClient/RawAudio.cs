using System.Collections.Generic;
using System.IO.Pipes;
using System.IO;
using System.Threading;
using UnityEngine;

namespace MascotGirlClient
{
    /// <summary>
    /// Plays mono 16-bit PCM read from a local named pipe, copying each sample to every output
    /// channel.
    /// </summary>
    public class RawAudio : MonoBehaviour
    {
        private List<float> bufferList_ = new List<float>();
        private BinaryReader reader_;
        private Thread thread_;
        bool isExit_;

        /// <summary>
        /// Reader thread; ReadInt16 blocks on the pipe outside the lock, and the thread ends at the
        /// end of the stream or when OnDestroy closes the reader.
        /// </summary>
        private void mainThread()
        {
            try
            {
                while(reader_ != null && !isExit_)
                {
                    // Scales signed 16-bit samples to roughly [-1, 1), for example 16384 becoming
                    // 0.5.
                    float sample = reader_.ReadInt16() / (float)0x8000;
                    lock(bufferList_)
                    {
                        bufferList_.Add(sample);
                    }
                }
            }
            catch (System.Exception e) when (e is IOException || e is System.ObjectDisposedException)
            {
                // The server closed the pipe, or OnDestroy closed the reader.
            }
        }

        public void StartPlayer()
        {
            NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", "mascot_pipe", PipeDirection.In);
            // Blocks the calling thread until the server opens the pipe.
            pipeClient.Connect();
            reader_ = new BinaryReader(pipeClient);
            thread_ = new Thread(mainThread);
            thread_.Start();
        }
        
        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (reader_ == null)
            {
                return;
            }
            
            lock (bufferList_)
            {
                int removedNum = 0;
                // Fills one frame per buffered sample and pads with silence on underrun; only the
                // samples used are removed from the list.
                for (int i = 0; i < data.Length / channels; ++i)
                {
                    if (i < bufferList_.Count)
                    {
                        for (int j = 0; j < channels; ++j)
                        {
                            data[i * channels + j] = bufferList_[i];
                        }
                        ++removedNum;
                    }
                    else
                    {
                        for (int j = 0; j < channels; ++j)
                        {
                            data[i * channels + j] = 0.0f;
                        }
                    }
                }
                if (removedNum > 0)
                {
                    bufferList_.RemoveRange(0, removedNum);
                }
            }
        }

        /// <summary>
        /// Closing the reader ends a read that waits for the pipe, so the thread can be joined.
        /// </summary>
        private void OnDestroy()
        {
            isExit_ = true;
            if (thread_ != null)
            {
                reader_.Close();
                thread_.Join();
                thread_ = null;
            }
            if (reader_ != null)
            {
                reader_.Close();
                reader_.Dispose();
                reader_ = null;
            }
        }
    }
}
