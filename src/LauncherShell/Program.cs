/*
 * Installs, checks and launches a local Node-based log application from a small Windows Forms
 * shell. Main picks one of three modes from its arguments. A silent mode checks the embedded
 * package. Install copies this executable into the per-user install folder, unpacks the embedded
 * zip, patches the server and config, registers a URL scheme and adds a Start menu shortcut.
 * Launch syncs from the network copy when its signature changed, patches again, starts node.exe if
 * the health probe fails and then opens the local page in the browser. Install and launch work
 * runs on a worker thread behind a progress form, and any exception ends in one error message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FuzeDroneLauncher;

internal static class Program
{
    private const string Protocol = "fuze-drone";
    private const string LaunchUri = "fuze-drone://launch";
    private const string AppFolderName = "Fuze Drone Launcher";
    private const string EmbeddedPackage = "FuzeDroneLauncher.Auto_Drone_Log.zip";
    private const string ExpectedPackageSha256 = "628AC6DDD61153DD61DDF9C603A05F7FCF4D38BD9CADEA4590BA20D671439CA6";
    private const string NetworkDataPath = @"X:\TALREDEX\SHARE\PD-Drone Logs\PD-Drone Logs-EOD";
    private const string LocalUrl = "http://127.0.0.1:3010";
    /// <summary>
    /// Prefix on every stored signature, so a stored value from a different prefix never matches
    /// and forces one resync.
    /// </summary>
    private const string SourceSignatureVersion = "quick-v2:";
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session, so launches within one
    /// session share it.
    /// </summary>
    private const string LaunchMutexName = @"Local\TALREDEX.FuzeDroneLauncher.Launch";

    /// <summary>
    /// Every install path derives from the per-user local application data folder, so no elevation
    /// is needed and each Windows account gets its own copy.
    /// </summary>
    private static string InstallRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALREDEX", AppFolderName);

    private static string InstalledExe => Path.Combine(InstallRoot, "FuzeDroneLauncher.exe");
    private static string RuntimeRoot => Path.Combine(InstallRoot, "Auto Drone Log");
    private static string SystemFiles => Path.Combine(RuntimeRoot, "SystemFiles");
    private static string NetworkAppRoot => Path.Combine(NetworkDataPath, "Auto Drone Log");
    /// <summary>
    /// Holds the signature of the last network copy that was synchronized; Launch compares against
    /// it, and Install deletes it.
    /// </summary>
    private static string SourceSignatureFile => Path.Combine(InstallRoot, "network-source.sha256");

    /// <summary>
    /// Windows Forms needs the single-threaded apartment on its UI thread.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        try
        {
            // Taken only for exactly one argument; with extra arguments this mode is skipped.
            if (args.Length == 1 && string.Equals(args[0], "--verify-package-silent", StringComparison.OrdinalIgnoreCase))
            {
                VerifyEmbeddedPackage();
                return;
            }

            // No arguments, as when the setup file is opened directly, also means install, and
            // --install anywhere in the list wins over a launch argument.
            if (args.Length == 0 || args.Any(x => string.Equals(x, "--install", StringComparison.OrdinalIgnoreCase)))
            {
                RunWithProgress("Installing Fuze Drone Launcher", Install);

                MessageBox.Show(
                    "Fuze Drone Launcher is installed for this Windows account.\n\nUse Launch Drone Log inside Fuze for daily access. Generated PDFs and the master Excel index will continue to be written to:\n\nX:\\TALREDEX\\SHARE\\PD-Drone Logs\\PD-Drone Logs-EOD",
                    "Installation complete",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                return;
            }

            // Launch needs exactly one argument, either --launch or the bare scheme URI that the
            // registered command passes as %1.
            if (args.Length == 1 && IsApprovedLaunchArgument(args[0]))
            {
                // The named mutex stops a second protocol activation from syncing and starting the
                // server while the first is still running.
                using var singleInstance = new Mutex(initiallyOwned: false, LaunchMutexName);
                var owns = false;

                try
                {
                    try
                    {
                        // A zero timeout makes this a try-acquire, so a second launcher reports
                        // and exits instead of queuing.
                        owns = singleInstance.WaitOne(0);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex means the previous holder exited without releasing
                        // it; ownership still passes to this caller, so this instance proceeds.
                        owns = true;
                    }

                    if (!owns)
                    {
                        MessageBox.Show(
                            "The Drone Log is already starting. Please wait; it will open automatically.",
                            AppFolderName,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                        return;
                    }

                    RunWithProgress("Starting Drone Log", Launch);
                }
                finally
                {
                    // ReleaseMutex throws when the caller does not own the mutex, hence the guard.
                    if (owns)
                    {
                        singleInstance.ReleaseMutex();
                    }
                }

                return;
            }

            // Every other argument shape lands here and is shown through the catch below.
            throw new InvalidOperationException("Fuze sent an unrecognized Drone Log request. Nothing was opened.");
        }
        catch (Exception ex)
        {
            // Failures from every mode, including those rethrown by RunWithProgress, surface only
            // as their message text.
            MessageBox.Show(ex.Message, AppFolderName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Accepts --launch, or an absolute URI whose scheme and host match with no query, fragment or
    /// path beyond a root slash. For example the launch URI with a trailing slash passes, while
    /// adding ?x=1 or /extra fails.
    /// </summary>
    private static bool IsApprovedLaunchArgument(string argument)
    {
        if (string.Equals(argument, "--launch", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return Uri.TryCreate(argument, UriKind.Absolute, out var uri)
               && string.Equals(uri.Scheme, Protocol, StringComparison.OrdinalIgnoreCase)
               && string.Equals(uri.Host, "launch", StringComparison.OrdinalIgnoreCase)
               && string.IsNullOrEmpty(uri.Query)
               && string.IsNullOrEmpty(uri.Fragment)
               && uri.AbsolutePath is "" or "/";
    }

    /// <summary>
    /// Order matters here. A running server is stopped before the runtime is overwritten, and
    /// patching runs after extraction because extraction restores the package's unpatched server.js
    /// and config.json.
    /// </summary>
    private static void Install(Action<string, int?> report)
    {
        report("Preparing the one-time Windows launcher...", null);

        Directory.CreateDirectory(InstallRoot);
        var currentExe = Environment.ProcessPath
            ?? throw new InvalidOperationException("Windows could not locate the setup file.");

        // Skips the copy when already running from the install location, so a reinstall from the
        // installed copy does not copy the running file onto itself.
        if (!Path.GetFullPath(currentExe).Equals(Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(currentExe, InstalledExe, overwrite: true);
        }

        report("Installing the bundled Drone Log application...", 0);
        // Stops a healthy server first so that extraction can overwrite files the running node.exe
        // may hold.
        StopKnownLocalServerForUpdate();
        ExtractRuntimePackage(report);

        // A fresh package install forces the next launch to synchronize from the network copy.
        if (File.Exists(SourceSignatureFile)) File.Delete(SourceSignatureFile);

        report("Securing the local service and keeping records on X:...", 96);
        HardenRuntimeAndSetNetworkTarget();
        RegisterProtocol();
        CreateStartMenuShortcut();
        report("Installation complete.", 100);
    }

    /// <summary>
    /// Hash check, then a presence check of the four runtime entries, all in memory and without
    /// writing to disk. Throws on the first failure and returns quietly otherwise.
    /// </summary>
    private static void VerifyEmbeddedPackage()
    {
        using var source = OpenPackage();
        using var memory = new MemoryStream();
        source.CopyTo(memory);
        // The whole resource is buffered so the same bytes that were hashed are then read as the
        // archive.
        var hash = Convert.ToHexString(SHA256.HashData(memory.ToArray()));
        if (!hash.Equals(ExpectedPackageSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The bundled Drone Log package did not pass its safety check. Re-download the installer from Fuze.");
        }

        memory.Position = 0;
        using var archive = new ZipArchive(memory, ZipArchiveMode.Read);
        // Backslashes are normalised so entries stored with either separator match the
        // forward-slash list.
        var entries = archive.Entries.Select(x => x.FullName.Replace('\\', '/')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var required = new[]
        {
            "Auto Drone Log/SystemFiles/node.exe",
            "Auto Drone Log/SystemFiles/server.js",
            "Auto Drone Log/SystemFiles/config.json",
            "Auto Drone Log/SystemFiles/public/index.html"
        };

        if (required.Any(x => !entries.Contains(x)))
        {
            throw new InvalidDataException("The bundled Drone Log application is incomplete.");
        }
    }

    /// <summary>
    /// GetManifestResourceStream returns null when no resource has that name; this turns that into
    /// an exception.
    /// </summary>
    private static Stream OpenPackage() =>
        typeof(Program).Assembly.GetManifestResourceStream(EmbeddedPackage)
        ?? throw new InvalidDataException("The Drone Log application package is missing from this installer.");

    /// <summary>
    /// Extracts into a uniquely named staging folder, validates it, then copies it over the runtime
    /// folder, so an incomplete archive is rejected before the installed runtime is touched.
    /// Progress maps extraction onto 0–90 and the final copy onto 90–95.
    /// </summary>
    private static void ExtractRuntimePackage(Action<string, int?> report)
    {
        using var source = OpenPackage();
        using var memory = new MemoryStream();
        source.CopyTo(memory);

        var hash = Convert.ToHexString(SHA256.HashData(memory.ToArray()));
        if (!hash.Equals(ExpectedPackageSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The Drone Log application package did not pass its safety check. Re-download the installer from Fuze.");
        }

        // A fresh GUID per run keeps this folder apart from any staging folder left by an earlier
        // interrupted run.
        var staging = Path.Combine(InstallRoot, "staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);

        try
        {
            memory.Position = 0;
            using (var archive = new ZipArchive(memory, ZipArchiveMode.Read, leaveOpen: true))
            {
                // Entries with an empty Name are directory entries; their folders are created from
                // the file entries' paths instead.
                var entries = archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name)).ToArray();

                for (var i = 0; i < entries.Length; i++)
                {
                    var entry = entries[i];
                    var target = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                    // Rejects entries that resolve outside staging, such as ones with ../
                    // segments. The appended separator stops a sibling like staging-abcX from
                    // passing a plain prefix test.
                    if (!target.StartsWith(Path.GetFullPath(staging) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("The bundled Drone Log package contains an unsafe path.");
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwrite: true);

                    // Reports on every 25th file and on the last one. With 200 entries, i = 99
                    // gives 100 * 90 / 200 = 45, and the last entry gives 90.
                    if (i % 25 == 0 || i == entries.Length - 1)
                    {
                        report($"Installing application files ({i + 1:N0} of {entries.Length:N0})...", Math.Min(90, ((i + 1) * 90) / entries.Length));
                    }
                }
            }

            // The archive nests everything under this top folder; ValidateRuntime fails if that
            // layout is missing.
            var packageRoot = Path.Combine(staging, "Auto Drone Log");
            ValidateRuntime(packageRoot);
            CopyDirectory(packageRoot, RuntimeRoot, report, 90, 95, "Finishing the local application");
        }
        finally
        {
            // Staging is removed whether extraction succeeded or threw.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        }
    }

    /// <summary>
    /// Throws if any of the four files the launcher relies on is absent. It is used on staging, on
    /// the installed runtime and on the network copy.
    /// </summary>
    private static void ValidateRuntime(string root)
    {
        var required = new[]
        {
            Path.Combine(root, "SystemFiles", "node.exe"),
            Path.Combine(root, "SystemFiles", "server.js"),
            Path.Combine(root, "SystemFiles", "config.json"),
            Path.Combine(root, "SystemFiles", "public", "index.html")
        };

        if (required.Any(path => !File.Exists(path)))
        {
            throw new InvalidDataException("The bundled Drone Log application is incomplete.");
        }
    }

    /// <summary>
    /// Copies every file recursively and overwrites existing ones, while files found only in the
    /// destination are left in place. Progress is scaled into the range from progressStart to
    /// progressEnd.
    /// </summary>
    private static void CopyDirectory(string source, string destination, Action<string, int?>? report = null, int progressStart = 0, int progressEnd = 100, string status = "Synchronizing the current X-drive application")
    {
        Directory.CreateDirectory(destination);
        report?.Invoke(status + " (checking the file list)...", null);
        var files = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).ToArray();

        for (var i = 0; i < files.Length; i++)
        {
            var file = files[i];
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);

            if (report is not null && (i % 25 == 0 || i == files.Length - 1))
            {
                // Integer arithmetic, for example start 3, end 96 and 10 files: i = 0 gives 3 + 1
                // * 93 / 10 = 12, and i = 9 gives 96.
                var percent = progressStart + ((i + 1) * (progressEnd - progressStart) / Math.Max(1, files.Length));
                report($"{status} ({i + 1:N0} of {files.Length:N0})...", percent);
            }
        }
    }

    /// <summary>
    /// Patch applied at install and on every launch. It adds a loopback host to the listen call
    /// when missing and rewrites config.json so targetNetworkPath always holds the network data
    /// folder.
    /// </summary>
    private static void HardenRuntimeAndSetNetworkTarget()
    {
        ValidateRuntime(RuntimeRoot);

        var serverPath = Path.Combine(SystemFiles, "server.js");
        var server = File.ReadAllText(serverPath);

        // Bind the server to the loopback address only.
        const string listenLine = "app.listen(PORT, '127.0.0.1'";
        // When the loopback form is already present the file is left untouched, so repeated
        // launches do not rewrite it.
        if (!server.Contains(listenLine, StringComparison.Ordinal))
        {
            // Only this exact call shape is patched; any other layout aborts instead of starting a
            // server with an unknown bind address.
            if (!server.Contains("app.listen(PORT, () =>", StringComparison.Ordinal))
            {
                throw new InvalidDataException("The Drone Log server layout changed, so Fuze stopped before starting an unverified network service.");
            }

            // Replace rewrites every occurrence of the pattern, not just the first.
            server = server.Replace("app.listen(PORT, () =>", "app.listen(PORT, '127.0.0.1', () =>", StringComparison.Ordinal);
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(serverPath, server, new UTF8Encoding(false));
        }

        var configPath = Path.Combine(SystemFiles, "config.json");
        using var document = JsonDocument.Parse(File.ReadAllText(configPath));
        // Keys are case-insensitive, so ToDictionary throws when the root object has two names
        // differing only in case. A root that is not an object makes EnumerateObject throw.
        var values = document.RootElement.EnumerateObject()
            .ToDictionary(x => x.Name, x => x.Value.Clone(), StringComparer.OrdinalIgnoreCase);

        using var output = new MemoryStream();
        using (var writer = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            foreach (var pair in values)
            {
                // Any existing target entry, in any casing, is dropped and then written once more
                // with the fixed path, while every other setting keeps its value.
                if (pair.Key.Equals("targetNetworkPath", StringComparison.OrdinalIgnoreCase)) continue;
                writer.WritePropertyName(pair.Key);
                pair.Value.WriteTo(writer);
            }

            writer.WriteString("targetNetworkPath", NetworkDataPath);
            writer.WriteEndObject();
        }

        File.WriteAllBytes(configPath, output.ToArray());
    }

    /// <summary>
    /// Registers the scheme under the current user's classes, so no administrator rights are
    /// needed. The empty URL Protocol value marks the key as a URL handler, and the open command
    /// passes the whole URI as the single argument that IsApprovedLaunchArgument checks.
    /// </summary>
    private static void RegisterProtocol()
    {
        using var protocol = Registry.CurrentUser.CreateSubKey(@"Software\Classes\fuze-drone")!;
        protocol.SetValue(null, "URL:Fuze Drone Launcher");
        protocol.SetValue("URL Protocol", "");

        using var icon = protocol.CreateSubKey("DefaultIcon")!;
        icon.SetValue(null, $"\"{InstalledExe}\",0");

        using var command = protocol.CreateSubKey(@"shell\open\command")!;
        command.SetValue(null, $"\"{InstalledExe}\" \"%1\"");
    }

    /// <summary>
    /// Writes an Internet shortcut whose URL is the launch URI, so opening it goes through the
    /// registered protocol handler; a reinstall overwrites it.
    /// </summary>
    private static void CreateStartMenuShortcut()
    {
        var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        var url = Path.Combine(programs, "Fuze Drone Log.url");
        File.WriteAllText(url,
            $"[InternetShortcut]{Environment.NewLine}URL={LaunchUri}{Environment.NewLine}IconFile={InstalledExe}{Environment.NewLine}IconIndex=0{Environment.NewLine}");
    }

    /// <summary>
    /// Checks the install and the network folder, syncs from the network when its signature
    /// changed, and patches again. It starts node only when the health probe fails, so a server
    /// that already answers is reused as is.
    /// </summary>
    private static void Launch(Action<string, int?> report)
    {
        report("Checking the local launcher...", null);

        if (!File.Exists(InstalledExe) || !File.Exists(Path.Combine(SystemFiles, "server.js")))
        {
            throw new InvalidOperationException(
                "The Drone Log launcher is not installed for this Windows account. In Fuze, open Install, then choose Install Drone Launcher.");
        }

        if (!Directory.Exists(NetworkDataPath))
        {
            throw new DirectoryNotFoundException(
                "The Bomb Squad X drive is not connected. Connect to the department network/VPN and confirm X: is available, then try again.");
        }

        report("Checking X: for an approved Drone Log update...", null);
        UpdateRuntimeFromNetwork(report);

        report("Preparing the local Drone Log...", null);
        HardenRuntimeAndSetNetworkTarget();

        if (!IsHealthy())
        {
            // The probe failed yet something accepts TCP on the port, so the port belongs to
            // another program and the launcher stops instead of starting node.
            if (IsPortOccupied())
            {
                throw new InvalidOperationException(
                    "Port 3010 is already being used by another program. Fuze did not stop that program. Close it or restart Windows, then try again.");
            }

            report("Starting the local Drone Log service...", null);
            StartServer();

            // Polls every 250 ms for up to 18 seconds.
            if (!WaitForHealthy(TimeSpan.FromSeconds(18)))
            {
                throw new InvalidOperationException(
                    "The Drone Log application did not start. Re-run the installer from Fuze, then try again.");
            }
        }

        report("Opening the Drone Log...", 100);
        // UseShellExecute hands the URL to the shell, which opens it in the default browser.
        Process.Start(new ProcessStartInfo(LocalUrl) { UseShellExecute = true });
    }

    /// <summary>
    /// On a signature mismatch it stops the local server, copies the network copy over and
    /// validates it. Only then does it store the new signature, so a copy that fails part-way is
    /// retried on the next launch.
    /// </summary>
    private static void UpdateRuntimeFromNetwork(Action<string, int?> report)
    {
        if (!Directory.Exists(NetworkAppRoot))
        {
            throw new DirectoryNotFoundException("The current Drone Log application folder was not found on X:. Expected:\n\n" + NetworkAppRoot);
        }

        ValidateRuntime(NetworkAppRoot);
        var remote = ComputeSourceSignature(NetworkAppRoot);
        // A missing file yields an empty string, which never equals a computed signature because
        // signatures always start with the prefix.
        var local = File.Exists(SourceSignatureFile) ? File.ReadAllText(SourceSignatureFile).Trim() : "";

        if (remote.Equals(local, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        report("A newer approved Drone Log was found. Closing the old local copy...", 2);
        StopKnownLocalServerForUpdate();
        CopyDirectory(NetworkAppRoot, RuntimeRoot, report, 3, 96);
        ValidateRuntime(RuntimeRoot);
        File.WriteAllText(SourceSignatureFile, remote, new UTF8Encoding(false));
        report("The local Drone Log is current.", 98);
    }

    // The signature covers file names, sizes and modification times rather than contents.
    // It skips node_modules and SystemFiles/config.json, so the local X-drive target can be
    // set without forcing a copy.
    private static string ComputeSourceSignature(string root)
    {
        var systemFiles = Path.Combine(root, "SystemFiles");
        // Only top-level subfolders of SystemFiles are walked recursively, so node_modules is
        // skipped as a whole.
        var appDirectories = Directory.EnumerateDirectories(systemFiles, "*", SearchOption.TopDirectoryOnly)
            .Where(path => !Path.GetFileName(path).Equals("node_modules", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        // Files sitting directly in root and in SystemFiles are included, plus the walked
        // subfolders; other subfolders of root are not part of the signature.
        var files = Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly)
            .Concat(Directory.EnumerateFiles(systemFiles, "*", SearchOption.TopDirectoryOnly))
            .Concat(appDirectories.SelectMany(path => Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)))
            .Where(path => !Path.GetRelativePath(root, path).Equals(Path.Combine("SystemFiles", "config.json"), StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        // Each manifest line is the lowercase relative path, the size and the UTC ticks, such as
        // systemfiles/server.js|1234|<ticks>. Ordinal sorting makes the hash independent of
        // enumeration order.
        var manifest = files.Select(path =>
        {
            var info = new FileInfo(path);
            return $"{Path.GetRelativePath(root, path).Replace('\\', '/').ToLowerInvariant()}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        })
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToArray();

        return SourceSignatureVersion + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', manifest))));
    }

    /// <summary>
    /// Does nothing when no server answers. Otherwise it looks for a node process whose executable
    /// is this runtime's node.exe and kills its tree. A healthy server with no such process aborts
    /// the install or update.
    /// </summary>
    private static void StopKnownLocalServerForUpdate()
    {
        if (!IsHealthy()) return;

        var expected = Path.GetFullPath(Path.Combine(SystemFiles, "node.exe"));
        Process? match = null;

        foreach (var process in Process.GetProcessesByName("node"))
        {
            try
            {
                // Reading MainModule can throw for some processes, such as those of another user;
                // the catch skips them.
                var path = process.MainModule?.FileName;
                if (path is not null && Path.GetFullPath(path).Equals(expected, StringComparison.OrdinalIgnoreCase))
                {
                    match = process;
                    break;
                }
            }
            catch
            {
                process.Dispose();
            }
        }

        if (match is null)
        {
            throw new InvalidOperationException(
                "A Drone Log page is already running, but Fuze cannot verify that it owns the process. Close the old Drone Log window or restart Windows, then launch it again so the X-drive update can be installed safely.");
        }

        using (match)
        {
            // Kill the launched process tree so the Node server and any nested child processes release files.
            match.Kill(entireProcessTree: true);
            // Waits up to 5 seconds for the tree to exit.
            if (!match.WaitForExit(5000))
            {
                throw new InvalidOperationException("The previous Drone Log process did not close. Restart Windows, then try again.");
            }
        }
    }

    /// <summary>
    /// Healthy means GET /api/config returns 200 within 700 ms. Timeouts, refused connections and
    /// any other exception count as unhealthy.
    /// </summary>
    private static bool IsHealthy()
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(700) };
            // Blocks synchronously, which is acceptable because callers run on the worker thread
            // started by RunWithProgress.
            using var response = client.GetAsync(LocalUrl + "/api/config").GetAwaiter().GetResult();
            return response.StatusCode == HttpStatusCode.OK;
        }
        catch
        {
            return false;
        }
    }

    private static bool WaitForHealthy(TimeSpan timeout)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < timeout)
        {
            if (IsHealthy()) return true;
            Thread.Sleep(250);
        }

        return false;
    }

    /// <summary>
    /// True when a TCP connect to loopback port 3010 completes within one second. A refused
    /// connection faults the task, Wait then throws, and the catch returns false.
    /// </summary>
    private static bool IsPortOccupied()
    {
        try
        {
            using var client = new TcpClient();
            return client.ConnectAsync(IPAddress.Loopback, 3010).Wait(TimeSpan.FromSeconds(1));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Starts node hidden and does not wait on it, so the server keeps running after the launcher
    /// exits. WorkingDirectory makes relative paths inside server.js resolve from SystemFiles.
    /// </summary>
    private static void StartServer()
    {
        var node = Path.Combine(SystemFiles, "node.exe");
        var server = Path.Combine(SystemFiles, "server.js");
        Process.Start(new ProcessStartInfo(node, $"\"{server}\"")
        {
            WorkingDirectory = SystemFiles,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });
    }

    /// <summary>
    /// Runs work on a thread-pool thread once the form is shown, passing the form's Report as the
    /// progress callback. Application.Run blocks until the form closes, and a captured exception is
    /// then rethrown on the calling thread.
    /// </summary>
    private static void RunWithProgress(string title, Action<Action<string, int?>> work)
    {
        using var progression = new LauncherProgressForm(title);
        Exception? failure = null;

        // Starting in Shown means the window handle exists before any Report call reaches
        // BeginInvoke.
        progression.Shown += async (_, _) =>
        {
            try
            {
                await Task.Run(() => work(progression.Report));
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            finally
            {
                // After the await, execution resumes on the UI thread, so Close runs there and
                // lets Application.Run return.
                progression.Close();
            }
        };

        Application.Run(progression);
        if (failure is not null) throw failure;
    }
}

/// <summary>
/// Fixed, always-on-top dialog with no control box, so the user cannot close it while work runs. It
/// shows a status line and a bar that switches between marquee and percent mode.
/// </summary>
internal sealed class LauncherProgressForm : Form
{
    private readonly Label _status;
    private readonly ProgressBar _progress;

    internal LauncherProgressForm(string title)
    {
        Text = title;
        Width = 520;
        Height = 170;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ControlBox = false;
        ShowInTaskbar = true;
        TopMost = true;

        _status = new Label
        {
            AutoSize = false,
            Left = 24,
            Top = 22,
            Width = 455,
            Height = 48,
            Text = "Preparing...",
            Font = new System.Drawing.Font((System.Drawing.SystemFonts.MessageBoxFont ?? System.Drawing.SystemFonts.DefaultFont).FontFamily, 10F)
        };

        _progress = new ProgressBar
        {
            Left = 24,
            Top = 82,
            Width = 455,
            Height = 22,
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 24
        };

        Controls.Add(_status);
        Controls.Add(_progress);
    }

    /// <summary>
    /// Callable from any thread because updates are posted to the UI thread with BeginInvoke. A
    /// null percent switches to marquee, while a value switches to continuous and is clamped to
    /// 0–100. Calls made before the handle exists or after disposal are dropped.
    /// </summary>
    internal void Report(string status, int? percent)
    {
        if (IsDisposed || !IsHandleCreated) return;

        BeginInvoke(() =>
        {
            // Checked again on the UI thread because the form may close between posting and
            // running.
            if (IsDisposed) return;
            _status.Text = status;

            if (percent.HasValue)
            {
                if (_progress.Style != ProgressBarStyle.Continuous) _progress.Style = ProgressBarStyle.Continuous;
                _progress.Value = Math.Clamp(percent.Value, 0, 100);
            }
            else
            {
                if (_progress.Style != ProgressBarStyle.Marquee)
                {
                    _progress.Style = ProgressBarStyle.Marquee;
                    // The speed is set again whenever the bar returns to marquee.
                    _progress.MarqueeAnimationSpeed = 24;
                }
            }
        });
    }
}
