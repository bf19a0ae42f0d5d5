namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Configuration;

/// <summary>The fixed cadence of the panel's task polling; deliberately not operator-tunable.</summary>
public static class SolusPolling
{
    /// <summary>The pause between two reads of one pending task, in seconds.</summary>
    public const int IntervalSeconds = 3;

    /// <summary>The ceiling on an ordinary change — lock, create, rename, resize.</summary>
    public const int ChangeSeconds = 90;

    /// <summary>The ceiling on a reinstall, which must pull and lay a whole image down.</summary>
    public const int ReinstallSeconds = 180;

    /// <summary>The pause between two reads of one pending task.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(IntervalSeconds);

    /// <summary>The ceiling on an ordinary change.</summary>
    public static readonly TimeSpan ChangeWait = TimeSpan.FromSeconds(ChangeSeconds);

    /// <summary>The ceiling on a reinstall.</summary>
    public static readonly TimeSpan ReinstallWait = TimeSpan.FromSeconds(ReinstallSeconds);
}
