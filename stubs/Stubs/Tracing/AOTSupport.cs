// Stand-in for the tracing library: the module-less trace call used
// where no trace module type is at hand.

namespace Citrix.Diagnostics.Tracing;

public static class AOTSupport
{
    public static void TraceInformation(string text) => TraceOutput.WriteLine("INFO", nameof(AOTSupport), text);
}
