/*
 * Shows frames that a local server writes to the named pipe mascot_image_pipe. StartView connects
 * and, if no target is assigned, creates a 512×512 RGBA32 texture. Each Update reads one raw frame
 * into a Texture2D. Depending on screen height and the anime4K setting, it either upscales the
 * frame into a screen-height RenderTexture or copies it unchanged, then shows the target on
 * TargetRenderer through FilpMaterial. IsRunning stays true until the pipe ends or the component
 * is destroyed, and textures this component created are destroyed with it.
 */
using System.IO;
using System.IO.Pipes;
using UnityEngine;

namespace MascotGirlClient
{
    public class RawVideoViewer : MonoBehaviour
    {
        public Texture TargetTexture;
        public Renderer TargetRenderer;
        public Material FilpMaterial;
        private Material defaultMaterial_;

        /// <summary>
        /// True when TargetTexture was created here, so this component is the one that destroys it.
        /// </summary>
        private bool targetTextureGenerate_;

        private const int VIDEO_SIZE = 512;

        private BinaryReader reader_;

        public bool IsRunning { get { return reader_ != null; } }

        public void StartView()
        {
            NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", "mascot_image_pipe", PipeDirection.In);
            // Connect blocks until the server offers the pipe.
            pipeClient.Connect();
            reader_ = new BinaryReader(pipeClient);
            if (TargetTexture == null)
            {
                TargetTexture = new Texture2D(VIDEO_SIZE, VIDEO_SIZE, TextureFormat.RGBA32, false);
                targetTextureGenerate_ = true;
            }
        }

        private void drawDefault()
        {
            Texture2D tex2;
            // A RenderTexture cannot take raw bytes, so a Texture2D is made for this frame and
            // destroyed once copied.
            bool tex2Temporary = TargetTexture is RenderTexture;
            if (tex2Temporary)
            {
                tex2 = new Texture2D(VIDEO_SIZE, VIDEO_SIZE, TextureFormat.RGBA32, false);
            }
            else
            {
                tex2 = TargetTexture as Texture2D;
            }
            if (tex2 == null)
            {
                return;
            }
            // 512 × 512 × 4 = 1,048,576 bytes per frame; ReadBytes waits until that many have
            // arrived or the stream ends.
            byte[] frame = reader_.ReadBytes(VIDEO_SIZE * VIDEO_SIZE * 4);
            if (frame.Length < VIDEO_SIZE * VIDEO_SIZE * 4)
            {
                // The server closed the pipe: the view stops, and connecting is offered again.
                reader_.Close();
                reader_ = null;
                if (tex2Temporary)
                {
                    Destroy(tex2);
                }
                return;
            }
            tex2.LoadRawTextureData(frame);
            tex2.Apply();

            // Upscales only when the screen is taller than the source; the target is replaced by a
            // screen-height square RenderTexture the first time, which this component then owns.
            if (Screen.height > tex2.height && PlayerPrefs.GetInt("mascotgirl_anime4K", 1) != 0)
            {
                if (!(TargetTexture is RenderTexture))
                {
                    if (targetTextureGenerate_)
                    {
                        Destroy(TargetTexture);
                    }
                    TargetTexture = new RenderTexture(Screen.height, Screen.height, 0);
                    targetTextureGenerate_ = true;
                }
                uAnime4K.ImageFilter.Upscale_A_Fast(tex2, TargetTexture as RenderTexture);
                if (tex2Temporary)
                {
                    Destroy(tex2);
                }
            }
            else
            {
                // A Texture2D target already holds the frame, so only a RenderTexture target needs
                // a copy.
                if (TargetTexture is RenderTexture)
                {
                    Graphics.Blit(tex2, TargetTexture as RenderTexture);
                    Destroy(tex2);
                }
            }
        }

        private void Update()
        {
            if (reader_ == null)
            {
                return;
            }

            drawDefault();

            if (TargetRenderer != null)
            {
                // The renderer's previous material is kept so that OnDestroy can put it back.
                if (TargetRenderer.material != FilpMaterial)
                {
                    defaultMaterial_ = TargetRenderer.material;
                    TargetRenderer.material = FilpMaterial;

                }
                TargetRenderer.material.mainTexture = TargetTexture;
            }
        }

        private void OnDestroy()
        {
            if (reader_ != null)
            {
                reader_.Close();
                reader_.Dispose();
                reader_ = null;
            }
            if(defaultMaterial_ != null && TargetRenderer != null)
            {
                TargetRenderer.material = defaultMaterial_;
            }
            if(targetTextureGenerate_)
            {
                Destroy(TargetTexture);
                TargetTexture = null;
            }
        }
    }
}
