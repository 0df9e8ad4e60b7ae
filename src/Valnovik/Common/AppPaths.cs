using System.IO;

namespace Valnovik.Common;

/// <summary>
/// Where a product keeps its things for the signed-in user: settings under the roaming application
/// data, everything else under the local one, and the installed copy under Programs there.
/// </summary>
public sealed class AppPaths
{
    private AppPaths(ProductInfo product)
    {
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        SettingsFile = Path.Combine(roaming, product.Company, product.Name, "settings.json");
        LocalDataDir = Path.Combine(local, product.Company, product.Name);
        InstallDir = Path.Combine(local, "Programs", product.Name);
        UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + product.AppUserModelId;
    }

    public static AppPaths ForCurrentUser(ProductInfo product) => new(product);

    public string SettingsFile { get; }
    public string LocalDataDir { get; }

    /// <summary>The folder the installed copy runs from.</summary>
    public string InstallDir { get; }

    /// <summary>The uninstall registration, under HKEY_CURRENT_USER.</summary>
    public string UninstallKey { get; }

    /// <summary>True when the program at this path is the installed copy.</summary>
    public bool IsInstalledCopy(string path)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        return folder is not null && string.Equals(folder.TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(InstallDir).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }
}
