namespace TorvaRix.PortableDisplay;

/// <summary>
/// Where a product keeps its profile and logs: the existing path beside the application folder, or in
/// standalone mode the application folder's own Data folder.
/// </summary>
internal sealed class ProductPaths(string existingPath, string data, LauncherOptions options, bool standalone)
{
    internal string Data => data;
    internal string Logs => Path.Combine(data, "Logs");
    internal LauncherOptions Options => options;

    internal static bool IsStandalone(string[] args)
        => args.Any(a => a == "--standalone" || a == "--standalone-settings");

    /// <summary>The arguments without the launcher's own switches, so the product never receives them.</summary>
    internal static IEnumerable<string> VendorArguments(string[] args)
        => args.Where(a => a != "--standalone" && a != "--settings" && a != "--standalone-settings");

    internal static ProductPaths Load(string applicationDirectory, string product, bool standalone)
    {
        var options = LauncherOptions.Read(applicationDirectory);
        // At a drive root there is no parent, so the application folder stands in for it.
        var existingPath = Path.Combine(Directory.GetParent(applicationDirectory)?.FullName ?? applicationDirectory, "Settings", product);
        // A standalone profile stays inside the application folder. That is also why standalone mode
        // makes no package: the ZIP would carry the personal profile.
        var data = standalone && !options.UseLegacySettings ? Path.Combine(applicationDirectory, "Data") : existingPath;
        return new ProductPaths(existingPath, data, options, standalone);
    }

    /// <summary>
    /// A standalone run that chose the existing settings must find them: an empty profile is never
    /// created in place of the chosen one.
    /// </summary>
    internal void CheckLegacyChoice()
    {
        var userData = Path.Combine(existingPath, "User Data");
        if (standalone && options.UseLegacySettings && !Directory.Exists(userData))
            throw new InvalidOperationException("UseLegacySettings=true로 선택한 기존 설정 폴더가 없습니다. 빈 프로필을 새로 만들지 않았습니다: " + userData);
    }
}
