/*
 * Four plain value sets naming verdicts, change kinds and run triggers; members number from zero
 * in declaration order.
 */
namespace Telvonex.Dalrofen.Dba.Core;

public enum BackupVerdict
{
    NotGated,
    Satisfied,
    Missing
}

public enum ChangeKind
{
    Destructive,
    Structural
}

public enum HostConfirmationVerdict
{
    NotRequired,
    Confirmed,
    Missing,
    WrongHost
}

public enum ScheduledRunTrigger
{
    Marker,
    LegacyCommandLine
}
