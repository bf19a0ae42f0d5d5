namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Configuration;

/// <summary>The bounds the transport holds over one panel; frozen by the adapter's contract.</summary>
/// <param name="Deadline">The miscellaneous request timeout, bounding the whole request.</param>
/// <param name="MaxBodyBytes">The cap on decoded response body bytes.</param>
/// <param name="MaxPages">The cap on paginated successor documents followed in one read.</param>
internal sealed record SolusLimits(TimeSpan Deadline, int MaxBodyBytes, int MaxPages)
{
    /// <summary>The request deadline.</summary>
    private const int DeadlineSeconds = 30;

    /// <summary>The body byte cap.</summary>
    private const int BodyBytes = 8 * 1024 * 1024;

    /// <summary>The successor-page cap.</summary>
    private const int Pages = 200;

    /// <summary>The bounds every request is sent under.</summary>
    public static SolusLimits Default { get; } = new(TimeSpan.FromSeconds(DeadlineSeconds), BodyBytes, Pages);
}
