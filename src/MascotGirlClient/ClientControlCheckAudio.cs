/*
 * Runs on the audio thread of the object it is added to. While ClientControlUI waits for speech,
 * it reports sound once the mean absolute sample of a buffer exceeds 0.01; for example, 2048
 * samples summing to 30.72 give 0.015.
 */
using UnityEngine;

namespace MascotGirlClient
{
    public class ClientControlCheckAudio : MonoBehaviour
    {
        public ClientControlUI ControlUI { get; set; }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (ControlUI.IsAudioWait)
            {
                float sum = 0.0f;
                foreach (float f in data)
                {
                    sum += Mathf.Abs(f);
                }
                if (sum / data.Length > 0.01f)
                {
                    ControlUI.AudioDetect();
                }
            }
        }
    }
}
