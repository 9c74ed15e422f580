/*
 * Drives EntraService against the EntraTenant stub, which stands in for the directory and its
 * FIDO2 passkey policy. Each test builds its own tenant with two users and signs in as the admin
 * through SignedInAsync. It then reads the policy, searches and looks up users, or registers,
 * lists and deletes passkeys. Credentials come from PasskeyService using creation options that the
 * service fetched for the user, so the stub can check what it gets back. Denied areas and the
 * refused-key-model path show how failures reach callers.
 */
using System.Text.Json.Nodes;
using DRALATO.Passkey.Services;
using Stubs.Entra;

namespace DRALATO.Passkey.Tests;

public class EntraServiceTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh tenant with no groups,
    /// roles or passkeys left over.
    /// </summary>
    private readonly EntraTenant _tenant = new();
    private readonly string _adminId, _lukeId;

    public EntraServiceTests()
    {
        _adminId = _tenant.AddUser("admin@contoso.example", "Tenant Admin");
        _lukeId = _tenant.AddUser("ga-luke@contoso.example", "Luke Skywalker");
        // The stub signs in whichever account SignInAs names when the service asks it to.
        _tenant.SignInAs = "admin@contoso.example";
    }

    private async Task<EntraService> SignedInAsync()
    {
        var entra = new EntraService("", _tenant);
        await entra.SignInAsync();
        return entra;
    }

    [Fact]
    public async Task SignIn_ThenSignOut()
    {
        var entra = await SignedInAsync();
        Assert.Equal("admin@contoso.example", entra.SignedInAs);
        Assert.Equal(_tenant.TenantId, entra.TenantId);
        Assert.Equal("Contoso Ltd", entra.TenantName);

        await entra.SignOutAsync();
        Assert.Null(entra.SignedInAs);
        Assert.Null(entra.TenantId);
        // Once signed out, calls to Graph raise UiRequiredException instead of using the old
        // session.
        await Assert.ThrowsAsync<UiRequiredException>(() => entra.SearchUsersAsync("ga"));
    }

    private const string YubiKey = "cb69481e-8ff7-4039-93ec-0a2729a154a8";

    /// <summary>
    /// Builds an enforced allow-list keyRestrictions object holding only the given AAGUIDs.
    /// </summary>
    private static JsonObject AllowOnly(params string[] aaguids) => new()
    {
        ["isEnforced"] = true, ["enforcementType"] = "allow", ["aaGuids"] = new JsonArray([.. aaguids.Select(a => JsonValue.Create(a))])
    };

    /// <summary>A default profile for all users and "Admin keys" for the group, both approving only the YubiKey.</summary>
    private void UseProfiles(string adminsGroup)
    {
        // The profile ids set here are the ones that includeTargets and AddKeyModelAsync refer to.
        _tenant.Fido2["defaultPasskeyProfile"] = "default";
        _tenant.Fido2["passkeyProfiles"] = new JsonArray(
            new JsonObject { ["id"] = "default", ["name"] = "Default passkey profile", ["passkeyTypes"] = "deviceBound", ["keyRestrictions"] = AllowOnly(YubiKey) },
            new JsonObject { ["id"] = "admin-keys", ["name"] = "Admin keys", ["passkeyTypes"] = "deviceBound", ["keyRestrictions"] = AllowOnly(YubiKey) });
        _tenant.Fido2["includeTargets"] = new JsonArray(
            new JsonObject { ["targetType"] = "group", ["id"] = "all_users", ["allowedPasskeyProfiles"] = new JsonArray("default") },
            new JsonObject { ["targetType"] = "group", ["id"] = adminsGroup, ["allowedPasskeyProfiles"] = new JsonArray("admin-keys") });
    }

    /// <summary>
    /// Fetches creation options for the user, then makes a credential on the key with
    /// securityKeyOnly set.
    /// </summary>
    private static async Task<MadeCredential> MakeOnKeyAsync(EntraService entra, EntraUser user) =>
        await PasskeyService.MakeCredentialAsync(await entra.GetCreationOptionsAsync(user), true, 0, CancellationToken.None);

    [Fact]
    public async Task CheckThePasskeyPolicy()
    {
        var admins = _tenant.AddGroup("DRALATO-Admins", _lukeId);
        // Appends to the targets the stub already has, so the summary lists the all-users target
        // first and then the group by its display name.
        _tenant.Fido2["includeTargets"]!.AsArray().Add(new JsonObject { ["targetType"] = "group", ["id"] = admins });
        _tenant.Fido2["keyRestrictions"] = AllowOnly(YubiKey);

        var policy = await (await SignedInAsync()).GetFido2PolicyAsync();

        Assert.True(policy.Enabled);
        Assert.True(policy.SelfServiceAllowed);
        Assert.False(policy.AttestationEnforced);
        Assert.Equal("All users, DRALATO-Admins", policy.Targets);
        Assert.True(policy.KeyRestrictionsEnforced);
        Assert.Equal("allow", policy.EnforcementType);
        Assert.Equal([YubiKey], policy.AaGuids);
    }

    [Fact]
    public async Task SearchUsers_ByStartOfNameOrUpn_WithQuotes()
    {
        _tenant.AddUser("obrien@contoso.example", "Miles O'Brien");
        var entra = await SignedInAsync();

        // Matching is by the start of the display name or of the UPN. The third search checks that
        // a query with an apostrophe still finds its user.
        Assert.Equal(["ga-luke@contoso.example"], (await entra.SearchUsersAsync("Luke")).Select(h => h.UserPrincipalName));
        Assert.Equal(["ga-luke@contoso.example"], (await entra.SearchUsersAsync("ga-")).Select(h => h.UserPrincipalName));
        Assert.Equal(["obrien@contoso.example"], (await entra.SearchUsersAsync("Miles O'")).Select(h => h.UserPrincipalName));
    }

    [Fact]
    public async Task LookUpUser_WithRolesAndProfiles_OrNull()
    {
        var admins = _tenant.AddGroup("DRALATO-Admins", _lukeId);
        _tenant.AssignRole(_lukeId, "Global Administrator");
        _tenant.AssignRole(_lukeId, "Privileged Role Administrator", eligible: true);
        UseProfiles(admins);
        var entra = await SignedInAsync();

        // The UPN is looked up in mixed case, yet the user comes back with the stored lower-case
        // form.
        var user = await entra.FindUserAsync("GA-Luke@contoso.example");

        Assert.NotNull(user);
        Assert.Equal(_lukeId, user.Id);
        Assert.Equal("ga-luke@contoso.example", user.UserPrincipalName);
        Assert.True(user.Enabled);
        Assert.True(user.RolesRead);
        Assert.Equal(["Global Administrator"], user.ActiveRoles);
        Assert.Equal(["Privileged Role Administrator"], user.EligibleRoles);
        // Profiles come out in policy order, each with the target that grants it. The default
        // profile is reached through All users and Admin keys through the group.
        Assert.Collection(user.Profiles!,
            p => { Assert.Equal("Default passkey profile", p.Name); Assert.True(p.IsDefault); Assert.Equal(["All users"], p.Via); },
            p => { Assert.Equal("Admin keys", p.Name); Assert.True(p.IsAllowList); Assert.Equal(["DRALATO-Admins"], p.Via); });
        Assert.Null(await entra.FindUserAsync("nobody@contoso.example"));
    }

    [Fact]
    public async Task RegisterPasskey_ThenListIt()
    {
        var entra = await SignedInAsync();
        var user = (await entra.FindUserAsync("ga-luke@contoso.example"))!;

        // The stub's default policy has no key restriction, so the software key registers at once.
        var made = await MakeOnKeyAsync(entra, user);
        var registered = await entra.RegisterPasskeyAsync(user, made, "Luke's key", "47192853");

        Assert.Equal("Luke's key", registered.DisplayName);
        var listed = Assert.Single(await entra.ListPasskeysAsync(user));
        Assert.Equal(made.AaGuid, listed.AaGuid);
        // The model name comes from the key-model cache that TestSetup writes.
        Assert.Equal(TestSetup.KeyModel, listed.Model);
        Assert.Equal("notAttested", listed.AttestationLevel);
    }

    [Theory]
    [InlineData("admin-keys", "Admin keys")]
    [InlineData(null, "the passkey policy's approved list")]
    public async Task RefusedKeyModel_ApprovedThenFinished(string? profileId, string where)
    {
        var admins = _tenant.AddGroup("DRALATO-Admins", _lukeId);
        // A null profile id restricts the policy-wide list. Otherwise both profiles allow only the
        // YubiKey, so the software key's model is refused either way.
        if (profileId is null) _tenant.Fido2["keyRestrictions"] = AllowOnly(YubiKey);
        else UseProfiles(admins);
        var entra = await SignedInAsync();
        var user = (await entra.FindUserAsync("ga-luke@contoso.example"))!;
        var made = await MakeOnKeyAsync(entra, user);

        // The exception carries the refused AAGUID and the credential already made, so the user is
        // not asked to touch the key again.
        var refused = await Assert.ThrowsAsync<AaguidRejectedException>(() => entra.RegisterPasskeyAsync(user, made, "Key", null));
        Assert.Equal(made.AaGuid, refused.Aaguid);
        // AddKeyModelAsync returns where the model was approved: the profile's name, or a phrase
        // for the policy-wide list.
        Assert.Equal(where, await entra.AddKeyModelAsync(refused.Aaguid, profileId));
        // In the profile case the default profile still allows only the YubiKey, yet approving the
        // model in Admin keys alone is enough for this to succeed.
        var registered = await entra.FinishOnExistingAsync(user, refused.Credential, "Key", null);

        Assert.Equal(made.AaGuid, registered.AaGuid);
        Assert.Single(await entra.ListPasskeysAsync(user));
        if (profileId is null) Assert.Contains(made.AaGuid, (await entra.GetFido2PolicyAsync()).AaGuids);
        else Assert.Contains(made.AaGuid, (await entra.FindUserAsync(user.UserPrincipalName))!.Profiles![1].AaGuids);
    }

    [Fact]
    public async Task SameCredentialTwice_IsRefused()
    {
        var entra = await SignedInAsync();
        var user = (await entra.FindUserAsync("ga-luke@contoso.example"))!;
        var made = await MakeOnKeyAsync(entra, user);
        await entra.RegisterPasskeyAsync(user, made, "Key", null);

        // A credential that has already been registered is refused the second time with
        // CreationOptionsRejectedException.
        await Assert.ThrowsAsync<CreationOptionsRejectedException>(() => entra.RegisterPasskeyAsync(user, made, "Key", null));
    }

    [Fact]
    public async Task RemovePasskey()
    {
        var entra = await SignedInAsync();
        var user = (await entra.FindUserAsync("ga-luke@contoso.example"))!;
        await entra.RegisterPasskeyAsync(user, await MakeOnKeyAsync(entra, user), "Key", null);

        await entra.DeletePasskeyAsync(user, (await entra.ListPasskeysAsync(user))[0]);

        Assert.Empty(await entra.ListPasskeysAsync(user));
    }

    [Fact]
    public async Task GraphRefusals_BecomeGraphException_OrWhatCouldNotBeRead()
    {
        _tenant.AssignRole(_lukeId, "Global Administrator");
        // The stub refuses these areas, as a tenant would for a caller without the rights to read
        // them.
        _tenant.Denied.UnionWith(["policies", "roleManagement"]);
        var entra = await SignedInAsync();

        var failure = await Assert.ThrowsAsync<GraphException>(entra.GetFido2PolicyAsync);
        Assert.Equal(403, failure.Status);
        // The lookup still returns the user but marks what could not be read. RolesRead is false,
        // and IsPrivileged is false even though Luke holds Global Administrator. Profiles is null
        // because the policy was unreadable.
        var user = (await entra.FindUserAsync("ga-luke@contoso.example"))!;
        Assert.False(user.RolesRead);
        Assert.False(user.IsPrivileged);
        Assert.Null(user.Profiles);
    }

    [Fact]
    public async Task SwitchAccount_SignsInTheAccountChosen()
    {
        await (await SignedInAsync()).SignOutAsync();
        _tenant.SignInAs = "ga-luke@contoso.example";
        var entra = new EntraService("", _tenant);

        // The new service signs in whichever account the tenant now offers, not the one used
        // before.
        await entra.SignInAsync(true);

        Assert.Equal("ga-luke@contoso.example", entra.SignedInAs);
    }
}
