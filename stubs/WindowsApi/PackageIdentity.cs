// Stand-in for Windows app packaging: a process has a package identity when its environment
// holds PACKAGE_FAMILY_NAME. No package manager runs here.
using System;
using System.IO;
using System.Linq;

namespace Evritra.VantageService.Utilities.WinRTHelper
{
    public static class WinRtUtil
    {
        public const string PackageFamilyNameVariable = "PACKAGE_FAMILY_NAME";

        public static bool IsInAppContainer =>
            !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(PackageFamilyNameVariable));

        /// <summary>
        /// The package family name of another process, read from its environment; null when it
        /// has none.
        /// </summary>
        public static string GetPackageFamilyName(uint pid)
        {
            var prefix = PackageFamilyNameVariable + "=";
            var entry = File.ReadAllText($"/proc/{pid}/environ").Split('\0')
                .FirstOrDefault(e => e.StartsWith(prefix, StringComparison.Ordinal));
            return string.IsNullOrEmpty(entry?.Substring(prefix.Length)) ? null : entry.Substring(prefix.Length);
        }
    }
}

namespace Windows.ApplicationModel
{
    /// <summary>
    /// The current process's package, known from PACKAGE_FAMILY_NAME; without it the process has
    /// no package identity and Current throws, as on Windows.
    /// </summary>
    public sealed class Package
    {
        public static Package Current
        {
            get
            {
                if (!Evritra.VantageService.Utilities.WinRTHelper.WinRtUtil.IsInAppContainer)
                {
                    throw new InvalidOperationException("The process has no package identity.");
                }
                return new Package();
            }
        }

        public PackageId Id { get; } = new PackageId();

        public Windows.Storage.StorageFolder InstalledLocation { get; } =
            new Windows.Storage.StorageFolder(AppDomain.CurrentDomain.BaseDirectory);
    }

    public sealed class PackageId
    {
        public string FamilyName { get; } =
            Environment.GetEnvironmentVariable(Evritra.VantageService.Utilities.WinRTHelper.WinRtUtil.PackageFamilyNameVariable);
    }

    public class PackageUninstallingEventArgs
    {
    }

    public class PackageUpdatingEventArgs
    {
    }

    /// <summary>
    /// Nothing installs or updates packages here, so its events are never raised.
    /// </summary>
    public class PackageCatalog
    {
        public static PackageCatalog OpenForCurrentPackage() => new PackageCatalog();

        public event Windows.Foundation.TypedEventHandler<PackageCatalog, PackageUninstallingEventArgs> PackageUninstalling;

        public event Windows.Foundation.TypedEventHandler<PackageCatalog, PackageUpdatingEventArgs> PackageUpdating;
    }
}

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
