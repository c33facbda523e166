namespace PelteRex.Core.Config.Desktop;

/// <summary>
/// ProductionGate never writes; IsolatedFixture writes only the explicit target inside the explicit
/// allowed root, with a synthetic media identity.
/// </summary>
public enum OpenCodeDesktopAdapterMode
{
    ProductionGate,
    IsolatedFixture,
}
