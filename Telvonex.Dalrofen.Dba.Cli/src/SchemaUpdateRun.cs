using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Maintenance;
using Telvonex.Dalrofen.Dba.Infrastructure.Schema;
using Telvonex.Dalrofen.Dba.Schema;

namespace Telvonex.Dalrofen.Dba.Cli;

internal partial class Program
{
    /// <summary>
    /// What one <c>schema update --execute</c> works with, as <see cref="SchemaUpdateCoreAsync"/>
    /// resolved it. Its methods (Program.SchemaUpdatePorts.cs) are the ports <see cref="SchemaUpdate"/> drives.
    /// </summary>
    private sealed partial class SchemaUpdateRun
    {
        /// <summary>Each selected database's revision stamp, read before anything ran.</summary>
        internal required Dictionary<string, RevisionStatus> revisionOf;
        /// <summary>WorkRoot\migrations, where each database's apply.df is written.</summary>
        internal required string migrationsDir;
        internal required string version;
        internal required string appliedBy;
        /// <summary>--disconnect: roll back sessions that are inside a transaction.</summary>
        internal required bool disconnect;
        /// <summary>The window this run opened; null until <c>OpenWindowAsync</c> builds it.</summary>
        internal MaintenanceLease? lease;
        /// <summary>The (stale) window found on file before the run, if any.</summary>
        internal required MaintenanceLease? existing;
        internal required OfflineSchemaApply.Ports offlinePorts;
        internal required IServiceProvider services;
        internal required DalrofenEnvironment env;
        internal required Dictionary<string, List<TableDefinition>> reference;
        internal required DatabaseCluster cluster;
        internal required ReferenceRevision revision;
        internal required string user;
        internal required string password;
    }
}
