namespace Telvonex.Dalrofen.Dba.Schema
{
    /// <summary>
    ///     What a schema update would do, grouped for the message the technician actually reads instead
    ///     of a list of individual objects. Built from the same comparison the console prints, so the
    ///     dialog's summary and the log file cannot disagree about what is changing.
    /// </summary>
    public sealed class SchemaUpdatePlan
    {
        /// <summary>Databases in the plan, in link order.</summary>
        public IReadOnlyList<DatabasePlan> Databases { get; }

        private SchemaUpdatePlan(IReadOnlyList<DatabasePlan> databases) => Databases = databases;

        /// <summary>True when something will actually be applied.</summary>
        public bool HasWork => Databases.Any(d => d.HasWork);

        /// <summary>True when anything needs someone's hands rather than the planner.</summary>
        public bool HasManual => Databases.Any(d => d.HasManual);

        /// <summary>Databases that will be changed, in link order.</summary>
        public IReadOnlyList<string> DatabasesWithWork => Databases.Where(d => d.HasWork).Select(d => d.Db).ToList();

        /// <summary>
        ///     Builds the plan from an existing comparison, so the summary the technician sees is the
        ///     same data the output file was written from.
        /// </summary>
        /// <param name="comparison">The comparison to summarise.</param>
        /// <param name="databases">The databases linked from the same environment, in order.</param>
        /// <returns>The plan for those databases.</returns>
        public static SchemaUpdatePlan Build(SchemaComparisonResult comparison, IEnumerable<string> databases)
        {
            // One plan per requested database, in the order given, even when the comparison has
            // nothing for it; such a database gets empty lists and reports no work.
            var plans = new List<DatabasePlan>();

            // A name listed twice yields two plans with the same diffs, and a database the
            // comparison reports but the list omits is left out entirely.
            foreach (var db in databases)
            {
                // Compare's output is keyed by database name, and the match has to ignore case because
                // the link file and the data folder do not always agree on it.
                var diffs = comparison.DiffsByDatabase
                                      .FirstOrDefault(kv => string.Equals(kv.Key, db, StringComparison.OrdinalIgnoreCase))
                                      .Value ?? [];

                // Only diffs that generate an apply step become table changes; tables are grouped
                // and sorted without regard to case, so "Order" and "ORDER" share one entry.
                var changes = diffs.Where(d => d.GeneratesApply)
                                   .GroupBy(d => d.TableName, StringComparer.OrdinalIgnoreCase)
                                   .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                                   .Select(g => new TableChange(g.Key, DescribeTable(g.ToList())))
                                   .ToList();

                // Manual diffs are kept whole rather than phrased here, so the dialog can still
                // reach their category and values; DescribeManual phrases them when shown.
                var manual = diffs.Where(d => d.IsManual).ToList();

                plans.Add(new DatabasePlan(db, changes, manual));
            }

            return new SchemaUpdatePlan(plans);
        }

        /// <summary>
        ///     Describes a table's pending changes in one phrase. A new table reports every column, so it
        ///     gets a single phrase rather than a sentence of field and index lists.
        /// </summary>
        /// <param name="diffs">Everything Compare reported for one table.</param>
        /// <returns>One phrase per change.</returns>
        private static IReadOnlyList<string> DescribeTable(IReadOnlyList<SchemaDiff> diffs)
        {
            // A new table's column and index diffs add nothing the technician must read, so any
            // MissingTable diff replaces the whole group with one phrase.
            if (diffs.Any(d => d.Category == DiffCategory.MissingTable))
            {
                return ["new table"];
            }

            var actions = new List<string>();

            var fields = diffs.Where(d => d.Category == DiffCategory.MissingField).Select(Name).ToList();
            if (fields.Count > 0)
            {
                // Fields are gathered into one phrase, e.g. three missing fields become "add
                // fields a, b, c" instead of three separate lines.
                actions.Add($"add {(fields.Count == 1 ? "field" : "fields")} {string.Join(", ", fields)}");
            }

            var indexes = diffs.Where(d => d.Category == DiffCategory.MissingIndex).Select(Name).ToList();
            if (indexes.Count > 0)
            {
                actions.Add($"add {(indexes.Count == 1 ? "index" : "indexes")} {string.Join(", ", indexes)}");
            }

            // Every other category, whatever it is, gets a phrase of its own after the field and
            // index phrases, so the order is fields, indexes, then the rest in Compare's order.
            foreach (var diff in diffs.Where(
                         d => d.Category is not (DiffCategory.MissingField or DiffCategory.MissingIndex)))
            {
                actions.Add(Describe(diff));
            }

            return actions;
        }

        /// <summary>
        ///     Describes one planned change in the language a technician uses: what it does and what is
        ///     being corrected.
        /// </summary>
        /// <param name="diff">The difference to describe.</param>
        /// <returns>One phrase; the table name is shown once, per group, rather than on every line.</returns>
        public static string Describe(SchemaDiff diff) =>
            diff.Category switch
            {
                DiffCategory.MissingTable     => "new table",
                DiffCategory.MissingField     => $"add field {Name(diff)}",
                DiffCategory.MissingIndex     => $"add index {Name(diff)}",
                DiffCategory.SqlWidthTooSmall => $"let {Name(diff)} hold longer values{Change(diff)}",
                DiffCategory.FormatNarrower   => $"widen how {Name(diff)} is displayed{Change(diff)}",
                DiffCategory.DecimalsFewer    => $"keep more decimals in {Name(diff)}{Change(diff)}",
                _                             => diff.Description
            };

        /// <summary>
        ///     Describes a change the update will refuse to make, for the manual list.
        /// </summary>
        /// <param name="diff">The difference to describe.</param>
        /// <returns>One line.</returns>
        public static string DescribeManual(SchemaDiff diff)
        {
            // Any manual category not named here still produces a line, phrased only as "differs".
            var what = diff.Category switch
            {
                DiffCategory.TypeMismatch   => "is a different type",
                DiffCategory.ExtentSmaller  => "holds fewer entries (EXTENT)",
                _                           => "differs"
            };

            return $"{diff.TableName}.{Name(diff)} {what}{Change(diff)} — needs a planned dump and reload";
        }

        /// <summary>
        /// A diff with no object name is about the table itself, so the table name stands in.
        /// </summary>
        private static string Name(SchemaDiff d) => d.ObjectName ?? d.TableName;

        /// <summary>
        /// The arrow runs from the client's value to the reference's, e.g. " (x(8) → x(20))"; the
        /// bracket is left off only when both sides are null or empty, and a missing side shows as
        /// "?".
        /// </summary>
        private static string Change(SchemaDiff d) =>
            string.IsNullOrEmpty(d.ClientValue) && string.IsNullOrEmpty(d.ReferenceValue)
                ? ""
                : $" ({d.ClientValue ?? "?"} → {d.ReferenceValue ?? "?"})";

        /// <summary>
        ///     One table and what will happen to it, already phrased for the dialog.
        /// </summary>
        /// <param name="Table">The table's name.</param>
        /// <param name="Actions">What will be done to it, in order.</param>
        public sealed record TableChange(string Table, IReadOnlyList<string> Actions)
        {
            /// <inheritdoc />
            public override string ToString() => $"{Table}: {string.Join("; ", Actions)}";
        }

        /// <summary>
        ///     What will happen to one database.
        /// </summary>
        /// <param name="Db">The database's name.</param>
        /// <param name="Changes">The tables that will be changed.</param>
        /// <param name="Manual">What the planner refuses to apply, and why someone has to.</param>
        public sealed record DatabasePlan(
            string                   Db,
            IReadOnlyList<TableChange> Changes,
            IReadOnlyList<SchemaDiff>  Manual)
        {
            /// <summary>True when anything will be applied here.</summary>
            public bool HasWork => Changes.Count > 0;

            /// <summary>True when anything needs a person here.</summary>
            public bool HasManual => Manual.Count > 0;
        }
    }
}
