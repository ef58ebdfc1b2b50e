// The player: the host's part of the program. It builds the scenes that the Unity editor would
// hold, hands the launch arguments to the command-line parser, runs the engine stand-in's loop and
// turns typed lines into the input that the scene's controls would deliver.
// Usage: Player [-start_local] | Player BatchTexture|BytesInputTest|BytesOutputTest INPUT OUTPUT
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using FfmpegUnity;
using FfmpegUnity.Sample;
using MascotGirlClient;
using TMPro;
using UnityCommandLineParser;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Windows.Speech;

public static class Player
{
    public static void Main(string[] args)
    {
        // Only the words without a leading dash name the scene and its files: for "Player
        // BatchTexture in.mp4 out.mp4" names holds BatchTexture, in.mp4 and out.mp4, while
        // "-start_local" is left to the command-line parser.
        string[] names = args.Where(a => !a.StartsWith("-")).ToArray();
        // The lambdas read names only when their scene is loaded, so a missing INPUT or OUTPUT
        // fails at Load with an index out of range, not here.
        Engine.Scenes["Client"] = () => Client();
        Engine.Scenes["BatchTexture"] = () => BatchTextureScene(names[1], names[2]);
        Engine.Scenes["BytesInputTest"] = () => BytesInputTestScene(names[1], names[2]);
        Engine.Scenes["BytesOutputTest"] = () => BytesOutputTestScene(names[1], names[2]);
        // The marked static methods of the scripts' assembly run before any scene exists, so
        // whatever they set is in place when the scene's objects are built.
        CommandLineParser.Run(args, typeof(ClientControlUI).Assembly);
        // With no scene name the client scene is built; a name not registered above throws
        // KeyNotFoundException from the Scenes lookup.
        Engine.Load(names.FirstOrDefault() ?? "Client");
        Console.WriteLine("Type: connect, send TEXT, voice, say TEXT, settings, close, url TEXT, anime4k on|off, panel, esc, shot FILE, quit");
        // Console input is read on a background thread, which cannot keep the process alive, and
        // every line is posted so that Handle runs on the loop's thread; end of input posts Quit.
        new Thread(() =>
        {
            for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
            {
                // The for loop's variable is shared across iterations, so each posted lambda needs
                // its own copy of the line.
                string typed = line;
                Engine.Post(() => Handle(typed));
            }
            Engine.Post(Application.Quit);
        }) { IsBackground = true }.Start();
        string shown = "";
        // The check never returns true, so the loop ends only on Application.Quit. Each frame it
        // prints the client's message when that message has changed, and because shown starts as
        // an empty string, an empty message is never printed.
        Engine.Run(() =>
        {
            string text = UnityEngine.Object.FindObjectOfType<ClientControlUI>()?.MessageText.text;
            if (text != null && text != shown) Console.WriteLine("message: " + (shown = text));
            return false;
        });
    }

    /// <summary>The client scene, each field of ClientControlUI pointing at its object.</summary>
    public static ClientControlUI Client()
    {
        var ui = new GameObject("ClientControlUI").AddComponent<ClientControlUI>();
        ui.ControlParent = new GameObject("ControlParent");
        ui.ConnectButton = control<Button>("ConnectButton");
        ui.MessageInputField = control<TMP_InputField>("MessageInputField");
        ui.SendMessageButton = control<Button>("SendMessageButton");
        ui.VoiceInputButton = control<Button>("VoiceInputButton");
        ui.MessageText = control<TMP_Text>("MessageText");
        ui.SettingOpenButton = control<Button>("SettingOpenButton");
        ui.SettingParent = new GameObject("SettingParent");
        // Because the settings panel starts hidden, Handle refuses close, url and anime4k until
        // something activates it.
        ui.SettingParent.SetActive(false);
        ui.HttpUrlInputField = control<TMP_InputField>("HttpUrlInputField");
        ui.Anime4KToggle = control<Toggle>("Anime4KToggle");
        ui.RawVideo = control<RawVideoViewer>("RawVideoViewer");
        // The renderer sits on the viewer's own GameObject, and shot looks at its material's
        // mainTexture first.
        ui.RawVideo.TargetRenderer = ui.RawVideo.gameObject.AddComponent<Renderer>();
        ui.RawVideo.FilpMaterial = new Material();
        ui.RawAudioComponent = control<RawAudio>("RawAudio");
        // FfplayCommand's Start does nothing, so this object plays only once Play is called. Its
        // Options go before -re -i and limit ffmpeg's stream probing to 500000 microseconds.
        ui.Ffplay = control<FfplayCommand>("Video");
        ui.Ffplay.Options = "-analyzeduration 500000";
        ui.Ffplay.gameObject.AddComponent<SetVideoTextureAnime4K>();
        return ui;
    }

    /// <summary>
    /// Each control gets a GameObject of its own, so GetComponent on one finds none of the others.
    /// </summary>
    private static T control<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    public static void BatchTextureScene(string input, string output)
    {
        var gameObject = new GameObject("BatchTexture");
        // The texture holder is added first because the frame command's videoTexture looks it up
        // on this GameObject. Decoding starts in the frame command's Start, while the writing
        // command starts ffmpeg only at its first WriteTexture and takes that texture's size.
        gameObject.AddComponent<FfmpegPlayerVideoTexture>();
        gameObject.AddComponent<FfmpegGetTexturePerFrameCommand>().Options = "-i \"" + input + "\"";
        gameObject.AddComponent<FfmpegWriteFromTexturesCommand>().Options = "\"" + output + "\"";
        gameObject.AddComponent<BatchTexture>();
        gameObject.AddComponent<BackButton>();
    }

    /// <summary>INPUT is read from StreamingAssets, which is its folder here.</summary>
    public static void BytesInputTestScene(string input, string output)
    {
        Application.streamingAssetsPath = Path.GetDirectoryName(Path.GetFullPath(input));
        var test = control<BytesInputTest>("BytesInputTest");
        test.FileName = Path.GetFileName(input);
        test.ToCommand = test.gameObject.AddComponent<FfmpegBytesCommand>();
        // pipe:0 is ffmpeg's standard input, which is fed with the bytes given to AddInputBytes.
        // -c copy keeps the streams as they are, and ffmpeg picks the container from OUTPUT's
        // extension.
        test.ToCommand.Options = "-i pipe:0 -c copy \"" + output + "\"";
        test.gameObject.AddComponent<BackButton>();
    }

    /// <summary>OUTPUT is written under persistentDataPath, which is its folder here.</summary>
    public static void BytesOutputTestScene(string input, string output)
    {
        Application.persistentDataPath = Path.GetDirectoryName(Path.GetFullPath(output));
        var test = control<BytesOutputTest>("BytesOutputTest");
        test.FileName = Path.GetFileName(output);
        test.FromCommand = test.gameObject.AddComponent<FfmpegCommand>();
        // ffmpeg writes an MPEG-TS stream to pipe:1, its standard output, which FfmpegCommand
        // hands on through GetOutputBytes in pieces of at most 65536 bytes.
        test.FromCommand.Options = "-i \"" + input + "\" -c copy -f mpegts pipe:1";
        test.gameObject.AddComponent<BackButton>();
    }

    /// <summary>One typed line, on the loop's thread.</summary>
    public static void Handle(string line)
    {
        // The first space splits the verb from its text: "send hello world" gives send and "hello
        // world", and "esc" gives esc and an empty text.
        int space = line.IndexOf(' ');
        string verb = space < 0 ? line : line.Substring(0, space);
        string text = space < 0 ? "" : line.Substring(space + 1);
        // The client is looked up on every line because a scene load replaces it. With no client,
        // controls and settings are false, so every verb that needs them prints "not available".
        var ui = UnityEngine.Object.FindObjectOfType<ClientControlUI>();
        bool controls = ui != null && ui.ControlParent.activeSelf;
        bool settings = ui != null && ui.SettingParent.activeSelf;
        switch (verb)
        {
            case "esc": Input.Press(KeyCode.Escape); break;
            case "quit": Application.Quit(); break;
            case "say": DictationRecognizer.Hear(text); break;
            case "panel": if (usable(ui != null, null)) ui.OnClickBackPanel(); break;
            case "shot": if (usable(ui != null, null)) shot(ui, text); break;
            case "connect": if (usable(controls, ui?.ConnectButton)) ui.OnClickConnectButton(); break;
            // The field is filled before the send button is checked, so the text stays in the
            // field even when sending is refused.
            case "send": if (type(controls, ui?.MessageInputField, text) && usable(true, ui.SendMessageButton)) ui.OnClickSendMessageButton(); break;
            case "voice": if (usable(controls, ui?.VoiceInputButton)) ui.OnClickVoiceInputButton(); break;
            case "settings": if (usable(controls, ui?.SettingOpenButton)) ui.OnClickSettingOpenButton(); break;
            case "close": if (usable(settings, null)) ui.OnClickSettingPanel(); break;
            case "url": if (type(settings, ui?.HttpUrlInputField, text)) ui.OnChangedHttpUrl(text); break;
            case "anime4k":
                if (usable(settings, ui?.Anime4KToggle))
                {
                    // Any text but "on", such as "yes" or an empty text, turns the toggle off.
                    ui.Anime4KToggle.isOn = text == "on";
                    ui.OnChangedAnime4KToggle(ui.Anime4KToggle.isOn);
                }
                break;
            default: Console.WriteLine("unknown: " + line); break;
        }
    }

    private static bool usable(bool shown, Selectable control)
    {
        // A null control means there is no control to check, only whether its panel is shown, as
        // for panel, shot and close.
        if (shown && (control == null || control.interactable)) return true;
        Console.WriteLine("(not available now)");
        return false;
    }

    private static bool type(bool shown, TMP_InputField field, string text)
    {
        // When the field is refused, its text is left unchanged.
        if (!usable(shown, field)) return false;
        field.text = text;
        return true;
    }

    /// <summary>Writes the picture that a video renderer shows as a PPM file.</summary>
    private static void shot(ClientControlUI ui, string file)
    {
        // Select is lazy, so the Ffplay object's renderer is consulted only when the viewer's
        // renderer holds no texture.
        Texture texture = new[] { ui.RawVideo.TargetRenderer, ui.Ffplay.GetComponent<Renderer>() }
            .Select(r => r.material.mainTexture).FirstOrDefault(t => t != null);
        if (texture == null)
        {
            Console.WriteLine("no picture yet");
            return;
        }
        byte[] rgba = texture.GetRawTextureData();
        // BufferedStream gathers the many 3-byte writes, and disposing it flushes them to the
        // file.
        using (var stream = new BufferedStream(File.Create(file)))
        {
            stream.Write(Encoding.ASCII.GetBytes("P6\n" + texture.width + " " + texture.height + "\n255\n"));
            // PPM P6 stores RGB only, so each 4-byte RGBA pixel loses its alpha byte: a 2x1
            // texture's 8 bytes become bytes 0-2 and 4-6, written after the header "P6", "2 1",
            // "255".
            for (int i = 0; i < rgba.Length; i += 4) stream.Write(rgba, i, 3);
        }
        Console.WriteLine("shot: " + texture.width + "x" + texture.height + " picture written to " + file);
    }
}
