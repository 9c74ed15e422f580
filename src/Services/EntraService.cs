/*
 * Signs an administrator in to an Entra tenant with MSAL and makes delegated Microsoft Graph beta
 * calls for that account, turning the JSON replies into the app's policy, user, passkey profile
 * and passkey objects. Every Graph call goes through SendAsync, which first takes a token silently
 * for the account remembered by SignInAsync, so a successful sign-in must come before any other
 * call or UiRequiredException is thrown. MSAL gets the same HttpClient through
 * IMsalHttpClientFactory, so one handler carries both sign-in and Graph traffic. Registration
 * takes three steps: GetCreationOptionsAsync fetches a challenge, the key makes a credential from
 * it, and RegisterPasskeyAsync posts that credential, turning two known refusals into
 * AaguidRejectedException or CreationOptionsRejectedException.
 */
using System.Buffers.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using DRALATO.Passkey.Helpers;
using Microsoft.Identity.Client;

namespace DRALATO.Passkey.Services;

/// <summary>
/// The tenant side: the administrator's sign-in with MSAL, and the Microsoft Graph (beta) calls that read the
/// passkey policy, look users up and register, list and remove their passkeys.
/// </summary>
public sealed class EntraService : IMsalHttpClientFactory
{
    /// <summary>The well-known public client of Microsoft's Graph command-line tools, which takes delegated Graph
    /// scopes with a loopback redirect.</summary>
    private const string ClientId = "14d82eec-204b-4c2f-b7e8-296a70dab67e";

    /// <summary>
    /// The trailing slash matters when paths are resolved against this root: new Uri(new
    /// Uri(GraphRoot), "users") gives .../beta/users, while without the slash "beta" would be
    /// replaced and the call would go to .../users.
    /// </summary>
    private const string GraphRoot = "https://graph.microsoft.com/beta/";
    private const string Fido2Path = "policies/authenticationMethodsPolicy/authenticationMethodConfigurations/fido2";

    /// <summary>
    /// The same array is used for the interactive and the silent request, so the silent call in
    /// TokenAsync finds the token that the interactive sign-in cached.
    /// </summary>
    private static readonly string[] Scopes =
    [
        "User.Read", "User.Read.All", "GroupMember.Read.All", "RoleManagement.Read.Directory",
        "UserAuthenticationMethod.ReadWrite.All", "Policy.ReadWrite.AuthenticationMethod"
    ];

    private readonly HttpClient _http;
    private readonly IPublicClientApplication _msal;
    /// <summary>
    /// Set by SignInAsync and cleared by SignOutAsync; while it is null, TokenAsync throws before
    /// MSAL is asked.
    /// </summary>
    private IAccount? _account;

    public EntraService(string tenantId) : this(tenantId, new HttpClientHandler()) { }

    /// <summary>
    /// The handler is shared: MSAL's authority and token requests and SendAsync's Graph requests
    /// all pass through this one HttpClient.
    /// </summary>
    internal EntraService(string tenantId, HttpMessageHandler handler)
    {
        _http = new HttpClient(handler);
        // With a blank tenant ID the authority is "organizations", so any work or school account
        // may sign in and the tenant is taken from the token result instead.
        _msal = PublicClientApplicationBuilder.Create(ClientId)
            .WithAuthority(AzureCloudInstance.AzurePublic, string.IsNullOrWhiteSpace(tenantId) ? "organizations" : tenantId)
            .WithRedirectUri("http://localhost")
            .WithHttpClientFactory(this)
            .Build();
    }

    /// <summary>
    /// Hands MSAL the same client that Graph calls use, instead of one of its own.
    /// </summary>
    HttpClient IMsalHttpClientFactory.GetHttpClient() => _http;

    public string? SignedInAs => _account?.Username;
    public string? TenantId { get; private set; }
    public string? TenantName { get; private set; }

    // ---------- sign-in ----------

    /// <summary>Interactive sign-in; <paramref name="chooseAccount"/> asks for the account again.</summary>
    public async Task SignInAsync(bool chooseAccount = false)
    {
        // Interactive every time; chooseAccount adds the account picker rather than reusing the
        // browser's current session.
        var request = _msal.AcquireTokenInteractive(Scopes);
        if (chooseAccount) request = request.WithPrompt(Prompt.SelectAccount);
        var result = await request.ExecuteAsync();
        _account = result.Account;
        // Needed in particular when the authority was "organizations", where the tenant is known
        // only after sign-in.
        TenantId = result.TenantId;
        Logger.Info("Signed in as " + SignedInAs);
        // Reading the tenant's name is optional: a GraphException here is only logged and the
        // sign-in still counts as successful.
        try
        {
            // The organization collection's first item gives the name; an empty collection yields
            // null through FirstOrDefault.
            TenantName = Str(Values(await SendAsync(HttpMethod.Get, "organization?$select=displayName")).FirstOrDefault()?["displayName"]);
        }
        catch (GraphException ex) { Logger.Debug("The tenant's name couldn't be read: " + ex.Message); }
    }

    public async Task SignOutAsync()
    {
        // Removes every account in MSAL's cache, not only the remembered one, so no silent token
        // is left for any account.
        foreach (var account in await _msal.GetAccountsAsync()) await _msal.RemoveAsync(account);
        if (_account is not null) Logger.Info("Signed out " + _account.Username);
        _account = null;
        TenantId = TenantName = null;
    }

    private async Task<string> TokenAsync()
    {
        // Checked before MSAL is called; the message names the menu item that signs in.
        if (_account is null) throw new UiRequiredException("Sign in first (File, Sign in).");
        // A silent request uses the cached token or refreshes it; when MSAL needs the user again,
        // its exception is rewrapped so callers only handle the app's UiRequiredException.
        try { return (await _msal.AcquireTokenSilent(Scopes, _account).ExecuteAsync()).AccessToken; }
        catch (MsalUiRequiredException ex) { throw new UiRequiredException(ex.Message); }
    }

    // ---------- Graph ----------

    /// <summary>One Graph call; a failure becomes a GraphException with Graph's own message.</summary>
    private async Task<JsonNode?> SendAsync(HttpMethod method, string path, JsonNode? body = null)
    {
        // The path may be relative, with its query, or an absolute @odata.nextLink; resolving an
        // absolute URI against GraphRoot returns it unchanged, which is what lets ListAsync pass
        // next links straight in.
        using var request = new HttpRequestMessage(method, new Uri(new Uri(GraphRoot), path));
        // A token is fetched for each request, so a refreshed token is picked up without further
        // steps.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await TokenAsync());
        if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        // HttpClient does not throw on error statuses; the status is checked below after the body
        // has been read.
        using var response = await _http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        JsonNode? json = null;
        // An empty body (as with 204 No Content) gives null, and a body that isn't JSON is ignored
        // so the error status can still be reported.
        try { json = text.Length > 0 ? JsonNode.Parse(text) : null; }
        catch (System.Text.Json.JsonException) { }
        // The message is Graph's error.message, else the reason phrase, else empty; for example a
        // 404 with {"error":{"message":"Resource 'x' does not exist."}} becomes
        // GraphException(404, "Resource 'x' does not exist.").
        if (!response.IsSuccessStatusCode)
            throw new GraphException((int)response.StatusCode, Str(json?["error"]?["message"]) ?? response.ReasonPhrase ?? "");
        // A successful call can return null, as PATCH and DELETE do when Graph sends no body.
        return json;
    }

    /// <summary>Every item of a collection, following Graph's next links.</summary>
    private async Task<List<JsonNode>> ListAsync(string path)
    {
        var items = new List<JsonNode>();
        // Each page's "value" items are appended, and the loop stops at the first page without an
        // @odata.nextLink.
        for (string? next = path; next is not null;)
        {
            var page = await SendAsync(HttpMethod.Get, next);
            items.AddRange(Values(page));
            next = Str(page?["@odata.nextLink"]);
        }
        return items;
    }

    /// <summary>
    /// A missing "value" gives an empty sequence, and null array items are dropped by OfType.
    /// </summary>
    private static IEnumerable<JsonNode> Values(JsonNode? page) => page?["value"]?.AsArray().OfType<JsonNode>() ?? [];
    /// <summary>
    /// GetValue&lt;string&gt; throws when the node holds a number or a boolean instead of a string;
    /// a missing node gives null.
    /// </summary>
    private static string? Str(JsonNode? node) => node?.GetValue<string>();
    /// <summary>
    /// Null or missing array items are left out of the list.
    /// </summary>
    private static List<string> Strings(JsonNode? node) => node?.AsArray().Select(Str).OfType<string>().ToList() ?? [];

    // ---------- the passkey policy ----------

    public async Task<Fido2Policy> GetFido2PolicyAsync()
    {
        var config = await SendAsync(HttpMethod.Get, Fido2Path);
        var targets = new List<string>();
        foreach (var target in config?["includeTargets"]?.AsArray().OfType<JsonNode>() ?? [])
        {
            var id = Str(target["id"]) ?? "";
            // "all_users" is shown as "All users"; every other target costs one extra Graph call
            // to find its group name.
            targets.Add(id == "all_users" ? "All users" : await GroupNameAsync(id));
        }
        var restrictions = config?["keyRestrictions"];
        // The two self-service and attestation flags stay null when Graph leaves them out, while a
        // missing isEnforced counts as false; Targets reads "nobody" when the policy names no
        // target.
        return new Fido2Policy
        {
            State = Str(config?["state"]) ?? "unknown",
            SelfServiceAllowed = config?["isSelfServiceRegistrationAllowed"]?.GetValue<bool>(),
            AttestationEnforced = config?["isAttestationEnforced"]?.GetValue<bool>(),
            KeyRestrictionsEnforced = restrictions?["isEnforced"]?.GetValue<bool>() == true,
            EnforcementType = Str(restrictions?["enforcementType"]) ?? "",
            AaGuids = Strings(restrictions?["aaGuids"]),
            Targets = targets.Count == 0 ? "nobody" : string.Join(", ", targets),
        };
    }

    private async Task<string> GroupNameAsync(string id)
    {
        // Any Graph failure here, such as 403 or 404, falls back to the bare group ID after a
        // debug log line.
        try { return Str((await SendAsync(HttpMethod.Get, $"groups/{id}?$select=displayName"))?["displayName"]) ?? id; }
        catch (GraphException ex) { Logger.Debug($"Group {id}: {ex.Message}"); return id; }
    }

    /// <summary>
    /// Adds the AAGUID to the policy's key restrictions, or to that passkey profile's. Returns where it went, for
    /// the log.
    /// </summary>
    public async Task<string> AddKeyModelAsync(string aaguid, string? profileId)
    {
        // The whole configuration is read, edited in memory and written back; an empty reply is
        // reported as 404.
        var config = await SendAsync(HttpMethod.Get, Fido2Path) ?? throw new GraphException(404, "No passkey (FIDO2) policy");
        JsonNode owner = config;
        var where = "the passkey policy's approved list";
        if (profileId is not null)
        {
            // The profile is matched on its exact ID; an unknown ID throws before anything is
            // written.
            owner = config["passkeyProfiles"]?.AsArray().FirstOrDefault(p => Str(p?["id"]) == profileId)
                    ?? throw new GraphException(404, $"No passkey profile {profileId}");
            where = Str(owner["name"]) ?? profileId;
        }
        // An owner without key restrictions gets a new enforced allow list, so after this call
        // only the models listed there pass for that owner.
        var restrictions = owner["keyRestrictions"] ??= new JsonObject { ["isEnforced"] = true, ["enforcementType"] = "allow" };
        if (restrictions["aaGuids"] is not JsonArray list) restrictions["aaGuids"] = list = new JsonArray();
        // Compared case-insensitively, so an AAGUID already listed in any case is not added twice;
        // the PATCH below is sent either way.
        if (!Strings(list).Contains(aaguid, StringComparer.OrdinalIgnoreCase)) list.Add(aaguid);

        // Graph replaces what the PATCH names: the whole key restrictions, or the whole list of profiles.
        var changed = profileId is null ? "keyRestrictions" : "passkeyProfiles";
        // owner is a node inside config, so the edit already shows in config[changed]; DeepClone
        // is required because a JsonNode can belong to only one parent and config still owns the
        // original.
        var patch = new JsonObject
        {
            ["@odata.type"] = "#microsoft.graph.fido2AuthenticationMethodConfiguration",
            [changed] = config[changed]!.DeepClone()
        };
        await SendAsync(HttpMethod.Patch, Fido2Path, patch);
        return where;
    }

    // ---------- users ----------

    public async Task<List<UserHit>> SearchUsersAsync(string text)
    {
        // Single quotes are doubled for the OData string literal, so O'Brien is sent as
        // 'O''Brien', and the whole filter is then escaped for the URL.
        var quoted = text.Replace("'", "''");
        var filter = Uri.EscapeDataString($"startswith(userPrincipalName,'{quoted}') or startswith(displayName,'{quoted}')");
        // Only the first page is read, so at most 10 hits are returned.
        var page = await SendAsync(HttpMethod.Get, $"users?$filter={filter}&$select=displayName,userPrincipalName&$top=10");
        return Values(page).Select(u => new UserHit
        {
            DisplayName = Str(u["displayName"]) ?? "",
            UserPrincipalName = Str(u["userPrincipalName"]) ?? ""
        }).ToList();
    }

    /// <summary>The user with their roles and the passkey profiles that reach them; null when there's no such user.</summary>
    public async Task<EntraUser?> FindUserAsync(string upn)
    {
        JsonNode? found;
        try
        {
            // The UPN is escaped as one path segment.
            found = await SendAsync(HttpMethod.Get,
                $"users/{Uri.EscapeDataString(upn)}?$select=id,displayName,userPrincipalName,userType,accountEnabled,onPremisesSyncEnabled");
        }
        catch (GraphException ex) when (ex.Status == 404) { return null; }

        var user = new EntraUser
        {
            Id = Str(found?["id"]) ?? "",
            DisplayName = Str(found?["displayName"]) ?? "",
            UserPrincipalName = Str(found?["userPrincipalName"]) ?? upn,
            UserType = Str(found?["userType"]) ?? "",
            Enabled = found?["accountEnabled"]?.GetValue<bool>() == true,
            Synced = found?["onPremisesSyncEnabled"]?.GetValue<bool>() == true,
        };
        // Roles are optional: a GraphException (for instance without a role-reading permission)
        // leaves RolesRead false, and if only the eligibility call fails, ActiveRoles is already
        // filled while RolesRead stays false.
        try
        {
            var filter = $"$filter=principalId eq '{user.Id}'&$expand=roleDefinition";
            foreach (var a in await ListAsync("roleManagement/directory/roleAssignments?" + filter))
                user.ActiveRoles.Add(Str(a["roleDefinition"]?["displayName"]) ?? "");
            foreach (var e in await ListAsync("roleManagement/directory/roleEligibilitySchedules?" + filter))
                user.EligibleRoles.Add(Str(e["roleDefinition"]?["displayName"]) ?? "");
            user.RolesRead = true;
        }
        catch (GraphException ex) { Logger.Debug($"Roles of {user.UserPrincipalName} couldn't be read: {ex.Message}"); }
        user.Profiles = await ProfilesForAsync(user);
        return user;
    }

    /// <summary>The passkey profiles that reach the user, each with how; null without profiles or when the policy
    /// can't be read.</summary>
    private async Task<List<PasskeyProfile>?> ProfilesForAsync(EntraUser user)
    {
        try
        {
            var config = await SendAsync(HttpMethod.Get, Fido2Path);
            // null, not an empty list, when the policy has no profiles; the pattern needs a
            // JsonArray holding at least one item.
            if (config?["passkeyProfiles"] is not JsonArray { Count: > 0 } all) return null;
            // transitiveMemberOf includes groups reached through nested groups, keyed by group ID
            // for the lookup below.
            var groups = (await ListAsync($"users/{user.Id}/transitiveMemberOf/microsoft.graph.group?$select=id,displayName"))
                .ToDictionary(g => Str(g["id"]) ?? "", g => Str(g["displayName"]) ?? "");
            var defaultId = Str(config["defaultPasskeyProfile"]);
            var profiles = new List<PasskeyProfile>();
            foreach (var target in config["includeTargets"]?.AsArray().OfType<JsonNode>() ?? [])
            {
                var id = Str(target["id"]) ?? "";
                // A target reaches the user through "all_users" or a group the user belongs to;
                // any other target is skipped.
                var via = id == "all_users" ? "All users" : groups.GetValueOrDefault(id);
                if (via is null) continue;
                // Each profile appears once however many targets reach it, and Via gathers the
                // routes: a profile allowed for all users and for a group Admins the user is in
                // ends with Via "All users" and "Admins".
                foreach (var profileId in Strings(target["allowedPasskeyProfiles"]))
                {
                    var profile = profiles.FirstOrDefault(p => p.Id == profileId);
                    if (profile is null)
                    {
                        // A profile ID that a target names but passkeyProfiles doesn't hold is
                        // skipped.
                        if (all.FirstOrDefault(p => Str(p?["id"]) == profileId) is not { } node) continue;
                        var restrictions = node["keyRestrictions"];
                        profiles.Add(profile = new PasskeyProfile
                        {
                            Id = profileId,
                            Name = Str(node["name"]) ?? profileId,
                            Types = Str(node["passkeyTypes"]) ?? "",
                            IsDefault = profileId == defaultId,
                            EnforcementType = Str(restrictions?["enforcementType"]) ?? "",
                            Restricted = restrictions?["isEnforced"]?.GetValue<bool>() == true,
                            AaGuids = Strings(restrictions?["aaGuids"]),
                        });
                    }
                    if (!profile.Via.Contains(via)) profile.Via.Add(via);
                }
            }
            // An empty list here means profiles exist but none reaches the user, unlike null.
            return profiles;
        }
        catch (GraphException ex)
        {
            // A failure reads as null, the same answer as a policy without profiles.
            Logger.Debug("Passkey profiles couldn't be read: " + ex.Message);
            return null;
        }
    }

    // ---------- passkeys ----------

    private static string MethodsPath(EntraUser user) => $"users/{user.Id}/authentication/fido2Methods";

    public async Task<List<PasskeyMethod>> ListPasskeysAsync(EntraUser user)
    {
        var methods = new List<PasskeyMethod>();
        // Methods are converted one after another, each awaiting its own model lookup.
        foreach (var m in await ListAsync(MethodsPath(user))) methods.Add(await ToMethodAsync(m));
        return methods;
    }

    private static async Task<PasskeyMethod> ToMethodAsync(JsonNode m)
    {
        var aaguid = Str(m["aaGuid"]) ?? "";
        // The model Graph reports wins; an empty or missing one is looked up with
        // KeyModels.NameAsync for the AAGUID. The creation time is parsed as a DateTimeOffset and
        // shown in local time, or null when absent.
        return new PasskeyMethod
        {
            Id = Str(m["id"]) ?? "",
            DisplayName = Str(m["displayName"]) ?? "",
            Model = Str(m["model"]) is { Length: > 0 } model ? model : await KeyModels.NameAsync(aaguid),
            AaGuid = aaguid,
            AttestationLevel = Str(m["attestationLevel"]) ?? "",
            PasskeyType = Str(m["passkeyType"]) ?? "",
            Created = m["createdDateTime"]?.GetValue<DateTimeOffset>().LocalDateTime,
        };
    }

    public async Task DeletePasskeyAsync(EntraUser user, PasskeyMethod method)
    {
        // The log line follows the call, so a failed removal throws and is never logged as done.
        await SendAsync(HttpMethod.Delete, $"{MethodsPath(user)}/{Uri.EscapeDataString(method.Id)}");
        Logger.Info($"Removed the passkey '{method.DisplayName}' ({method.Model}) from {user.UserPrincipalName}");
    }

    /// <summary>The WebAuthn publicKey creation options, with a challenge that lasts 5 minutes.</summary>
    public async Task<JsonNode> GetCreationOptionsAsync(EntraUser user) =>
        (await SendAsync(HttpMethod.Get, MethodsPath(user) + "/creationOptions(challengeTimeoutInMinutes=5)"))?["publicKey"]
        ?? throw new GraphException(500, "Microsoft Graph returned no creation options.");

    /// <summary>Registers the credential the key made. The PIN, if one was suggested, is only mentioned in the log,
    /// never written.</summary>
    public async Task<PasskeyMethod> RegisterPasskeyAsync(EntraUser user, MadeCredential made, string keyName, string? pin)
    {
        // The byte fields are sent as unpadded base64url, in the shape of a browser's
        // PublicKeyCredential JSON.
        var body = new JsonObject
        {
            ["displayName"] = keyName,
            ["publicKeyCredential"] = new JsonObject
            {
                ["id"] = Base64Url.EncodeToString(made.Id),
                ["response"] = new JsonObject
                {
                    ["clientDataJSON"] = Base64Url.EncodeToString(made.ClientData),
                    ["attestationObject"] = Base64Url.EncodeToString(made.AttestationObject),
                }
            }
        };
        JsonNode? created;
        // The filters run in order: a Graph message that contains the key's own AAGUID
        // (case-insensitive) is read as a refused model, one saying "already registered" as a
        // duplicate credential, and every other GraphException passes through unchanged.
        try { created = await SendAsync(HttpMethod.Post, MethodsPath(user), body); }
        catch (GraphException ex) when (made.AaGuid is { } aaguid && ex.Message.Contains(aaguid, StringComparison.OrdinalIgnoreCase))
        {
            // The made credential travels with the exception so it can be posted again through
            // FinishOnExistingAsync once the model is approved, as long as its challenge is still
            // accepted.
            throw new AaguidRejectedException(aaguid, made, ex.Message);
        }
        catch (GraphException ex) when (ex.Message.Contains("already registered", StringComparison.OrdinalIgnoreCase))
        {
            throw new CreationOptionsRejectedException(ex.Message);
        }
        // A success without a body is reported as a 500 GraphException.
        var method = await ToMethodAsync(created ?? throw new GraphException(500, "Microsoft Graph returned no passkey."));
        // Only whether a PIN was suggested is logged, never its value.
        Logger.Info($"Registered '{method.DisplayName}' ({method.Model}) for {user.UserPrincipalName}" +
                    (pin is null ? "" : ", with the suggested PIN"));
        return method;
    }

    /// <summary>Registers a credential already made on the key, once its model has been approved.</summary>
    public Task<PasskeyMethod> FinishOnExistingAsync(EntraUser user, MadeCredential credential, string keyName, string? pin) =>
        RegisterPasskeyAsync(user, credential, keyName, pin);
}

/// <summary>Entra refused the key's model (its AAGUID); the credential made on the key can still be registered once
/// the model is approved.</summary>
public sealed class AaguidRejectedException(string aaguid, MadeCredential credential, string message)
    : Exception($"Key model {aaguid} isn't allowed: {message}")
{
    public string Aaguid { get; } = aaguid;
    public MadeCredential Credential { get; } = credential;
}

/// <summary>Entra refused the registration because a key with the same credential ID is already registered.</summary>
public sealed class CreationOptionsRejectedException(string message) : Exception(message);

/// <summary>The token can't be had without an interactive sign-in.</summary>
public sealed class UiRequiredException(string message) : Exception(message);
