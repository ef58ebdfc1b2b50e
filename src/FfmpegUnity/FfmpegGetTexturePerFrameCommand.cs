using System.Collections;

namespace FfmpegUnity
{
    /// <summary>
    /// Decodes the input that Options names and loads one frame into the FfmpegPlayerVideoTexture
    /// each time GetNextFrame is yielded.
    /// </summary>
    public class FfmpegGetTexturePerFrameCommand : FfmpegCommand
    {
        private (int width, int height, byte[] data)? next_;

        public bool IsEOF { get; private set; }

        protected override void Start()
        {
            run(Options + " " + VIDEO_OUTPUT, readFrames);
        }

        /// <summary>Takes the next frame as soon as it is decoded, so the texture has its size.</summary>
        private void Update()
        {
            if (next_ == null && frames_.TryTake(out var frame))
            {
                next_ = frame;
                videoTexture(frame.width, frame.height);
            }
        }

        public IEnumerator GetNextFrame()
        {
            while (next_ == null)
            {
                if (!IsRunning && frames_.Count == 0)
                {
                    IsEOF = true;
                    yield break;
                }
                yield return null;
            }
            loadFrame(next_.Value);
            next_ = null;
        }
    }
}
