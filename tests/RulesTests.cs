/*
 * Checks the approval rules of passkey profiles and the policy-wide list, and the advice
 * GraphException gives for each status.
 */
using DRALATO.Passkey.Services;

namespace DRALATO.Passkey.Tests;

public class RulesTests
{
    private const string Listed = "cb69481e-8ff7-4039-93ec-0a2729a154a8";
    private const string Other = "ee882879-721c-4913-9775-3dfcce97072a";

    [Theory]
    [InlineData(false, "allow", true, true, "any key model")]
    [InlineData(true, "ALLOW", true, false, "1 approved key model(s)")]
    [InlineData(true, "block", false, true, "1 blocked key model(s)")]
    [InlineData(true, "", false, true, "1 blocked key model(s)")]
    public void PasskeyProfile_AllowsAndSummary(bool restricted, string enforcement, bool listed, bool other, string summary)
    {
        var profile = new PasskeyProfile { Restricted = restricted, EnforcementType = enforcement, AaGuids = [Listed] };
        // AAGUID matching ignores case, since the upper-case form matches the lower-case entry.
        Assert.Equal(listed, profile.Allows(Listed.ToUpperInvariant()));
        Assert.Equal(other, profile.Allows(Other));
        Assert.Equal(summary, profile.Summary);
    }

    [Theory]
    [InlineData(false, "allow", null, null)]
    [InlineData(true, "allow", true, false)]
    [InlineData(true, "", true, false)]
    [InlineData(true, "Block", false, true)]
    public void Fido2Policy_Allows(bool enforced, string enforcement, bool? listed, bool? other)
    {
        var policy = new Fido2Policy { KeyRestrictionsEnforced = enforced, EnforcementType = enforcement, AaGuids = [Listed] };
        Assert.Equal(listed, policy.Allows(Listed.ToUpperInvariant()));
        Assert.Equal(other, policy.Allows(Other));
        Assert.Null(policy.Allows(null));
    }

    [Fact]
    public void GraphException_ExplainsByStatus()
    {
        Assert.Contains("Privileged Authentication Administrator", new GraphException(403, "denied").Explain());
        Assert.Contains("Sign out and in again", new GraphException(401, "expired").Explain());
        // Statuses without specific advice are formatted as "Microsoft Graph", the status and the
        // message.
        Assert.Equal("Microsoft Graph 400: bad", new GraphException(400, "bad").Explain());
    }
}
