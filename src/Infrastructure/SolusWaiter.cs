using Renrelia.Hostpanel.Plugins.SolusVm.Domain;
using Renrelia.Hostpanel.Plugins.SolusVm.Domain.Enums;
using Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.SolusVm.Infrastructure;

/// <summary>
/// Reads a server until a change has settled: once at once, then one <see cref="SolusPolling.Interval"/>
/// apart on the given clock, until the condition holds or the wait runs out.
/// </summary>
internal sealed class SolusWaiter
{
    private readonly TimeProvider _time;

    public SolusWaiter(TimeProvider time)
    {
        _time = time;
    }

    /// <summary>
    /// A server that reads NotFound is handed to the condition as null, so a delete can wait for it
    /// to be gone. Any other failed read ends the wait unsettled.
    /// </summary>
    public async Task<bool> UntilAsync(
        Func<CancellationToken, Task<SolusResult<SolusServer>>> read,
        Func<SolusServer?, bool> reached,
        TimeSpan wait,
        CancellationToken ct)
    {
        var started = _time.GetTimestamp();
        while (true)
        {
            var answer = await read(ct).ConfigureAwait(false);
            if (answer.Failure is { } failure && failure != SolusFailure.NotFound)
            {
                return false;
            }

            if (reached(answer.Failure is null ? answer.Value : null))
            {
                return true;
            }

            // No read is made past the wait: the next one would fall after it.
            if (_time.GetElapsedTime(started) + SolusPolling.Interval > wait)
            {
                return false;
            }

            await Task.Delay(SolusPolling.Interval, _time, ct).ConfigureAwait(false);
        }
    }
}
