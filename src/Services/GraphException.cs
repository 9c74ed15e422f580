/*
 * Carries the HTTP status of a failed Microsoft Graph call. Explain adds role or sign-in advice
 * for 403 and 401, and returns other statuses as the plain message.
 */
namespace DRALATO.Passkey.Services;

/// <summary>A call to Microsoft Graph that didn't come back with success.</summary>
public sealed class GraphException : Exception
{
    public int Status { get; }

    /// <summary>
    /// The message reads as "Microsoft Graph 403: …", so Explain's text already leads with the
    /// status.
    /// </summary>
    public GraphException(int status, string message) : base($"Microsoft Graph {status}: {message}") => Status = status;

    public string Explain() => Status switch
    {
        403 => $"{Message}\n\nYou need Authentication Administrator, or Privileged Authentication Administrator if the user holds an admin role (a Global Administrator, for example). If the role is eligible in PIM, activate it, then sign out and in again.",
        401 => $"{Message}\n\nSign out and in again (File, Sign out).",
        _ => Message
    };
}
