using System.Runtime.InteropServices;

namespace TorvaRix.PortableDisplay;

/// <summary>The launcher's settings console: shows the manifest's settings and asks whether to open the product's settings screen.</summary>
internal static class StandaloneConsole
{
    [DllImport("kernel32.dll")]
    private static extern bool AllocConsole();

    internal static bool Open(string applicationDirectory, string product)
    {
        // The launcher is a WinExe and starts without a console of its own to print to and read from.
        AllocConsole();
        var options = LauncherOptions.Read(applicationDirectory);
        Console.WriteLine($"{product} 실행기 설정");
        Console.WriteLine($"실행 설정 파일: {Path.Combine(applicationDirectory, "LauncherManifest.txt")}");
        Console.WriteLine($"RegisterOnLaunch={options.RegisterOnLaunch}");
        Console.WriteLine($"UseLegacySettings={options.UseLegacySettings}");
        Console.Write($"{product} 설정 화면을 열까요? (Y/N): ");
        // No, an empty line and the end of input all keep the product closed.
        return Console.ReadLine()?.Trim() is "Y" or "y";
    }
}
