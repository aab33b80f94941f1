/*
 * Calls the launcher's rules directly, without a process: log headers and redaction, the launcher
 * switches, where ProductPaths puts the profile, and manifest parsing. Each instance works in its
 * own temporary root, which is deleted afterwards.
 */
using TorvaRix.PortableDisplay;

namespace TorvaRix.ChromeLauncher.Tests;

public sealed class RuleTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("chrome-launcher-rules-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void RecordWritesTheHeaderOncePerKoreanDayPerLogAndRedactsTheDetail()
    {
        var first = Path.Combine(root, "a", "ChromeLauncher.log");
        var second = Path.Combine(root, "b", "ChromeLauncher.log");
        var morning = new DateTimeOffset(2026, 12, 13, 10, 0, 0, TimeSpan.FromHours(9));
        ReadableLog.Record(first, "시작", "하나", "", morning);
        // The base time is 10:00 at +9, and five hours later is 15:00 the same day, shown in
        // 12-hour form. The token and Bearer values in the detail must not appear in the file.
        ReadableLog.Record(first, "진행", "둘", "token=abc123; Bearer xyz789", morning.AddHours(5));
        // 15:30 UTC is already the next day in Korea.
        ReadableLog.Record(first, "완료", "셋", "", new DateTimeOffset(2026, 12, 13, 15, 30, 0, TimeSpan.Zero));
        // The second file gets its own header for the same day, because headers are counted per
        // log file.
        ReadableLog.Record(second, "시작", "넷", "", morning);

        var text = File.ReadAllText(first);
        // The two same-day entries share a single header, and the 15:30 UTC entry opens a second
        // one for the next day.
        Assert.Equal(1, Count(text, "2026년 12월 13일 · 한국 시간"));
        Assert.Equal(1, Count(text, "2026년 12월 14일 · 한국 시간"));
        Assert.Contains("오후 3:00:00 | 진행 | 둘", text);
        Assert.DoesNotContain("abc123", text);
        Assert.DoesNotContain("xyz789", text);
        Assert.Contains("token=[가림]", text);
        Assert.StartsWith("2026년 12월 13일 · 한국 시간", File.ReadAllText(second));
    }

    [Fact]
    public void TheLauncherSwitchesDecideStandaloneAndNeverReachChrome()
    {
        Assert.True(ProductPaths.IsStandalone(["x", "--standalone-settings"]));
        // Matching is exact and case-sensitive: "--Standalone" is not the switch, and --settings
        // alone does not mean standalone.
        Assert.False(ProductPaths.IsStandalone(["--settings", "--Standalone"]));
        // Only the three launcher switches are removed; everything else, --register included,
        // keeps its order.
        Assert.Equal(["a", "--register", "b"],
            ProductPaths.VendorArguments(["--standalone", "a", "--settings", "--register", "--standalone-settings", "b"]));
    }

    [Fact]
    public void LoadPlacesTheProfileByModeAndRefusesAMissingLegacyChoice()
    {
        var application = Path.Combine(root, "Product", "Chrome");
        var existing = Path.Combine(root, "Product", "Settings", "Chrome");
        Directory.CreateDirectory(application);

        var installed = ProductPaths.Load(application, "Chrome", standalone: false);
        Assert.Equal(existing, installed.Data);
        Assert.Equal(Path.Combine(existing, "Logs"), installed.Logs);
        var standalone = ProductPaths.Load(application, "Chrome", standalone: true);
        Assert.Equal(Path.Combine(application, "Data"), standalone.Data);
        Assert.Equal(Path.Combine(application, "Data", "Logs"), standalone.Logs);
        // Without a legacy choice the check passes even though no existing User Data folder
        // exists.
        standalone.CheckLegacyChoice();

        // Choosing the legacy settings turns the standalone profile back to the existing folder.
        // The check throws until that folder's User Data exists.
        File.WriteAllText(Path.Combine(application, "LauncherManifest.txt"), "UseLegacySettings=true\n");
        var legacy = ProductPaths.Load(application, "Chrome", standalone: true);
        Assert.Equal(existing, legacy.Data);
        Assert.Throws<InvalidOperationException>(legacy.CheckLegacyChoice);
        Directory.CreateDirectory(Path.Combine(existing, "User Data"));
        legacy.CheckLegacyChoice();
    }

    [Fact]
    public void TheManifestReadsItsTwoKeysAndRefusesWhatItCannotTrust()
    {
        // Comment lines, CRLF endings, spaces around '=', case-insensitive keys and values, and a
        // repeated unknown key are all accepted.
        Assert.Equal(new LauncherOptions(false, true),
            LauncherOptions.Parse("# 주석\r\n; 주석\r\nRegisterOnLaunch = FALSE\r\nOther=1\r\nOther=2\r\nuselegacysettings=true\r\n", defaultRegistration: true));
        // Refused: a line without '=', an empty key, SettingsDirectory, a known key given twice in
        // different case, and a value that is not true or false.
        foreach (var text in new[] { "RegisterOnLaunch", "=true", "SettingsDirectory=D:\\x", "RegisterOnLaunch=true\nregisteronlaunch=false", "UseLegacySettings=yes" })
            Assert.Throws<InvalidDataException>(() => LauncherOptions.Parse(text, defaultRegistration: true));
    }

    /// <summary>
    /// Split gives one more piece than there are non-overlapping matches.
    /// </summary>
    static int Count(string text, string part) => text.Split(part).Length - 1;
}
