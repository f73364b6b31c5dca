/// <summary>
/// Lists the outcomes a login verification can report, from Success through Banned, Outdated and
/// Donator.
/// </summary>
public enum VerifyLoginStatus
{
    Success,
    Banned,
    Deny,
    Invalid,
    Error,
    Outdated,
    Donator
}
