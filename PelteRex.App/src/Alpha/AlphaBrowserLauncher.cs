/*
 * Opens a URL in the default browser by shell execution, but only when it exactly equals one of
 * the two AlphaEntries constants. Any other string is refused without launching, and the launch
 * delegate can be replaced through the constructor.
 */
using System.ComponentModel;
using System.Diagnostics;
using PelteRex.Core.Branding;

namespace PelteRex.App.Alpha;

/// <summary>
/// Opens only the two hard-coded partner links in the user's default browser.
/// </summary>
internal sealed class AlphaBrowserLauncher
{
    private readonly Action<ProcessStartInfo> _launch;

    public AlphaBrowserLauncher(Action<ProcessStartInfo>? launch = null)
    {
        _launch = launch ?? (info => Process.Start(info));
    }

    internal bool TryOpen(string url)
    {
        if (url != AlphaEntries.RegisterUrl &&
            url != AlphaEntries.TopUpUrl)
        {
            return false;
        }

        try
        {
            _launch(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            // Launch failures of these three kinds become false, while other exceptions still
            // propagate to the caller.
            return false;
        }
    }
}
