// Stand-in for the .NET Framework installer base (System.Configuration.Install), which .NET does not
// ship: an installer component holding child installers.

using System.Collections.ObjectModel;
using System.ComponentModel;

namespace System.Configuration.Install;

public class Installer : Component
{
    /// <summary>Child installers, in the order they were added.</summary>
    public InstallerCollection Installers { get; } = new();
}

public class InstallerCollection : Collection<Installer>
{
    protected override void InsertItem(int index, Installer item) =>
        base.InsertItem(index, item ?? throw new ArgumentNullException(nameof(item)));

    protected override void SetItem(int index, Installer item) =>
        base.SetItem(index, item ?? throw new ArgumentNullException(nameof(item)));
}
