// Stand-in for the Windows registry (Microsoft.Win32.Registry and its enums), which exists only on
// a Windows host. Compiled into the setup helper only off Windows; see RegistryKey.cs for the file
// that holds the keys.
namespace Microsoft.Win32;

internal static class Registry
{
    // The 64-bit view, as a 64-bit process sees HKEY_LOCAL_MACHINE. Opened anew on each use, so
    // the registry file is read again.
    public static RegistryKey LocalMachine => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
}

internal enum RegistryHive
{
    CurrentUser,
    LocalMachine
}

internal enum RegistryView
{
    Registry64,
    Registry32
}

internal enum RegistryValueKind
{
    String,
    DWord
}
