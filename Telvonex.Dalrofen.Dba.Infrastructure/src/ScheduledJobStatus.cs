using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Infrastructure.Scheduling;

namespace Telvonex.Dalrofen.Dba.Infrastructure;

/// <summary>
/// One <c>Dalrofen DBA</c> Windows Scheduled Task row for the Backup page — the raw
/// <see cref="ScheduledTaskInfo"/> facts plus the action-kind classification derived from the registered
/// command line. Built by <see cref="BackupReportCollector"/>.
/// </summary>
public sealed record ScheduledJobStatus(ScheduledTaskInfo Task, ScheduledJobKind? Kind);
