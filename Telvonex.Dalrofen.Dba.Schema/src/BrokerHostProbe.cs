namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>
/// Resuelve el host donde el broker PDW/proacl acepta conexiones TCP, cuando
/// <c>mpro</c> no llega a conectar ni da pistas.
/// </summary>
/// <remarks>
/// En la máquina “monolítica” (broker y defs-server en el mismo PC) las
/// definiciones viven en el loopback, y nada en el sistema lo menciona. Es una
/// adivinanza con señal propia: cada broker rechazado lo declara por su nombre
/// (“monolitico-dba-pdw”), así que la adivinanza se verifica, no se repite.
/// </remarks>
public static class BrokerHostProbe {
    /// <summary>
    /// Probar el loopback antes que el nombre de la máquina: en el monolítico el
    /// broker acepta en el loopback, y el nombre queda como segundo intento.
    /// </summary>
    public static IReadOnlyList<string> DefaultCandidates => ["127.0.0.1", Environment.MachineName];

    /// <summary>
    /// Broker rechazado en este host (con su motivo) y, si la hay, la ubicación que
    /// funcionó. Además de <see cref="Host"/>, el motivo de cada host rechazado es
    /// lo diagnosticable.
    /// </summary>
    public sealed record Result(
        string? Host,
        IReadOnlyList<(string Host, string Reason)> Refused) {
        /// <summary>Hubo conexión en algún host candidato.</summary>
        public bool Found => Host is not null;
    }

    /// <summary>
    /// Prueba cada candidato con una sesión efímera que hace un QUIT limpio. El
    /// rechazo del broker es rápido (no hay RTT de conexión que caracterice al
    /// DNS caído), así que el veredicto es el error, no el tiempo.
    /// </summary>
    public static async Task<Result> ResolveAsync(
            OpenEdgeTarget template,
            IEnumerable<string>? candidates = null,
            TimeSpan? perAttempt = null,
            CancellationToken ct = default) {
        List<(string, string)> refused = [];

        IEnumerable<string> hosts = candidates ?? DefaultCandidates;
        // Duplicates differing only in case are tried once, and the first spelling wins, so the
        // loopback keeps its place ahead of the machine name.
        foreach (string host in hosts.Distinct(StringComparer.OrdinalIgnoreCase)) {
            OpenEdgeTarget t = template with { Host = host };

            // QUIT limpio: con idle, .NET lo manda al cerrar y un stdout cerrado
            // desencadenaría un error “nuevo” en la siguiente lectura.
            const string script = "QUIT.\n";
            ProgresSession.Outcome o = await ProgresSession.RunAsync(
                t,
                script,
                timeout: perAttempt ?? TimeSpan.FromSeconds(10),
                ct: ct);

            // A run that completes but reports a blocking error still counts as a refusal; only a
            // clean finish is a hit.
            if (o.Completed && o.BlockingError is null)
                return new Result(host, refused);

            // The reason falls back from the blocking error to the last non-empty output line,
            // then to the exit code, for example "exit 2".
            string reason = o.BlockingError
                ?? LastLine(o.Output)
                ?? $"exit {o.ExitCode}";
            refused.Add((host, reason));
        }

        // An empty candidate list returns no host and no refusals.
        return new Result(null, refused);
    }

    /// <summary>
    /// Última línea no vacía: en mpro el mensaje operativo es la última línea de
    /// la salida, cualesquiera que hayan sido las de arranque.
    /// </summary>
    private static string? LastLine(string output)
        => output.Split('\n')
            .Select(l => l.Trim())
            .LastOrDefault(l => l.Length > 0);
}
