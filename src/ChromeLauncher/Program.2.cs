using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using TorvaRix.PortableDisplay;

namespace TorvaRix.ChromeLauncher;

internal static class Program
{
    [STAThread]
    private static int Main(string[] s)
    {
        // Trimming the trailing separator makes GetParent return the folder above the install
        // folder rather than the install folder itself.
        string root = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        string? parent = Directory.GetParent(root)?.FullName ?? throw new InvalidOperationException("ETC 상위 폴더를 확인할 수 없습니다.");
        string baseDir = parent;
        string target = Path.Combine(root, "chrome.exe");
        // Settings live beside the install folder, not inside it, so they survive replacing or
        // re-zipping the install folder.
        string settingsRoot = Path.Combine(baseDir, "Settings", "Chrome");
        string settings = Path.Combine(settingsRoot, "User Data");
        string seed = Path.Combine(root, "Defaults", "User Data");
        string log = Path.Combine(settingsRoot, "ChromeLauncher.log");
        string failedStep = "Chrome 실행 준비";
        try
        {
            ReadableLog.Record(log, "시작", "Chrome 실행 준비를 시작했습니다.");
            if (!File.Exists(target)) throw new FileNotFoundException("Chrome 실행 파일을 찾을 수 없습니다.", target);
            // Settings and registration come before any mode check, so every entry point,
            // including the sign-in copy, repairs them.
            EnsurePersistentSettings(settingsRoot, settings, seed);
            EnsureWindowsRegistration(root, settingsRoot);
            // The same program started under the name ChromeStartup only verifies setup and exits
            // without opening a browser window.
            if (string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), "ChromeStartup", StringComparison.OrdinalIgnoreCase))
            {
                ReadableLog.Record(log, "완료", "현재 PC의 시작 등록과 설정 폴더 준비를 확인했습니다. Chrome 화면은 실행하지 않았습니다.",
                    "Startup registration and settings verification completed.");
                return 0;
            }
            if (s.Length == 1 && (string.Equals(s[0], "--register", StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(s[0], "--ensure-registration", StringComparison.OrdinalIgnoreCase)))
            {
                ReadableLog.Record(log, "완료", "현재 PC의 등록 갱신을 마쳤습니다. 서버 저장이나 Chrome 실행 결과가 아닙니다.",
                    "Registration verification completed.");
                return 0;
            }
            if (s.Length == 1 && string.Equals(s[0], "--open-default-apps", StringComparison.OrdinalIgnoreCase))
            {
                failedStep = "Windows 기본 앱 화면 열기";
                ReadableLog.Record(log, "요청", "Windows 기본 앱 화면 열기를 요청합니다. 기본 앱 변경은 수행하지 않습니다.");
                Process.Start(new ProcessStartInfo { FileName = "ms-settings:defaultapps", UseShellExecute = true });
                ReadableLog.Record(log, "확인대기", "Windows에 화면 열기 요청을 전달했습니다. 화면 표시와 기본 앱 변경 여부는 확인되지 않았습니다.");
                return 0;
            }

            // The hash is taken before launch so that a change to chrome.exe made while the
            // browser ran can be detected afterwards.
            string before = Hash(target);
            var info = new ProcessStartInfo { FileName = target, WorkingDirectory = root, UseShellExecute = false };
            // Caller arguments pass through in order; the profile flags are appended only when the
            // caller gave no user data folder.
            foreach (string arg in BuildChromeArguments(s, settings)) info.ArgumentList.Add(arg);

            failedStep = "Chrome 프로세스 실행";
            ReadableLog.Record(log, "요청", "Chrome 프로세스 실행을 요청합니다.");
            // Without UseShellExecute a null result would mean no process started, so it is
            // treated as a failure.
            using var chrome = Process.Start(info) ?? throw new InvalidOperationException("Chrome 프로세스를 시작하지 못했습니다.");
            ReadableLog.Record(log, "진행", "Chrome 프로세스 시작을 확인했습니다. 화면 표시와 브라우저 동작은 확인되지 않았습니다.");
            chrome.WaitForExit();
            ReadableLog.ProcessExited(log, "Chrome", chrome.ExitCode, "Settings=" + settings);
            failedStep = "Chrome 업데이트 검사 및 ZIP 생성";
            // Runs only after the browser has fully exited, so the executable is no longer held
            // open while it is hashed and zipped.
            HandleCompletedManualUpdate(root, baseDir, target, before, log);
            // The browser's own exit code becomes the launcher's result; only exceptions map to 1.
            return chrome.ExitCode;
        }
        catch (Exception exception)
        {
            ReadableLog.Show(ReadableLog.Failure(log, failedStep, exception), "Chrome 실행 기록", true);
            return 1;
        }
    }

    private static IEnumerable<string> BuildChromeArguments(string[] args, string userDataPath)
    {
        // Any argument starting with this prefix counts, both "--user-data-dir=x" and a bare flag,
        // and then no first-run flags are added either.
        bool hasUser = args.Any(x => x.StartsWith("--user-data-dir", StringComparison.OrdinalIgnoreCase));
        foreach (string arg in args) yield return arg;
        if (!hasUser)
        {
            yield return "--user-data-dir=" + userDataPath;
            yield return "--no-first-run";
            yield return "--disable-first-run-ui";
        }
    }

    private static void HandleCompletedManualUpdate(string root, string baseDir, string target, string before, string log)
    {
        string after = Hash(target);
        if (string.Equals(after, before, StringComparison.OrdinalIgnoreCase))
        {
            ReadableLog.Record(log, "확인대기", "실행 전후 Chrome 파일 변경을 감지하지 못했습니다. 업데이트 수행 여부는 이 비교만으로 확인할 수 없습니다.");
            return;
        }
        ReadableLog.Record(log, "변경감지", "Chrome 실행 파일 변경을 감지했습니다. 서명 검사와 ZIP 생성은 아직 완료되지 않았습니다.");

        // The version is read before the signature check, but nothing is written until both
        // succeed.
        string version = ReadVersion(target);
        VerifyGoogleSignature(target);
        foreach (string required in new[] { "chrome.exe" })
            if (!File.Exists(Path.Combine(root, required))) throw new FileNotFoundException("업데이트 후 필수 파일이 없습니다.", required);
        string metadata = $"Product=Chrome\nArchitecture=x64\n" +
                          $"ProductVersion={version}\n" +
                          $"FileVersion={version}\n" +
                          "UpdateMethod=Chrome manual update\nUpdatedChromeSHA256=" + after + "\n";
        File.WriteAllText(Path.Combine(root, "PORTABLE-VERSION.txt"), metadata, new System.Text.UTF8Encoding(false));
        // Releases go two levels above the install folder, or one level up when baseDir has no
        // parent.
        string releases = Path.Combine(Directory.GetParent(baseDir)?.FullName ?? baseDir, "releases", "Chrome");
        Directory.CreateDirectory(releases);
        // A timestamp in the name keeps two packs of the same version from colliding;
        // ZipArchiveMode.Create fails if the file already exists.
        string output = Path.Combine(releases, $"ChromePortable-{version}-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        using (var archive = ZipFile.Open(output, ZipArchiveMode.Create))
        foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(root, file).Replace('/', Path.DirectorySeparatorChar);
            // The version file is left out of the archive even though it was just written to the
            // install folder.
            if (string.Equals(relative, "PORTABLE-VERSION.txt", StringComparison.OrdinalIgnoreCase)) continue;
            // The seed profile is left out so that packs do not carry a default user profile.
            if (relative.StartsWith($"Defaults{Path.DirectorySeparatorChar}User Data", StringComparison.OrdinalIgnoreCase)) continue;
            // Every entry sits under a top-level "Chrome" folder, so unpacking yields one folder.
            archive.CreateEntryFromFile(file, Path.Combine("Chrome", relative), CompressionLevel.Optimal);
        }
        ReadableLog.Show(ReadableLog.Record(log, "완료",
            "Chrome 파일 변경 후 서명 검사를 통과하고 로컬 ZIP을 생성했습니다. 확인 버전: " + version + ". 서버 게시·다른 PC 적용은 확인되지 않았습니다.",
            $"Manual update packaged. Version={version}; Package={output}; SHA256={after}"), "Chrome ZIP 생성 기록", false);
    }

    private static string ReadVersion(string path)
    {
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
        if (info.FileMajorPart < 0 || info.FileMinorPart < 0 || info.FileBuildPart < 0 || info.FilePrivatePart < 0)
            return "0.0.0.0";
        return $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}.{info.FilePrivatePart}";
    }

    private static void VerifyGoogleSignature(string path)
    {
        X509Certificate2 certificate;
        try { certificate = new(X509Certificate.CreateFromSignedFile(path)); }
        catch (Exception exception) { throw new InvalidOperationException("업데이트된 Chrome에 전자서명이 없습니다.", exception); }
        using (certificate)
        {
            // The subject is matched on a substring, with case ignored.
            bool google = certificate.Subject.Contains("Google", StringComparison.OrdinalIgnoreCase);
            if (!google) throw new InvalidOperationException("예상하지 못한 서명자입니다: " + certificate.Subject);
            using var chain = new X509Chain();
            // Chain.Build uses the default policy and the machine's trust stores; a false result
            // stops packaging before any file is written.
            if (!chain.Build(certificate)) throw new InvalidOperationException("업데이트된 Chrome의 인증서 신뢰 검증에 실패했습니다.");
        }
    }

    private static string Hash(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static void EnsurePersistentSettings(string settingsRoot, string settings, string seed)
    {
        Directory.CreateDirectory(settingsRoot);
        bool missing = !Directory.Exists(settings);
        if (missing)
        {
            // The seed is copied only on first run; an existing settings folder is never
            // overwritten from the seed.
            if (Directory.Exists(seed)) CopyDirectory(seed, settings);
            else Directory.CreateDirectory(settings);
        }
    }

    private static void EnsureWindowsRegistration(string root, string settingsRoot)
    {
        string launcher = Path.Combine(root, "ChromeLauncher.exe");
        string icon = "\"" + launcher + "\",0";
        // "%1" lets Windows pass the opened file or link to the launcher as its single argument.
        string command = "\"" + launcher + "\" \"%1\"";
        string startup = Path.Combine(root, "ChromeStartup.exe");
        string startupCommand = "\"" + startup + "\"";

        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\ChromeLauncher.exe"))
        {
            key.SetValue("FriendlyAppName", "TorvaRix Chrome");
            using RegistryKey open = key.CreateSubKey(@"shell\open\command");
            open.SetValue(null, command);
        }

        using RegistryKey registered = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications");
        // The value points to the Capabilities key below; both must match for Windows to list the
        // app as a default-app choice.
        registered.SetValue("TorvaRix Chrome", @"Software\TorvaRix\Chrome\Capabilities");

        using (RegistryKey capabilities = Registry.CurrentUser.CreateSubKey(@"Software\TorvaRix\Chrome\Capabilities"))
        {
            capabilities.SetValue("ApplicationName", "TorvaRix Chrome");
            capabilities.SetValue("ApplicationDescription", "TorvaRix portable Chrome with persistent settings");
            capabilities.SetValue("ApplicationIcon", icon);
        }

        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
        {
            // Runs the startup copy at every sign-in, which re-checks registration without opening
            // a window.
            run.SetValue("TorvaRixChromeRegistration", startupCommand);
        }

        using RegistryKey metadata = Registry.CurrentUser.CreateSubKey(@"Software\TorvaRix\Chrome");
        metadata.SetValue("InstallDirectory", root);
        metadata.SetValue("SettingsDirectory", settingsRoot);
        metadata.SetValue("LauncherVersion", "1.0.0");
    }

    private static void CopyDirectory(string source, string target)
    {
        foreach (string directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(directory.Replace(source, target));
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            string destination = file.Replace(source, target);
            string? parent = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            File.Copy(file, destination, true);
        }
    }
}
