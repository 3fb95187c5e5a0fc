namespace Telvonex.Dalrofen.Dba.Infrastructure.Security;

/// <summary>What an account change (add / remove) did to one database's <c>_User</c> table.</summary>
public enum UserChangeOutcome
{
    /// <summary>The account was created or deleted.</summary>
    Applied,

    /// <summary>Add only: the account already exists, so nothing was written.</summary>
    AlreadyPresent,

    /// <summary>Remove only: the account does not exist, so nothing was deleted.</summary>
    NotPresent,

    /// <summary>The session could not log in or the program refused the change.</summary>
    Failed,
}
