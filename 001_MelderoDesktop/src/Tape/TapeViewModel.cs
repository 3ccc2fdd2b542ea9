namespace Meldero.Desktop.Tape;

/// <summary>The tape of one desktop session, as the modes show it.</summary>
public sealed class TapeViewModel
{
    public TapeViewModel(DesktopTapeSession session)
    {
        Session = session ?? throw new ArgumentNullException(nameof(session));
    }

    public DesktopTapeSession Session { get; }
}
