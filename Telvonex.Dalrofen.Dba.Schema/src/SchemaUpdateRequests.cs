using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telvonex.Dalrofen.Dba.Schema
{
    /// <summary>
    ///     The hand-off between the service and the taskbar app.
    ///     The service is SYSTEM in session 0, so it cannot show a window or raise a balloon in the logged-in
    ///     user's session. It writes a request here; the app, running in the session, notices it and does the
    ///     asking — and must then *handle* it, or the same dialog comes back at the next technician's
    ///     sign-in, who has no connection to it.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         The directory is derived from <see cref="Environment.SpecialFolder.CommonApplicationData" />
    ///         rather than the service's profile, because the two run as different accounts and have to meet
    ///         in the middle. <see cref="DirectoryOverrideVariable" /> exists for the demo program, which has
    ///         no machine environment of its own and must not write into <c>C:\ProgramData</c>.
    ///     </para>
    /// </remarks>
    public static class SchemaUpdateRequests
    {
        /// <summary>Environment variable that, when set, replaces <see cref="DirectoryPath" />.</summary>
        public const string DirectoryOverrideVariable = "DALROFEN_SCHEMA_UPDATE_DIR";

        /// <summary>The file the service posts a request to.</summary>
        public const string RequestFileName = "update-request.json";

        /// <summary>The file the app reports the outcome to.</summary>
        public const string OutcomeFileName = "update-outcome.json";

        /// <summary>
        ///     The folder both sides read and write; <see cref="DirectoryOverrideVariable" /> overrides it.
        /// </summary>
        public static string DirectoryPath =>
            Environment.GetEnvironmentVariable(DirectoryOverrideVariable) is { Length: > 0 } overridden
                ? overridden
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                               "Examplesoft", "Dalrofen", "schema");

        /// <summary>What was offered, together with a stamp so a stale request can be told from a fresh one.</summary>
        /// <param name="RequestedAt">When the service posted it.</param>
        /// <param name="RequestedFrom">The file that showed a difference, for the toast and the dialog.</param>
        public sealed record Request(DateTimeOffset RequestedAt, string RequestedFrom);

        /// <summary>How a requested update turned out, for the monitoring.</summary>
        /// <param name="State">The outcome.</param>
        /// <param name="RequestedAt">The request it answers.</param>
        /// <param name="StartedAt">When the technician accepted it.</param>
        /// <param name="FinishedAt">When it ended; null while running.</param>
        /// <param name="Summary">One line, for the service log.</param>
        public sealed record Outcome(
            State                           State,
            DateTimeOffset                  RequestedAt,
            DateTimeOffset                  StartedAt,
            DateTimeOffset?                 FinishedAt,
            string                          Summary);

        /// <summary>The request the service has posted, or <c>null</c>.</summary>
        public static Request? ReadRequest() => Read<Request>(RequestFileName);

        /// <summary>
        ///     Posts a request, overwriting any earlier one.
        /// </summary>
        /// <param name="request">What is on offer.</param>
        /// <returns>A task that completes once the request is on disk.</returns>
        public static Task WriteRequestAsync(Request request) => WriteAsync(RequestFileName, request);

        /// <summary>Removes the request once it has been acknowledged.</summary>
        /// <returns><c>true</c> if there was one to remove.</returns>
        public static bool ClearRequest()
        {
            // Removing a request that is already gone is not an error; the return value only tells
            // the caller whether one was there.
            var path = Path.Combine(DirectoryPath, RequestFileName);
            if (!File.Exists(path))
            {
                return false;
            }

            // This can throw if the other process holds the file open or the account may not
            // delete it, unlike Read, which swallows such failures.
            File.Delete(path);
            return true;
        }

        /// <summary>The last outcome the app reported, or <c>null</c>.</summary>
        public static Outcome? ReadOutcome() => Read<Outcome>(OutcomeFileName);

        /// <summary>
        ///     Records how an update ended.
        /// </summary>
        /// <param name="outcome">What happened.</param>
        /// <returns>A task that completes once the outcome is on disk.</returns>
        public static Task WriteOutcomeAsync(Outcome outcome) => WriteAsync(OutcomeFileName, outcome);

        /// <summary>
        /// Both processes must read and write with these same options, since camel-case names and
        /// enum names written as strings are part of the file format.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            WriteIndented        = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters           = { new JsonStringEnumConverter() }
        };

        /// <summary>
        ///     Reads a request or outcome file.
        /// </summary>
        /// <remarks>
        ///     Returns <c>null</c> rather than throwing, because both endpoints write these — the SYSTEM
        ///     service and the interactive app — and the console demo merely *mimics* that layout in its
        ///     own scratch folder. A half-written or mis-shaped file must neither crash a poller nor be
        ///     mistaken for a genuine request, so an unreadable file is indistinguishable from no file.
        /// </remarks>
        /// <param name="fileName">The file, relative to <see cref="DirectoryPath" />.</param>
        /// <returns>The parsed value, or <c>null</c>.</returns>
        private static T? Read<T>(string fileName) where T : class
        {
            // DirectoryPath rereads the environment variable on every call, so setting it while
            // running takes effect at the next read or write.
            var path = Path.Combine(DirectoryPath, fileName);

            try
            {
                // A file holding the JSON literal null also comes back as null, the same as a
                // missing file.
                return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : null;
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                // Only parse and file-access errors are swallowed; anything else still reaches the
                // poller.
                return null;
            }
        }

        /// <summary>
        ///     Writes via a temp file and a rename, so the other process never reads a half-written job.
        /// </summary>
        /// <param name="fileName">The file, relative to <see cref="DirectoryPath" />.</param>
        /// <param name="value">What to write.</param>
        /// <returns>A task that completes once the file is in place.</returns>
        private static async Task WriteAsync<T>(string fileName, T value)
        {
            // Creating the folder is idempotent, so the first writer on a fresh machine sets it up
            // and later writes cost nothing extra.
            Directory.CreateDirectory(DirectoryPath);

            var path = Path.Combine(DirectoryPath, fileName);
            // The temp file sits in the same folder as the target, so the move is a rename on one
            // volume instead of a copy the reader could catch halfway through.
            var temp = path + ".tmp";
            // A crash here leaves only the .tmp behind; the reader never looks at it, and the next
            // write overwrites it.
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(value, Json));
            // Replacing the target outright means a request posted again supersedes the old one
            // instead of failing because the file already exists.
            File.Move(temp, path, overwrite: true);
        }

        /// <summary>How a requested update ended.</summary>
        public enum State
        {
            /// <summary>
            /// Running is written when the technician accepts, with FinishedAt left null; the other
            /// states are final.
            /// </summary>
            Running,
            Succeeded,
            NothingToDo,
            Failed
        }
    }
}
