// Stand-in for the tracing library: the attribute that names the trace
// module a class writes under.

namespace Citrix.Diagnostics.Tracing;

[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
public sealed class TraceModuleAttribute : Attribute
{
    public TraceModuleAttribute(string name, string? details)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Details = details;
    }

    /// <summary>The module name printed on every trace line.</summary>
    public string Name { get; }

    /// <summary>The optional second argument, kept as given.</summary>
    public string? Details { get; }
}
