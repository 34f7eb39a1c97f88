using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;

// The launcher's steps share the current folder, the environment and port 3010.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FuzeDroneLauncher.Tests;

// Calls the launcher's own private steps, as Main does.
internal static class Launcher
{
    private static readonly Type Program = Type.GetType("FuzeDroneLauncher.Program, FuzeDroneLauncher", throwOnError: true)!;

    public static readonly Action<string, int?> Report = (_, _) => { };

    public static object? Call(string method, params object[] arguments)
    {
        try
        {
            return Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments);
        }
        catch (TargetInvocationException ex)
        {
            ExceptionDispatchInfo.Capture(ex.InnerException!).Throw();
            throw;
        }
    }
}

// A temporary working folder that is also this user's LocalApplicationData, as Mono reads it.
internal sealed class WorkingFolder : IDisposable
{
    private readonly string _previousDirectory = Environment.CurrentDirectory;

    public WorkingFolder()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.CurrentDirectory = Root;
    }

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "fuze-drone-test-" + Guid.NewGuid().ToString("N"));

    public string InstallRoot => Path.Combine(Root, "TALREDEX", "Fuze Drone Launcher");

    public string SystemFiles => Path.Combine(InstallRoot, "Auto Drone Log", "SystemFiles");

    public void Dispose()
    {
        Environment.CurrentDirectory = _previousDirectory;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Directory.Delete(Root, recursive: true);
    }
}
