/*
 * Calls the launcher's private install and hardening steps by reflection, each test inside its own
 * WorkingFolder. The first test checks that the embedded package passes its own check. The second
 * checks what Install leaves behind: a server bound to loopback, a config with the share target
 * and app name, the launcher exe, and a current-user fuze-drone protocol handler. The third checks
 * that hardening keeps a single network target and throws on a server.js it does not recognise.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using Microsoft.Win32;
using Xunit;

namespace FuzeDroneLauncher.Tests;

public class InstallTests
{
    [Fact]
    public void EmbeddedPackagePassesItsCheck()
    {
        Launcher.Call("VerifyEmbeddedPackage");
    }

    [Fact]
    public void InstallLeavesTheHardenedRuntimeAndRegistersTheProtocol()
    {
        using var folder = new WorkingFolder();
        var signature = Path.Combine(folder.InstallRoot, "network-source.sha256");
        Directory.CreateDirectory(folder.InstallRoot);
        // A signature left from before the install; the last assertion expects Install to delete
        // it.
        File.WriteAllText(signature, "quick-v2:from-before");

        Launcher.Call("Install", Launcher.Report);

        Assert.Contains("app.listen(PORT, '127.0.0.1', () =>", File.ReadAllText(Path.Combine(folder.SystemFiles, "server.js")));
        using var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder.SystemFiles, "config.json")));
        Assert.Equal(@"X:\TALREDEX\SHARE\PD-Drone Logs\PD-Drone Logs-EOD", config.RootElement.GetProperty("targetNetworkPath").GetString());
        Assert.Equal("Auto Drone Log", config.RootElement.GetProperty("appName").GetString());
        var installedExe = Path.Combine(folder.InstallRoot, "FuzeDroneLauncher.exe");
        Assert.Equal("FuzeDroneLauncher", AssemblyName.GetAssemblyName(installedExe).Name);
        // The handler must start the installed copy with the URL as its one quoted argument, not
        // the test runner's copy.
        using var command = Registry.CurrentUser.OpenSubKey(@"Software\Classes\fuze-drone\shell\open\command")!;
        Assert.Equal($"\"{installedExe}\" \"%1\"", command.GetValue(null));
        Assert.False(File.Exists(signature));
    }

    [Fact]
    public void HardeningKeepsOneTargetAndRefusesAnUnknownServerLayout()
    {
        using var folder = new WorkingFolder();
        Launcher.Call("Install", Launcher.Report);
        var server = Path.Combine(folder.SystemFiles, "server.js");
        var configPath = Path.Combine(folder.SystemFiles, "config.json");
        // A differently cased TargetNetworkPath key with another target; after hardening,
        // "Elsewhere" must be gone and only one key must remain, compared case-insensitively.
        File.WriteAllText(configPath, "{ \"TargetNetworkPath\": \"D:\\\\Elsewhere\", \"appName\": \"Auto Drone Log\" }");

        Launcher.Call("HardenRuntimeAndSetNetworkTarget");

        var config = File.ReadAllText(configPath);
        Assert.DoesNotContain("Elsewhere", config);
        Assert.Single(JsonDocument.Parse(config).RootElement.EnumerateObject(), x => x.Name.ToLowerInvariant() == "targetnetworkpath");

        // A server.js without the expected listen call must raise InvalidDataException rather than
        // be left as it is.
        File.WriteAllText(server, "require('http').createServer().listen(3010);");
        var refused = Assert.Throws<InvalidDataException>(() => Launcher.Call("HardenRuntimeAndSetNetworkTarget"));
        Assert.Contains("server layout changed", refused.Message);
    }
}
