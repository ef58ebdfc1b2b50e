using System.Collections;
using UnityEngine;

namespace FfmpegUnity
{
    /// <summary>
    /// Encodes the textures handed to WriteTexture as the frames of the output that Options names;
    /// ffmpeg starts with the first texture, whose size the video takes.
    /// </summary>
    public class FfmpegWriteFromTexturesCommand : FfmpegBytesCommand
    {
        protected override void Start()
        {
        }

        public IEnumerator WriteTexture(Texture texture)
        {
            if (process_ == null)
            {
                run("-f rawvideo -pix_fmt rgba -s " + texture.width + "x" + texture.height + " -i pipe:0 " + Options, _ => { });
            }
            AddInputBytes(((Texture2D)texture).GetRawTextureData());
            while (!InputBytesIsEmpty)
            {
                yield return null;
            }
        }
    }
}
