// Stand-in for the companion server (a program), which chats, speaks and animates a character and
// is not rebuilt: it answers each message with its own text, speaks it as a tone and shows a moving
// picture. Local mode serves named pipes mascot_pipe (16-bit mono PCM, 48 kHz) and
// mascot_image_pipe (512x512 RGBA, 30 frames a second); --remote serves an MPEG-TS stream of
// ffmpeg's test sources instead. Usage: Server [--port N] [--remote]
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;

public sealed class CompanionServer : IDisposable
{
    public const int DefaultPort = 55007;
    private const int VIDEO_SIZE = 512;
    private const int SAMPLE_RATE = 48000;
    private readonly HttpListener listener_ = new HttpListener();
    private readonly Stopwatch clock_ = Stopwatch.StartNew();
    private readonly List<IDisposable> pipes_ = new List<IDisposable>();
    private readonly bool remote_;
    private readonly int streamPort_;
    private volatile bool stopped_;
    private Process ffmpeg_;
    private string[] parts_ = new string[0];
    private int handed_;
    private double duration_, nextPartAt_, speakUntil_;

    public static void Main(string[] args)
    {
        int at = Array.IndexOf(args, "--port");
        int port = at >= 0 ? int.Parse(args[at + 1]) : DefaultPort;
        using var server = new CompanionServer(port, args.Contains("--remote"));
        Console.WriteLine("Companion server stand-in on http://localhost:" + port + (server.remote_ ? ", stream on tcp port " + server.streamPort_ : ", named pipes"));
        Thread.Sleep(Timeout.Infinite);
    }

    public CompanionServer(int port, bool remote)
    {
        remote_ = remote;
        listener_.Prefixes.Add("http://localhost:" + port + "/");
        listener_.Start();
        if (remote)
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            streamPort_ = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            background(stream);
        }
        else
        {
            background(() => servePipe("mascot_pipe", 0.01, audioBlock));
            background(() => servePipe("mascot_image_pipe", 1.0 / 30, videoFrame));
        }
        background(serve);
    }

    private static void background(ThreadStart start) => new Thread(start) { IsBackground = true }.Start();

    private double now => clock_.Elapsed.TotalSeconds;

    private void serve()
    {
        while (!stopped_)
        {
            HttpListenerContext context;
            try
            {
                context = listener_.GetContext();
            }
            catch (Exception) when (stopped_)
            {
                return;
            }
            object answer = null;
            try
            {
                lock (listener_)
                {
                    answer = context.Request.Url.AbsolutePath switch
                    {
                        "/get_tcp_url" => new { success = true, local = !remote_, protocol = "tcp", url = "", port = streamPort_ },
                        "/send_message" => send(JsonDocument.Parse(context.Request.InputStream).RootElement.GetProperty("message").GetString()),
                        "/recv_message" => receive(),
                        _ => null,
                    };
                }
            }
            catch (Exception e) when (e is JsonException || e is KeyNotFoundException || e is InvalidOperationException)
            {
                context.Response.StatusCode = 400;
            }
            if (answer == null && context.Response.StatusCode == 200) context.Response.StatusCode = 404;
            context.Response.ContentType = "application/json";
            if (answer != null) context.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(answer));
            context.Response.Close();
        }
    }

    /// <summary>
    /// Takes a message; its reply is its own text, handed out in up to three growing parts, the
    /// first of two text elements at least, since the client shows a one-element text at once.
    /// </summary>
    private object send(string message)
    {
        if (string.IsNullOrEmpty(message)) return new { success = false };
        var text = new StringInfo(message);
        int length = text.LengthInTextElements;
        parts_ = Enumerable.Range(1, 3).Select(i => text.SubstringByTextElements(0, Math.Min(length, Math.Max(2, (length * i + 2) / 3)))).Distinct().ToArray();
        handed_ = 0;
        duration_ = Math.Max(1.0, 0.1 * length);
        nextPartAt_ = now;
        return new { success = true };
    }

    /// <summary>The next part of the reply, 100 ms after the last; speaking starts with the first.</summary>
    private object receive()
    {
        if (handed_ >= parts_.Length || now < nextPartAt_) return new { success = false, finished = false };
        if (handed_ == 0) speakUntil_ = now + duration_;
        nextPartAt_ = now + 0.1;
        string message = parts_[handed_++];
        return new { success = true, message, start = 0.0, end = duration_, finished = handed_ == parts_.Length };
    }

    /// <summary>Writes next(tick) to each client of the pipe, one tick every interval seconds.</summary>
    private void servePipe(string name, double interval, Func<long, byte[]> next)
    {
        while (!stopped_)
        {
            using var pipe = new NamedPipeServerStream(name, PipeDirection.Out, 1);
            lock (pipes_) pipes_.Add(pipe);
            try
            {
                pipe.WaitForConnection();
                double start = now;
                for (long tick = 0; ; ++tick)
                {
                    pipe.Write(next(tick));
                    double wait = start + (tick + 1) * interval - now;
                    if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
                // The client has left, or the server stops.
            }
            lock (pipes_) pipes_.Remove(pipe);
        }
    }

    /// <summary>10 ms of sound: a 440 Hz tone while a reply is spoken, else silence.</summary>
    private byte[] audioBlock(long tick)
    {
        const int samples = SAMPLE_RATE / 100;
        var block = new byte[samples * 2];
        bool speaking = now < speakUntil_;
        for (int i = 0; i < samples; ++i)
        {
            double phase = 2 * Math.PI * 440 * (tick * samples + i) / SAMPLE_RATE;
            BinaryPrimitives.WriteInt16LittleEndian(block.AsSpan(i * 2), speaking ? (short)(8000 * Math.Sin(phase)) : (short)0);
        }
        return block;
    }

    /// <summary>A gradient that moves each frame, brighter in blue while a reply is spoken.</summary>
    private byte[] videoFrame(long tick)
    {
        var frame = new byte[VIDEO_SIZE * VIDEO_SIZE * 4];
        byte blue = now < speakUntil_ ? (byte)255 : (byte)64;
        for (int i = 0; i < frame.Length; i += 4)
        {
            int x = i / 4 % VIDEO_SIZE, y = i / 4 / VIDEO_SIZE;
            frame[i] = (byte)(x + tick * 4);
            frame[i + 1] = (byte)(y + tick * 2);
            frame[i + 2] = blue;
            frame[i + 3] = 255;
        }
        return frame;
    }

    /// <summary>ffmpeg's test picture and tone as MPEG-TS, to one client at a time.</summary>
    private void stream()
    {
        while (!stopped_)
        {
            ffmpeg_ = Process.Start("ffmpeg", "-nostdin -hide_banner -loglevel error -re -f lavfi -i testsrc=size=320x240:rate=30 -f lavfi -i sine=frequency=440:sample_rate=" + SAMPLE_RATE + " -c:v mpeg2video -c:a mp2 -f mpegts tcp://localhost:" + streamPort_ + "?listen=1");
            ffmpeg_.WaitForExit();
        }
    }

    public void Dispose()
    {
        if (stopped_) return;
        stopped_ = true;
        listener_.Close();
        lock (pipes_) pipes_.ForEach(p => p.Dispose());
        ffmpeg_?.Kill();
    }
}
