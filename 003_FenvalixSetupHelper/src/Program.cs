/*
 * Copies a cached x64 Visual C++ 2015-2022 runtime installer into an uninstall entry under the
 * machine WOW6432Node Uninstall key. When the first argument is --cleanup-related-bundles, it
 * instead deletes the named uninstall keys, but only those that match this product's bundle. The
 * default path reads the installed runtime version and looks for a cached installer, first among
 * existing uninstall entries and then under the common Package Cache folder. If one is found, it
 * writes an entry pointing at it. Cleanup checks every valid code in all four hive and view pairs
 * and logs each decision to a temp-folder file.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security;
using System.Text;
using Microsoft.Win32;

internal class Program
{
    private static int Main(string[] args)
    {
        return Run(args);
    }

    internal static int Run(string[] args)
    {
        try
        {
            // Cleanup mode is chosen before any runtime check, so it runs even when no runtime is
            // installed.
            if (args.Length > 0 &&
                string.Equals(args[0], "--cleanup-related-bundles", StringComparison.OrdinalIgnoreCase))
            {
                return RunRelatedBundleCleanup(args);
            }

            // Without a usable installed runtime version, nothing is searched or written and 2 is
            // returned.
            if (!TryReadVcRuntimeVersion(out var runtimeVersion))
            {
                return 2;
            }

            // The || short-circuits, so the Package Cache is scanned only when no uninstall entry
            // matched. The second call then overwrites the empty out values left by the first.
            if (TryFindRegisteredBundle(runtimeVersion, out var registeredBundlePath, out var registeredBundleCode) ||
                TryFindBundleFromPackageCache(runtimeVersion, out registeredBundlePath, out registeredBundleCode))
            {
                RegisterBundle(runtimeVersion, registeredBundlePath, registeredBundleCode);
            }

            // Finding no installer is not treated as failure: 0 is returned and the registry is
            // left untouched.
            return 0;
        }
        catch
        {
            // Catches every exception, including registry and file errors from the searches,
            // RegisterBundle's InvalidOperationException and anything escaping cleanup mode.
            return 10;
        }
    }

    internal static int RunRelatedBundleCleanup(string[] args)
    {
        // args[1] holds a semicolon-separated list of codes; a missing or blank list is logged and
        // counted as success.
        if (args.Length < 2 || string.IsNullOrWhiteSpace(args[1]))
        {
            LogCleanupInfo("Related bundle cleanup skipped: no bundle code.");
            return 0;
        }

        // Entries are trimmed, empty ones are dropped, anything that is not a braced GUID is
        // discarded, and duplicates that differ only in case are merged.
        var bundleCodes = args[1]
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(value => LooksLikeBundleCode(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        LogCleanupInfo($"Related bundle cleanup started. Codes={string.Join(';', bundleCodes)}");

        // Each code is tried in both registry views of both hives; a location where it is absent
        // is only logged.
        foreach (var bundleCode in bundleCodes)
        {
            RemoveBundleKeyIfPresent(RegistryHive.LocalMachine, RegistryView.Registry64, bundleCode);
            RemoveBundleKeyIfPresent(RegistryHive.LocalMachine, RegistryView.Registry32, bundleCode);
            RemoveBundleKeyIfPresent(RegistryHive.CurrentUser, RegistryView.Registry64, bundleCode);
            RemoveBundleKeyIfPresent(RegistryHive.CurrentUser, RegistryView.Registry32, bundleCode);
        }

        return 0;
    }

    internal static void RemoveBundleKeyIfPresent(RegistryHive hive, RegistryView view, string bundleCode)
    {
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        // Opened writable because the subkey may be deleted; the bundle key itself is only read. A
        // non-elevated, per-user step may not write the machine hive, which is then skipped.
        RegistryKey? writableRoot;
        try
        {
            // Only SecurityException is handled here; any other exception from opening propagates
            // up and ends in Run's catch with 10.
            writableRoot = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", true);
        }
        catch (SecurityException)
        {
            LogCleanupInfo($"Related bundle cleanup skipped: uninstall root not writable. Hive={hive} View={view}");
            return;
        }

        // The key is put under using after the try, so it is disposed on every later return path.
        using var uninstallRoot = writableRoot;
        if (uninstallRoot is null)
        {
            LogCleanupInfo($"Related bundle cleanup skipped: uninstall root missing. Hive={hive} View={view}");
            return;
        }

        using var bundleKey = uninstallRoot.OpenSubKey(bundleCode, false);
        if (bundleKey is null)
        {
            LogCleanupInfo($"Related bundle cleanup skipped: key missing. Hive={hive} View={view} Key={bundleCode}");
            return;
        }

        // A code given on the command line removes nothing unless the key's values identify it as
        // this product's bundle.
        if (!LooksLikeClientBundle(bundleKey))
        {
            LogCleanupInfo($"Related bundle cleanup skipped: key is not a Fenvalix bundle. Hive={hive} View={view} Key={bundleCode}");
            return;
        }

        // The version is read before the delete because the key's values are gone afterwards;
        // passing false means a subkey that has already vanished does not throw.
        var version = bundleKey.GetValue("DisplayVersion")?.ToString();
        uninstallRoot.DeleteSubKeyTree(bundleCode, false);
        LogCleanupInfo($"Related bundle cleanup removed key. Hive={hive} View={view} Key={bundleCode} Version={version}");
    }

    /// <summary>
    /// First, the display name must equal one of two accepted names, ignoring case. Entries flagged
    /// as Windows Installer or system components are then rejected. Finally, the publisher must
    /// match one of two names or the upgrade code must contain a fixed GUID. Missing flags count as
    /// 0, and missing strings fail their comparisons.
    /// </summary>
    internal static bool LooksLikeClientBundle(RegistryKey subKey)
    {
        var displayName = subKey.GetValue("DisplayName")?.ToString();
        if (!string.Equals(displayName, "Fenvalix", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(displayName, "Fenvalix Installer", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (Convert.ToInt32(subKey.GetValue("WindowsInstaller", 0), CultureInfo.InvariantCulture) == 1 ||
            Convert.ToInt32(subKey.GetValue("SystemComponent", 0), CultureInfo.InvariantCulture) == 1)
        {
            return false;
        }

        var publisher = subKey.GetValue("Publisher")?.ToString();
        var bundleUpgradeCode = subKey.GetValue("BundleUpgradeCode")?.ToString();
        return string.Equals(publisher, "Brightfield Software Inc.", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(publisher, "Fenvalix", StringComparison.OrdinalIgnoreCase) ||
               (!string.IsNullOrWhiteSpace(bundleUpgradeCode) &&
                bundleUpgradeCode.Contains("B58B02AB-A933-4044-8BB4-E1D85A7AA0AD", StringComparison.OrdinalIgnoreCase));
    }

    internal static bool LooksLikeBundleCode(string value)
    {
        // 38 is the 36 characters of a hyphenated GUID plus two braces, and the inner text must
        // also parse, so a right-length string of other characters still fails.
        return value.Length == 38 &&
               value[0] == '{' &&
               value[^1] == '}' &&
               Guid.TryParse(value[1..^1], out _);
    }

    internal static bool TryReadVcRuntimeVersion(out string runtimeVersion)
    {
        // Stays empty on every false return.
        runtimeVersion = string.Empty;
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64",
            false);
        if (key is null)
        {
            return false;
        }

        // A missing Installed value defaults to 0 and is treated as not installed.
        if (Convert.ToInt32(key.GetValue("Installed", 0), CultureInfo.InvariantCulture) != 1)
        {
            return false;
        }

        var rawVersion = key.GetValue("Version")?.ToString();
        if (string.IsNullOrWhiteSpace(rawVersion))
        {
            return false;
        }

        // For example, "v14.38.33135.00" becomes "14.38.33135"; the result is blank only for input
        // such as "v" or "..." with no non-empty segments.
        runtimeVersion = NormalizeVersion(rawVersion);
        return !string.IsNullOrWhiteSpace(runtimeVersion);
    }

    /// <summary>
    /// The first entry in enumeration order whose cached file exists and is named VC_redist.x64.exe
    /// wins, and its key name becomes the bundle code.
    /// </summary>
    internal static bool TryFindRegisteredBundle(string runtimeVersion, out string bundleExePath, out string bundleCode)
    {
        bundleExePath = string.Empty;
        bundleCode = string.Empty;

        using var uninstallRoot = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
            false);
        if (uninstallRoot is null)
        {
            return false;
        }

        foreach (var keyName in uninstallRoot.GetSubKeyNames())
        {
            using var subKey = uninstallRoot.OpenSubKey(keyName, false);
            if (subKey is null)
            {
                continue;
            }

            var displayName = subKey.GetValue("DisplayName")?.ToString();
            // Normalized so that a registered "14.38.33135.0" compares equal to the runtime's
            // "14.38.33135".
            var displayVersion = NormalizeVersion(subKey.GetValue("DisplayVersion")?.ToString());
            var candidatePath = subKey.GetValue("BundleCachePath")?.ToString();
            if (string.IsNullOrWhiteSpace(candidatePath) || !File.Exists(candidatePath))
            {
                continue;
            }

            if (!Path.GetFileName(candidatePath).Equals("VC_redist.x64.exe", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A missing DisplayVersion or DisplayName does not disqualify an entry; only a present
            // value that differs does.
            if (!string.IsNullOrWhiteSpace(displayVersion) &&
                !string.Equals(displayVersion, runtimeVersion, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(displayName) &&
                !displayName.StartsWith("Microsoft Visual C++ 2015-2022 Redistributable (x64)", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            bundleExePath = candidatePath;
            bundleCode = keyName;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Searches every subfolder of the common Package Cache recursively and uses each installer's
    /// parent folder name as its candidate bundle code.
    /// </summary>
    internal static bool TryFindBundleFromPackageCache(string runtimeVersion, out string bundleExePath, out string bundleCode)
    {
        bundleExePath = string.Empty;
        bundleCode = string.Empty;

        var packageCacheRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Package Cache");
        if (!Directory.Exists(packageCacheRoot))
        {
            return false;
        }

        var candidates = Directory.EnumerateFiles(packageCacheRoot, "VC_redist.x64.exe", SearchOption.AllDirectories)
            .Select(path =>
            {
                // A null ProductVersion normalizes to empty, which never equals the non-empty
                // runtime version.
                var version = NormalizeVersion(FileVersionInfo.GetVersionInfo(path).ProductVersion);
                var code = Directory.GetParent(path)?.Name ?? string.Empty;
                return new
                {
                    Path = path,
                    Version = version,
                    BundleCode = code,
                    LastWriteTimeUtc = File.GetLastWriteTimeUtc(path)
                };
            })
            .OrderByDescending(item => item.Version == runtimeVersion)
            .ThenByDescending(item => item.BundleCode.StartsWith("{", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(item => item.LastWriteTimeUtc)
            .ToArray();

        // Tiers are tried in order: matching version in a braced folder, matching version, braced
        // folder, then any file. The sort above puts the newest file first within each tier. For
        // example, 14.38 in "pkgA" versus 14.36 in a braced folder: the first tier is empty, so
        // the second tier picks "pkgA".
        var best = candidates.FirstOrDefault(item =>
                       string.Equals(item.Version, runtimeVersion, StringComparison.OrdinalIgnoreCase) &&
                       item.BundleCode.StartsWith("{", StringComparison.OrdinalIgnoreCase)) ??
                   candidates.FirstOrDefault(item => string.Equals(item.Version, runtimeVersion, StringComparison.OrdinalIgnoreCase)) ??
                   candidates.FirstOrDefault(item => item.BundleCode.StartsWith("{", StringComparison.OrdinalIgnoreCase)) ??
                   candidates.FirstOrDefault();
        if (best is null)
        {
            return false;
        }

        bundleExePath = best.Path;
        // A folder name without a leading brace is not used as a key name; a code built from the
        // runtime version replaces it.
        bundleCode = best.BundleCode.StartsWith("{", StringComparison.OrdinalIgnoreCase)
            ? best.BundleCode
            : BuildSyntheticBundleCode(runtimeVersion);
        return true;
    }

    /// <summary>
    /// CreateSubKey opens an existing key, so re-running rewrites the same values. This needs write
    /// access to HKLM, and any failure ends in Run's catch.
    /// </summary>
    internal static void RegisterBundle(string runtimeVersion, string bundleExePath, string bundleCode)
    {
        using var uninstallRoot = Registry.LocalMachine.CreateSubKey(
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
            true) ?? throw new InvalidOperationException("Unable to open WOW6432Node uninstall registry root.");

        using var subKey = uninstallRoot.CreateSubKey(bundleCode, true)
                           ?? throw new InvalidOperationException("Unable to create VC++ bundle uninstall registry key.");

        // These values satisfy TryFindRegisteredBundle's tests: the name prefix, a DisplayVersion
        // equal to the already-normalized runtime version and the cached path. A later run
        // therefore finds this entry in its registry step.
        var displayName = $"Microsoft Visual C++ 2015-2022 Redistributable (x64) - {runtimeVersion}";
        // The path is quoted so that spaces, as in "Package Cache", do not split the command line.
        var quietUninstallString = $"\"{bundleExePath}\" /uninstall /quiet /norestart";
        var uninstallString = $"\"{bundleExePath}\" /uninstall";
        var modifyPath = $"\"{bundleExePath}\" /repair";

        subKey.SetValue("DisplayName", displayName, RegistryValueKind.String);
        subKey.SetValue("DisplayVersion", runtimeVersion, RegistryValueKind.String);
        subKey.SetValue("Publisher", "Microsoft Corporation", RegistryValueKind.String);
        subKey.SetValue("BundleCachePath", bundleExePath, RegistryValueKind.String);
        subKey.SetValue("DisplayIcon", bundleExePath, RegistryValueKind.String);
        subKey.SetValue("UninstallString", uninstallString, RegistryValueKind.String);
        subKey.SetValue("QuietUninstallString", quietUninstallString, RegistryValueKind.String);
        subKey.SetValue("ModifyPath", modifyPath, RegistryValueKind.String);
        subKey.SetValue("Installed", 1, RegistryValueKind.DWord);
        subKey.SetValue("Resume", 3, RegistryValueKind.DWord);
        subKey.SetValue("NoModify", 1, RegistryValueKind.DWord);
        subKey.SetValue("NoRepair", 0, RegistryValueKind.DWord);

        // Bytes are converted to KB with truncation, with a floor of 1; for example, both 1,500
        // bytes and 0 bytes give 1.
        var estimatedSizeKb = Math.Max(1, (int)(new FileInfo(bundleExePath).Length / 1024L));
        subKey.SetValue("EstimatedSize", estimatedSizeKb, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Trims the input, drops one leading v and keeps at most the first three non-empty dot
    /// segments, without checking that they are numeric. For example, " v14.38.33135.0 " gives
    /// "14.38.33135" and "14..38" gives "14.38".
    /// </summary>
    internal static string NormalizeVersion(string? rawVersion)
    {
        if (string.IsNullOrWhiteSpace(rawVersion))
        {
            return string.Empty;
        }

        var trimmed = rawVersion.Trim();
        if (trimmed.StartsWith("v", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[1..];
        }

        var segments = trimmed.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(3)
            .ToArray();
        return segments.Length == 0 ? string.Empty : string.Join('.', segments);
    }

    internal static string BuildSyntheticBundleCode(string runtimeVersion)
    {
        // Dots become underscores, for example 14.38.33135 becomes
        // Fenvalix.VcRedist.x64.14_38_33135.
        var safeVersion = string.IsNullOrWhiteSpace(runtimeVersion) ? "unknown" : runtimeVersion.Replace('.', '_');
        return $"Fenvalix.VcRedist.x64.{safeVersion}";
    }

    internal static void LogCleanupInfo(string message)
    {
        try
        {
            var logDirectory = Path.Combine(Path.GetTempPath(), "FenvalixSetupLogs");
            Directory.CreateDirectory(logDirectory);
            var logPath = Path.Combine(logDirectory, "setup-helper.log");
            // Appends to one log file in a temp subfolder that is created if missing. UTF-8
            // without a BOM keeps repeated appends from inserting byte-order marks. Timestamps use
            // local time with the offset.
            File.AppendAllText(logPath, $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] {message}{Environment.NewLine}", new UTF8Encoding(false));
        }
        catch
        {
            // Best effort diagnostics only.
        }
    }
}
