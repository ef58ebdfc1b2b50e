/*
 * Client controls for a chat server reached over HTTP. Connecting asks /get_tcp_url, then starts
 * either the local pipe players (RawAudio and RawVideoViewer) or ffplay on a network stream.
 * Sending typed text or a dictation result posts to /send_message, then polls /recv_message until
 * the reply is finished. Reply text stays hidden until a ClientControlCheckAudio on the audio
 * source reports sound through AudioDetect; Update then reveals it element by element over the
 * reply's time span. Controls or dictation come back only after the whole text is shown, and the
 * URL and upscaling settings persist in PlayerPrefs.
 */
using System.Collections;
using System.Globalization;
using System.Text;
using TMPro;
using UnityCommandLineParser;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.Windows.Speech;

namespace MascotGirlClient
{
    public class ClientControlUI : MonoBehaviour
    {
        /// <summary>
        /// Base URL of the HTTP server. One trailing slash is dropped before paths are appended,
        /// and an empty value falls back to HTTP_URL_DEFAULT when a request is made.
        /// </summary>
        public string HttpUrl = HTTP_URL_DEFAULT;
        public GameObject ControlParent;
        public Button ConnectButton;
        public TMP_InputField MessageInputField;
        public Button SendMessageButton;
        public Button VoiceInputButton;
        public TMP_Text MessageText;
        public Button SettingOpenButton;
        public GameObject SettingParent;
        public TMP_InputField HttpUrlInputField;
        public Toggle Anime4KToggle;
        public FfmpegUnity.FfplayCommand Ffplay;
        public RawVideoViewer RawVideo;
        public RawAudio RawAudioComponent;
        private const string HTTP_URL_DEFAULT = "http://localhost:55007";
        /// <summary>
        /// Static, so a start_local command that runs before this component exists still takes
        /// effect in Start.
        /// </summary>
        private static bool startLocal_ = false;
        /// <summary>
        /// Latest reply text from /recv_message; Update reveals it only while it is non-empty.
        /// </summary>
        private string message_;
        /// <summary>
        /// Time the reveal started: zeroed on the first reply chunk, then given Time.time when
        /// audio is detected.
        /// </summary>
        private float messageStartTime_;
        /// <summary>
        /// Duration of the reply in seconds, taken as end minus start of the latest chunk; the
        /// reveal is spread over this span.
        /// </summary>
        private float messageEndTime_;
        // Set on the audio thread and read by Update; volatile keeps their writes in order.
        private volatile bool audioWait_ = false;
        private volatile bool audioDetect_ = false;
        /// <summary>
        /// True when the last message came from dictation, so Update restarts the recognizer once
        /// the reply is fully shown.
        /// </summary>
        private bool isVoiceInput_ = false;
        /// <summary>
        /// False while a reply is pending or being revealed; dictation results are ignored during
        /// that time.
        /// </summary>
        private bool textFinished_ = true;
        /// <summary>
        /// Count of text elements already on screen; the text is only rewritten when the computed
        /// length grows past it.
        /// </summary>
        private int prevMessageLength_ = 0;
        /// <summary>
        /// Taken from the last /get_tcp_url response; it decides which audio component receives the
        /// ClientControlCheckAudio.
        /// </summary>
        private bool isLocal_ = false;

        public bool IsAudioWait { get { return audioWait_; } }

        /// <summary>
        /// JsonUtility maps fields by name, so the field names of these classes are the JSON keys.
        /// </summary>
        [System.Serializable]
        private class SendMessageRequest
        {
            public string message;
        }
        [System.Serializable]
        private class SendMessageResponse
        {
            public bool success;
        }
        [System.Serializable]
        private class RecvMessageResponse
        {
            public bool success;
            public string message;
            public float start;
            public float end;
            public bool finished;
        }
        [System.Serializable]
        private class GetTcpUrlResponse
        {
            public bool success;
            public bool local;
            public string protocol;
            public string url;
            public int port;
        }

        /// <summary>
        /// If the component already exists, it connects to the default URL at once; otherwise Start
        /// sees the flag and connects.
        /// </summary>
        [CommandLineCommand("start_local")]
        private static void startLocalStatic()
        {
            startLocal_ = true;
            var clientControlUI = GameObject.FindObjectOfType<ClientControlUI>();
            if (clientControlUI != null)
            {
                clientControlUI.HttpUrl = HTTP_URL_DEFAULT;
                clientControlUI.OnClickConnectButton();
            }
        }

        public void OnClickBackPanel()
        {
            ControlParent.SetActive(!ControlParent.activeSelf);
        }

        public void OnClickSettingOpenButton()
        {
            SettingParent.SetActive(true);
        }

        public void OnClickSettingPanel()
        {
            SettingParent.SetActive(false);
        }

        private DictationRecognizer dictationRecognizer_;

        private void dictationRecognizerInit()
        {
            // Each result is sent straight away, and the recognizer is stopped so no more phrases
            // arrive until sendMessage or Update restarts it.
            dictationRecognizer_ = new DictationRecognizer(ConfidenceLevel.High);
            dictationRecognizer_.DictationResult += (text, confidence) =>
            {
                // Results that arrive while the previous reply is still pending or being revealed
                // are dropped.
                if (!textFinished_)
                {
                    return;
                }
                MessageInputField.text = text;
                StartCoroutine(sendMessage(text, true));
                dictationRecognizer_.Stop();
            };
        }

        private void Start()
        {
            if (startLocal_)
            {
                HttpUrl = HTTP_URL_DEFAULT;
                OnClickConnectButton();
            }
            else
            {
                // The input field shows the stored value, which is empty if the user cleared the
                // field.
                HttpUrl = PlayerPrefs.GetString("mascotgirl_httpUrl", HTTP_URL_DEFAULT);
                HttpUrlInputField.text = HttpUrl;
            }
            Anime4KToggle.isOn = PlayerPrefs.GetInt("mascotgirl_anime4K", 1) != 0;
            dictationRecognizerInit();
        }

        public void OnClickConnectButton()
        {
            StartCoroutine(getVideoUrlAndPlay());
        }

        private IEnumerator getVideoUrlAndPlay()
        {
            string url = HttpUrl;
            if (string.IsNullOrEmpty(url))
            {
                url = HTTP_URL_DEFAULT;
            }
            if (url[url.Length - 1] == '/')
            {
                url = url.Remove(url.Length - 1);
            }

            using (UnityWebRequest request = new UnityWebRequest(url + "/get_tcp_url", "GET"))
            {
                request.downloadHandler = new DownloadHandlerBuffer();
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.ProtocolError)
                {
                    Debug.LogError(request.error);
                }
                else
                {
                    var result = JsonUtility.FromJson<GetTcpUrlResponse>(request.downloadHandler.text);
                    isLocal_ = result.local;
                    // A local server streams over the named pipes read by RawAudio and
                    // RawVideoViewer, not over a network URL.
                    if (isLocal_)
                    {
                        RawAudioComponent.StartPlayer();
                        RawVideo.StartView();
                    }
                    else
                    {
                        // Port 0 means url is already the complete input path for ffplay.
                        if (result.port == 0)
                        {
                            Ffplay.InputPath = result.url;
                        }
                        else
                        {
                            string hostname = url.Replace("http://", "").Replace("https://", "").Split('/')[0].Split(':')[0];
                            Ffplay.InputPath = result.protocol + "://" + hostname + ":" + result.port.ToString() + result.url;
                        }
                        Ffplay.Play();
                    }
                }
            }
        }

        /// <summary>
        /// ConnectButton is not included here; Update sets it from the players' running state.
        /// </summary>
        private void changeInteractables(bool val)
        {
            MessageInputField.interactable = val;
            SendMessageButton.interactable = val;
            VoiceInputButton.interactable = val;
            SettingOpenButton.interactable = val;
        }

        private IEnumerator sendMessage(string message, bool isVoiceInput)
        {
            // Cleared here and set again by Update once the whole reply text is on screen, or on an
            // error; the last reply's text is dropped so that Update cannot set it early.
            textFinished_ = false;
            message_ = null;
            changeInteractables(false);

            string url = HttpUrl;
            if (string.IsNullOrEmpty(url))
            {
                url = HTTP_URL_DEFAULT;
            }
            if (url[url.Length - 1] == '/')
            {
                url = url.Remove(url.Length - 1);
            }

            SendMessageRequest requestData = new SendMessageRequest();
            requestData.message = message;
            string requestJson = JsonUtility.ToJson(requestData);
            using (UnityWebRequest request = new UnityWebRequest(url + "/send_message", "POST"))
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(requestJson));
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json; charset=utf-8");
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.ProtocolError)
                {
                    Debug.LogError(request.error);
                    // On error the controls come back as after a shown reply.
                    goto finish;
                }
                else
                {
                    var result = JsonUtility.FromJson<SendMessageResponse>(request.downloadHandler.text);
                    if (!result.success)
                    {
                        Debug.LogError("Response error.");
                        goto finish;
                    }
                }

                // Polls every 0.05 s of real time until a response has finished set. Each
                // successful response replaces message_ and the reveal span. The first one also
                // clears the text box and arms the audio wait.
                bool finished = false;
                bool first = true;
                while (!finished)
                {
                    using (UnityWebRequest recvRequest = new UnityWebRequest(url + "/recv_message", "GET"))
                    {
                        recvRequest.downloadHandler = new DownloadHandlerBuffer();
                        yield return recvRequest.SendWebRequest();
                        if (recvRequest.result == UnityWebRequest.Result.ConnectionError || recvRequest.result == UnityWebRequest.Result.ProtocolError)
                        {
                            Debug.LogError(recvRequest.error);
                            goto finish;
                        }
                        else
                        {
                            var result = JsonUtility.FromJson<RecvMessageResponse>(recvRequest.downloadHandler.text);
                            if (result.success)
                            {
                                if (first)
                                {
                                    MessageText.text = "";
                                    // audioDetect_ is cleared before audioWait_ is set, so a
                                    // detection left over from an earlier reply cannot start this
                                    // one.
                                    audioDetect_ = false;
                                    audioWait_ = true;
                                    messageStartTime_ = 0.0f;
                                    prevMessageLength_ = 0;
                                    first = false;
                                }
                                // For example, start 1.5 and end 5.5 give a 4 s reveal.
                                messageEndTime_ = result.end - result.start;
                                message_ = result.message;

                                // The detector must sit on the object whose OnAudioFilterRead
                                // receives the reply audio: FfplayAudio for ffplay, or RawAudio
                                // for the pipe player. It is added once and stays for later
                                // replies.
                                if(!isLocal_)
                                {
                                    // Update()を動かすためにやる
                                    FfmpegUnity.FfplayAudio ffplayAudio = FindObjectOfType<FfmpegUnity.FfplayAudio>();
                                    if (ffplayAudio.GetComponent<ClientControlCheckAudio>() == null)
                                    {
                                        ffplayAudio.gameObject.AddComponent<ClientControlCheckAudio>().ControlUI = this;
                                    }
                                }
                                else
                                {
                                    if (RawAudioComponent.GetComponent<ClientControlCheckAudio>() == null)
                                    {
                                        RawAudioComponent.gameObject.AddComponent<ClientControlCheckAudio>().ControlUI = this;
                                    }
                                }
                            }
                            finished = result.finished;
                            if (!finished)
                            {
                                yield return new WaitForSecondsRealtime(0.05f);
                            }
                        }
                    }
                }

                // Keeps the controls locked until Update has shown the whole reply.
                while (!textFinished_)
                {
                    yield return null;
                }

            // For voice input the controls stay locked and dictation starts again, unless the
            // recognizer is already running.
            finish:
                textFinished_ = true;
                MessageInputField.text = "";
                if (!isVoiceInput)
                {
                    changeInteractables(true);
                }
                else
                {
                    if (dictationRecognizer_.Status != SpeechSystemStatus.Running)
                    {
                        changeInteractables(false);
                        dictationRecognizer_.Start();
                    }
                }
            }
        }

        public void OnClickSendMessageButton()
        {
            isVoiceInput_ = false;
            StartCoroutine(sendMessage(MessageInputField.text, false));
        }

        public void OnClickVoiceInputButton()
        {
            // The controls stay disabled until the reply to the dictated text has been shown.
            changeInteractables(false);
            isVoiceInput_ = true;
            dictationRecognizer_.Start();
        }

        private void Update()
        {
            // Connecting is offered only while neither player is running.
            ConnectButton.interactable = !Ffplay.IsRunning && !RawVideo.IsRunning;

            // Nothing is revealed until AudioDetect clears audioWait_, so the text starts together
            // with the voice.
            if (!audioWait_ && !string.IsNullOrEmpty(message_))
            {
                if (audioDetect_)
                {
                    // messageStartTime_ is 0 at this point, so this sets it to the current time.
                    // AudioDetect fires at most once per reply, because only the first chunk sets
                    // audioWait_.
                    messageStartTime_ += Time.time;
                    audioDetect_ = false;
                }

                // Counting text elements instead of chars keeps surrogate pairs and combining
                // marks whole.
                var messageInfo = new StringInfo(message_);
                int len = messageInfo.LengthInTextElements;
                // For 20 elements over 4 s, after 2 s this gives 20 × 0.5 × 0.99 = 9.9, so 9 + 1 =
                // 10 are shown. At 4 s it gives 19 + 1 = 20, the full text. The +1 shows the first
                // element at once.
                int length = (int)((len * (Time.time - messageStartTime_) / messageEndTime_) * 0.99f) + 1;
                if (prevMessageLength_ < length)
                {
                    if (length < len)
                    {
                        MessageText.text = messageInfo.SubstringByTextElements(0, length);
                        prevMessageLength_ = length;
                    }
                    else
                    {
                        MessageText.text = message_;
                        prevMessageLength_ = len;
                        textFinished_ = true;
                    }
                }

                // For voice-input messages, dictation resumes here once the reply is fully shown.
                if (isVoiceInput_ && textFinished_ && dictationRecognizer_.Status != SpeechSystemStatus.Running)
                {
                    dictationRecognizer_.Start();
                }
            }
        }

        /// <summary>
        /// Called from the audio thread; it only flips flags, and Update reads them on the main
        /// thread. audioDetect_ is set first, so Update never sees the wait over without it.
        /// </summary>
        public void AudioDetect()
        {
            if (audioWait_)
            {
                audioDetect_ = true;
                audioWait_ = false;
            }
        }

        /// <summary>
        /// The raw value is stored even when empty; the request methods then fall back to the
        /// default URL.
        /// </summary>
        public void OnChangedHttpUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                HttpUrl = HTTP_URL_DEFAULT;
            }
            else
            {
                HttpUrl = url;
            }
            PlayerPrefs.SetString("mascotgirl_httpUrl", url);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// RawVideoViewer and SetVideoTextureAnime4K read this setting every frame, so a change
        /// applies immediately.
        /// </summary>
        public void OnChangedAnime4KToggle(bool val)
        {
            PlayerPrefs.SetInt("mascotgirl_anime4K", val ? 1 : 0);
            PlayerPrefs.Save();
        }

        private void OnDestroy()
        {
            if (dictationRecognizer_ != null)
            {
                dictationRecognizer_.Dispose();
            }
        }
    }
}
