/*
 * Returns to the scene named in the static PrevSceneName when Escape is pressed or when BackOrQuit
 * is called from UI, and otherwise quits the application. Before quitting, it stops every
 * FfmpegCommand in the scene. It then polls once per frame until none reports IsRunning, so those
 * processes can end before Application.Quit runs.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FfmpegUnity.Sample
{
    public class BackButton : MonoBehaviour
    {
        public static string PrevSceneName;

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                BackOrQuit();
            }
        }

        public void BackOrQuit()
        {
            if (string.IsNullOrEmpty(PrevSceneName))
            {
                StartCoroutine(quitCoroutine());
            }
            else
            {
                SceneManager.LoadScene(PrevSceneName);
            }
        }

        private IEnumerator quitCoroutine()
        {
            // The array is taken once, so commands created after this point are neither stopped
            // nor waited for.
            FfmpegCommand[] commands = GameObject.FindObjectsOfType<FfmpegCommand>();
            foreach (var command in commands)
            {
                command.StopFfmpeg();
            }

            bool loop;
            do
            {
                yield return null;
                loop = false;
                foreach (var command in commands)
                {
                    if(command.IsRunning)
                    {
                        loop = true;
                        break;
                    }
                }
            }
            while (loop);

            Application.Quit();
        }
    }
}
