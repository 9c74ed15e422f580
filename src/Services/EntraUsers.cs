using System;
using System.Collections.Generic;
using System.Linq;

namespace DRALATO.Passkey.Services;

/// <summary>
/// A directory user: identity, the roles they hold, and the passkey profiles
/// that apply to them once looked up.
/// </summary>
public sealed class EntraUser
{
    public string Id                { get; init; } = "";
    public string DisplayName       { get; init; } = "";
    public string UserPrincipalName { get; init; } = "";
    public string UserType          { get; init; } = "";

    public bool Enabled { get; init; }

    public bool Synced      { get; init; }
    public bool RolesRead   { get; set; }

    public List<string> ActiveRoles   { get; } = new();
    public List<string> EligibleRoles { get; } = new();

    /// <summary>
    /// Eligible roles count too, so a user with no active role but an eligible one is still
    /// privileged.
    /// </summary>
    public bool IsPrivileged => ActiveRoles.Count > 0 || EligibleRoles.Count > 0;

    /// <summary>
    /// The passkey profiles for this user. Null until filled in.
    /// </summary>
    public List<PasskeyProfile>? Profiles { get; set; }
}

/// <summary>One row in the search dropdown.</summary>
public sealed class UserHit
{
    public string DisplayName       { get; init; } = "";
    public string UserPrincipalName { get; init; } = "";

    public override string ToString() => $"{DisplayName}  ·  {UserPrincipalName}";
}

/// <summary>
/// One passkey registration profile and the key models it restricts.
/// </summary>
public sealed class PasskeyProfile
{
    public string Id               { get; init; } = "";
    public string Name             { get; init; } = "";
    public string Types            { get; init; } = "";
    public bool   IsDefault        { get; init; }
    public string EnforcementType  { get; init; } = "";   // "allow" | "block"
    public bool   Restricted       { get; init; }
    public List<string> AaGuids    { get; init; } = new();

    /// <summary>
    /// How the profile's targeting reaches the user.
    /// </summary>
    public List<string> Via   { get; } = new();

    /// <summary>
    /// True only for a restricted profile whose enforcement is "allow", compared
    /// case-insensitively.
    /// </summary>
    public bool IsAllowList => Restricted &&
        string.Equals(EnforcementType, "allow", StringComparison.OrdinalIgnoreCase);

    /// <summary>Does this policy let the key with this AAGUID through?</summary>
    public bool Allows(string aaguid)
    {
        // An unrestricted profile ignores its AAGUID list entirely.
        if (!Restricted) return true;   // "any key model" allows everything

        // Any enforcement value other than "allow" is treated as a block list. An empty allow list
        // lets no key through; an empty block list lets every key through.
        return IsAllowList
            ? AaGuids.Contains(aaguid, StringComparer.OrdinalIgnoreCase)
            : !AaGuids.Contains(aaguid, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>What it restricts, in one line, for lists and the findings.</summary>
    public string Summary => !Restricted
        ? "any key model"
        : IsAllowList
            ? $"{AaGuids.Count} approved key model(s)"
            : $"{AaGuids.Count} blocked key model(s)";
}

public sealed class PasskeyMethod
{
    public string   Id                { get; init; } = "";
    public string   DisplayName       { get; init; } = "";
    public string   Model             { get; init; } = "";
    public string   AaGuid            { get; init; } = "";
    public string   AttestationLevel  { get; init; } = "";
    public string   PasskeyType       { get; init; } = "";
    public DateTime? Created          { get; init; }
}

/// <summary>
/// The tenant-wide FIDO2 authentication method configuration (Graph
/// /policies/authenticationMethodsPolicy/authenticationMethodConfigurations/Fido2).
/// Governs every user in the tenant; per-user profiles layer on top of it.
/// </summary>
public sealed class Fido2Policy
{
    /// <summary>
    /// Defaults to "unknown", which Enabled reads as false.
    /// </summary>
    public string       State                { get; init; } = "unknown";  // enabled | disabled
    public bool         Enabled              => string.Equals(State, "enabled", StringComparison.OrdinalIgnoreCase);

    public bool?        SelfServiceAllowed   { get; init; }   // isSelfServiceRegistrationAllowed
    public bool?        AttestationEnforced  { get; init; }   // isAttestationEnforced

    public bool         KeyRestrictionsEnforced { get; init; }
    public string       EnforcementType         { get; init; } = "";  // "allow" | "block"
    public List<string> AaGuids                 { get; init; } = new();
    public string       Targets                 { get; init; } = "";

    /// <summary>
    /// Whether the tenant-wide key restriction would let the key with this AAGUID
    /// register. Null when no restriction is enforced or the AAGUID is unknown.
    /// </summary>
    public bool? Allows(string? aaguid)
    {
        // Null keeps "no verdict" apart from a refusal, so callers must not read it as allowed.
        if (!KeyRestrictionsEnforced || string.IsNullOrEmpty(aaguid)) return null;
        var listed = AaGuids.Any(a => string.Equals(a, aaguid, StringComparison.OrdinalIgnoreCase));
        // The reverse default of PasskeyProfile: only "block" makes a block list, and any other
        // value, including empty, is read as an allow list.
        return string.Equals(EnforcementType, "block", StringComparison.OrdinalIgnoreCase)
            ? !listed      // block list: everything except the listed models
            : listed;      // allow list: only the listed models
    }
}
