using UnityEngine;

namespace FfmpegUnity
{
    /// <summary>Holds the video picture that the ffmpeg command on the same GameObject fills.</summary>
    public class FfmpegPlayerVideoTexture : MonoBehaviour
    {
        public Texture2D VideoTexture;
    }
}
