// Stand-ins for Unity's UI, Networking, SceneManagement and Windows speech modules, TextMesh Pro
// (TMPro) and the outside libraries UnityCommandLineParser and uAnime4K: only the members that the
// scripts call. Web requests go through HttpClient; dictation hears what the host hands it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable { }

    public class Toggle : Selectable
    {
        public bool isOn;
    }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        /// <summary>
        /// This is a plain field here, so setting text raises no onValueChanged event. TextMesh
        /// Pro's TMP_InputField text setter does raise it.
        /// </summary>
        public string text = "";
    }

    public class TMP_Text : MonoBehaviour
    {
        public string text = "";
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandlerRaw
    {
        internal readonly byte[] data;
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient client_ = new HttpClient();
        private readonly string url_;
        private readonly string method_;
        private readonly List<(string name, string value)> headers_ = new List<(string, string)>();
        public DownloadHandler downloadHandler;
        public UploadHandlerRaw uploadHandler;
        public Result result { get; private set; }
        public string error { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            url_ = url;
            method_ = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public void SetRequestHeader(string name, string value) => headers_.Add((name, value));

        public AsyncOperation SendWebRequest() => new AsyncOperation(send());

        private async Task send()
        {
            var request = new HttpRequestMessage(new HttpMethod(method_), url_);
            if (uploadHandler != null) request.Content = new ByteArrayContent(uploadHandler.data);
            foreach (var (name, value) in headers_)
            {
                if (!request.Headers.TryAddWithoutValidation(name, value)) request.Content?.Headers.TryAddWithoutValidation(name, value);
            }
            try
            {
                using var response = await client_.SendAsync(request);
                if (downloadHandler != null) downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                error = response.IsSuccessStatusCode ? null : "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
            }
            catch (HttpRequestException e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
        }

        /// <summary>
        /// Dispose does nothing in this stub, while Unity's releases the request's native
        /// resources.
        /// </summary>
        public void Dispose() { }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static void LoadScene(string sceneName) => Engine.nextScene = sceneName;
    }
}

namespace UnityEngine.Windows.Speech
{
    public enum ConfidenceLevel { High, Medium, Low, Rejected }

    public enum SpeechSystemStatus { Stopped, Running, Failed }

    /// <summary>Stands in for the system's dictation: the host hands it what the user said.</summary>
    public class DictationRecognizer
    {
        public delegate void DictationResultDelegate(string text, ConfidenceLevel confidence);
        private static DictationRecognizer listening_;
        public event DictationResultDelegate DictationResult;
        public SpeechSystemStatus Status { get; private set; }

        /// <summary>
        /// The confidence level is ignored here, and every heard phrase reports High. Unity's
        /// recognizer takes this level as the lowest confidence a result needs and reports each
        /// result's own confidence.
        /// </summary>
        public DictationRecognizer(ConfidenceLevel confidenceLevel) { }

        public void Start()
        {
            Status = SpeechSystemStatus.Running;
            listening_ = this;
        }

        public void Stop()
        {
            Status = SpeechSystemStatus.Stopped;
            if (listening_ == this) listening_ = null;
        }

        public void Dispose() => Stop();

        /// <summary>Host side, on the loop's thread: a phrase heard; only a running recognizer gets it.</summary>
        public static void Hear(string text) => listening_?.DictationResult?.Invoke(text, ConfidenceLevel.High);
    }
}

namespace UnityCommandLineParser
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandLineCommandAttribute : Attribute
    {
        public readonly string Name;
        public CommandLineCommandAttribute(string name) { Name = name; }
    }

    public static class CommandLineParser
    {
        /// <summary>Runs each static method of the assembly marked with a command named "-name" in args.</summary>
        public static void Run(string[] args, Assembly assembly)
        {
            foreach (var method in assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
            {
                var command = method.GetCustomAttribute<CommandLineCommandAttribute>();
                if (command != null && args.Contains("-" + command.Name)) method.Invoke(null, null);
            }
        }
    }
}

namespace uAnime4K
{
    public static class ImageFilter
    {
        /// <summary>Scales the source into the target; the upscaling shader itself is not rebuilt.</summary>
        public static void Upscale_A_Fast(Texture2D source, RenderTexture destination) => Graphics.Blit(source, destination);
    }
}
