using System;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace FuzeDroneLauncher.Tests;

// Calls the launcher's own private steps, as Main does.
internal static class Launcher
{
    private static readonly Type Program = Type.GetType("FuzeDroneLauncher.Program, FuzeDroneLauncher", throwOnError: true)!;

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
