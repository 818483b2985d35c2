// Stand-in for the tracing library: the trace context object passed
// along with trace calls. Callers only create it; it carries nothing here.

namespace Citrix.Diagnostics.Tracing;

public sealed class TC
{
    public static TC Create() => new();
}
