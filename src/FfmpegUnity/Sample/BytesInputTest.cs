/*
 * Loads a file from StreamingAssets and feeds it to a FfmpegBytesCommand in pieces, cutting just
 * before each 00 00 01 byte sequence. After each piece it waits until the command reports its
 * input queue empty. The final piece is added without that wait.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace FfmpegUnity.Sample
{
    public class BytesInputTest : MonoBehaviour
    {
        public string FileName;
        public FfmpegBytesCommand ToCommand;

        private IEnumerator Start()
        {
            byte[] bytes;
            // A streamingAssetsPath that is a URL cannot be read through File, so the file is
            // fetched with UnityWebRequest instead.
            if (Application.streamingAssetsPath.Contains("://"))
            {
                UnityWebRequest request = UnityWebRequest.Get(Application.streamingAssetsPath + "/" + FileName);
                yield return request.SendWebRequest();
                if(request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("Load file error.");
                    yield break;
                }
                bytes = request.downloadHandler.data;
            }
            else
            {
                bytes = File.ReadAllBytes(Application.streamingAssetsPath + "/" + FileName);
            }

            int startBytesPos = 0;
            // Starting at 1 keeps a start code at offset 0 from producing an empty piece, and the
            // bound keeps bytesPos + 2 inside the array. For example, A B 0 0 1 C 0 0 1 D is fed
            // as A B, then 0 0 1 C, then 0 0 1 D.
            for (int bytesPos = 1; bytesPos < bytes.Length - 2; ++bytesPos)
            {
                // mp4 なので NAL Unit の切れ目で [ 0 0 1 ] のコードがあるところで区切る(長過ぎると転送先の容量に影響するが、mp4パースが複雑なのでやらない)
                if (bytes[bytesPos] == 0 && bytes[bytesPos + 1] == 0 && bytes[bytesPos + 2] == 1)
                {
                    byte[] bytesRegion = new byte[bytesPos - startBytesPos];
                    System.Array.Copy(bytes, startBytesPos, bytesRegion, 0, bytesRegion.Length);

                    ToCommand.AddInputBytes(bytesRegion);

                    startBytesPos = bytesPos;

                    yield return null;
                    while (!ToCommand.InputBytesIsEmpty)
                    {
                        yield return null;
                    }
                }
            }
            // The last region, from the last start code to the end of the file.
            byte[] lastRegion = new byte[bytes.Length - startBytesPos];
            System.Array.Copy(bytes, startBytesPos, lastRegion, 0, lastRegion.Length);
            ToCommand.AddInputBytes(lastRegion);
        }
    }
}
