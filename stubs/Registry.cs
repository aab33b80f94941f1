// Stand-in for the Windows registry (Microsoft.Win32.Registry), compiled into the launcher only when it is
// built off Windows. HKEY_CURRENT_USER is kept under $HOME/.registry/HKEY_CURRENT_USER: one folder a key,
// one file a value ("@" for the default value), holding the value as text.
namespace Microsoft.Win32;

internal static class Registry
{
    internal static readonly RegistryKey CurrentUser = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".registry", "HKEY_CURRENT_USER"));
}

internal sealed class RegistryKey(string directory) : IDisposable
{
    internal RegistryKey CreateSubKey(string subkey)
    {
        // Registry paths are split at "\", one folder per key, as Windows nests them.
        var path = Path.Combine([directory, .. subkey.Split('\\', StringSplitOptions.RemoveEmptyEntries)]);
        Directory.CreateDirectory(path);
        return new RegistryKey(path);
    }

    // Writing the file again replaces the earlier value, as SetValue does in Windows.
    internal void SetValue(string? name, object value)
        => File.WriteAllText(Path.Combine(directory, string.IsNullOrEmpty(name) ? "@" : name), value.ToString());

    public void Dispose() { }
}
