using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Domain;

/// <summary>Classifies a failed exchange as HostPanel understands one.</summary>
public static class SolusErrors
{
    /// <summary>Reads the reason a failed response carries.</summary>
    /// <param name="httpStatus">The response's HTTP status.</param>
    /// <param name="isJsonObject">Whether the body was a JSON object rather than an HTML page.</param>
    /// <returns>
    ///     The panel's reason, mapped from the documented status codes only; <c>null</c> where the body could
    ///     not have named one, which is a different failure, not a refusal.
    /// </returns>
    public static SolusFailure? Classify(HttpStatusCode httpStatus, bool isJsonObject)
    {
        // A non-object body, such as an HTML error page, cannot carry the panel's reason. No
        // status is read from it.
        if (!isJsonObject)
        {
            return null;
        }

        // Only 401, 403, 404 and 422 map to a reason. Any other status, 400 or 409 included, gives
        // null even when the body is JSON. The caller must then treat it as a failure, not a
        // refusal.
        return httpStatus switch
        {
            HttpStatusCode.NotFound => SolusFailure.NotFound,
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => SolusFailure.AccessDenied,
            HttpStatusCode.UnprocessableEntity => SolusFailure.Rejected,
            _ => null,
        };
    }

    /// <summary>Translates a reason failure to the SDK's refusal taxonomy.</summary>
    /// <param name="failure">The reason a failed response carried.</param>
    /// <returns>The matching SDK reason.</returns>
    /// <exception cref="SolusApiException">
    ///     Thrown for every failure that is no refusal.
    /// </exception>
    /// <remarks>
    ///     Only access denial and rejection become refusal reasons; every other failure surfaces as a
    ///     system error via <see cref="SolusApiException"/>.
    /// </remarks>
    public static PanelRefusalReason ToRefusal(this SolusFailure failure) => failure switch
    {
        SolusFailure.AccessDenied => PanelRefusalReason.CredentialRejected,
        SolusFailure.Rejected => PanelRefusalReason.NameTaken,
        _ => throw new SolusApiException(
            SolusApiFailureKind.Unexpected,
            "the panel answered something that is no refusal where a refusal was expected"),
    };

    /// <summary>Names what a failed exchange was, independent of what the panel said.</summary>
    /// <param name="httpStatus">The response's HTTP status.</param>
    /// <returns>The failure kind.</returns>
    public static SolusApiFailureKind KindOf(HttpStatusCode httpStatus)
    {
        // Every status from 500 up counts as a server fault, whatever the panel's body says. 429
        // is the only lower status told apart, and all others are unexpected.
        if ((int)httpStatus >= 500)
        {
            return SolusApiFailureKind.ServerError;
        }

        return httpStatus == HttpStatusCode.TooManyRequests ? SolusApiFailureKind.RateLimited : SolusApiFailureKind.Unexpected;
    }
}
