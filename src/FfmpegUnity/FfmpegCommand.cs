using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;

namespace FfmpegUnity
{
    /// <summary>
    /// Runs the ffmpeg program with Options when its scene starts and hands on what ffmpeg writes to
    /// its standard output.
    /// </summary>
    public class FfmpegCommand : MonoBehaviour
    {
        public string Options = "";
        protected const string VIDEO_OUTPUT = "-f image2pipe -c:v pam -pix_fmt rgba pipe:1";
        protected Process process_;
        protected readonly BlockingCollection<(int width, int height, byte[] data)> frames_ = new BlockingCollection<(int, int, byte[])>(4);
        private readonly BlockingCollection<byte[]> output_ = new BlockingCollection<byte[]>(64);
        private volatile bool isRunning_;

        /// <summary>True from the start until ffmpeg has exited and all it wrote has been read.</summary>
        public bool IsRunning { get { return isRunning_; } }

        protected virtual void Start()
        {
            run(Options, readOutput);
        }

        protected virtual void run(string options, System.Action<Stream> read)
        {
            isRunning_ = true;
            var info = new ProcessStartInfo("ffmpeg", "-y -hide_banner -loglevel error -nostats " + options)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            process_ = Process.Start(info);
            new Thread(() =>
            {
                try
                {
                    read(new BufferedStream(process_.StandardOutput.BaseStream));
                }
                catch (IOException)
                {
                    // The last frame was cut short.
                }
                process_.WaitForExit();
                isRunning_ = false;
            }) { IsBackground = true }.Start();
        }

        private void readOutput(Stream stream)
        {
            var buffer = new byte[65536];
            int length;
            while ((length = stream.Read(buffer)) > 0)
            {
                output_.Add(buffer[..length]);
            }
        }

        /// <summary>Reads PAM pictures (VIDEO_OUTPUT): a text header, then the RGBA rows.</summary>
        protected void readFrames(Stream stream)
        {
            int width = 0, height = 0;
            for (string line = readLine(stream); line != null; line = readLine(stream))
            {
                string[] words = line.Split(' ');
                if (words[0] == "WIDTH") width = int.Parse(words[1]);
                if (words[0] == "HEIGHT") height = int.Parse(words[1]);
                if (words[0] == "ENDHDR")
                {
                    var data = new byte[width * height * 4];
                    stream.ReadExactly(data);
                    frames_.Add((width, height, data));
                }
            }
        }

        private static string readLine(Stream stream)
        {
            var line = new StringBuilder();
            for (int c = stream.ReadByte(); c != '\n'; c = stream.ReadByte())
            {
                if (c < 0) return null;
                line.Append((char)c);
            }
            return line.ToString();
        }

        /// <summary>Gives the VideoTexture on this GameObject the frame's size.</summary>
        protected Texture2D videoTexture(int width, int height)
        {
            var video = GetComponent<FfmpegPlayerVideoTexture>();
            if (video.VideoTexture == null || video.VideoTexture.width != width || video.VideoTexture.height != height)
            {
                Destroy(video.VideoTexture);
                video.VideoTexture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            }
            return video.VideoTexture;
        }

        protected void loadFrame((int width, int height, byte[] data) frame)
        {
            Texture2D texture = videoTexture(frame.width, frame.height);
            texture.LoadRawTextureData(frame.data);
            texture.Apply();
        }

        /// <summary>The next piece of ffmpeg's standard output, or null when none is waiting.</summary>
        public byte[] GetOutputBytes()
        {
            return output_.TryTake(out byte[] bytes) ? bytes : null;
        }

        /// <summary>Asks ffmpeg to finish as its q key does, so that what it writes is complete.</summary>
        public virtual void StopFfmpeg()
        {
            try
            {
                process_?.StandardInput.Write('q');
                process_?.StandardInput.Close();
            }
            catch (IOException)
            {
                // ffmpeg has already exited.
            }
        }

        protected virtual void OnDestroy()
        {
            if (isRunning_)
            {
                process_.Kill();
            }
        }
    }
}
