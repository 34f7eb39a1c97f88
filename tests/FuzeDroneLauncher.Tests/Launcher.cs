using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Xunit;

// The launcher's steps share the current folder, the environment and port 3010.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FuzeDroneLauncher.Tests;

// Calls the launcher's own private steps, as Main does.
internal static class Launcher
{
    /// <summary>
    /// Resolved when the class loads. If the launcher assembly cannot be loaded, every test fails.
    /// </summary>
    private static readonly Type Program = Type.GetType("FuzeDroneLauncher.Program, FuzeDroneLauncher", throwOnError: true)!;

    /// <summary>
    /// Discards all progress messages.
    /// </summary>
    public static readonly Action<string, int?> Report = (_, _) => { };

    public static object? Call(string method, params object[] arguments)
    {
        try
        {
            // Finds only non-public static methods. Arguments must match the parameter list
            // exactly, because Invoke fills in no defaults.
            return Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments);
        }
        catch (TargetInvocationException ex)
        {
            // Rethrows the launcher's own exception with its stack, so Assert.Throws sees that
            // type and not TargetInvocationException. The throw below is never reached.
            ExceptionDispatchInfo.Capture(ex.InnerException!).Throw();
            throw;
        }
    }
}

// A temporary working folder that is also this user's LocalApplicationData, as Mono reads it.
internal sealed class WorkingFolder : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor, so these hold the values from before the
    /// changes. Dispose restores them.
    /// </summary>
    private readonly string _previousDirectory = Environment.CurrentDirectory;
    private readonly string _previousPath = Environment.GetEnvironmentVariable("PATH")!;

    public WorkingFolder()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.CurrentDirectory = Root;
    }

    /// <summary>
    /// A GUID in "N" form makes the folder unique for each test.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "fuze-drone-test-" + Guid.NewGuid().ToString("N"));

    public string InstallRoot => Path.Combine(Root, "TALREDEX", "Fuze Drone Launcher");

    public string SystemFiles => Path.Combine(InstallRoot, "Auto Drone Log", "SystemFiles");

    /// <summary>
    /// On Unix "X:\..." is not rooted and backslash is no separator, so this is one folder name
    /// under Root.
    /// </summary>
    public string Share => Path.Combine(Root, @"X:\TALREDEX\SHARE\PD-Drone Logs\PD-Drone Logs-EOD");

    // stubs/fuze lays out the X: share and puts the browser, which writes browser-page.html here, on PATH.
    public void LayOutStandIns()
    {
        var fuze = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/fuze"));
        using (var setup = Process.Start(new ProcessStartInfo("bash", $"\"{fuze}\"") { UseShellExecute = false, WorkingDirectory = Root })!)
        {
            setup.WaitForExit();
        }

        // ':' is the Unix PATH separator. Prepending puts the stub browser ahead of any real one.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, ".fuze-browser") + ":" + _previousPath);
    }

    public string WaitForBrowserPage()
    {
        var page = Path.Combine(Root, "browser-page.html");
        // Waits at most 40 × 250 ms = 10 s. The extra 250 ms lets the stub finish writing. A page
        // still missing makes ReadAllText throw.
        for (var i = 0; i < 40 && !File.Exists(page); i++) Thread.Sleep(250);
        Thread.Sleep(250);
        var text = File.ReadAllText(page);
        // Deleted so the next wait sees only a newly written page.
        File.Delete(page);
        return text;
    }

    // Stops the Drone Log server that a launch started from this folder and waits until port 3010 is free.
    public void StopServer()
    {
        foreach (var process in Process.GetProcessesByName("node"))
        {
            try
            {
                // Kills only node processes whose executable lies under Root. Other node processes
                // are left running.
                if (process.MainModule!.FileName.StartsWith(Root, StringComparison.Ordinal)) process.Kill();
            }
            catch (Exception)
            {
                // Ended meanwhile, or not this user's to read: not a server that this folder started.
            }
        }

        // Waits up to 10 s and does not fail if the port still answers.
        for (var i = 0; i < 40 && PortAnswers(); i++) Thread.Sleep(250);
    }

    private static bool PortAnswers()
    {
        try
        {
            using var client = new TcpClient("127.0.0.1", 3010);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        // Stops the server first, so the port is free for the next test.
        StopServer();
        Environment.SetEnvironmentVariable("PATH", _previousPath);
        Environment.CurrentDirectory = _previousDirectory;
        // Null removes the variable rather than restoring an earlier value.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Directory.Delete(Root, recursive: true);
    }
}
