using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using DSInternals.Win32.WebAuthn;

namespace DRALATO.Passkey.Services;

/// <summary>What the make-credential ceremony produced, ready to hand to Graph's completion call.</summary>
public sealed class MadeCredential
{
    public byte[] Id { get; init; } = System.Array.Empty<byte>();
    public byte[] ClientData { get; init; } = System.Array.Empty<byte>();
    public byte[] AttestationObject { get; init; } = System.Array.Empty<byte>();

    /// <summary>The key model's AAGUID from the authenticator data, lower-case and hyphenated as Graph writes it;
    /// null when the attestation carries none.</summary>
    public string? AaGuid => ReadAttestation().AaGuid;

    /// <summary>The attestation statement format, such as "none" or "packed".</summary>
    public string? AttestedFormat => ReadAttestation().Format;

    private (string? Format, string? AaGuid) ReadAttestation()
    {
        string? format = null;
        byte[]? authData = null;
        try
        {
            var reader = new CborReader(AttestationObject, CborConformanceMode.Lax);
            reader.ReadStartMap();
            while (reader.PeekState() != CborReaderState.EndMap)
            {
                switch (reader.ReadTextString())
                {
                    case "fmt": format = reader.ReadTextString(); break;
                    case "authData": authData = reader.ReadByteString(); break;
                    default: reader.SkipValue(); break;
                }
            }
        }
        catch (Exception ex) when (ex is CborContentException or InvalidOperationException) { }
        // rpIdHash (32 bytes), flags (1) and the counter (4) come first; with the AT flag (0x40) the AAGUID is the
        // next 16, in byte order.
        var aaguid = authData is { Length: >= 53 } && (authData[32] & 0x40) != 0 ? new Guid(authData.AsSpan(37, 16), bigEndian: true).ToString() : null;
        return (format, aaguid);
    }
}

/// <summary>
/// The Windows passkey work, via DSInternals.Win32.WebAuthn: the Windows WebAuthn API.
/// Nothing cryptographic is checked here, and none of the key material is stored.
/// </summary>
public static class PasskeyService
{
    /// <summary>The WebAuthn API's version, or null where a platform API isn't available.</summary>
    public static int? ApiVersion
    {
        get
        {
            // Any failure reaching the platform API counts as not available rather than an error.
            try { return (int?)WebAuthnApi.ApiVersion; }
            catch { return null; }
        }
    }

    /// <summary>
    /// Null compares as false, so a missing API means unavailable.
    /// </summary>
    public static bool Available => ApiVersion >= 1;

    /// <summary>
    /// Runs the Windows make-credential ceremony (which prompts the key for a touch) using the publicKey options
    /// Graph returned. <paramref name="securityKeyOnly"/> restricts the prompt to an external key, so Windows Hello
    /// doesn't just register onto the machine instead.
    /// </summary>
    public static async Task<MadeCredential> MakeCredentialAsync(JsonNode publicKeyOptions, bool securityKeyOnly, nint owner, CancellationToken ct)
    {
        var options = PublicKeyCredentialCreationOptions.FromJson(publicKeyOptions.ToJsonString()) ?? throw new InvalidOperationException("Couldn't read the WebAuthn options from Microsoft Graph.");

        // Only overrides an existing selection; if Graph sent none, the attachment stays
        // unrestricted.
        if (securityKeyOnly && options.AuthenticatorSelection is not null)
        {
            options.AuthenticatorSelection.AuthenticatorAttachment = AuthenticatorAttachment.CrossPlatform;
        }

        Helpers.Logger.Info($"Asking Windows for a passkey for {options.User?.Name} (relying party {options.RelyingParty?.Id})");

        var api = new WebAuthnApi();
        // Cancelling ct ends the prompt with OperationCanceledException, which Explain reports as
        // nothing registered.
        var response = await api.AuthenticatorMakeCredentialAsync(options, null, new WindowHandle(owner), ct);

        var attestation = response.Response;
        if (attestation?.ClientData is null || attestation.AttestationObject is null)
        {
            throw new InvalidOperationException("The key didn't return an attestation.");
        }

        return new MadeCredential
        {
            Id = response.Id,
            ClientData = attestation.ClientData,
            AttestationObject = attestation.AttestationObject
        };
    }

    /// <summary>A PIN that doesn't follow an obvious pattern (two or fewer distinct digits, or a digit run), so
    /// simple-PIN policies don't reject it. Length is clamped to 6-12 digits.</summary>
    public static string SuggestPin(int length)
    {
        // Out-of-range lengths are clamped, so 4 becomes 6 and 20 becomes 12.
        length = Math.Clamp(length, 6, 12);
        string pin;
        do
        {
            // Each digit is drawn independently from a cryptographic source; weak draws are
            // retried until IsWeak is false.
            pin = string.Concat(Enumerable.Range(0, length).Select(_ => RandomNumberGenerator.GetInt32(0, 10)));
        } while (IsWeak(pin));
        return pin;
    }

    /// <summary>True for the patterns PIN policies reject: two or fewer distinct digits, or a straight run.</summary>
    public static bool IsWeak(string pin)
    {
        // For example 112112 has two distinct digits and is weak.
        if (pin.Distinct().Count() <= 2) return true;
        bool ascending = true, descending = true;
        for (int i = 1; i < pin.Length; i++)
        {
            // Wraps around 9 to 0, so 890123 counts as an ascending run and 210987 as descending.
            if ((pin[i] - pin[i - 1] + 10) % 10 != 1) ascending = false;
            if ((pin[i - 1] - pin[i] + 10) % 10 != 1) descending = false;
        }
        return ascending || descending;
    }

    /// <summary>Turn a WebAuthn failure into something a user can act on.</summary>
    public static string Explain(Exception ex) => ex switch
    {
        OperationCanceledException => "The Windows prompt was cancelled or the key wasn't touched in time. Nothing was registered.",
        TimeoutException => "The key wasn't touched in time. Try again (Entra's challenge lasts 5 minutes).",
        NotSupportedException => "This key doesn't support what Entra asks for (a discoverable credential with a PIN). Try another key, or check it's FIDO2 and not U2F-only.",
        UnauthorizedAccessException => "Windows refused the request. Make sure the app is in the foreground when the prompt appears.",
        _ => ex.Message
    };
}
