/*
 * Reads launcher options from LauncherManifest.txt in the application folder; a missing file means
 * registration on and legacy settings off. Parse reads trimmed key=value lines, skipping blanks
 * and lines starting with # or ;, and ignores unknown keys. It throws InvalidDataException for a
 * line without a key, a SettingsDirectory key, a repeated known key or a non-boolean value, so a
 * bad manifest stops the launch instead of being reset.
 */
using System.Globalization;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace TorvaRix.PortableDisplay;

internal sealed record LauncherOptions(bool RegisterOnLaunch, bool UseLegacySettings = false)
{
    internal static LauncherOptions Read(string applicationDirectory)
    {
        var manifest = Path.Combine(applicationDirectory, "LauncherManifest.txt");
        return File.Exists(manifest)
            ? Parse(File.ReadAllText(manifest), defaultRegistration: true)
            : new LauncherOptions(true);
    }
    internal static LauncherOptions Parse(string text, bool defaultRegistration)
    {
        var register = defaultRegistration;
        var legacy = false;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on '\n' and trimming also strips a trailing '\r' from CRLF files.
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';'))
                continue;
            var at = line.IndexOf('=');
            // Catches both a missing '=' (-1) and an empty key such as "=true" (0).
            if (at <= 0)
                throw new InvalidDataException("LauncherManifest.txt에 key=value 형식이 아닌 줄이 있습니다. 원본을 보존하고 해당 줄을 확인하세요.");
            var key = line[..at].Trim();
            var value = line[(at + 1)..].Trim();
            if (key.Equals("SettingsDirectory", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("저장 경로 변경 항목은 아직 지원하지 않습니다. 원본을 보존하고 SettingsDirectory 항목을 제거하면 기존 경로를 사용합니다.");
            if (!key.Equals("RegisterOnLaunch", StringComparison.OrdinalIgnoreCase)
                && !key.Equals("UseLegacySettings", StringComparison.OrdinalIgnoreCase))
                continue;
            // Because unknown keys are skipped first, only the two option keys are checked for
            // repeats, ignoring case: "registeronlaunch" after "RegisterOnLaunch" throws.
            if (!seen.Add(key))
                throw new InvalidDataException("LauncherManifest.txt의 실행 설정 키가 중복되었습니다. 원본을 보존하고 중복 항목을 확인하세요.");
            // bool.TryParse ignores case and surrounding spaces, so "False" parses while "0" or
            // "yes" throws.
            if (!bool.TryParse(value, out var parsed))
                throw new InvalidDataException("실행 설정 값은 true 또는 false여야 합니다. 설정을 자동 초기화하지 않았습니다.");
            if (key.Equals("RegisterOnLaunch", StringComparison.OrdinalIgnoreCase))
                register = parsed;
            else
                legacy = parsed;
        }
        return new LauncherOptions(register, legacy);
    }
    internal bool NeedsRegistration(bool startupMaintenance, bool explicitRegistration)
        => RegisterOnLaunch || startupMaintenance || explicitRegistration;
    internal static string? ReadTargetExecutable(string text)
    {
        string? target = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';')) continue;
            var parts = line.Split('=', 2);
            if (parts[0].Trim().Equals("TargetExecutable", StringComparison.OrdinalIgnoreCase))
            {
                // A second TargetExecutable line, a bare key or an empty value throws. Returns
                // null when the key never appears.
                if (target != null || parts.Length != 2 || string.IsNullOrWhiteSpace(parts[1]))
                    throw new InvalidDataException("TargetExecutable은 비어 있지 않은 값 하나만 지정하세요. 기존 파일은 보존했습니다.");
                target = parts[1].Trim();
            }
        }
        return target;
    }
}
