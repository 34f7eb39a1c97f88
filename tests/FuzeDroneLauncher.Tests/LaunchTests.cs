using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace FuzeDroneLauncher.Tests;

public class LaunchTests
{
    /// <summary>
    /// Reads from the server that Launch started on loopback port 3010; WebClient throws if nothing
    /// answers.
    /// </summary>
    private static string Get(string path)
    {
        using var client = new WebClient();
        return client.DownloadString("http://127.0.0.1:3010" + path);
    }

    [Fact]
    public void LaunchTakesUpTheXDriveCopyStartsTheServerAndOpensIt()
    {
        using var folder = new WorkingFolder();
        folder.LayOutStandIns();
        Launcher.Call("Install", Launcher.Report);
        var signature = Path.Combine(folder.InstallRoot, "network-source.sha256");
        var localPage = Path.Combine(folder.SystemFiles, "public", "index.html");

        Launcher.Call("Launch", Launcher.Report);

        Assert.Contains("PD-Drone Logs-EOD", Get("/api/config"));
        Assert.Contains("Auto Drone Log", folder.WaitForBrowserPage());
        // The signature after the first copy, used to tell whether a later launch copied again.
        var copied = File.ReadAllText(signature);

        // Nothing changed on X:, so nothing is copied over the local copy.
        File.WriteAllText(localPage, "left alone");
        Launcher.Call("Launch", Launcher.Report);
        Assert.Equal("left alone", folder.WaitForBrowserPage());
        Assert.Equal(copied, File.ReadAllText(signature));

        // A change on X: is copied and served once the old server has stopped.
        File.WriteAllText(Path.Combine(folder.Share, "Auto Drone Log", "SystemFiles", "public", "index.html"), "updated on X:");
        // Kills node processes started from this folder and waits for port 3010 to be free, so the
        // next Launch starts a fresh server.
        folder.StopServer();
        Launcher.Call("Launch", Launcher.Report);
        Assert.Equal("updated on X:", folder.WaitForBrowserPage());
        Assert.NotEqual(copied, File.ReadAllText(signature));
    }

    [Fact]
    public void LaunchStopsWithTheReasonWhenItCannotStart()
    {
        using var folder = new WorkingFolder();
        // Runs Launch and asserts exception type T with a message that begins with reason, so
        // later detail in the message is allowed.
        void Refused<T>(string reason) where T : Exception =>
            Assert.StartsWith(reason, Assert.Throws<T>(() => Launcher.Call("Launch", Launcher.Report)).Message);

        // Each step supplies the previous missing precondition, so the next check is reached: not
        // installed, then no share, then no app folder, then a busy port.
        Refused<InvalidOperationException>("The Drone Log launcher is not installed");

        Launcher.Call("Install", Launcher.Report);
        Refused<DirectoryNotFoundException>("The Bomb Squad X drive is not connected.");

        Directory.CreateDirectory(folder.Share);
        Refused<DirectoryNotFoundException>("The current Drone Log application folder was not found on X:.");

        folder.LayOutStandIns();
        // Holds port 3010 on loopback so Launch finds it taken; finally frees it so Dispose's wait
        // for the port does not stall.
        var other = new TcpListener(IPAddress.Loopback, 3010);
        other.Start();
        try
        {
            Refused<InvalidOperationException>("Port 3010 is already being used by another program.");
        }
        finally
        {
            other.Stop();
        }
    }
}
