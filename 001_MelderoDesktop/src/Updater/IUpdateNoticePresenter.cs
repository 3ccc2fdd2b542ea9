using MagicWand.Core.Models;

namespace Meldero.Desktop.Updater;

/// <summary>
/// Seam between UpdateNotice and the shell modal (architecture §27.5, §27.12):
/// the first version-mode surface, in the shared shell rather than the
/// calculator card.
/// </summary>
public interface IUpdateNoticePresenter
{
    /// <summary>
    /// UpdateInfo is MagicWand's model, passed through to the shell modal.
    /// </summary>
    void ShowUpdateAvailable(UpdateInfo update);
}
