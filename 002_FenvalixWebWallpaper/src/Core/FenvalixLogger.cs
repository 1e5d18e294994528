using System.Globalization;

namespace Fenvalix.Core;

/// <summary>
/// Writes timestamped lines with their level to standard error.
/// </summary>
public static class FenvalixLogger
{
    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    private static void Write(string level, string message)
    {
        Console.Error.WriteLine(string.Create(CultureInfo.InvariantCulture, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {message}"));
    }
}
