/*
 * How far a logout went: revoked on the server, cleared only here because the server could not be
 * reached (the token stays usable until it expires), or nothing left to revoke.
 */
namespace JalbeVik.Core.Auth;

public enum LogoutOutcome
{
    ServerRevoked,
    LocalOnlyServerUnreachable,
    TokenAlreadyInvalid,
}
