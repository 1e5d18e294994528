// Stand-in for the Windows registry's RegistryKey, which exists only on a Windows host. The whole
// registry is one JSON file, named by REGISTRY_FILE (default: registry.json in the user's home
// folder): an object from full key paths ("HKEY_LOCAL_MACHINE\\SOFTWARE\\...") to objects of their
// values, strings as strings and DWORDs as numbers. It is read when a base key is opened and
// written after each change. Names are case-insensitive; the 32-bit view of HKEY_LOCAL_MACHINE
// sees SOFTWARE\... at SOFTWARE\WOW6432Node\...
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Microsoft.Win32;

internal sealed class RegistryKey : IDisposable
{
    private readonly Dictionary<string, Dictionary<string, object>> _keys;
    private readonly string _path;
    private readonly bool _writable;
    private readonly bool _wow6432;

    private RegistryKey(Dictionary<string, Dictionary<string, object>> keys, string path, bool writable, bool wow6432 = false)
    {
        _keys = keys;
        _path = path;
        _writable = writable;
        _wow6432 = wow6432;
    }

    private static string FilePath =>
        Environment.GetEnvironmentVariable("REGISTRY_FILE") is { Length: > 0 } file
            ? file
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "registry.json");

    public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view)
    {
        // Each call loads its own copy of the file, so changes made through another base key stay
        // unseen until it is reopened. In Windows, every handle sees one live registry.
        var keys = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(FilePath))
        {
            var stored = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(File.ReadAllText(FilePath)) ?? [];
            foreach (var (path, values) in stored)
            {
                AddWithParents(keys, path);
                keys[path] = values.ToDictionary(
                    value => value.Key,
                    value => value.Value.ValueKind == JsonValueKind.String ? (object)value.Value.GetString()! : value.Value.GetInt32(),
                    StringComparer.OrdinalIgnoreCase);
            }
        }

        var root = hive == RegistryHive.LocalMachine ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER";
        return new RegistryKey(keys, root, true, hive == RegistryHive.LocalMachine && view == RegistryView.Registry32);
    }

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var path = PathOf(name);
        return _keys.ContainsKey(path) ? new RegistryKey(_keys, path, writable) : null;
    }

    public RegistryKey CreateSubKey(string subkey, bool writable)
    {
        EnsureWritable();
        var path = PathOf(subkey);
        if (AddWithParents(_keys, path))
        {
            Save();
        }

        return new RegistryKey(_keys, path, writable);
    }

    public string[] GetSubKeyNames()
    {
        return _keys.Keys
            .Where(key => key.StartsWith(_path + @"\", StringComparison.OrdinalIgnoreCase) && key.IndexOf('\\', _path.Length + 1) < 0)
            .Select(key => key[(_path.Length + 1)..])
            .ToArray();
    }

    public object? GetValue(string name)
    {
        return GetValue(name, null);
    }

    public object? GetValue(string name, object? defaultValue)
    {
        return _keys.TryGetValue(_path, out var values) && values.TryGetValue(name, out var value) ? value : defaultValue;
    }

    public void SetValue(string name, object value, RegistryValueKind valueKind)
    {
        EnsureWritable();
        _keys[_path][name] = valueKind == RegistryValueKind.DWord
            ? Convert.ToInt32(value, CultureInfo.InvariantCulture)
            : Convert.ToString(value, CultureInfo.InvariantCulture)!;
        Save();
    }

    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
    {
        EnsureWritable();
        var path = PathOf(subkey);
        var removed = _keys.Keys
            .Where(key => key.Equals(path, StringComparison.OrdinalIgnoreCase) || key.StartsWith(path + @"\", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (removed.Length == 0)
        {
            if (throwOnMissingSubKey)
            {
                throw new ArgumentException($"Registry key '{path}' does not exist.", nameof(subkey));
            }

            return;
        }

        foreach (var key in removed)
        {
            _keys.Remove(key);
        }

        Save();
    }

    /// <summary>
    /// Does nothing here; in .NET, Dispose closes the native key handle.
    /// </summary>
    public void Dispose()
    {
    }

    private string PathOf(string name)
    {
        return _wow6432
            ? $@"{_path}\{Regex.Replace(name, @"^SOFTWARE(?=\\|$)", @"$0\WOW6432Node", RegexOptions.IgnoreCase)}"
            : $@"{_path}\{name}";
    }

    // Adds the key and every missing parent below the hive, as Windows has them; true when any was new.
    private static bool AddWithParents(Dictionary<string, Dictionary<string, object>> keys, string path)
    {
        var segments = path.Split('\\');
        var added = false;
        for (var count = 2; count <= segments.Length; count++)
        {
            added |= keys.TryAdd(string.Join('\\', segments[..count]), new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
        }

        return added;
    }

    private void EnsureWritable()
    {
        if (!_writable)
        {
            throw new UnauthorizedAccessException($"Registry key '{_path}' is not writable.");
        }
    }

    private void Save()
    {
        File.WriteAllText(
            FilePath,
            JsonSerializer.Serialize(_keys, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }
}
