// The tests' harness: the example host run in this process, as a client or a server, and the
// example run as a separate server process for the other end of a connection.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiagLayer.Tests;

internal static class Hosts
{
    // A fresh game folder whose DiagLayer.cfg holds the given "Key = value" lines.
    internal static string Root(params string[] settings)
    {
        string root = Path.Combine(Path.GetTempPath(), "diaglayer-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
        File.WriteAllLines(Path.Combine(root, "BepInEx", "config", "DiagLayer.cfg"), new[] { "[Diagnostics]" }.Concat(settings));
        return root;
    }

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Starts the example in this process; what it prints goes to the returned log.
    internal static StringBuilder Start(params string[] args)
    {
        var log = new StringBuilder();
        Console.SetOut(TextWriter.Synchronized(new StringWriter(log)));
        Example.Host.Start(args);
        return log;
    }

    internal static StringBuilder Client(string root, int port, string name = "Ada", string id = "76561190000000001") =>
        Start("--root", root, "--client", "--connect", "127.0.0.1:" + port, "--name", name, "--id", id);

    // Runs frames until the condition holds; fails after the timeout.
    internal static void Until(Func<bool> condition, int seconds = 20)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
            Example.Host.Pump();
            Thread.Sleep(20);
        }
    }

    // Types a chat line and runs frames until the log holds the text.
    internal static void Type(StringBuilder log, string line, string expected)
    {
        Example.Host.Type(line);
        Until(() => Text(log).Contains(expected));
    }

    internal static string Text(StringBuilder log)
    {
        lock (log) return log.ToString();
    }

    internal static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;
}

// The example as a server in a process of its own, stopped by closing its input.
internal sealed class ServerProcess : IDisposable
{
    private readonly Process process;
    private readonly StringBuilder output = new();
    internal readonly string Root;
    internal readonly int Port = Hosts.FreePort();

    internal ServerProcess(params string[] settings)
    {
        Root = Hosts.Root(settings);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string arg in new[] { typeof(Example.Host).Assembly.Location, "--root", Root, "--server", "--port", Port.ToString() }) start.ArgumentList.Add(arg);
        process = Process.Start(start);
        process.OutputDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
        process.BeginOutputReadLine();
        Wait("listening");
    }

    internal string Output
    {
        get { lock (output) return output.ToString(); }
    }

    internal string Submissions => Path.Combine(Root, "BepInEx", "DiagLayer", "submissions");

    internal void Signal(string name) => Process.Start("kill", "-" + name + " " + process.Id).WaitForExit();

    internal void Wait(string text)
    {
        var clock = Stopwatch.StartNew();
        while (!Output.Contains(text))
        {
            Assert.True(clock.Elapsed.TotalSeconds < 20, "the server did not print " + text);
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        process.StandardInput.Close();
        if (!process.WaitForExit(10000)) process.Kill();
    }
}
