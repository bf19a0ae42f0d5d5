/*
 * Performs the plug-in's HTTP exchanges with the panel. Each SolusCall becomes one authorized JSON
 * request bounded by a deadline, and its body is read in full, up to a size cap, before the status
 * is judged. ExchangeAsync does the sending and returns either the raw body or a SolusFailure. The
 * two SendAsync overloads wrap that in a SolusResult, and the generic one also deserializes the
 * body. Transport errors, timeouts, oversized or unreadable answers, and failed statuses with no
 * readable reason all surface as SolusApiException instead of a result.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure;

/// <summary>
/// Sends one request to the panel under its bearer token and reads the answer. A failed status
/// that carries the panel's reason becomes a failed result; every other failure throws
/// <see cref="SolusApiException"/> with its kind. Neither the token nor a body reaches a log line.
/// </summary>
internal sealed class SolusSender
{
    private readonly HttpClient _http;
    private readonly SolusEndpoint _endpoint;
    private readonly ILogger _logger;
    private readonly SolusLimits _limits;
    private readonly TimeProvider _time;

    public SolusSender(HttpClient http, SolusEndpoint endpoint, ILogger logger, SolusLimits limits, TimeProvider time)
    {
        _http = http;
        _endpoint = endpoint;
        _logger = logger;
        _limits = limits;
        _time = time;
    }

    /// <summary>Sends a request whose answer body is not parsed.</summary>
    public async Task<SolusResult> SendAsync(SolusCall call, CancellationToken ct)
    {
        // The body is dropped: for this overload only whether the status gave a failure matters.
        var (failure, _) = await ExchangeAsync(call, ct).ConfigureAwait(false);
        return new SolusResult(failure);
    }

    /// <summary>Sends a request and reads its answer as <typeparamref name="T"/>.</summary>
    public async Task<SolusResult<T>> SendAsync<T>(SolusCall call, CancellationToken ct)
        where T : class
    {
        var (failure, body) = await ExchangeAsync(call, ct).ConfigureAwait(false);
        if (failure is { } reason)
        {
            return SolusResult<T>.Fail(reason);
        }

        T? value;
        try
        {
            // A body that is not JSON, or whose JSON does not fit T, is caught and becomes null,
            // the same as a literal JSON null. Both then throw as Unexpected rather than yielding
            // a result.
            value = JsonSerializer.Deserialize<T>(body);
        }
        catch (JsonException)
        {
            value = null;
        }

        return value is null
            ? throw new SolusApiException(SolusApiFailureKind.Unexpected, call.Operation, "the answer is no JSON the plugin reads")
            : SolusResult<T>.Accept(value);
    }

    private async Task<(SolusFailure? Failure, byte[] Body)> ExchangeAsync(SolusCall call, CancellationToken ct)
    {
        // The deadline bounds the whole request, the body included, on the given clock.
        using var deadline = new CancellationTokenSource(_limits.Deadline, _time);
        // The linked token fires on either the caller's cancellation or the deadline. The
        // OperationCanceledException filter below tells the two apart.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, deadline.Token);
        using var request = new HttpRequestMessage(call.Method, _endpoint.Resolve(call.Path, call.Query));
        request.Headers.Authorization = _endpoint.Authorization();
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (call.Body is not null)
        {
            // The body is serialized as its runtime type rather than the declared type of Body, so
            // all of its own properties are written.
            request.Content = JsonContent.Create(call.Body, call.Body.GetType());
        }

        try
        {
            // ResponseHeadersRead returns once the headers arrive. The body is then read by
            // ReadAsync under the size cap and the same linked token, instead of being buffered
            // whole by HttpClient.
            using var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
            var body = await ReadAsync(response.Content, call.Operation, linked.Token).ConfigureAwait(false);
            // Only the operation and the numeric status are logged.
            _logger.LogDebug("SolusVM {Operation} answered HTTP {Status}.", call.Operation, (int)response.StatusCode);
            if (response.IsSuccessStatusCode)
            {
                return (null, body);
            }

            // Classify gives a reason only for the statuses it knows, and only when the body is a
            // JSON object. Otherwise the call throws with the kind KindOf derives from the status.
            // For example, 404 with a JSON body becomes NotFound, 404 with an HTML page throws
            // Unexpected, and 502 throws ServerError.
            var failure = SolusErrors.Classify(response.StatusCode, IsJsonObject(body))
                ?? throw new SolusApiException(SolusErrors.KindOf(response.StatusCode), call.Operation,
                    response.StatusCode, "the panel gave no reason the plugin reads");
            return (failure, body);
        }
        catch (HttpRequestException)
        {
            // Connection-level failures land here. A SolusApiException thrown by ReadAsync is not
            // caught and passes through unchanged.
            throw new SolusApiException(SolusApiFailureKind.Unreachable, call.Operation, "the panel could not be reached");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // When the caller did not cancel, the cancellation came from the deadline, so it is
            // reported as TimedOut. The caller's own cancellation propagates as
            // OperationCanceledException.
            throw new SolusApiException(SolusApiFailureKind.TimedOut, call.Operation, "the panel did not answer in time");
        }
    }

    /// <summary>Reads the body, refusing one longer than the limit rather than cutting it.</summary>
    private async Task<byte[]> ReadAsync(HttpContent content, string operation, CancellationToken ct)
    {
        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            // The check runs before each write, so the buffer never exceeds MaxBodyBytes. A body
            // of exactly the limit passes, and one byte more throws. For example, with a 16-byte
            // limit a 30-byte first chunk fails at 0 + 30 > 16.
            if (buffer.Length + read > _limits.MaxBodyBytes)
            {
                throw new SolusApiException(SolusApiFailureKind.Unexpected, operation, "the answer is longer than the plugin reads");
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// The document is parsed only to test its root: "{}" counts as an object, while "[]", an HTML
    /// page or an empty body (which throws JsonException) give false.
    /// </summary>
    private static bool IsJsonObject(byte[] body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
