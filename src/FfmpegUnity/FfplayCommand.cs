using UnityEngine;

namespace FfmpegUnity
{
    /// <summary>
    /// Plays InputPath (a file or a network address) in real time: video into the
    /// FfmpegPlayerVideoTexture on this GameObject, audio through an FfplayAudio. Options are
    /// ffmpeg's options for the input.
    /// </summary>
    public class FfplayCommand : FfmpegCommand
    {
        public string InputPath;

        protected override void Start()
        {
        }

        public void Play()
        {
            FfplayAudio audio = GetComponent<FfplayAudio>();
            if (audio == null)
            {
                audio = gameObject.AddComponent<FfplayAudio>();
            }
            run(Options + " -re -i \"" + InputPath + "\" -map 0:v " + VIDEO_OUTPUT + " -map 0:a -f f32le -ac 2 -ar " + AudioSettings.outputSampleRate + " tcp://localhost:" + audio.Listen(), readFrames);
        }

        private void Update()
        {
            (int, int, byte[]) frame = default;
            bool any = false;
            while (frames_.TryTake(out var next))
            {
                frame = next;
                any = true;
            }
            if (any)
            {
                loadFrame(frame);
            }
        }
    }
}
