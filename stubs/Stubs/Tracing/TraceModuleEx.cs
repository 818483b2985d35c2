// Stand-in for the tracing library: the per-module trace entry points.
// Each call writes one line to standard error under the module named by T's [TraceModule].

using System.Reflection;

namespace Citrix.Diagnostics.Tracing;

/// <summary>
/// Trace calls for the module declared on <typeparamref name="T"/>. Not sealed, so a program can
/// derive a short alias class and call the static methods through it.
/// </summary>
public class TraceModuleEx<T>
{
    private static readonly string ModuleName =
        typeof(T).GetCustomAttribute<TraceModuleAttribute>(inherit: true)?.Name ?? typeof(T).Name;

    protected TraceModuleEx()
    {
    }

    public static void TraceInformation(TC tc, string text) => TraceOutput.WriteLine("INFO", ModuleName, text);

    public static void TraceInformation(string text) => TraceOutput.WriteLine("INFO", ModuleName, text);

    public static void TraceInformation(string format, params object[] args) =>
        TraceOutput.WriteLine("INFO", ModuleName, TraceOutput.Format(format, args));

    public static void TraceWarning(string text) => TraceOutput.WriteLine("WARN", ModuleName, text);

    public static void TraceError(string text) => TraceOutput.WriteLine("ERROR", ModuleName, text);
}
