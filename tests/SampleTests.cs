/*
 * Builds the FfmpegUnity sample scenes through Player on a 12-frame 64x48 test video that ffmpeg
 * writes into the test's folder. Each test waits on the engine loop until its command finishes. It
 * then checks the output by counting frames with ffprobe or by comparing bytes with a direct
 * ffmpeg run.
 */
using System.IO;
using System.Linq;
using FfmpegUnity;
using FfmpegUnity.Sample;
using UnityEngine;
using Xunit;

/// <summary>The FfmpegUnity sample scenes, as the player builds them, on a video made by ffmpeg.</summary>
public class SampleTests : EngineTest
{
    private const int FRAMES = 12;

    private string video()
    {
        string path = Path.Combine(folder_, "input.mp4");
        run("ffmpeg", "-f lavfi -i testsrc=size=64x48:rate=10 -frames:v " + FRAMES + " -movflags +faststart \"" + path + "\"");
        return path;
    }

    private static int frames(string path)
    {
        // Prints only the number of decoded frames in the first video stream.
        return int.Parse(run("ffprobe", "-count_frames -select_streams v:0 -show_entries stream=nb_read_frames -of csv=p=0 \"" + path + "\""));
    }

    [Fact]
    public void BatchTextureCopiesEveryFrame()
    {
        string output = Path.Combine(folder_, "output.mp4");
        Player.BatchTextureScene(video(), output);
        var read = Object.FindObjectOfType<FfmpegGetTexturePerFrameCommand>();
        var write = Object.FindObjectOfType<FfmpegWriteFromTexturesCommand>();

        Assert.True(Engine.Run(() => read.IsEOF && !write.IsRunning, 30));
        Assert.Equal(FRAMES, frames(output));
    }

    [Fact]
    public void BytesInputTestFeedsFfmpegUntilEscapeStopsItAndQuits()
    {
        string output = Path.Combine(folder_, "output.mp4");
        Player.BytesInputTestScene(video(), output);
        var command = Object.FindObjectOfType<FfmpegBytesCommand>();
        int count = 0;
        // Runs 121 passes of the loop while ffmpeg is fed.
        Engine.Run(() => ++count > 120);
        Assert.True(command.IsRunning);

        Engine.Post(() => Input.Press(KeyCode.Escape));
        // Escape goes through the loop, and the scene's back button must stop the command and
        // quit.
        Assert.False(Engine.Run(null, 20));
        Assert.Null(Object.FindObjectOfType<BackButton>());
        Assert.False(command.IsRunning);
        // Decoding the whole file checks that it is complete; run asserts exit code 0.
        run("ffmpeg", "-i \"" + output + "\" -f null -");
        Assert.Equal(FRAMES, frames(output));
    }

    [Fact]
    public void BytesOutputTestSavesWhatFfmpegWrote()
    {
        string output = Path.Combine(folder_, "output.ts");
        Player.BytesOutputTestScene(video(), output);
        var command = Object.FindObjectOfType<FfmpegCommand>();

        Assert.True(Engine.Run(() => File.Exists(output), 20));
        var expected = new MemoryStream();
        // Runs ffmpeg with the command's own options and captures its standard output, which the
        // saved file must match byte for byte.
        run("ffmpeg", command.Options, expected);
        Assert.Equal(expected.ToArray(), File.ReadAllBytes(output));
    }
}
