/*
 * Runs the built launcher executables as real processes, each test in its own temporary tree: a
 * Product/Chrome application folder holding a copy of the launcher output, and a home folder
 * passed as HOME so registry writes land as files under home/.registry. Tests write chrome.exe as
 * a shell script that either prints its arguments or replaces itself. Run feeds the `input` field
 * on standard input, applies the `environment` overrides, and returns the exit code, output and
 * error text. The assertions then check the profile, log, registry and release ZIP files the run
 * left behind.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TorvaRix.ChromeLauncher.Tests;

/// <summary>Each job runs the built launcher as a process in a temporary product folder with its own HOME.</summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root and nothing
    /// carries over between them.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("chrome-launcher-").FullName;
    /// <summary>
    /// Applied in Run after HOME, so a test can add variables or replace PATH; empty unless a test
    /// fills it.
    /// </summary>
    readonly Dictionary<string, string> environment = [];
    /// <summary>
    /// Written to the child's standard input, which is then closed; the empty default makes any
    /// prompt read end-of-input at once.
    /// </summary>
    string input = "";

    /// <summary>
    /// Settings is the Settings/Chrome folder beside the application folder's parent, where
    /// ProductPaths.Load puts a non-standalone profile; CurrentUser follows the
    /// home/.registry/HKEY_CURRENT_USER layout, one folder per key and one file per value.
    /// </summary>
    string Application => Path.Combine(root, "Product", "Chrome");
    string Settings => Path.Combine(root, "Product", "Settings", "Chrome");
    string Releases => Path.Combine(root, "releases", "Chrome");
    string CurrentUser => Path.Combine(root, "home", ".registry", "HKEY_CURRENT_USER");

    public JobTests()
    {
        Directory.CreateDirectory(Application);
        Directory.CreateDirectory(Path.Combine(root, "home"));
        // GetFiles is not recursive, so only top-level files of the output folder are copied, all
        // flat into Application.
        foreach (var file in Directory.GetFiles(Setting("LauncherOutput")))
            File.Copy(file, Path.Combine(Application, Path.GetFileName(file)));
    }

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void LaunchCopiesTheSeedOnceAndHandsOnTheArgumentsAndExitCode()
    {
        var seed = Path.Combine(Application, "Defaults", "User Data", "Local State");
        Directory.CreateDirectory(Path.GetDirectoryName(seed)!);
        File.WriteAllText(seed, "seed");
        // One argument per output line, then exit 3, so Lines shows the exact argument list and
        // the test can see the exit code passed back.
        WriteChrome("printf '%s\\n' \"$@\"\nexit 3");

        // "a b" stays a single argument and a single line, so arguments are not split again on the
        // way through.
        var first = Run("ChromeLauncher", "--new-window", "a b");
        Assert.Equal(3, first.Code);
        Assert.Equal(["--new-window", "a b", "--user-data-dir=" + Path.Combine(Settings, "User Data"), "--no-first-run", "--disable-first-run-ui"], first.Lines);
        Assert.Equal("seed", File.ReadAllText(Path.Combine(Settings, "User Data", "Local State")));
        Assert.Contains("ExitCode=3", File.ReadAllText(Path.Combine(Settings, "Logs", "ChromeLauncher.log")));

        // The seed changes, yet the profile still holds "seed", because it is copied only while
        // the profile is missing. A caller's own --user-data-dir means no switches are added.
        File.WriteAllText(seed, "new seed");
        var second = Run("ChromeLauncher", "--user-data-dir=elsewhere");
        Assert.Equal(["--user-data-dir=elsewhere"], second.Lines);
        Assert.Equal("seed", File.ReadAllText(Path.Combine(Settings, "User Data", "Local State")));
    }

    [Fact]
    public void ASignedSelfUpdateIsPackagedAndAnUnsignedOneFails()
    {
        // A self-signed CA certificate: the basic-constraints extension marks it as a CA, and its
        // validity runs from a day ago to a day ahead, so the current time falls inside it.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Google LLC, O=Google LLC", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var pem = certificate.ExportCertificatePem();
        File.WriteAllText(Path.Combine(root, "root.pem"), pem);
        // SSL_CERT_FILE points the child's trusted roots at this certificate's PEM file.
        environment["SSL_CERT_FILE"] = Path.Combine(root, "root.pem");
        // The signed replacement is the script with the certificate's PEM appended; the unsigned
        // one further down is the same script without it.
        var signed = "#!/bin/sh\nexit 0\n" + pem + "\n";
        Directory.CreateDirectory(Path.Combine(Application, "Defaults", "User Data"));
        File.WriteAllText(Path.Combine(Application, "Defaults", "User Data", "Local State"), "seed");

        WriteUpdatingChrome(signed);
        Assert.Equal(0, Run("ChromeLauncher").Code);
        Assert.Contains("UpdatedChromeSHA256=", File.ReadAllText(Path.Combine(Application, "PORTABLE-VERSION.txt")));
        // A signed update makes exactly one ZIP whose entries all sit under Chrome/. Neither the
        // version note nor the seed profile is included.
        var package = Assert.Single(Directory.GetFiles(Releases, "ChromePortable-*.zip"));
        using (var archive = ZipFile.OpenRead(package))
        {
            var names = archive.Entries.Select(e => e.FullName).ToList();
            Assert.Contains("Chrome/chrome.exe", names);
            Assert.All(names, name => Assert.StartsWith("Chrome/", name));
            Assert.DoesNotContain(names, name => name.Contains("PORTABLE-VERSION.txt") || name.Contains("Defaults/User Data"));
        }

        // An unsigned replacement makes the run exit 1, with the failure shown on standard error
        // and written to the log.
        WriteUpdatingChrome("#!/bin/sh\nexit 0\n");
        var unsigned = Run("ChromeLauncher");
        Assert.Equal(1, unsigned.Code);
        Assert.Contains("[Chrome 실행 기록]", unsigned.Error);
        Assert.Contains("전자서명이 없습니다", File.ReadAllText(Path.Combine(Settings, "Logs", "ChromeLauncher.log")));

        // Standalone mode still accepts the signed update, but Releases keeps only the earlier
        // ZIP, so no new package was made.
        WriteUpdatingChrome(signed);
        Assert.Equal(0, Run("ChromeLauncher", "--standalone").Code);
        Assert.Single(Directory.GetFiles(Releases));
    }

    [Fact]
    public void RegisterWritesTheKeysWithoutChromeAndTheManifestCanLeaveThemOut()
    {
        // With registration turned off, a normal launch still runs chrome.exe but creates no
        // registry folder at all.
        File.WriteAllText(Path.Combine(Application, "LauncherManifest.txt"), "RegisterOnLaunch=false\n");
        Assert.NotEmpty(Run("ChromeLauncher").Lines);
        Assert.False(Directory.Exists(CurrentUser));

        // --register prints nothing, so chrome.exe is not run. The Run value holds the quoted
        // startup path, and the "@" file is the open command's default value.
        var register = Run("ChromeLauncher", "--register");
        Assert.Equal(0, register.Code);
        Assert.Empty(register.Lines);
        Assert.Equal($"\"{Path.Combine(Application, "ChromeStartup.exe")}\"",
            File.ReadAllText(Path.Combine(CurrentUser, "Software", "Microsoft", "Windows", "CurrentVersion", "Run", "TorvaRixChromeRegistration")));
        Assert.Equal($"\"{Path.Combine(Application, "ChromeLauncher.exe")}\" \"%1\"",
            File.ReadAllText(Path.Combine(CurrentUser, "Software", "Classes", "Applications", "ChromeLauncher.exe", "shell", "open", "command", "@")));
    }

    [Fact]
    public void StartupPreparesAndRegistersWithoutChromeAndRefusesStandalone()
    {
        // Startup prints nothing and creates the profile folder. It records the settings folder
        // under Software/TorvaRix/Chrome, and exits 1 when asked for standalone mode.
        var startup = Run("ChromeStartup");
        Assert.Equal(0, startup.Code);
        Assert.Empty(startup.Lines);
        Assert.True(Directory.Exists(Path.Combine(Settings, "User Data")));
        Assert.Equal(Settings, File.ReadAllText(Path.Combine(CurrentUser, "Software", "TorvaRix", "Chrome", "SettingsDirectory")));

        Assert.Equal(1, Run("ChromeStartup", "--standalone").Code);
    }

    [Fact]
    public void OpenDefaultAppsAsksTheShellForTheSettingsPage()
    {
        // The Stubs folder goes first on PATH, so its xdg-open runs, and the expected line shows
        // the URI it received.
        environment["PATH"] = Setting("Stubs") + ":" + System.Environment.GetEnvironmentVariable("PATH");
        var result = Run("ChromeLauncher", "--open-default-apps");
        Assert.Equal(0, result.Code);
        Assert.Equal(["xdg-open: ms-settings:defaultapps"], result.Lines);
    }

    [Fact]
    public void SettingsOpensChromeSettingsOnlyWhenAnsweredYes()
    {
        input = "y\n";
        var yes = Run("ChromeLauncher", "--settings");
        Assert.Contains("RegisterOnLaunch=True", yes.Out);
        Assert.Contains("chrome://settings", yes.Lines.Select(line => line.Split(": ")[^1]));

        input = "n\n";
        var no = Run("ChromeLauncher", "--settings");
        Assert.Equal(0, no.Code);
        // Answering n leaves the product closed, so none of the launch switches appear.
        Assert.DoesNotContain("--no-first-run", no.Lines);
    }

    [Fact]
    public void StandaloneKeepsTheProfileAndLogInTheApplicationData()
    {
        var result = Run("ChromeLauncher", "--standalone");
        Assert.Equal(0, result.Code);
        // In standalone mode the profile and log go under Application/Data, and the Settings
        // folder beside the application folder is never created.
        Assert.Equal("--user-data-dir=" + Path.Combine(Application, "Data", "User Data"), result.Lines[0]);
        Assert.True(File.Exists(Path.Combine(Application, "Data", "Logs", "ChromeLauncher.log")));
        Assert.False(Directory.Exists(Settings));
    }

    /// <summary>
    /// Reads the test assembly's metadata value for the key; Single throws if the key is missing or
    /// appears twice.
    /// </summary>
    static string Setting(string key)
        => typeof(JobTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

    void WriteChrome(string body)
    {
        var chrome = Path.Combine(Application, "chrome.exe");
        File.WriteAllText(chrome, "#!/bin/sh\n" + body + "\n");
        // Mode 0700 lets the process start run the script directly through its shebang line.
        File.SetUnixFileMode(chrome, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>A chrome.exe that replaces itself while it runs, as Chrome's own update does.</summary>
    void WriteUpdatingChrome(string replacement)
    {
        File.WriteAllText(Path.Combine(Application, "chrome.next"), replacement);
        // The script moves chrome.next over its own path while it runs, so the next run finds the
        // replacement.
        WriteChrome("mv \"$(dirname \"$0\")/chrome.next\" \"$0\"");
    }

    Result Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(Application, program), args)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = root
        };
        // A per-test HOME keeps registry files and any user-profile paths inside root.
        start.Environment["HOME"] = Path.Combine(root, "home");
        foreach (var (name, value) in environment)
            start.Environment[name] = value;
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        // Closing stdin lets Console.ReadLine return the queued input and then null.
        process.StandardInput.Close();
        // Standard error is drained asynchronously while standard output is read to the end, so
        // neither pipe can fill up and stall the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60_000));
        return new Result(process.ExitCode, output, error.Result);
    }

    sealed record Result(int Code, string Out, string Error)
    {
        /// <summary>
        /// Empty entries are dropped, so a trailing newline adds no line; '\r' is not removed.
        /// </summary>
        internal string[] Lines => Out.Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }
}
