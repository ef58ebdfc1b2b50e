using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace FfmpegUnity
{
    /// <summary>
    /// Plays the audio that an FfplayCommand's ffmpeg sends it over a local socket: 32-bit float
    /// stereo at the engine's rate.
    /// </summary>
    public class FfplayAudio : MonoBehaviour
    {
        private readonly ConcurrentQueue<float> samples_ = new ConcurrentQueue<float>();
        private TcpListener listener_;

        /// <summary>Waits for ffmpeg on a free local port and returns that port.</summary>
        internal int Listen()
        {
            listener_?.Stop();
            var listener = listener_ = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    using TcpClient client = listener.AcceptTcpClient();
                    var reader = new BinaryReader(new BufferedStream(client.GetStream()));
                    while (true)
                    {
                        samples_.Enqueue(reader.ReadSingle());
                    }
                }
                catch (IOException)
                {
                    // ffmpeg has stopped.
                }
                catch (SocketException)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            for (int i = 0; i < data.Length; ++i)
            {
                data[i] = samples_.TryDequeue(out float sample) ? sample : 0.0f;
            }
        }

        private void OnDestroy()
        {
            listener_?.Stop();
        }
    }
}
