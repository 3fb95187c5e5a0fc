namespace Telvonex.Dalrofen.Dba.Tests;

/// <summary>
/// Tests that read or write site state under <c>SiteStatePaths</c> (CommonApplicationData) run here,
/// one at a time, and clean up after themselves.
/// </summary>
[CollectionDefinition("SiteState", DisableParallelization = true)]
public class SiteStateCollection { }
