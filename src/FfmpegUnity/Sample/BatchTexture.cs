/*
 * Re-encodes a video frame by frame. Each step asks FfmpegGetTexturePerFrameCommand for the next
 * frame, then hands the texture of FfmpegPlayerVideoTexture to FfmpegWriteFromTexturesCommand. All
 * three components must be on this GameObject. The frame cap and vsync are lifted for the run and
 * restored after both commands are stopped.
 */
using System.Collections;
using UnityEngine;

namespace FfmpegUnity.Sample
{
    public class BatchTexture : MonoBehaviour
    {
        private IEnumerator Start()
        {
            FfmpegPlayerVideoTexture videoTexture = GetComponent<FfmpegPlayerVideoTexture>();
            FfmpegWriteFromTexturesCommand writeCommand = GetComponent<FfmpegWriteFromTexturesCommand>();
            FfmpegGetTexturePerFrameCommand readCommand = GetComponent<FfmpegGetTexturePerFrameCommand>();

            // なるべく早く回す
            var defaultTargetFrameRate = Application.targetFrameRate;
            var defaultVSyncCount = QualitySettings.vSyncCount;
            // A targetFrameRate of -1 together with vSyncCount 0 lets frames, and so the steps of
            // this coroutine, run uncapped.
            Application.targetFrameRate = -1;
            QualitySettings.vSyncCount = 0;

            // 読み込み待ち
            while (videoTexture.VideoTexture == null || !readCommand.IsRunning)
            {
                yield return null;
            }

            // 1フレームずつ取得
            int frameCount = 0;
            while (!readCommand.IsEOF)
            {
                // Yielding an enumerator waits until it has finished, so reads and writes strictly
                // alternate.
                yield return readCommand.GetNextFrame();
                // 取得できずにEOFになった場合
                if (readCommand.IsEOF)
                {
                    break;
                }

                // 1フレーム取得したのでそのまま出力
                yield return writeCommand.WriteTexture(videoTexture.VideoTexture);
                ++frameCount;
            }

            // コマンド停止
            readCommand.StopFfmpeg();
            writeCommand.StopFfmpeg();

            // プロパティ戻す
            QualitySettings.vSyncCount = defaultVSyncCount;
            Application.targetFrameRate = defaultTargetFrameRate;
        }
    }
}
