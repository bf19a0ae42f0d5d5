/*
 * Exception for SolusVM failures that carries a failure kind; each constructor builds its message
 * from the problem, optionally prefixed with the operation and an HTTP status, and keeps the kind
 * apart from the message wording.
 */
using System.Net;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Domain.Exceptions;

/// <summary>
///     A SolusVM API call failed, or answered something the module could not act on.
/// </summary>
public sealed class SolusApiException : Exception
{
    public SolusApiException(SolusApiFailureKind kind, string problem)
        : base("SolusVM: " + problem + ".")
    {
        Kind = kind;
    }

    public SolusApiException(SolusApiFailureKind kind, string operation, string problem)
        : base($"SolusVM {operation}: {problem}.")
    {
        Kind = kind;
    }

    /// <summary>
    /// The status is cast to int, so 404 reads "HTTP 404" rather than the enum name "NotFound".
    /// </summary>
    public SolusApiException(SolusApiFailureKind kind, string operation, HttpStatusCode httpStatus, string problem)
        : base($"SolusVM {operation} failed with HTTP {(int)httpStatus}: {problem}.")
    {
        Kind = kind;
    }

    /// <summary>
    /// Set only in the constructors, so it is read-only afterwards.
    /// </summary>
    public SolusApiFailureKind Kind { get; }
}
