/*
 * Covers PasskeyService: it makes a credential from creation options, suggests PINs and rejects
 * weak ones, and turns failures into advice. MadeCredential reads the AAGUID and format from its
 * attestation object.
 */
using System.Text.Json.Nodes;
using DRALATO.Passkey.Services;
using DSInternals.Win32.WebAuthn;

namespace DRALATO.Passkey.Tests;

public class PasskeyServiceTests
{
    [Fact]
    public async Task MakeCredential_OnTheKey_GivesItsAaguidAndFormat()
    {
        var options = JsonNode.Parse("""
            {"challenge": "q83vEjRWeJA", "rp": {"id": "login.microsoft.com", "name": "Microsoft"},
             "user": {"id": "dXNlcg", "name": "ga-luke@contoso.example", "displayName": "Luke"},
             "authenticatorSelection": {"authenticatorAttachment": "platform", "requireResidentKey": true}}
            """)!;

        // The options ask for a platform authenticator, yet securityKeyOnly still sends the
        // request to the key, shown by the AAGUID of DSInternals.
        var made = await PasskeyService.MakeCredentialAsync(options, securityKeyOnly: true, 0, CancellationToken.None);

        Assert.Equal(WebAuthnApi.Aaguid.ToString(), made.AaGuid);
        Assert.Equal("none", made.AttestedFormat);
        // The client data has to carry the challenge from the options unchanged.
        Assert.Equal("q83vEjRWeJA", JsonNode.Parse(made.ClientData)!["challenge"]!.GetValue<string>());
        Assert.NotEmpty(made.Id);
    }

    [Fact]
    public void MadeCredential_WithoutAttestation_HasNoAaguid()
    {
        // A single byte is not a valid attestation object, so both properties read null and no
        // exception is thrown.
        var made = new MadeCredential { AttestationObject = [0xFF] };
        Assert.Null(made.AaGuid);
        Assert.Null(made.AttestedFormat);
    }

    [Theory]
    [InlineData(4, 6)]
    [InlineData(8, 8)]
    [InlineData(20, 12)]
    public void SuggestPin_ClampsItsLength_AndIsNeverWeak(int asked, int length)
    {
        var pin = PasskeyService.SuggestPin(asked);
        Assert.Equal(length, pin.Length);
        Assert.All(pin, c => Assert.InRange(c, '0', '9'));
        Assert.False(PasskeyService.IsWeak(pin));
    }

    [Theory]
    [InlineData("112112", true)]
    [InlineData("123456", true)]
    [InlineData("890123", true)]
    [InlineData("210987", true)]
    [InlineData("47192853", false)]
    [InlineData("135792", false)]
    public void IsWeak_PatternsPinPoliciesRefuse(string pin, bool weak) => Assert.Equal(weak, PasskeyService.IsWeak(pin));

    [Fact]
    public void Explain_GivesAdviceByFailure()
    {
        Assert.Contains("cancelled", PasskeyService.Explain(new TaskCanceledException()));
        Assert.Contains("in time", PasskeyService.Explain(new TimeoutException()));
        Assert.Contains("U2F-only", PasskeyService.Explain(new NotSupportedException()));
        Assert.Contains("foreground", PasskeyService.Explain(new UnauthorizedAccessException()));
        // Failures without a specific hint fall back to the exception's message.
        Assert.Equal("other", PasskeyService.Explain(new InvalidOperationException("other")));
    }
}
