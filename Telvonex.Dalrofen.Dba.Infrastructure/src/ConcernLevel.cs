namespace Telvonex.Dalrofen.Dba.Infrastructure;

/// <summary>How urgent a <see cref="SystemConcern"/> is.</summary>
public enum ConcernLevel
{
    /// <summary>Worth a look; nothing is broken yet.</summary>
    Warning,
    /// <summary>Something is actually wrong.</summary>
    Problem,
}
