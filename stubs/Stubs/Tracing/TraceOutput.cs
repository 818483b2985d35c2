// Stand-in for the tracing library: the shared writer behind the
// trace calls, which prints each trace record as one line on standard error.

namespace Citrix.Diagnostics.Tracing;

internal static class TraceOutput
{
    private static readonly object Gate = new();

    /// <summary>Writes "time level [module] text" as one line; concurrent callers never interleave.</summary>
    public static void WriteLine(string level, string module, string text)
    {
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{module}] {text}";
        lock (Gate)
        {
            Console.Error.WriteLine(line);
        }
    }

    /// <summary>Formats only when arguments are given, so text with braces (such as JSON) passes through.</summary>
    public static string Format(string format, object[]? args) =>
        args is null || args.Length == 0 ? format : string.Format(format, args);
}
