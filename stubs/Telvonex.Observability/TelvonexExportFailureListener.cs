// Stand-in for Telvonex.Observability (the maker's telemetry library, not served): surfaces the
// OpenTelemetry exporters' own failure events.
using System.Diagnostics.Tracing;

namespace Telvonex.Observability;

/// <summary>
/// Listens to the OpenTelemetry exporter event sources while it lives and hands each distinct
/// warning or error (a collector that cannot be reached, a refused export) to the callback, so a
/// run can say that its report did not arrive.
/// </summary>
public sealed class TelvonexExportFailureListener : EventListener
{
    private readonly Action<string> _report;
    private readonly HashSet<string> _seen = new();

    public TelvonexExportFailureListener(Action<string> report) => _report = report;

    protected override void OnEventSourceCreated(EventSource source)
    {
        if (source.Name.StartsWith("OpenTelemetry-Exporter", StringComparison.Ordinal))
            EnableEvents(source, EventLevel.Warning);
    }

    protected override void OnEventWritten(EventWrittenEventArgs e)
    {
        if (e.Level > EventLevel.Warning || _report is null) return;
        string message;
        try
        {
            message = e.Message is null ? e.EventName ?? "export failed"
                : string.Format(e.Message, e.Payload?.ToArray() ?? Array.Empty<object?>());
        }
        catch (FormatException)
        {
            message = e.Message!;
        }
        // The exporters append the whole exception; its first line says what failed.
        message = message.Split('\n')[0].TrimEnd();
        lock (_seen)
        {
            if (!_seen.Add(message)) return;
        }
        try { _report(message); } catch { /* reporting a report failure must not end the run */ }
    }
}
