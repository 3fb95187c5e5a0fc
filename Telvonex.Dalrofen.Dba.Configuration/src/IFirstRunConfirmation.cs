using Telvonex.Dalrofen.Dba.Core.Models;

namespace Telvonex.Dalrofen.Dba.Configuration;

/// <summary>
/// Asks the user to confirm (or correct) the first-run offer before it is saved. Hosts without a
/// user register none, and the offer is then saved as proposed.
/// </summary>
public interface IFirstRunConfirmation
{
    /// <summary>
    /// Shows <paramref name="offer"/> beside the environment that was resolved and the host the
    /// brokers will use. Null leaves the choice to the caller (the offer is saved as proposed).
    /// </summary>
    Task<FirstRunDecision?> ConfirmAsync(FirstRunOffer offer, DalrofenEnvironment effective, string effectiveHost);
}

/// <summary>
/// The user's answer to a first-run offer: whether to save it, and the values they confirmed
/// (null keeps the offer as proposed).
/// </summary>
public sealed record FirstRunDecision(bool Save, FirstRunOffer? Values);
