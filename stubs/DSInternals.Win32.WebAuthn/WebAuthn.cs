// Stand-in for DSInternals.Win32.WebAuthn, which this machine's NuGet doesn't serve: the Windows WebAuthn API
// and the security key behind it are replaced by one software security key. Only the members PasskeyService
// calls are here. It makes a real credential (a new P-256 key pair) with "none" attestation.
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DSInternals.Win32.WebAuthn;

public enum AuthenticatorAttachment { Any, Platform, CrossPlatform }

public sealed class RelyingParty
{
    public string? Id { get; set; }
    public string? Name { get; set; }
}

public sealed class User
{
    public byte[]? Id { get; set; }
    public string? Name { get; set; }
    public string? DisplayName { get; set; }
}

public sealed class AuthenticatorSelection
{
    public AuthenticatorAttachment AuthenticatorAttachment { get; set; }
}

/// <summary>The W3C PublicKeyCredentialCreationOptions, as Microsoft Graph returns them in JSON.</summary>
public sealed class PublicKeyCredentialCreationOptions
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new Base64UrlConverter(), new JsonStringEnumConverter(JsonNamingPolicy.KebabCaseLower) }
    };

    [JsonPropertyName("rp")] public RelyingParty? RelyingParty { get; set; }
    public User? User { get; set; }
    public byte[]? Challenge { get; set; }
    public AuthenticatorSelection? AuthenticatorSelection { get; set; }

    public static PublicKeyCredentialCreationOptions? FromJson(string json) =>
        JsonSerializer.Deserialize<PublicKeyCredentialCreationOptions>(json, Json);

    private sealed class Base64UrlConverter : JsonConverter<byte[]>
    {
        public override byte[] Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            Base64Url.DecodeFromChars(reader.GetString());
        public override void Write(Utf8JsonWriter writer, byte[] value, JsonSerializerOptions options) =>
            writer.WriteStringValue(Base64Url.EncodeToString(value));
    }
}

public readonly record struct WindowHandle(nint Handle);

public sealed class AuthenticatorAttestationResponse
{
    public byte[]? ClientData { get; init; }
    public byte[]? AttestationObject { get; init; }
}

public sealed class PublicKeyCredential
{
    public byte[] Id { get; init; } = [];
    public AuthenticatorAttestationResponse? Response { get; init; }
}

public sealed class WebAuthnApi
{
    /// <summary>The API version this stand-in answers for.</summary>
    public static int ApiVersion => 7;

    /// <summary>The model the software key says it is; a test may set it.</summary>
    public static Guid Aaguid { get; set; } = new("5ca1ab1e-d5a1-4b0e-9e5e-000000000001");

    /// <summary>
    /// Unlike the Windows WebAuthn API that the library wraps, no dialog is shown and no user is
    /// waited for: the window handle, the extensions and the requested authenticator attachment are
    /// ignored, the token is checked only once, and the task is already complete when returned.
    /// </summary>
    public Task<PublicKeyCredential> AuthenticatorMakeCredentialAsync(PublicKeyCredentialCreationOptions options,
        object? extensions, WindowHandle window, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var rpId = options.RelyingParty?.Id ?? throw new ArgumentException("The options name no relying party.");
        var challenge = options.Challenge ?? throw new ArgumentException("The options hold no challenge.");

        var credentialId = RandomNumberGenerator.GetBytes(32);
        // The private key is disposed when the method returns, so unlike a real security key this
        // credential can never sign an assertion; only its public half survives, inside the
        // attestation.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var point = key.ExportParameters(false).Q;
        var cose = new CborWriter(CborConformanceMode.Ctap2Canonical);
        cose.WriteStartMap(5);
        cose.WriteInt32(1); cose.WriteInt32(2);      // kty: EC2
        cose.WriteInt32(3); cose.WriteInt32(-7);     // alg: ES256
        cose.WriteInt32(-1); cose.WriteInt32(1);     // crv: P-256
        cose.WriteInt32(-2); cose.WriteByteString(point.X!);
        cose.WriteInt32(-3); cose.WriteByteString(point.Y!);
        cose.WriteEndMap();

        // rpIdHash (32), flags (1: UP, UV, AT), counter (4), AAGUID (16), id length (2), id, public key
        var authData = new List<byte>(SHA256.HashData(Encoding.UTF8.GetBytes(rpId)));
        authData.Add(0x01 | 0x04 | 0x40);
        authData.AddRange(new byte[4]);
        authData.AddRange(Aaguid.ToByteArray(bigEndian: true));
        var length = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)credentialId.Length);
        authData.AddRange(length);
        authData.AddRange(credentialId);
        authData.AddRange(cose.Encode());

        var attestation = new CborWriter();
        attestation.WriteStartMap(3);
        attestation.WriteTextString("fmt"); attestation.WriteTextString("none");
        attestation.WriteTextString("attStmt"); attestation.WriteStartMap(0); attestation.WriteEndMap();
        attestation.WriteTextString("authData"); attestation.WriteByteString(authData.ToArray());
        attestation.WriteEndMap();

        var clientData = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
        {
            ["type"] = "webauthn.create",
            ["challenge"] = Base64Url.EncodeToString(challenge),
            ["origin"] = "https://" + rpId,
        });

        return Task.FromResult(new PublicKeyCredential
        {
            Id = credentialId,
            Response = new AuthenticatorAttestationResponse { ClientData = clientData, AttestationObject = attestation.Encode() }
        });
    }
}
