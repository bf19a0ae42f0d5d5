using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Application.Interfaces;

/// <summary>
/// The remote records this plugin keeps on a server to know what it must undo later. How
/// they are kept is the implementation's choice; the caller names them, so nothing here
/// knows the format.
/// </summary>
public interface ISolusMarks
{
    Task<bool> IsSetAsync(int id, SolusMark mark, CancellationToken ct);

    /// <summary>
    /// Passing false for present removes the mark, so this one call both sets and unsets it.
    /// </summary>
    Task SetAsync(int id, SolusMark mark, bool present, CancellationToken ct);

    /// <summary>
    /// Takes no mark, so it acts on all of the server's marks.
    /// </summary>
    Task ClearAsync(int id, CancellationToken ct);
}
