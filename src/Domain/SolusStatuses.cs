using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Domain;

/// <summary>
///     The status words SolusVM reports, and what each of them means.
/// </summary>
/// <remarks>
///     The API speaks them in several places but always the same five: "started", "stopped", "not
///     exist", "processing" and "unavailable". A read of anything else is "unknown" rather than any
///     one word, because a status that is not ours to define is not ours to guess at.
/// </remarks>
public static class SolusStatuses
{
    /// <summary>
    /// These are the exact wire spellings, including the space in "not exist".
    /// </summary>
    public const string Started = "started";
    public const string Stopped = "stopped";
    public const string NotExist = "not exist";
    public const string Processing = "processing";
    public const string Unavailable = "unavailable";

    /// <summary>
    ///     What a word means -- exactly, not after trimming: a word that is not one of these five
    ///     is not one of ours.
    /// </summary>
    public static SolusServerStatus Read(string word)
    {
        // Matching is exact and case-sensitive, so "Started" or " started" reads as Unknown; a
        // null word matches no constant and is Unknown too.
        return word switch
        {
            Started => SolusServerStatus.Started,
            Stopped => SolusServerStatus.Stopped,
            NotExist => SolusServerStatus.NotExist,
            Processing => SolusServerStatus.Processing,
            Unavailable => SolusServerStatus.Unavailable,
            _ => SolusServerStatus.Unknown,
        };
    }
}
