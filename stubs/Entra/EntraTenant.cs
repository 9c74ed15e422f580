// Stand-in for Microsoft Entra sign-in and Microsoft Graph, which can't be reached here: one HttpMessageHandler over
// an in-memory tenant. It answers MSAL's instance discovery and token requests and the Graph (beta) requests that
// EntraService makes, and does their work: tokens for the account it signs in, users, groups and role assignments,
// the passkey (FIDO2) policy with its passkey profiles, registration challenges issued and checked, the key model
// read from the attestation and held against the policy, and each user's passkeys stored, listed and removed.
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Specialized;
using System.Formats.Cbor;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;

namespace Stubs.Entra;

public sealed class EntraTenant : HttpMessageHandler
{
    public string TenantId { get; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "Contoso Ltd";

    /// <summary>The user principal name of the account that the next sign-in signs in, as if typed in the browser.</summary>
    public string SignInAs { get; set; } = "";

    /// <summary>Graph paths (their start) that answer 403, as for an administrator without the role.</summary>
    public HashSet<string> Denied { get; } = [];

    /// <summary>The key model names Graph knows, by AAGUID.</summary>
    public Dictionary<string, string> Models { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The fido2 authentication method configuration, with Graph's property names.</summary>
    public JsonObject Fido2 { get; } = new()
    {
        ["id"] = "Fido2",
        ["state"] = "enabled",
        ["isSelfServiceRegistrationAllowed"] = true,
        ["isAttestationEnforced"] = false,
        ["keyRestrictions"] = new JsonObject { ["isEnforced"] = false, ["enforcementType"] = "block", ["aaGuids"] = new JsonArray() },
        ["includeTargets"] = new JsonArray(new JsonObject { ["targetType"] = "group", ["id"] = "all_users" }),
    };

    private readonly List<JsonObject> _users = [], _groups = [];
    private readonly Dictionary<string, List<string>> _members = [];
    private readonly List<(string UserId, string Role, bool Eligible)> _roles = [];
    private readonly Dictionary<string, List<JsonObject>> _methods = [];
    private readonly Dictionary<string, (string UserId, DateTimeOffset Until)> _challenges = [];
    private readonly HashSet<string> _accessTokens = [];
    private readonly Dictionary<string, string> _refreshTokens = [];
    private readonly object _gate = new();

    public string AddUser(string upn, string displayName, bool enabled = true)
    {
        var id = Guid.NewGuid().ToString();
        _users.Add(new JsonObject
        {
            ["id"] = id, ["displayName"] = displayName, ["userPrincipalName"] = upn, ["userType"] = "Member",
            ["accountEnabled"] = enabled, ["onPremisesSyncEnabled"] = null,
        });
        return id;
    }

    public string AddGroup(string name, params string[] memberIds)
    {
        var id = Guid.NewGuid().ToString();
        _groups.Add(new JsonObject { ["id"] = id, ["displayName"] = name });
        _members[id] = [.. memberIds];
        return id;
    }

    public void AssignRole(string userId, string role, bool eligible = false) => _roles.Add((userId, role, eligible));

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        var uri = request.RequestUri!;
        lock (_gate)
        {
            // Login requests are answered before the bearer token check, as Entra does.
            if (uri.Host == "login.microsoftonline.com") return Login(request.Method, uri.AbsolutePath, body);
            if (uri.Host != "graph.microsoft.com" || !uri.AbsolutePath.StartsWith("/beta/"))
                return Error(HttpStatusCode.NotFound, "notFound", "Nothing at " + uri);
            // Any access token this handler issued is accepted for every path and never expires,
            // although the token reply says 3600 seconds; Graph would also check the token's
            // scopes and lifetime. Only Denied produces a 403.
            if (request.Headers.Authorization?.Parameter is not { } token || !_accessTokens.Contains(token))
                return Error(HttpStatusCode.Unauthorized, "InvalidAuthenticationToken", "Access token is empty or not valid.");
            var path = Uri.UnescapeDataString(uri.AbsolutePath["/beta/".Length..]);
            if (Denied.Any(path.StartsWith))
                return Error(HttpStatusCode.Forbidden, "Authorization_RequestDenied", "Insufficient privileges to complete the operation.");
            return Graph(request.Method, path.Split('/'), HttpUtility.ParseQueryString(uri.Query), body);
        }
    }

    // ---------- sign-in ----------

    private HttpResponseMessage Login(HttpMethod method, string path, string body)
    {
        if (path.EndsWith("/discovery/instance"))
            return Json(HttpStatusCode.OK, new JsonObject
            {
                ["tenant_discovery_endpoint"] = $"https://login.microsoftonline.com/{TenantId}/v2.0/.well-known/openid-configuration",
                ["api-version"] = "1.1",
                ["metadata"] = new JsonArray(new JsonObject
                {
                    ["preferred_network"] = "login.microsoftonline.com",
                    ["preferred_cache"] = "login.windows.net",
                    ["aliases"] = new JsonArray("login.microsoftonline.com", "login.windows.net", "login.microsoft.com", "sts.windows.net"),
                }),
            });
        if (method != HttpMethod.Post || !path.EndsWith("/oauth2/v2.0/token"))
            return Error(HttpStatusCode.NotFound, "invalid_request", "Nothing at " + path);

        var form = HttpUtility.ParseQueryString(body);
        // Unlike Entra, the authorization code, PKCE verifier, client ID and redirect URI are not
        // checked: any non-empty code signs in whoever SignInAs names, and an unknown name gives
        // invalid_grant.
        var user = form["grant_type"] switch
        {
            "authorization_code" when !string.IsNullOrEmpty(form["code"]) => FindUser(SignInAs),
            "refresh_token" when _refreshTokens.TryGetValue(form["refresh_token"] ?? "", out var id) => FindUser(id),
            _ => null,
        };
        if (user is null) return Error(HttpStatusCode.BadRequest, "invalid_grant", "AADSTS50034: No such account or grant.");

        var oid = Str(user["id"])!;
        var access = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        var refresh = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        _accessTokens.Add(access);
        _refreshTokens[refresh] = oid;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = new JsonObject
        {
            ["aud"] = form["client_id"], ["iss"] = $"https://login.microsoftonline.com/{TenantId}/v2.0",
            ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600, ["ver"] = "2.0",
            ["tid"] = TenantId, ["oid"] = oid, ["sub"] = oid,
            ["name"] = Str(user["displayName"]), ["preferred_username"] = Str(user["userPrincipalName"]),
        };
        // The ID token is unsigned (alg "none") and the access token is a random string rather
        // than a signed JWT, unlike Entra's tokens.
        return Json(HttpStatusCode.OK, new JsonObject
        {
            ["token_type"] = "Bearer", ["scope"] = form["scope"], ["expires_in"] = 3600, ["ext_expires_in"] = 3600,
            ["access_token"] = access, ["refresh_token"] = refresh,
            ["id_token"] = Encode(new JsonObject { ["alg"] = "none", ["typ"] = "JWT" }) + "." + Encode(claims) + ".",
            ["client_info"] = Encode(new JsonObject { ["uid"] = oid, ["utid"] = TenantId }),
        });
    }

    // ---------- Graph ----------

    private HttpResponseMessage Graph(HttpMethod method, string[] path, NameValueCollection query, string body)
    {
        string verb = method.Method;
        if (path is ["organization"] && verb == "GET")
            return List([new JsonObject { ["id"] = TenantId, ["displayName"] = Name }]);
        if (path is ["policies", "authenticationMethodsPolicy", "authenticationMethodConfigurations", "fido2"])
        {
            if (verb == "GET") return Json(HttpStatusCode.OK, Fido2.DeepClone());
            if (verb != "PATCH") return Unsupported(verb, path);
            foreach (var (name, value) in JsonNode.Parse(body)!.AsObject())
                if (name != "@odata.type") Fido2[name] = value?.DeepClone();
            return new HttpResponseMessage(HttpStatusCode.NoContent);
        }
        if (path is ["groups", var groupId] && verb == "GET")
            return _groups.FirstOrDefault(g => Str(g["id"]) == groupId) is { } group ? Json(HttpStatusCode.OK, group.DeepClone()) : NotFound(groupId);
        if (path is ["users"] && verb == "GET")
        {
            // Only startswith terms are read, and one matching term is enough, whatever joins
            // them; a request with no such term finds no users, whereas Graph would list them all.
            var terms = Regex.Matches(query["$filter"] ?? "", @"startswith\((\w+),'((?:[^']|'')*)'\)")
                .Select(m => (Property: m.Groups[1].Value, Start: m.Groups[2].Value.Replace("''", "'"))).ToList();
            return List(_users.Where(u => terms.Any(t => (Str(u[t.Property]) ?? "").StartsWith(t.Start, StringComparison.OrdinalIgnoreCase)))
                .Take(int.TryParse(query["$top"], out var top) ? top : 100));
        }
        if (path is ["roleManagement", "directory", "roleAssignments" or "roleEligibilitySchedules"] && verb == "GET")
        {
            var principal = Regex.Match(query["$filter"] ?? "", "principalId eq '([^']*)'").Groups[1].Value;
            return List(_roles.Where(r => r.UserId == principal && r.Eligible == (path[2] == "roleEligibilitySchedules"))
                .Select(r => new JsonObject { ["principalId"] = r.UserId, ["roleDefinition"] = new JsonObject { ["displayName"] = r.Role } }));
        }
        if (path is not ["users", var key, ..]) return Unsupported(verb, path);

        if (FindUser(key) is not { } user) return NotFound(key);
        var userId = Str(user["id"])!;
        var methods = _methods.TryGetValue(userId, out var list) ? list : _methods[userId] = [];
        // $select is ignored, so a user GET returns every stored property.
        return (path[2..], verb) switch
        {
            ([], "GET") => Json(HttpStatusCode.OK, user.DeepClone()),
            (["transitiveMemberOf", "microsoft.graph.group"], "GET") => List(_groups.Where(g => _members[Str(g["id"])!].Contains(userId))),
            (["authentication", "fido2Methods"], "GET") => List(methods),
            (["authentication", "fido2Methods"], "POST") => Register(user, methods, JsonNode.Parse(body)),
            (["authentication", "fido2Methods", var call], "GET") when call.StartsWith("creationOptions(") => CreationOptions(user),
            (["authentication", "fido2Methods", var id], "DELETE") => methods.RemoveAll(m => Str(m["id"]) == id) > 0
                ? new HttpResponseMessage(HttpStatusCode.NoContent) : NotFound(id),
            _ => Unsupported(verb, path),
        };
    }

    private HttpResponseMessage CreationOptions(JsonObject user)
    {
        var challenge = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        var until = DateTimeOffset.UtcNow.AddMinutes(5);
        _challenges[challenge] = (Str(user["id"])!, until);
        return Json(HttpStatusCode.OK, new JsonObject
        {
            ["challengeTimeoutDateTime"] = until.ToString("o"),
            ["publicKey"] = new JsonObject
            {
                ["challenge"] = challenge,
                ["timeout"] = 300000,
                ["attestation"] = "direct",
                ["rp"] = new JsonObject { ["id"] = "login.microsoft.com", ["name"] = "Microsoft" },
                ["user"] = new JsonObject
                {
                    ["id"] = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(Str(user["id"])!)),
                    ["name"] = Str(user["userPrincipalName"]), ["displayName"] = Str(user["displayName"]),
                },
                ["pubKeyCredParams"] = new JsonArray(
                    new JsonObject { ["type"] = "public-key", ["alg"] = -7 }, new JsonObject { ["type"] = "public-key", ["alg"] = -257 }),
                ["authenticatorSelection"] = new JsonObject
                {
                    ["authenticatorAttachment"] = "cross-platform", ["requireResidentKey"] = true, ["userVerification"] = "required",
                },
            },
        });
    }

    private HttpResponseMessage Register(JsonObject user, List<JsonObject> methods, JsonNode? body)
    {
        var credential = body?["publicKeyCredential"];
        var clientData = JsonNode.Parse(Base64Url.DecodeFromChars(Str(credential?["response"]?["clientDataJSON"])));
        var challenge = Str(clientData?["challenge"]) ?? "";
        if (Str(clientData?["type"]) != "webauthn.create" || !_challenges.TryGetValue(challenge, out var issued)
            || issued.UserId != Str(user["id"]) || issued.Until < DateTimeOffset.UtcNow)
            return Error(HttpStatusCode.BadRequest, "badRequest", "The challenge is unknown, expired or issued for another user.");

        // Malformed attestation CBOR or base64 throws out of SendAsync instead of giving the 400
        // Graph would answer.
        var reader = new CborReader(Base64Url.DecodeFromChars(Str(credential?["response"]?["attestationObject"])), CborConformanceMode.Lax);
        string? format = null;
        byte[] authData = [];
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
        if (authData.Length < 55 || (authData[32] & 0x40) == 0)
            return Error(HttpStatusCode.BadRequest, "badRequest", "The attestation holds no attested credential data.");
        var aaguid = new Guid(authData.AsSpan(37, 16), bigEndian: true).ToString();
        var idLength = BinaryPrimitives.ReadUInt16BigEndian(authData.AsSpan(53));
        var id = Base64Url.EncodeToString(authData.AsSpan(55, idLength));
        if (id != Str(credential?["id"]))
            return Error(HttpStatusCode.BadRequest, "badRequest", "The credential ID doesn't match the attestation.");
        if (_methods.Values.Any(all => all.Any(m => Str(m["id"]) == id)))
            return Error(HttpStatusCode.BadRequest, "badRequest", "A key with the same credential ID is already registered.");
        // No attestation signature or client data origin is verified, and isAttestationEnforced is
        // not consulted; only the challenge, the credential ID and the AAGUID decide.
        if (!Allows(Str(user["id"])!, aaguid))
            return Error(HttpStatusCode.BadRequest, "badRequest", $"The passkey policy doesn't allow the key model with AAGUID {aaguid} for this user.");

        var method = new JsonObject
        {
            ["id"] = id, ["displayName"] = Str(body?["displayName"]), ["createdDateTime"] = DateTimeOffset.UtcNow.ToString("o"),
            ["aaGuid"] = aaguid, ["model"] = Models.GetValueOrDefault(aaguid),
            ["attestationLevel"] = format == "none" ? "notAttested" : "attested", ["passkeyType"] = "deviceBound",
        };
        methods.Add(method);
        return Json(HttpStatusCode.Created, method.DeepClone());
    }

    /// <summary>The passkey profiles that reach the user decide; without profiles, the policy's key restrictions.</summary>
    private bool Allows(string userId, string aaguid)
    {
        bool Passes(JsonNode? restrictions)
        {
            if (restrictions?["isEnforced"]?.GetValue<bool>() != true) return true;
            var listed = restrictions["aaGuids"]!.AsArray().Any(a => string.Equals(Str(a), aaguid, StringComparison.OrdinalIgnoreCase));
            return Str(restrictions["enforcementType"]) == "block" ? !listed : listed;
        }
        if (Fido2["passkeyProfiles"] is not JsonArray { Count: > 0 } profiles) return Passes(Fido2["keyRestrictions"]);
        var reaching = Fido2["includeTargets"]!.AsArray()
            .Where(t => Str(t?["id"]) is "all_users" || _members.GetValueOrDefault(Str(t?["id"]) ?? "")?.Contains(userId) == true)
            .SelectMany(t => t?["allowedPasskeyProfiles"]?.AsArray().Select(Str) ?? []).ToHashSet();
        return profiles.Where(p => reaching.Contains(Str(p?["id"]))).Any(p => Passes(p?["keyRestrictions"]));
    }

    // ---------- helpers ----------

    private JsonObject? FindUser(string key) => _users.FirstOrDefault(u =>
        Str(u["id"]) == key || string.Equals(Str(u["userPrincipalName"]), key, StringComparison.OrdinalIgnoreCase));

    private static string? Str(JsonNode? node) => node?.GetValue<string>();

    private static string Encode(JsonNode node) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(node.ToJsonString()));

    private static HttpResponseMessage Json(HttpStatusCode status, JsonNode node) =>
        new(status) { Content = new StringContent(node.ToJsonString(), Encoding.UTF8, "application/json") };

    private static HttpResponseMessage List(IEnumerable<JsonObject> items) =>
        Json(HttpStatusCode.OK, new JsonObject { ["value"] = new JsonArray([.. items.Select(i => i.DeepClone())]) });

    private static HttpResponseMessage Error(HttpStatusCode status, string code, string message) =>
        Json(status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });

    private static HttpResponseMessage NotFound(string what) =>
        Error(HttpStatusCode.NotFound, "Request_ResourceNotFound", $"Resource '{what}' does not exist.");

    private static HttpResponseMessage Unsupported(string verb, string[] path) =>
        Error(HttpStatusCode.BadRequest, "BadRequest", $"Unsupported request {verb} {string.Join('/', path)}");
}
