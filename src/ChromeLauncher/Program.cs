/*
 * Starts a portable chrome.exe from the launcher's own folder against a user-data folder that
 * comes from ProductPaths, after seeding that folder and deciding whether to write per-user
 * registry entries. Main resolves the paths and options first. It then either stops early for
 * startup maintenance, registration-only or default-apps requests, or starts the browser and waits
 * for it to exit. SHA-256 hashes taken before and after the run reveal an in-place update; a
 * changed executable is version-read and signature-checked, and outside standalone mode it is
 * packed into a timestamped ZIP. Any exception is logged under the current operation label and
 * shown, and Main returns 1.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;
using System.Text;
using Microsoft.Win32;
using TorvaRix.PortableDisplay;

namespace TorvaRix.ChromeLauncher;

/// <summary>Launches portable Chrome with persistent settings and a durable Windows registration.</summary>
static class Program
{
    const uint MbIconError = 0x10;
    /// <summary>
    /// One name is reused as the friendly app name, as the RegisteredApplications value name and as
    /// the capability ApplicationName, so all three registry entries stay consistent.
    /// </summary>
    const string RegisteredApplicationName = "TorvaRix Chrome";
    /// <summary>
    /// Value name under the per-user Run key; rewriting it on each registration replaces the
    /// previous command instead of adding a second entry.
    /// </summary>
    const string StartupRegistryValue = "TorvaRixChromeRegistration";
    const string LauncherVersion = "1.0.0";

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);

    [STAThread]
    static int Main(string[] args)
    {
        // Trimming the trailing separator matters because Directory.GetParent on a path ending in
        // a separator returns that same folder rather than its parent.
        var applicationDirectory = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        // At a drive root GetParent yields null, so the application folder doubles as the product
        // folder.
        var productDirectory = Directory.GetParent(applicationDirectory)?.FullName ?? applicationDirectory;
        var chromePath = Path.Combine(applicationDirectory, "chrome.exe");
        // These defaults are replaced once ProductPaths.Load succeeds; logPath needs a value
        // beforehand so the catch block can still write a failure record if loading throws.
        var settingsDirectory = Path.Combine(productDirectory, "Settings", "Chrome");
        var settingsUserDataPath = Path.Combine(settingsDirectory, "User Data");
        var localDefaultProfile = Path.Combine(applicationDirectory, "Defaults", "User Data");
        var logPath = Path.Combine(settingsDirectory, "ChromeLauncher.log");
        // Updated before each risky stage so the failure record names the step that threw.
        var operation = "Chrome 실행 준비";

        try
        {
            // Running the startup-maintenance executable in standalone mode is rejected outright
            // rather than falling through to a launch.
            var standalone = ProductPaths.IsStandalone(args);
            if (standalone && string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), "ChromeStartup", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("시작 유지관리 EXE는 기존 경로를 유지합니다. 독립 실행에는 ChromeLauncher.exe를 사용하세요.");
            // For the settings flags, a false return from StandaloneConsole.Open ends the run with
            // exit code 0; otherwise the settings page is appended to the forwarded arguments.
            if (args.Any(a => a == "--settings" || a == "--standalone-settings"))
            {
                if (!StandaloneConsole.Open(applicationDirectory, "Chrome"))
                    return 0;
                args = [.. ProductPaths.VendorArguments(args), "chrome://settings"];
            }
            else args = [.. ProductPaths.VendorArguments(args)];
            // From here on, log entries go to paths.Logs and the user-data folder comes from
            // paths.Data.
            var paths = ProductPaths.Load(applicationDirectory, "Chrome", standalone);
            logPath = Path.Combine(paths.Logs, "ChromeLauncher.log");
            paths.CheckLegacyChoice();
            settingsDirectory = paths.Data;
            settingsUserDataPath = Path.Combine(settingsDirectory, "User Data");
            var options = paths.Options;
            ReadableLog.Record(logPath, "시작", "Chrome 실행 준비를 시작했습니다.");
            if (!File.Exists(chromePath))
                throw new FileNotFoundException("Chrome 실행 파일을 찾을 수 없습니다.", chromePath);

            // Seeding runs before any early return, so maintenance and registration-only runs also
            // prepare the data folder.
            EnsurePersistentSettings(settingsDirectory, settingsUserDataPath, localDefaultProfile);
            // Registration is written when the options ask for it, when running as
            // ChromeStartup.exe, or when the only argument is --register or --ensure-registration.
            // For example, a plain launch with RegisterOnLaunch=false leaves the registry
            // untouched.
            var startupMaintenance = string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), "ChromeStartup", StringComparison.OrdinalIgnoreCase);
            var explicitRegistration = args.Length == 1 && (args[0].Equals("--register", StringComparison.OrdinalIgnoreCase) || args[0].Equals("--ensure-registration", StringComparison.OrdinalIgnoreCase));
            if (options.NeedsRegistration(startupMaintenance, explicitRegistration))
                EnsureWindowsRegistration(applicationDirectory, settingsDirectory);
            else
                ReadableLog.Record(logPath, "진행", "제품 실행 설정에 따라 Windows 자동 등록을 요청하지 않았습니다. 기존 등록값은 변경하지 않았습니다.");
            // The startup executable stops here after registration and seeding, without opening a
            // browser window.
            if (string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), "ChromeStartup", StringComparison.OrdinalIgnoreCase))
            {
                ReadableLog.Record(logPath, "완료", "현재 PC의 시작 등록과 설정 폴더 준비를 확인했습니다. Chrome 화면은 실행하지 않았습니다.",
                    "Startup registration and settings verification completed.");
                return 0;
            }

            if (args.Length == 1)
            {
                if (string.Equals(args[0], "--register", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(args[0], "--ensure-registration", StringComparison.OrdinalIgnoreCase))
                {
                    ReadableLog.Record(logPath, "완료", "현재 PC의 등록 갱신을 마쳤습니다. 서버 저장이나 Chrome 실행 결과가 아닙니다.",
                        "Registration verification completed.");
                    return 0;
                }
            }

            // UseShellExecute is required for the ms-settings: URI to be handed to the shell;
            // success of the request is only logged as unconfirmed.
            if (args.Length == 1 && string.Equals(args[0], "--open-default-apps", StringComparison.OrdinalIgnoreCase))
            {
                operation = "Windows 기본 앱 화면 열기";
                ReadableLog.Record(logPath, "요청", "Windows 기본 앱 화면 열기를 요청합니다. 기본 앱 변경은 수행하지 않습니다.");
                Process.Start(new ProcessStartInfo { FileName = "ms-settings:defaultapps", UseShellExecute = true });
                ReadableLog.Record(logPath, "확인대기", "Windows에 화면 열기 요청을 전달했습니다. 화면 표시와 기본 앱 변경 여부는 확인되지 않았습니다.");
                return 0;
            }

            // Hash taken before launch so a browser that updates its own executable while running
            // can be detected after it exits.
            var chromeHashBeforeLaunch = Hash(chromePath);
            // Starting the executable directly, without the shell, lets ArgumentList pass each
            // argument separately.
            var processStartInfo = new ProcessStartInfo
            {
                FileName = chromePath,
                WorkingDirectory = applicationDirectory,
                UseShellExecute = false
            };
            foreach (var argument in BuildChromeArguments(args, settingsUserDataPath))
                processStartInfo.ArgumentList.Add(argument);
            operation = "Chrome 프로세스 실행";
            ReadableLog.Record(logPath, "요청", "Chrome 프로세스 실행을 요청합니다.");
            using var process = Process.Start(processStartInfo)
                ?? throw new InvalidOperationException("Chrome 프로세스를 시작하지 못했습니다.");
            ReadableLog.Record(logPath, "진행", "Chrome 프로세스 시작을 확인했습니다. 화면 표시와 브라우저 동작은 확인되지 않았습니다.");
            // Blocks the launcher until the started process exits, because the update check below
            // needs the post-run file.
            process.WaitForExit();
            ReadableLog.ProcessExited(logPath, "Chrome", process.ExitCode, "Settings=" + settingsUserDataPath);
            operation = standalone ? "Chrome 업데이트 검사" : "Chrome 업데이트 검사 및 ZIP 생성";
            // If update handling throws, Main reports a failure and returns 1 even though the
            // browser itself exited normally.
            HandleCompletedManualUpdate(applicationDirectory, productDirectory, chromePath, chromeHashBeforeLaunch, logPath, standalone);
            return process.ExitCode;
        }
        catch (Exception ex)
        {
            ReadableLog.Show(ReadableLog.Failure(logPath, operation, ex), "Chrome 실행 기록", error: true);
            return 1;
        }
    }

    /// <summary>Adds the durable settings directory while never overriding an explicitly supplied Chrome
    /// argument. Every normalized launcher argument must remain forwarded to Chrome.</summary>
    static IEnumerable<string> BuildChromeArguments(string[] args, string userDataPath)
    {
        var hasUserDataArg = args.Any(x => x.StartsWith("--user-data-dir", StringComparison.OrdinalIgnoreCase));
        foreach (var argument in args)
            yield return argument;
        if (!hasUserDataArg)
        {
            yield return "--user-data-dir=" + userDataPath;
            yield return "--no-first-run";
            yield return "--disable-first-run-ui";
        }
    }

    /// <summary>If Chrome changed itself, keep the new files, validate their essentials and produce one log entry per ZIP.</summary>
    static void HandleCompletedManualUpdate(string applicationDirectory, string productDirectory, string chromePath, string chromeHashBeforeLaunch, string logPath, bool standalone = false)
    {
        // Equal hashes end the check with only a log entry: no signature check, metadata or ZIP.
        var chromeHashAfter = Hash(chromePath);
        if (string.Equals(chromeHashAfter, chromeHashBeforeLaunch, StringComparison.OrdinalIgnoreCase))
        {
            ReadableLog.Record(logPath, "확인대기", "실행 전후 Chrome 파일 변경을 감지하지 못했습니다. 업데이트 수행 여부는 이 비교만으로 확인할 수 없습니다.");
            return;
        }
        ReadableLog.Record(logPath, "변경감지", "Chrome 실행 파일 변경을 감지했습니다. 서명 검사와 ZIP 생성은 아직 완료되지 않았습니다.");
        // The version is read before the signature check; a signature failure throws to Main,
        // which returns 1.
        var updatedVersion = ReadVersion(chromePath);
        VerifyGoogleSignature(chromePath);
        foreach (var requiredFile in new[] { "chrome.exe" })
            if (!File.Exists(Path.Combine(applicationDirectory, requiredFile)))
                throw new FileNotFoundException("업데이트 후 필수 파일이 없습니다.", requiredFile);

        // Standalone mode returns after validation, writing neither PORTABLE-VERSION.txt nor a
        // package.
        if (standalone)
        {
            ReadableLog.Record(logPath, "확인대기", "Chrome 변경 파일 검사는 통과했습니다. 개인 프로필 보호를 위해 독립 모드에서는 자동 배포 ZIP을 만들지 않습니다. 재배포에는 검증된 벤더 원본을 사용하세요.");
            return;
        }

        const string productName = "Chrome";
        var metadata =
            $"Product={productName}\nArchitecture=x64\n" +
            $"ProductVersion={updatedVersion}\n" +
            $"FileVersion={updatedVersion}\n" +
            $"UpdateMethod=Chrome manual update\nUpdatedChromeSHA256={chromeHashAfter}\n";
        // Written without a BOM into the application folder, and skipped when the ZIP entries are
        // built below.
        File.WriteAllText(Path.Combine(applicationDirectory, "PORTABLE-VERSION.txt"), metadata, new UTF8Encoding(false));
        // Packages go to releases\Chrome under the parent of the product folder; the product
        // folder itself is used at a root.
        var outputDirectory = Path.Combine(Directory.GetParent(productDirectory)?.FullName ?? productDirectory, "releases", productName);
        Directory.CreateDirectory(outputDirectory);
        // Local time to the second names the file. ZipArchiveMode.Create fails if that file
        // already exists, so two packages in the same second would collide.
        var packagePath = Path.Combine(outputDirectory, $"ChromePortable-{updatedVersion}-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        using (var archive = ZipFile.Open(packagePath, ZipArchiveMode.Create))
        {
            foreach (var file in Directory.EnumerateFiles(applicationDirectory, "*", SearchOption.AllDirectories))
            {
                // Each entry is stored under a "Chrome" folder with its path relative to the
                // application folder.
                var relativePath = Path.GetRelativePath(applicationDirectory, file).Replace('/', Path.DirectorySeparatorChar);
                // The seeded default profile under Defaults\User Data is left out of the package.
                if (string.Equals(relativePath, "PORTABLE-VERSION.txt", StringComparison.OrdinalIgnoreCase)
                    || relativePath.StartsWith($"Defaults{Path.DirectorySeparatorChar}User Data", StringComparison.OrdinalIgnoreCase))
                    continue;
                archive.CreateEntryFromFile(file, Path.Combine(productName, relativePath), CompressionLevel.Optimal);
            }
        }
        ReadableLog.Show(ReadableLog.Record(logPath, "완료", "Chrome 파일 변경 후 서명 검사를 통과하고 로컬 ZIP을 생성했습니다. 확인 버전: " + updatedVersion + ". 서버 게시·다른 PC 적용은 확인되지 않았습니다.", $"Manual update packaged. Version={updatedVersion}; Package={packagePath}; SHA256={chromeHashAfter}"), "Chrome ZIP 생성 기록");
    }

    static string ReadVersion(string chromePath)
    {
        var version = FileVersionInfo.GetVersionInfo(chromePath);
        if (version.FileMajorPart < 0 || version.FileMinorPart < 0 || version.FileBuildPart < 0 || version.FilePrivatePart < 0)
            return "0.0.0.0";
        return $"{version.FileMajorPart}.{version.FileMinorPart}.{version.FileBuildPart}.{version.FilePrivatePart}";
    }

    static void VerifyGoogleSignature(string chromePath)
    {
        X509Certificate2 certificate;
        // CreateFromSignedFile throws for a file without an Authenticode signature; that is
        // rethrown with a readable message.
        try { certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(chromePath)); }
        catch (Exception ex) { throw new InvalidOperationException("업데이트된 Chrome에 전자서명이 없습니다.", ex); }
        using (certificate)
        {
            // Only a substring of the signer subject is checked, followed by a chain build under
            // the default policy; either failure throws.
            if (!certificate.Subject.Contains("Google", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("예상하지 못한 서명자입니다: " + certificate.Subject);
            using var chain = new X509Chain();
            if (!chain.Build(certificate))
                throw new InvalidOperationException("업데이트된 Chrome의 인증서 신뢰 검증에 실패했습니다.");
        }
    }

    static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        // Produces uppercase hex; callers compare case-insensitively.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>Initialize persistence only when no data exists; never rewrite active sessions.</summary>
    static void EnsurePersistentSettings(string settingsDirectory, string settingsUserDataPath, string localDefaultProfile)
    {
        Directory.CreateDirectory(settingsDirectory);

        // Only a missing user-data folder is initialized; an existing one, even if empty, is never
        // touched, so live profiles are not overwritten.
        if (!Directory.Exists(settingsUserDataPath))
        {
            if (Directory.Exists(localDefaultProfile))
                CopyDirectory(localDefaultProfile, settingsUserDataPath);
            else
                Directory.CreateDirectory(settingsUserDataPath);
        }
    }

    /// <summary>Register per-user capabilities and recovery path. Never replaces default application settings.</summary>
    static void EnsureWindowsRegistration(string applicationDirectory, string settingsDirectory)
    {
        // All keys are per-user under HKCU. The open command passes the selected file as "%1" to
        // the launcher.
        var launcherPath = Path.Combine(applicationDirectory, "ChromeLauncher.exe");
        var icon = $"\"{launcherPath}\",0";
        var command = $"\"{launcherPath}\" \"%1\"";
        var startupPath = Path.Combine(applicationDirectory, "ChromeStartup.exe");
        var startupCommand = $"\"{startupPath}\"";

        using (var appKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\ChromeLauncher.exe"))
        {
            appKey.SetValue("FriendlyAppName", RegisteredApplicationName);
            using var commandKey = appKey.CreateSubKey(@"shell\open\command");
            // A null name sets the key's default value, which holds the command line.
            commandKey.SetValue(null, command);
        }

        using var registeredApplications = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications");
        // The RegisteredApplications value points at the Capabilities key written next.
        registeredApplications.SetValue(RegisteredApplicationName, @"Software\TorvaRix\Chrome\Capabilities");

        using (var capabilities = Registry.CurrentUser.CreateSubKey(@"Software\TorvaRix\Chrome\Capabilities"))
        {
            capabilities.SetValue("ApplicationName", RegisteredApplicationName);
            capabilities.SetValue("ApplicationDescription", "TorvaRix portable Chrome with persistent settings");
            capabilities.SetValue("ApplicationIcon", icon);
        }

        using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
        {
            // At logon this runs ChromeStartup.exe, which per Main re-registers, seeds settings
            // and exits without a window.
            run.SetValue(StartupRegistryValue, startupCommand);
        }

        using var product = Registry.CurrentUser.CreateSubKey(@"Software\TorvaRix\Chrome");
        product.SetValue("InstallDirectory", applicationDirectory);
        product.SetValue("SettingsDirectory", settingsDirectory);
        product.SetValue("LauncherVersion", LauncherVersion);
    }

    static void CopyDirectory(string source, string destination)
    {
        // Directories are created first so empty subfolders survive; target paths come from
        // replacing the source prefix text.
        foreach (var directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(directory.Replace(source, destination));

        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = file.Replace(source, destination);
            var targetDirectory = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(targetDirectory))
                Directory.CreateDirectory(targetDirectory);
            // Overwrite lets a repeated copy replace files that already exist.
            File.Copy(file, target, overwrite: true);
        }
    }
}
