using System.Reflection;
using System.Runtime.CompilerServices;
using Telvonex.Dalrofen.Dba.Cli;
using Telvonex.Dalrofen.Dba.Schema;

namespace Telvonex.Dalrofen.Dba.Tests;

/// <summary>
/// Which databases 'schema update --execute' stamps when nothing needs loading
/// (SchemaUpdateRun.IsBehind): every readable stamp that is not current; an unreadable one is left alone.
/// </summary>
public sealed class SchemaUpdateStampTests
{
    [Theory]
    [InlineData(RevisionState.Current, false)]
    [InlineData(RevisionState.Unstamped, true)]
    [InlineData(RevisionState.BeforeRevisions, true)]
    [InlineData(RevisionState.Behind, true)]
    [InlineData(RevisionState.Unverifiable, false)]
    public void Update_stamps_every_readable_database_that_is_not_current(RevisionState state, bool stamped)
    {
        var runType = typeof(Program).GetNestedType("SchemaUpdateRun", BindingFlags.NonPublic)!;
        var run = RuntimeHelpers.GetUninitializedObject(runType);
        runType.GetField("revisionOf", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(run,
            new Dictionary<string, RevisionStatus> { ["inc"] = new(state, null, "") });

        Assert.Equal(stamped, (bool)runType.GetMethod("IsBehind", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(run, ["inc"])!);
    }
}
