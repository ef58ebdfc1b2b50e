/*
 * Runs the client scene by typing lines that Player handles and polls it with Engine.Run, which
 * takes an optional time limit; a test fails when Run returns false. Most tests start a
 * CompanionServer on a free port. The server echoes each message back in growing parts and,
 * without --remote, sends 512x512 frames over named pipes. Settings persist in the test's own
 * persistentDataPath, so they survive quit() within one test.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MascotGirlClient;
using UnityCommandLineParser;
using UnityEngine;
using Xunit;

/// <summary>What the client does, through the scene and the typed lines that the player joins.</summary>
public class ClientTests : EngineTest
{
    /// <summary>Starts the client scene and types the lines once its Start has run.</summary>
    private static ClientControlUI client(params string[] lines)
    {
        ClientControlUI ui = Player.Client();
        // Lets one pass of the loop run so that Start has run before any line is typed.
        Engine.Run(() => true);
        foreach (string line in lines) Player.Handle(line);
        return ui;
    }

    private static ClientControlUI connected(int port)
    {
        ClientControlUI ui = client("settings", "url http://localhost:" + port, "close", "connect");
        // Local connections use RawVideo on the pipes and remote ones use Ffplay on the TCP
        // stream, so either running counts as connected.
        Assert.True(Engine.Run(() => ui.RawVideo.IsRunning || ui.Ffplay.IsRunning, 10));
        return ui;
    }

    private static Texture shown(Renderer renderer, double seconds)
    {
        // The result of Run is ignored, so on timeout a null texture is returned for the caller's
        // assertions to reject.
        Engine.Run(() => renderer.material.mainTexture != null, seconds);
        return renderer.material.mainTexture;
    }

    [Fact]
    public void ConnectLocalShowsTheMovingPictureUpscaledToTheScreenHeight()
    {
        int port = freePort();
        CompanionServer server = serve(port);
        ClientControlUI ui = connected(port);

        Texture texture = shown(ui.RawVideo.TargetRenderer, 5);
        Assert.IsType<RenderTexture>(texture);
        // The server sends 512-pixel frames; with Anime4K on by default they come out as a
        // 1080-square RenderTexture, unlike the 512-high Texture2D in the settings test.
        Assert.Equal((1080, 1080), (texture.width, texture.height));
        byte[] before = texture.GetRawTextureData();
        // The server shifts red by 4 and green by 2 each tick at 30 ticks a second, so about six
        // new frames arrive in 0.2 s and the data must differ.
        Engine.Run(null, 0.2);
        Assert.NotEqual(before, texture.GetRawTextureData());
        Assert.False(ui.ConnectButton.interactable);

        // Closing the server disposes its pipes; the client must notice this and enable connecting
        // again.
        server.Dispose();
        Assert.True(Engine.Run(() => ui.ConnectButton.interactable, 5));
    }

    [Fact]
    public void LocalSoundIsPaddedWithSilenceAndStopsWhileThePipeIsQuiet()
    {
        // With no server running, the test holds the only instance of mascot_pipe itself and feeds
        // RawAudio by hand.
        using var pipe = new NamedPipeServerStream("mascot_pipe", PipeDirection.Out, 1);
        var audio = new GameObject("RawAudio").AddComponent<RawAudio>();
        Task connecting = pipe.WaitForConnectionAsync();
        audio.StartPlayer();
        connecting.Wait();
        // One 16-bit little-endian sample: 0x4000 is 16384, and 16384 / 32768 gives 0.5.
        pipe.Write(new byte[] { 0x00, 0x40 });

        var data = new float[4];
        MethodInfo play = typeof(RawAudio).GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.NonPublic);
        // Bytes may not have arrived yet, so the filter is called with two channels until the
        // first value is non-zero, for up to 5 s.
        Assert.True(Task.Run(() =>
        {
            while (data[0] == 0) play.Invoke(audio, new object[] { data, 2 });
        }).Wait(5000));
        // The one mono sample fills both channels of the first frame, and the second frame is
        // padded with silence.
        Assert.Equal(new[] { 0.5f, 0.5f, 0f, 0f }, data);
        // Destroying must finish within 5 s, although the pipe stays open and sends nothing.
        Assert.True(Task.Run(() => Object.Destroy(audio)).Wait(5000));
    }

    [Fact]
    public void ConnectNetworkPlaysTheStreamUpscaledAndItsSound()
    {
        int port = freePort();
        serve(port, true);
        ClientControlUI ui = connected(port);

        Texture texture = shown(ui.Ffplay.GetComponent<Renderer>(), 15);
        Assert.IsType<RenderTexture>(texture);
        // The 240-line ffmpeg test stream is upscaled; only the height is checked.
        Assert.Equal(1080, texture.height);
        Player.Handle("send hi");
        Assert.True(Engine.Run(() => ui.SendMessageButton.interactable, 10));
        Assert.Equal("hi", ui.MessageText.text);
    }

    [Fact]
    public void SendRevealsEachReplyBitByBitOnceTheVoiceIsHeardThenGivesTheControlsBack()
    {
        int port = freePort();
        serve(port);
        ClientControlUI ui = connected(port);

        foreach (string message in new[] { "hello there", "second one" })
        {
            // Records the text shown before sending, so each later entry is a change the client
            // made.
            Engine.Run(null, 0.5);
            var texts = new List<string> { ui.MessageText.text };
            Player.Handle("send " + message);
            Assert.False(ui.SendMessageButton.interactable);
            Assert.True(Engine.Run(() =>
            {
                // Until the voice is heard, no reply text may show.
                if (ui.IsAudioWait) Assert.Equal("", ui.MessageText.text);
                if (texts.LastOrDefault() != ui.MessageText.text) texts.Add(ui.MessageText.text);
                return ui.SendMessageButton.interactable;
            }, 10));
            Assert.Equal(message, ui.MessageText.text);
            // The server splits "hello there" (11 elements) into prefixes of (11·i+2)/3 elements:
            // 4, 8 and 11, so three non-empty steps are expected.
            Assert.True(texts.Skip(1).Count(t => t != "") >= 3);
            // Every step must be a prefix of the message.
            Assert.All(texts.Skip(1), t => Assert.StartsWith(t, message));
            Assert.Equal("", ui.MessageInputField.text);
        }
    }

    [Fact]
    public void ErrorsAreLoggedAndGiveTheControlsBack()
    {
        int port = freePort();
        CompanionServer server = serve(port);
        ClientControlUI ui = client("settings", "url http://localhost:" + port, "close");
        var log = new StringWriter();
        TextWriter error = System.Console.Error;
        // Console.Error is captured to read the client's log; the finally block restores it.
        System.Console.SetError(log);
        try
        {
            // An empty message gets success false from the server.
            Player.Handle("send");
            Assert.True(Engine.Run(() => ui.SendMessageButton.interactable, 5));
            Assert.Contains("Response error.", log.ToString());

            // With the listener closed, the next request cannot connect.
            server.Dispose();
            Player.Handle("send hello");
            Assert.True(Engine.Run(() => ui.SendMessageButton.interactable, 5));
            Assert.Contains("Connection refused", log.ToString());
        }
        finally
        {
            System.Console.SetError(error);
        }
    }

    [Fact]
    public void VoiceInputSendsWhatIsHeardAndListensAgainAfterTheReply()
    {
        int port = freePort();
        serve(port);
        ClientControlUI ui = connected(port);

        Player.Handle("voice");
        Assert.False(ui.SendMessageButton.interactable);
        foreach (string phrase in new[] { "good morning", "again" })
        {
            Player.Handle("say " + phrase);
            Assert.True(Engine.Run(() => ui.MessageText.text == phrase, 10));
            // The send button stays disabled because voice input listens again after each reply.
            Assert.False(ui.SendMessageButton.interactable);
        }
    }

    [Fact]
    public void SettingsPanelSavesTheAddressAndAnime4KForTheNextStart()
    {
        int port = freePort();
        serve(port);
        ClientControlUI ui = client("settings");
        Assert.True(ui.SettingParent.activeSelf);
        Player.Handle("url http://localhost:" + port + "/");
        Player.Handle("anime4k off");
        Player.Handle("close");
        Assert.False(ui.SettingParent.activeSelf);

        // Ends the scene so the next one loads the saved settings.
        quit();
        ui = client("connect");
        Assert.Equal("http://localhost:" + port + "/", ui.HttpUrlInputField.text);
        Assert.False(ui.Anime4KToggle.isOn);
        Texture texture = shown(ui.RawVideo.TargetRenderer, 10);
        // With Anime4K off, the raw 512-pixel frame is shown without upscaling.
        Assert.IsType<Texture2D>(texture);
        Assert.Equal(512, texture.height);
    }

    [Fact]
    public void BackPanelHidesAndShowsTheControls()
    {
        ClientControlUI ui = client("panel");
        Assert.False(ui.ControlParent.activeSelf);
        Player.Handle("panel");
        Assert.True(ui.ControlParent.activeSelf);
    }

    [Fact]
    public void EmptyAddressAndStartLocalConnectToTheDefaultAddress()
    {
        serve(CompanionServer.DefaultPort);
        ClientControlUI ui = client("settings", "url ", "close", "connect");
        Assert.True(Engine.Run(() => ui.RawVideo.IsRunning, 10));

        // Saves an address where nothing listens, so the start-local run below must ignore it.
        quit();
        client("settings", "url http://localhost:" + freePort(), "close");
        quit();
        CommandLineParser.Run(new[] { "-start_local" }, typeof(ClientControlUI).Assembly);
        try
        {
            ui = client();
            Assert.True(Engine.Run(() => ui.RawVideo.IsRunning, 10));
        }
        finally
        {
            // The flag set by the parser is static and would outlive this test, so it is cleared
            // here.
            typeof(ClientControlUI).GetField("startLocal_", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }
    }
}
