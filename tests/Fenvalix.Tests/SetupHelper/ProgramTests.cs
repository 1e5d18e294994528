using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenvalix.Tests.SetupHelper;

// REGISTRY_FILE is process-wide, so these tests share one collection and never run in parallel.
[Collection("Registry file")]
public sealed class ProgramTests : IDisposable
{
    private const string Runtime = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string Wow6432Uninstall = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string Product = "{0A4B6F8E-1C2D-4E5F-8A9B-0C1D2E3F4A5B}";
    private static readonly object InstalledRuntime = new { Installed = 1, Version = "v14.40.33810.00" };

    private readonly string? _previousFile = Environment.GetEnvironmentVariable("REGISTRY_FILE");
    private readonly string _folder = Directory.CreateTempSubdirectory("fenvalix-registry").FullName;

    public ProgramTests()
    {
        Environment.SetEnvironmentVariable("REGISTRY_FILE", Path.Combine(_folder, "registry.json"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("REGISTRY_FILE", _previousFile);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void Registration_RewritesTheRegisteredBundleOfTheInstalledVersion()
    {
        var bundle = WriteBundle(_folder);
        Seed(new()
        {
            [Runtime] = InstalledRuntime,
            [$@"{Wow6432Uninstall}\{{Old}}"] = new { DisplayVersion = "14.29.30133", BundleCachePath = bundle },
            [$@"{Wow6432Uninstall}\{{New}}"] = new { DisplayName = "Microsoft Visual C++ 2015-2022 Redistributable (x64) - 14.40.33810", BundleCachePath = bundle }
        });

        Assert.Equal(0, Program.Run([]));

        var key = Key($@"{Wow6432Uninstall}\{{New}}")!;
        Assert.Equal("14.40.33810", (string?)key["DisplayVersion"]);
        Assert.Equal($"\"{bundle}\" /uninstall /quiet /norestart", (string?)key["QuietUninstallString"]);
        Assert.Equal(1, (int?)key["Installed"]);
        Assert.Equal(2, (int?)key["EstimatedSize"]);
        Assert.Null(Key($@"{Wow6432Uninstall}\{{Old}}")!["QuietUninstallString"]);
    }

    [Fact]
    public void Registration_FallsBackToThePackageCacheBracedFolderOrASyntheticCode()
    {
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Package Cache");
        var cacheCreated = !Directory.Exists(cache);
        var plain = Path.Combine(cache, "fenvalix-test");
        var braced = Path.Combine(cache, Product);
        try
        {
            var plainBundle = WriteBundle(plain);
            Seed(new() { [Runtime] = InstalledRuntime });
            Assert.Equal(0, Program.Run([]));
            Assert.Equal(plainBundle, (string?)Key($@"{Wow6432Uninstall}\Fenvalix.VcRedist.x64.14_40_33810")?["BundleCachePath"]);

            var bracedBundle = WriteBundle(braced);
            Seed(new() { [Runtime] = InstalledRuntime });
            Assert.Equal(0, Program.Run([]));
            Assert.Equal(bracedBundle, (string?)Key($@"{Wow6432Uninstall}\{Product}")?["BundleCachePath"]);
        }
        finally
        {
            Directory.Delete(cacheCreated ? cache : plain, true);
            if (!cacheCreated && Directory.Exists(braced))
            {
                Directory.Delete(braced, true);
            }
        }
    }

    [Theory]
    [InlineData(null)]
    [InlineData(0)]
    public void Registration_WithoutAnInstalledRuntimeReturns2(int? installed)
    {
        Seed(installed is null ? new() : new() { [Runtime] = new { Installed = installed, Version = "14.40.33810" } });

        Assert.Equal(2, Program.Run([]));
    }

    [Fact]
    public void Run_Returns10WhenTheRegistryFails()
    {
        File.WriteAllText(Path.Combine(_folder, "registry.json"), "not json");

        Assert.Equal(10, Program.Run([]));
    }

    [Fact]
    public void Cleanup_RemovesProductBundlesInEveryHiveAndViewAndKeepsTheOthers()
    {
        Seed(new()
        {
            [$@"HKEY_LOCAL_MACHINE\{Uninstall}\{Product}"] = new { DisplayName = "Fenvalix", Publisher = "Fenvalix", DisplayVersion = "2.1.0" },
            [$@"{Wow6432Uninstall}\{Product}"] = new { DisplayName = "Fenvalix Installer", BundleUpgradeCode = "{B58B02AB-A933-4044-8BB4-E1D85A7AA0AD}" },
            [$@"HKEY_CURRENT_USER\{Uninstall}\{Product}"] = new { DisplayName = "Fenvalix", Publisher = "Brightfield Software Inc." },
            [$@"HKEY_LOCAL_MACHINE\{Uninstall}\{{7C9D1E2F-3A4B-4C5D-9E6F-708192A3B4C5}}"] = new { DisplayName = "Fenvalix", Publisher = "Fenvalix", WindowsInstaller = 1 },
            [$@"HKEY_LOCAL_MACHINE\{Uninstall}\{{9E8D7C6B-5A49-4382-A1B0-C9D8E7F6A5B4}}"] = new { DisplayName = "Fenvalix", Publisher = "Other Corp" }
        });

        Assert.Equal(0, Program.Run(["--cleanup-related-bundles", $"{Product};{{7C9D1E2F-3A4B-4C5D-9E6F-708192A3B4C5}};{{9E8D7C6B-5A49-4382-A1B0-C9D8E7F6A5B4}}"]));

        Assert.Null(Key($@"HKEY_LOCAL_MACHINE\{Uninstall}\{Product}"));
        Assert.Null(Key($@"{Wow6432Uninstall}\{Product}"));
        Assert.Null(Key($@"HKEY_CURRENT_USER\{Uninstall}\{Product}"));
        Assert.NotNull(Key($@"HKEY_LOCAL_MACHINE\{Uninstall}\{{7C9D1E2F-3A4B-4C5D-9E6F-708192A3B4C5}}"));
        Assert.NotNull(Key($@"HKEY_LOCAL_MACHINE\{Uninstall}\{{9E8D7C6B-5A49-4382-A1B0-C9D8E7F6A5B4}}"));
        Assert.Contains(
            $"removed key. Hive=LocalMachine View=Registry64 Key={Product} Version=2.1.0",
            File.ReadAllText(Path.Combine(Path.GetTempPath(), "FenvalixSetupLogs", "setup-helper.log")));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("0A4B6F8E-1C2D-4E5F-8A9B-0C1D2E3F4A5B;{0A4B6F8E1C2D4E5F8A9B0C1D2E3F4A5B};{not-a-guid}")]
    public void Cleanup_WithoutAValidBracedCodeReturns0AndRemovesNothing(string? codes)
    {
        var product = new { DisplayName = "Fenvalix", Publisher = "Fenvalix" };
        Seed(new()
        {
            [$@"HKEY_LOCAL_MACHINE\{Uninstall}\0A4B6F8E-1C2D-4E5F-8A9B-0C1D2E3F4A5B"] = product,
            [$@"HKEY_LOCAL_MACHINE\{Uninstall}\{{0A4B6F8E1C2D4E5F8A9B0C1D2E3F4A5B}}"] = product
        });

        Assert.Equal(0, Program.Run(codes is null ? ["--cleanup-related-bundles"] : ["--cleanup-related-bundles", codes]));

        Assert.NotNull(Key($@"HKEY_LOCAL_MACHINE\{Uninstall}\0A4B6F8E-1C2D-4E5F-8A9B-0C1D2E3F4A5B"));
        Assert.NotNull(Key($@"HKEY_LOCAL_MACHINE\{Uninstall}\{{0A4B6F8E1C2D4E5F8A9B0C1D2E3F4A5B}}"));
    }

    private static string WriteBundle(string folder)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "VC_redist.x64.exe");
        File.WriteAllBytes(path, new byte[3000]);
        return path;
    }

    private void Seed(Dictionary<string, object> keys)
    {
        File.WriteAllText(Path.Combine(_folder, "registry.json"), JsonSerializer.Serialize(keys));
    }

    private JsonNode? Key(string path)
    {
        return JsonNode.Parse(File.ReadAllText(Path.Combine(_folder, "registry.json")))![path];
    }
}
