using System.Collections.Concurrent;
using System.Text.Json;

namespace Telvonex.Dalrofen.Dba.Schema.Parameters;

/// <summary>
/// One site-owned parameter override, decoded from the durable file.
/// </summary>
/// <remarks>
/// A site value only means something once a release has been compared against
/// it, so the assessment states it again rather than trusting a stored
/// conclusion.
/// </remarks>
/// <param name="Label">The exact Dalrofen label, after trimming.</param>
/// <param name="Value">The full values string to hold, verbatim. Never a
/// radio-button number, whose meaning shifts between releases.</param>
/// <param name="EnablesFeature">True when the operator confirmed they are
/// switching a presence-gated feature on.</param>
public sealed record ParameterOverride(string Label, string Value, bool EnablesFeature = false);

/// <summary>
/// A problem with one site value, stated where the operator can act on it.
/// </summary>
public sealed record ParameterOverrideProblem(string Label, string Message);

/// <summary>
/// The shape the store will and will not hold.
/// </summary>
/// <remarks>
/// This is checked when an override is SAVED, not only when it is confirmed:
/// a store that accepts a value no program can receive is a promise the system
/// cannot keep. The value is written into the program it is injected into,
/// so a quote, brace, or comment opener inside it is not data, it is code.
/// </remarks>
public static class ParameterOverrideValidator
{
    /// <summary>The longest value accepted.</summary>
    public const int MaxValueLength = 1024;

    /// <summary>
    /// The characters that would let a stored value reach outside a string
    /// literal once it is written into the declaration it is injected into:
    /// a quote ends the literal early, a brace escapes the injection block
    /// into code, and a comment opener comments out the rest of the
    /// declaration.
    /// </summary>
    private static readonly string[] Forbidden = ["\"", "~", "{", "}", "/*", "*/"];

    /// <summary>
    /// Returns every problem with the set, or none when it is safe to hold and
    /// confirm.
    /// </summary>
    /// <param name="overrides">The overrides to check.</param>
    /// <param name="catalog">
    /// The parameters that exist; defaults to Dalrofen's.
    /// </param>
    public static IReadOnlyList<ParameterOverrideProblem> Validate(
        IEnumerable<ParameterOverride> overrides,
        IReadOnlyList<DalrofenParameter>? catalog = null)
    {
        // Callers can pass a catalog to check against, which lets validation run without the
        // built-in list.
        catalog ??= DalrofenParameterCatalog.All;
        var problems = new List<ParameterOverrideProblem>();
        // Keyed on the catalog label, so "Foo" and " foo " count as the same parameter and the
        // second is reported.
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var overrideDefinition in overrides)
        {
            // The label is trimmed before matching, so surrounding spaces in the label do not
            // cause a "no program declares" problem.
            var parameter = catalog.FirstOrDefault(
                p => p.Label.Equals(overrideDefinition.Label?.Trim(), StringComparison.OrdinalIgnoreCase));

            if (parameter is null)
            {
                problems.Add(new ParameterOverrideProblem(
                    overrideDefinition.Label ?? string.Empty,
                    "No Dalrofen program declares this parameter."));
                // An unknown label skips every other check, so it produces exactly one problem.
                continue;
            }

            // The duplicate is reported but still validated, so one label can yield several
            // problems.
            if (!claimed.Add(parameter.Label))
            {
                problems.Add(new ParameterOverrideProblem(parameter.Label, "Listed more than once."));
            }

            // A null value is treated as blank and reported as such.
            var value = overrideDefinition.Value ?? string.Empty;

            if (value.Length == 0)
            {
                // A blank value is not a way to delete an override, and it is
                // not the product default either: for a presence flag the
                // distinction is whether the feature exists at all.
                problems.Add(new ParameterOverrideProblem(
                    parameter.Label,
                    "A site value cannot be blank. To leave the product default, remove the override."));
            }
            else if (value != value.Trim())
            {
                // incparm does not keep surrounding whitespace. Storing spaces
                // would verify forever and never confirm.
                problems.Add(new ParameterOverrideProblem(
                    parameter.Label,
                    "Leading or trailing spaces are not kept by incparm, so the value could never be confirmed on file."));
            }
            else if (value.Length > MaxValueLength)
            {
                // Checked after trimming, so the reported length is the stored length; exactly
                // 1024 characters passes.
                problems.Add(new ParameterOverrideProblem(
                    parameter.Label,
                    $"Longer than incparm holds ({MaxValueLength} characters)."));
            }
            else if (value.Any(char.IsControl))
            {
                // Line breaks and tabs count as control characters here, which keeps a value on
                // one line.
                problems.Add(new ParameterOverrideProblem(
                    parameter.Label,
                    "Contains a control character or line break."));
            }
            else
            {
                // Only the first forbidden sequence found is reported, in the order of the
                // Forbidden array.
                var bad = Forbidden.FirstOrDefault(f => value.Contains(f, StringComparison.Ordinal));
                if (bad is not null)
                {
                    problems.Add(new ParameterOverrideProblem(
                        parameter.Label,
                        $"Contains {bad}, which cannot be written safely into the program."));
                }
            }

            // Checked independently of the value checks, so a presence flag with a bad value
            // reports both problems.
            if (!parameter.IsSeedable && !overrideDefinition.EnablesFeature)
            {
                // Presence flags are off by PRODUCT default, and switching one
                // on is enabling a feature, not supplying a site number.  The
                // operator must be told that is what they are doing.
                problems.Add(new ParameterOverrideProblem(
                    parameter.Label,
                    "This is a presence flag (its product default is blank): creating it switches the feature on. Confirm that to override it."));
            }
        }

        // An empty list means the set passed; a non-empty one is never partially accepted by
        // SaveAsync.
        return problems;
    }
}

/// <summary>
/// The durable list of site-owned parameter overrides
/// (<c>parameter-overrides.json</c>).
/// </summary>
/// <remarks>
/// <para>
/// This is a record of what the OPERATOR chose, not of what production holds.
/// Nothing here claims a parameter has been verified on file.
/// </para>
/// <para>
/// Absence is benign. A missing file is an empty list, which is the correct
/// answer for a program with nothing site-tailored to carry forward.
/// </para>
/// </remarks>
public sealed class ParameterOverrideStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ParameterOverrideStore(string path)
    {
        // A blank path is refused here so every later file operation has a target.
        _path = string.IsNullOrWhiteSpace(path)
            ? throw new ArgumentException("A store path is required.", nameof(path))
            : path;
    }

    public string Path => _path;

    /// <summary>
    /// The recorded overrides. An absent file is an empty list; a file that
    /// exists but will not decode is an error, because silently reading it
    /// as empty would present a working program as carrying nothing.
    /// </summary>
    public async Task<IReadOnlyList<ParameterOverride>> LoadAsync(CancellationToken cancellationToken = default)
    {
        // The same gate as SaveAsync, so a load never reads a file that a save in this instance is
        // midway through.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (!File.Exists(_path))
            {
                // A missing file is an empty list, not an error.
                return [];
            }

            await using var stream = File.OpenRead(_path);
            var document = await JsonSerializer.DeserializeAsync<StoreDocument>(stream, Json, cancellationToken);
            // A file holding null or an Overrides of null also reads as empty rather than failing.
            return document?.Overrides?.ToList() is { } overrides
                ? overrides
                : [];
        }
        catch (JsonException exception)
        {
            // Only decode errors are rewrapped; IO errors such as a locked file pass through
            // unchanged.
            throw new InvalidDataException(
                $"{_path} is not a valid site-parameter overrides file: {exception.Message}",
                exception);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Writes the given overrides, with labels in the catalog's casing, and
    /// rewrites the whole file in case-insensitive label order so it diffs cleanly.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// A set that fails validation, for instance one that includes a label no
    /// program declares. That is refused at the point of writing rather than
    /// discovered later.
    /// </exception>
    public async Task SaveAsync(
        IEnumerable<ParameterOverride> overrides,
        CancellationToken cancellationToken = default)
    {
        // Labels are normalised before validation, so the stored casing is the catalog's even when
        // the caller typed it differently.
        var items = overrides
            .Select(o => o with
            {
                // Stored under the catalog's own casing when the label is known.
                Label = DalrofenParameterCatalog.All
                            .FirstOrDefault(p => p.Label.Equals(o.Label?.Trim(), StringComparison.OrdinalIgnoreCase))?.Label
                        ?? o.Label ?? string.Empty,
            })
            .OrderBy(o => o.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Validation runs before taking the gate, so a rejected set never touches the file.
        var problems = ParameterOverrideValidator.Validate(items);
        if (problems.Count > 0)
        {
            throw new ArgumentException(
                string.Join(" ", problems.Select(p => $"{p.Label}: {p.Message}")),
                nameof(overrides));
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The full path is resolved first so a bare file name still yields its
            // working-directory parent.
            var parent = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_path));
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // Writing to a side file and then moving it means readers see either the old file or
            // the complete new one, never a partial write.
            var temp = _path + ".tmp";
            await using (var stream = File.Create(temp))
            {
                await JsonSerializer.SerializeAsync(
                    stream,
                    new StoreDocument { UpdatedUtc = DateTime.UtcNow, Overrides = items },
                    Json,
                    cancellationToken);
            }

            // Overwrite replaces the existing file in one step; a crash before this leaves the
            // previous file intact and a stray .tmp behind.
            File.Move(temp, _path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Web defaults serialise these properties in camelCase, so the file holds "updatedUtc" and
    /// "overrides".
    /// </summary>
    private sealed class StoreDocument
    {
        public DateTime UpdatedUtc { get; set; }

        public List<ParameterOverride> Overrides { get; set; } = [];
    }
}
