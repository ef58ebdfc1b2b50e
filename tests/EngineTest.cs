using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

// The engine stand-in is one process-wide loop, as Unity is.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test has its own persistentDataPath; at its end the scene is destroyed, then the server
/// stand-in that it started stops.
/// </summary>
public abstract class EngineTest : IDisposable
{
    protected readonly string folder_ = Directory.CreateTempSubdirectory().FullName;
    private CompanionServer server_;

    protected EngineTest()
    {
        Application.persistentDataPath = folder_;
    }

    public void Dispose()
    {
        quit();
        server_?.Dispose();
    }

    /// <summary>Quits the scene, as at the end of a run.</summary>
    protected static void quit()
    {
        Application.Quit();
        Engine.Run();
    }

    protected CompanionServer serve(int port, bool remote = false)
    {
        return server_ = new CompanionServer(port, remote);
    }

    protected static int freePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Runs ffmpeg or ffprobe and returns what it wrote to its standard output.</summary>
    protected static string run(string program, string arguments, Stream output = null)
    {
        var process = Process.Start(new ProcessStartInfo(program, "-v error " + arguments) { RedirectStandardOutput = true });
        string text = "";
        if (output != null) process.StandardOutput.BaseStream.CopyTo(output);
        else text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return text;
    }
}
