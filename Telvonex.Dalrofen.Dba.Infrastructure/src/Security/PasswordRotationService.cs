namespace Telvonex.Dalrofen.Dba.Infrastructure.Security;

/// <summary>
/// Rotates one account's password across databases: in each, the account sets its own new password
/// through <c>_progres</c> (logged in with the old one), then a fresh login with the new one proves it.
/// </summary>
public sealed class PasswordRotationService
{
    /// <summary>The <see cref="DbRotationResult.Step"/> that failed.</summary>
    public const string ChangeStep = "change password";

    /// <inheritdoc cref="ChangeStep"/>
    public const string VerifyStep = "verify new login";

    private readonly UserAdminService _users;

    public PasswordRotationService(UserAdminService users) => _users = users;

    /// <summary>Each database is rotated on its own; one that fails does not stop the others.</summary>
    public async Task<List<DbRotationResult>> RotateAsync(string[] dbs, string user, string oldPassword, string newPassword)
    {
        var results = new List<DbRotationResult>();
        foreach (var db in dbs)
        {
            var changeError = await _users.ChangePasswordAsync(db, user, oldPassword, newPassword);
            if (changeError is not null)
            {
                results.Add(new DbRotationResult(db, false, ChangeStep, changeError));
                continue;
            }
            var login = await _users.VerifyLoginAsync(db, user, newPassword);
            results.Add(login.Authenticated
                ? new DbRotationResult(db, true, VerifyStep, null)
                : new DbRotationResult(db, false, VerifyStep, login.Error));
        }
        return results;
    }
}

/// <summary>One database's rotation: <see cref="Step"/> names the step that failed when <see cref="Success"/> is false.</summary>
public sealed record DbRotationResult(string DbName, bool Success, string Step, string? Error);
