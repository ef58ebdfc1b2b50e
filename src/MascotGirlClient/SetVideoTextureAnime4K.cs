/*
 * Each frame shows the video texture of FfmpegPlayerVideoTexture on this Renderer. When a square
 * RenderTexture of screen height is taller than the video and the anime4K setting is on, the video
 * is upscaled into it; otherwise the texture is shown unchanged.
 */
using FfmpegUnity;
using UnityEngine;

namespace MascotGirlClient
{
    [RequireComponent(typeof(FfmpegPlayerVideoTexture))]
    [RequireComponent(typeof(Renderer))]
    public class SetVideoTextureAnime4K : MonoBehaviour
    {
        private RenderTexture dstTexture_;

        private void Start()
        {
            dstTexture_ = new RenderTexture(Screen.height, Screen.height, 0);
        }

        private void Update()
        {
            Texture srcTexture = GetComponent<FfmpegPlayerVideoTexture>().VideoTexture;
            if (srcTexture != null && dstTexture_.height > srcTexture.height && PlayerPrefs.GetInt("mascotgirl_anime4K", 1) != 0)
            {
                // The cast throws unless VideoTexture is a Texture2D.
                uAnime4K.ImageFilter.Upscale_A_Fast((Texture2D)srcTexture, dstTexture_);
                GetComponent<Renderer>().material.mainTexture = dstTexture_;
            }
            else
            {
                GetComponent<Renderer>().material.mainTexture = srcTexture;
            }
        }

        private void OnDestroy()
        {
            if (dstTexture_ != null)
            {
                Destroy(dstTexture_);
                dstTexture_ = null;
            }
        }
    }
}
