using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Domain;

/// <summary>
///     An answer worth holding: either the value, or the reason it came out empty.
/// </summary>
/// <remarks>
///     A failed read is not an empty list -- an account with no virtual servers and one whose
///     provider refused to answer would otherwise look the same.
/// </remarks>
public sealed class SolusResult<T> where T : class
{
    private readonly T? _value;

    /// <summary>
    /// Private, so only Accept and Fail build results, and each sets just one of value and failure.
    /// </summary>
    private SolusResult(T? value, SolusFailure? failure)
    {
        _value = value;
        Failure = failure;
    }

    public SolusFailure? Failure { get; }

    /// <summary>
    /// Reading Value on a failed result throws, so callers check Failure first.
    /// </summary>
    public T Value => _value ?? throw new InvalidOperationException("A refused answer has no value.");

    public static SolusResult<T> Accept(T value)
    {
        return new SolusResult<T>(value, null);
    }

    public static SolusResult<T> Fail(SolusFailure failure)
    {
        return new SolusResult<T>(null, failure);
    }
}
