// Stand-in for Telvonex.Observability (the maker's telemetry library, not served): wiring of the
// OpenTelemetry tracer, meter and logger providers into a host.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace Telvonex.Observability;

public static class TelvonexObservabilityHostingExtensions
{
    /// <summary>
    /// Resolves the options (<see cref="TelvonexObservabilityResolver"/>) and registers them; when
    /// they say to export, adds tracing, metrics and logging that export through OTLP (HTTP) to the
    /// configured endpoint with the machine token as bearer credential.
    /// </summary>
    public static HostApplicationBuilder AddTelvonexObservability(this HostApplicationBuilder builder,
        Action<TelvonexObservabilityOptions> configure)
    {
        string name = builder.Environment.ApplicationName;
        TelvonexObservabilityOptions options = TelvonexObservabilityResolver.Resolve(builder.Configuration, name, name,
            builder.Environment.EnvironmentName, configure);
        builder.Services.AddSingleton(options);
        if (!options.Exporting) return builder;

        var endpoint = new Uri(options.Endpoint!.TrimEnd('/') + "/");
        Action<OtlpExporterOptions> To(string signal) => o =>
        {
            o.Protocol = OtlpExportProtocol.HttpProtobuf;
            o.Endpoint = new Uri(endpoint, signal);
            o.Headers = "Authorization=Bearer " + options.Token;
        };

        builder.Services.AddOpenTelemetry()
            .ConfigureResource(r => r
                .AddService(options.ServiceName)
                .AddAttributes(new Dictionary<string, object>
                {
                    ["telvonex.product"] = options.Product,
                    ["telvonex.client_id"] = options.ClientId ?? "",
                    ["telvonex.site_id"] = options.SiteId ?? "",
                    ["deployment.environment"] = options.EnvironmentName,
                }))
            .WithTracing(t => t
                .AddSource(options.ActivitySources.ToArray())
                .SetSampler(new TraceIdRatioBasedSampler(options.TraceSampleRatio))
                .AddOtlpExporter(To("v1/traces")))
            .WithMetrics(m => m
                .AddMeter(options.Meters.ToArray())
                .AddOtlpExporter(To("v1/metrics")))
            .WithLogging(l => l.AddOtlpExporter(To("v1/logs")));
        return builder;
    }
}
