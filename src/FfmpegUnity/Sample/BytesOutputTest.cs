/*
 * Collects everything FromCommand outputs on a background thread, then writes it to FileName under
 * persistentDataPath. The thread spins until the command starts and gathers chunks while it runs.
 * It then keeps calling GetOutputBytes until that returns null, which picks up output still
 * buffered after IsRunning turned false. The coroutine checks isFinished once per frame and writes
 * the file only after the thread has set it.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;

namespace FfmpegUnity.Sample
{
    public class BytesOutputTest : MonoBehaviour
    {
        public FfmpegCommand FromCommand;
        public string FileName;

        private IEnumerator Start()
        {
            bool isFinished = false;
            List<byte> bytesList = new List<byte>();
            new Thread(() =>
            {
                while (!FromCommand.IsRunning)
                {
                    Thread.Sleep(0);
                }

                byte[] outputBytes;
                while (FromCommand.IsRunning)
                {
                    outputBytes = FromCommand.GetOutputBytes();
                    if (outputBytes != null)
                    {
                        bytesList.AddRange(outputBytes);
                    }
                    Thread.Sleep(0);
                }

                while(true)
                {
                    outputBytes = FromCommand.GetOutputBytes();
                    if(outputBytes == null)
                    {
                        break;
                    }
                    bytesList.AddRange(outputBytes);
                }
                isFinished = true;
            }).Start();

            while(!isFinished)
            {
                yield return null;
            }

            File.WriteAllBytes(Application.persistentDataPath + "/" + FileName, bytesList.ToArray());
        }
    }
}
