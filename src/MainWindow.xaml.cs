/*
 * Runs the main window of a WPF tool that registers security-key passkeys in Entra for another
 * user. An operator signs in through EntraService, which also reads the FIDO2 policy. They then
 * look up a user by UPN, helped by a delayed type-ahead search, and can have a PIN suggested.
 * Register asks PasskeyService to make a credential on the key through Windows WebAuthn and hands
 * it to EntraService to register. The fields _user, _passkeys, _policy and _suggestedPin hold the
 * session; editing the UPN, signing out or switching account clears them. The _busy flag, set
 * through SetBusy, stops look-up, register, remove and refresh from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DRALATO.Passkey.Dialogs;
using DRALATO.Passkey.Helpers;
using DRALATO.Passkey.Services;

namespace DRALATO.Passkey;

public partial class MainWindow : Window
{
    #region State
    /// <summary>
    /// Shared settings: SaveKeyOnly writes SecurityKeyOnly back and saves it, SuggestPin_Click
    /// reads the PIN length, and TenantId seeds every EntraService this window creates.
    /// </summary>
    readonly SettingsService _settings;
    readonly UpdateService _updates = new();
    /// <summary>
    /// Not readonly because SwitchAccount_Click replaces it with a fresh EntraService for the same
    /// configured tenant after signing out.
    /// </summary>
    EntraService _entra;
    /// <summary>
    /// The looked-up account, or null when there is no valid look-up; Register, Remove and the
    /// reset flow all check it, and Upn_TextChanged nulls it once the box no longer names this
    /// user.
    /// </summary>
    EntraUser? _user;
    /// <summary>
    /// Result of the last CheckPolicyAsync; null when never read, when the read failed, or after
    /// sign-out, which RefreshStatus shows as "not checked".
    /// </summary>
    Fido2Policy? _policy;
    /// <summary>
    /// Plain-text suggested PIN. It is kept only until a registration succeeds, ClearPin runs or
    /// the window closes, and it is passed to RegisterPasskeyAsync, as null when none was
    /// suggested.
    /// </summary>
    string? _suggestedPin;
    /// <summary>
    /// Exists only while Register_Click runs. Its token goes to MakeCredentialAsync, and the Closed
    /// handler cancels it, so closing the window mid-registration ends the WebAuthn wait.
    /// </summary>
    CancellationTokenSource? _cts;
    bool _busy;
    /// <summary>
    /// True only while PickUserAsync writes the chosen UPN into the box, so that Upn_TextChanged
    /// does not restart the search timer for text the user did not type.
    /// </summary>
    bool _picking;
    /// <summary>
    /// Last list read by ListPasskeysAsync. Its count feeds ShowUser's summary and decides which
    /// path ResetKey_Click takes.
    /// </summary>
    private List<PasskeyMethod> _passkeys = [];
    /// <summary>
    /// Debounce for the type-ahead: every keystroke stops and restarts it, so a search runs only
    /// 350 ms after the last change.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Text of the last search sent to the directory; an empty value means none, so the next search
    /// always runs.
    /// </summary>
    string _lastSearch = "";
    #endregion

    /// <summary>
    /// With preview set, the window is filled with fixed sample text and returns before any event
    /// is hooked, so it never logs, searches or saves settings.
    /// </summary>
    public MainWindow(SettingsService settings, bool preview = false)
    {
        InitializeComponent();
        _settings = settings;
        _entra = new EntraService(settings.Current.TenantId);
        Title = Links.ProductName + " " + Links.VersionDisplay;
        chkKeyOnly.IsChecked = settings.Current.SecurityKeyOnly;
        // Sets the name counter before any text change event has fired.
        UpdateNameCount();

        if (preview)
        {
            txtTenant.Text = "Tenant: Contoso Ltd";
            txtAccount.Text = "Signed in: admin@contoso.example";
            txtPolicy.Text = "Passkey policy: on · All users";
            pillPolicy.Background = (System.Windows.Media.Brush)FindResource("DralatoOkBg");
            txtWindows.Text = "Windows WebAuthn: v7";
            txtUpn.Text = "ga-luke@contoso.example";
            txtUser.Text = "Luke Skywalker · ga-luke@contoso.example · enabled · cloud account · no passkeys yet\nPasskey profiles: Admin keys, 2 approved key model(s), via DRALATO-Admins-CA-AdminAccounts";
            boxUser.Visibility = Visibility.Visible;
            txtPrivileged.Text = "Admin roles: Global Administrator. You need Privileged Authentication Administrator to add a passkey to this account. Hand the key and the PIN over separately.";
            boxPrivileged.Visibility = Visibility.Visible;
            txtKeyName.Text = "YubiKey 5C NFC 31415926";
            txtPin.Text = "4719 2853";
            btnCopyPin.IsEnabled = btnClearPin.IsEnabled = true;
            txtLog.Text = "[17:42:10] Signed in as admin@contoso.example\n[17:42:12] Passkey (FIDO2) policy: enabled, All users, no key restrictions\n[17:42:20] Found Luke Skywalker (ga-luke@contoso.example): Global Administrator";
            return;
        }

        // Logger can raise LineWritten from any thread, so each line is marshalled to the UI
        // thread. Warning and above get an upper-case level prefix, e.g. "[17:42:10] WARNING: No
        // user x", while Info lines get only the time.
        Logger.LineWritten += (line, level) => Dispatcher.InvokeAsync(() =>
        {
            txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {(level >= LogLevel.Warning ? level.ToString().ToUpperInvariant() + ": " : "")}{line}\n");
            txtLog.ScrollToEnd();
        });
        // Closing cancels a registration in progress and drops the suggested PIN from the field.
        Closed += (_, _) => { _cts?.Cancel(); _suggestedPin = null; };
        // Both Checked and Unchecked save, so the key-only choice persists either way.
        chkKeyOnly.Checked += (_, _) => SaveKeyOnly();
        chkKeyOnly.Unchecked += (_, _) => SaveKeyOnly();
        // The timer is stopped before searching, so each burst of typing produces a single search.
        _searchTimer.Tick += async (_, _) => { _searchTimer.Stop(); await SearchUsersAsync(); };
    }

    // ---------- start ----------

    public async Task StartAsync()
    {
        // ApiVersion is null when Windows has no WebAuthn API; the pill turns to the warning
        // colour and a warning is logged, but nothing else is blocked here.
        var v = PasskeyService.ApiVersion;
        txtWindows.Text = v is null ? "Windows WebAuthn: not available" : $"Windows WebAuthn: v{v}";
        pillWindows.Background = (System.Windows.Media.Brush)FindResource(v is null ? "DralatoWarnBg" : "DralatoPanelRaised");
        if (v is null) Logger.Warning("This Windows has no WebAuthn API (webauthn.dll): use Windows 10 1903 or later");
        Logger.Info("Sign in (File, Sign in), look up the user, insert one security key, then Register");
        RefreshStatus();
        // The startup check runs only when enabled in settings, and with manual false it stays
        // silent when there is no newer release.
        if (_settings.Current.CheckForUpdatesAtStart)
            await CheckForUpdatesAsync(manual: false);
    }

    /// <summary>
    /// Recomputes the account, tenant and policy pills from _entra and _policy. It is called after
    /// each sign-in, policy read, sign-out and account switch.
    /// </summary>
    void RefreshStatus()
    {
        txtAccount.Text = _entra.SignedInAs is { } acct ? "Signed in: " + acct : "Not signed in";
        // Shows the tenant name when known, otherwise the tenant ID.
        txtTenant.Text = _entra.TenantId is null ? "Tenant: sign in" : "Tenant: " + (_entra.TenantName ?? _entra.TenantId);

        if (_policy is null)
        {
            txtPolicy.Text = "Passkey policy: not checked";
            pillPolicy.Background = (System.Windows.Media.Brush)FindResource("DralatoPanelRaised");
            return;
        }
        // With the policy on, targeting "All users" and without key restrictions, this reads
        // "Passkey policy: on · All users"; with restrictions it appends the enforcement type and
        // the AAGUID count.
        txtPolicy.Text = !_policy.Enabled ? "Passkey policy: OFF" :
            "Passkey policy: on · " + _policy.Targets +
            (_policy.KeyRestrictionsEnforced ? $" · {_policy.EnforcementType} {_policy.AaGuids.Count} key model(s)" : "");
        // The pill is green only when the policy is on and self-service is not explicitly false; a
        // null SelfServiceAllowed counts as allowed.
        pillPolicy.Background = (System.Windows.Media.Brush)FindResource(_policy.Enabled && _policy.SelfServiceAllowed != false ? "DralatoOkBg" : "DralatoWarnBg");
    }

    void SaveKeyOnly()
    {
        _settings.Current.SecurityKeyOnly = chkKeyOnly.IsChecked == true;
        _settings.Save();
    }

    // ---------- busy + dialogs ----------

    void SetBusy(bool busy)
    {
        // The look-up controls are left enabled, so every handler that must not overlap checks
        // _busy itself.
        _busy = busy;
        prgBusy.Visibility = busy ? Visibility.Visible : Visibility.Hidden;
        btnRegister.IsEnabled = !busy;
        btnRemove.IsEnabled = !busy;
        Cursor = busy ? Cursors.AppStarting : null;
    }

    /// <summary>
    /// Every warning box is owned by this window and titled with the product name.
    /// </summary>
    void Warn(string message) =>
        System.Windows.MessageBox.Show(this, message, Links.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// GraphException supplies its own explanation; any other exception shows just its message.
    /// </summary>
    static string Explain(Exception ex) => ex is GraphException g ? g.Explain() : ex.Message;

    // ---------- actions ----------

    async Task<bool> EnsureSignedInAsync()
    {
        // Already signed in returns true at once, without reading the policy again.
        if (_entra.SignedInAs is not null) return true;
        try
        {
            // After a successful sign-in the status and policy are refreshed. CheckPolicyAsync
            // catches its own errors, so only a failed sign-in makes this return false.
            await _entra.SignInAsync();
            RefreshStatus();
            await CheckPolicyAsync();
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warning("Sign-in didn't complete: " + ex.Message);
            Warn("Sign-in didn't complete:\n\n" + ex.Message);
            RefreshStatus();
            return false;
        }
    }

    /// <summary>
    /// showDetails is true only from the menu's policy check; look-up and approval paths read the
    /// policy silently and only log.
    /// </summary>
    async Task CheckPolicyAsync(bool showDetails = false)
    {
        try
        {
            _policy = await _entra.GetFido2PolicyAsync();
            // Example log: "Passkey (FIDO2) policy: enabled, targets All users, no key
            // restrictions".
            Logger.Info($"Passkey (FIDO2) policy: {_policy.State}, targets {_policy.Targets}, " +
                        (_policy.KeyRestrictionsEnforced
                            ? $"key restrictions {_policy.EnforcementType} ({_policy.AaGuids.Count} AAGUIDs)" : "no key restrictions") +
                        (_policy.AttestationEnforced == true ? ", attestation enforced" : ""));

            // Both policy problems are only logged; registration is not blocked on them here.
            if (!_policy.Enabled)
                Logger.Warning("Passkeys (FIDO2) are turned off in the Authentication methods policy: nothing can be registered until they're on");
            if (_policy.SelfServiceAllowed == false)
                Logger.Warning("'Allow self-service set up' is off in the passkey policy: Microsoft's provisioning API needs it on (a known issue)");

            if (showDetails)
            {
                // Yn renders an unknown (null) setting as "–" rather than Yes or No.
                var lines = new List<string>
                {
                    "State: " + _policy.State,
                    "Targets: " + _policy.Targets,
                    "Allow self-service set up: " + Yn(_policy.SelfServiceAllowed) + (_policy.SelfServiceAllowed == false ? "  (must be Yes for registration on behalf of users)" : ""),
                    "Enforce attestation: " + Yn(_policy.AttestationEnforced),
                    _policy.KeyRestrictionsEnforced
                        ? $"Key restrictions: {_policy.EnforcementType} these AAGUIDs:\n   " + string.Join("\n   ", _policy.AaGuids)
                        : "Key restrictions: none",
                };
                // The box uses a warning icon under the same rule the status pill uses for its
                // warning colour.
                System.Windows.MessageBox.Show(this, string.Join("\n", lines), "Passkey (FIDO2) policy", MessageBoxButton.OK,
                    _policy.Enabled && _policy.SelfServiceAllowed != false ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            // A failed read resets _policy to null, so the status shows "not checked" instead of a
            // stale policy.
            _policy = null;
            Logger.Warning("Couldn't read the passkey policy: " + Explain(ex));
            if (showDetails) Warn("Couldn't read the passkey policy:\n\n" + Explain(ex));
        }
        // Runs after both success and failure, so the pill always matches _policy.
        RefreshStatus();
    }

    // ---------- looking up the user ----------

    private async void LookUp_Click(object sender, RoutedEventArgs e) => await LookUpAsync();

    /// <summary>
    /// Handles two separate jobs: scheduling the type-ahead search, and invalidating a look-up that
    /// no longer matches the text.
    /// </summary>
    private void Upn_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!_picking)
        {
            _searchTimer.Stop();
            // A search needs at least two characters and a signed-in session. Otherwise the popup
            // closes and _lastSearch is reset, so retyping the same text searches again.
            if (txtUpn.Text.Trim().Length >= 2 && _entra.SignedInAs is not null) _searchTimer.Start();
            else { popUsers.IsOpen = false; _lastSearch = ""; }
        }
        // changing the account invalidates the previous result
        if (_user is not null && !string.Equals(txtUpn.Text.Trim(), _user.UserPrincipalName, StringComparison.OrdinalIgnoreCase))
        {
            // The comparison is trimmed and case-insensitive, so re-casing the UPN keeps the
            // result. It runs even while _picking, so picking a different user drops the old
            // result before LookUpAsync runs.
            _user = null;
            _passkeys.Clear();
            boxUser.Visibility = boxPrivileged.Visibility = Visibility.Collapsed;
            dgPasskeys.ItemsSource = null;
            txtPasskeysFor.Text = "Look up a user first";
            boxResult.Visibility = Visibility.Collapsed;
            ClearPin();
        }
    }

    private async void Upn_KeyDown(object sender, KeyEventArgs e)
    {
        // Down moves selection and focus to the first suggestion, so the list can be driven from
        // the keyboard.
        if (e.Key == Key.Down && popUsers.IsOpen && lstUsers.Items.Count > 0)
        {
            lstUsers.SelectedIndex = 0; (lstUsers.ItemContainerGenerator.ContainerFromIndex(0) as System.Windows.Controls.ListBoxItem)?.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape) popUsers.IsOpen = false;
        else if (e.Key == Key.Enter)
        {
            // Enter stops any pending search before looking up, then LookUpAsync reads the box as
            // typed.
            e.Handled = true;
            popUsers.IsOpen = false;
            _searchTimer.Stop();
            await LookUpAsync();
        }
    }

    async Task SearchUsersAsync()
    {
        // The text is trimmed here and compared again after the await.
        var text = txtUpn.Text.Trim();
        // Searching the same text twice is skipped. For example, deleting the last character and
        // typing it again before the search starts does not query the directory a second time.
        if (text.Length < 2 || text == _lastSearch || _entra.SignedInAs is null) return;
        // Recorded before the request, so a tick with the same text while the request is in flight
        // is skipped.
        _lastSearch = text;
        try
        {
            var hits = await _entra.SearchUsersAsync(text);
            // If the box changed during the request, these hits are dropped and the newer search
            // fills the list.
            if (txtUpn.Text.Trim() != text) return; // a newer keystroke has superseded this
            lstUsers.ItemsSource = hits;
            // The popup stays shut when the only hit is exactly the typed UPN, e.g. typing a full
            // UPN that matches one user.
            popUsers.IsOpen = hits.Count > 0 && !(hits.Count == 1 && string.Equals(hits[0].UserPrincipalName, text, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) { Logger.Debug("User search: " + ex.Message); _lastSearch = ""; }
    }

    /// <summary>
    /// A click on a suggestion picks the selected item and looks it up.
    /// </summary>
    private async void Users_Pick(object sender, MouseButtonEventArgs e) => await PickUserAsync();

    private async void Users_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; await PickUserAsync(); }
        else if (e.Key == Key.Escape) { popUsers.IsOpen = false; txtUpn.Focus(); }
    }

    async Task PickUserAsync()
    {
        // Does nothing unless a UserHit is selected.
        if (lstUsers.SelectedItem is not UserHit hit) return;
        popUsers.IsOpen = false;
        // The flag wraps only the text assignment, so just that one TextChanged skips the timer.
        _picking = true;
        txtUpn.Text = hit.UserPrincipalName;
        // Moves the caret to the end of the inserted UPN.
        txtUpn.CaretIndex = txtUpn.Text.Length;
        _picking = false;
        _lastSearch = hit.UserPrincipalName;  // don't immediately re-search with the chosen name
        await LookUpAsync();
    }

    /// <summary>
    /// Returns true only when the user was found and shown. Busy, empty text, failed sign-in, no
    /// such user and errors all return false.
    /// </summary>
    async Task<bool> LookUpAsync()
    {
        // A look-up while another action runs would clear the busy state under it.
        if (_busy) return false;
        var upn = txtUpn.Text.Trim();
        if (upn.Length == 0) { Warn("Type the user's sign-in name (UPN) first."); return false; }
        // Sign-in runs before SetBusy(true), so the busy state is not on while the sign-in prompt
        // is shown.
        if (!await EnsureSignedInAsync()) return false;
        SetBusy(true);
        try
        {
            // A null result means no such user in the tenant; the user box then shows a message
            // and the admin box is hidden.
            var user = await _entra.FindUserAsync(upn);
            if (user is null)
            {
                _user = null;
                txtUser.Text = "No user " + upn + " in this tenant.";
                boxUser.Visibility = Visibility.Visible;
                boxPrivileged.Visibility = Visibility.Collapsed;
                Logger.Warning("No user " + upn);
                return false;
            }
            _user = user;
            // _user is set first, so the TextChanged fired by writing the canonical UPN matches it
            // and keeps the result; that change can still start a search, whose popup stays shut
            // when the only hit is this UPN.
            txtUpn.Text = user.UserPrincipalName;
            // Passkeys are loaded before ShowUser, which prints their count.
            await RefreshPasskeysAsync();
            ShowUser();
            // For an admin the log lists active roles, then eligible ones marked "(eligible)".
            Logger.Info($"Found {user.DisplayName} ({user.UserPrincipalName})" + (user.IsPrivileged ? ": " + string.Join(", ", user.ActiveRoles.Concat(user.EligibleRoles.Select(r => r + " (eligible)"))) : ""));
            // sensible default key name if there isn't one already
            if (string.IsNullOrWhiteSpace(txtKeyName.Text)) txtKeyName.Text = "Security key";
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error("Look-up failed: " + Explain(ex));
            Warn(Explain(ex));
            return false;
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Builds the user summary from _user and _passkeys; every caller refreshes the passkey list
    /// first so the count is current.
    /// </summary>
    void ShowUser()
    {
        if (_user is null) return;
        // Joined with " · ", e.g. "Name · upn · enabled · cloud account · no passkeys yet". A
        // guest is reported before the synced check, so a synced guest still shows as GUEST.
        var lines = new List<string>
        {
            _user.DisplayName,
            _user.UserPrincipalName,
            _user.Enabled ? "enabled" : "DISABLED (it can be registered, but can't sign in until enabled)",
            _user.UserType.Equals("Guest", StringComparison.OrdinalIgnoreCase) ? "GUEST (passkeys can't be registered for B2B guests)" : _user.Synced ? "synced from AD" : "cloud account",
            _passkeys.Count == 0 ? "no passkeys yet" : $"{_passkeys.Count} passkey(s) already",
        };
        txtUser.Text = string.Join(" · ", lines);
        // A null Profiles list adds no line at all, while an empty list states that no profile
        // covers the user.
        if (_user.Profiles is { } profiles)
            txtUser.Text += profiles.Count == 0
                ? "\nPasskey profiles: none apply to this user (they can't register a passkey until the passkey policy includes them)"
                : "\nPasskey profiles: " + string.Join("; ", profiles.Select(p =>
                    $"{p.Name}{(p.IsDefault ? " (default)" : "")}, {p.Summary}, via {string.Join(", ", p.Via)}"));
        boxUser.Visibility = Visibility.Visible;

        // Privileged takes precedence; when roles could not be read the box shows a caution
        // instead, and only with roles read and none found is it hidden.
        if (_user.IsPrivileged)
        {
            var roles = string.Join(", ", _user.ActiveRoles.Concat(_user.EligibleRoles.Select(r => r + " (eligible)")));
            txtPrivileged.Text = "Admin roles: " + roles + ". You need Privileged Authentication Administrator to add a passkey to this account. Hand the key and the PIN over separately.";
            boxPrivileged.Visibility = Visibility.Visible;
        }
        else if (!_user.RolesRead)
        {
            txtPrivileged.Text = "Couldn't read this user's roles. If it's an admin account you need Privileged Authentication Administrator.";
            boxPrivileged.Visibility = Visibility.Visible;
        }
        else boxPrivileged.Visibility = Visibility.Collapsed;
    }

    // ---------- the PIN ----------

    private void SuggestPin_Click(object sender, RoutedEventArgs e)
    {
        // The length comes from settings, so the PIN is not fixed at eight digits.
        _suggestedPin = PasskeyService.SuggestPin(_settings.Current.SuggestedPinLength);
        // Eight digits are shown as two groups of four, e.g. "47192853" becomes "4719 2853"; other
        // lengths are shown unsplit. The stored PIN has no space.
        txtPin.Text = _suggestedPin.Length == 8 ? _suggestedPin[..4] + " " + _suggestedPin[4..] : _suggestedPin;
        btnCopyPin.IsEnabled = btnClearPin.IsEnabled = true;
        // Only the length is logged, never the digits.
        Logger.Info($"Suggested a {_suggestedPin.Length}-digit PIN (not logged)");
    }

    private void CopyPin_Click(object sender, RoutedEventArgs e)
    {
        // Without a suggested PIN there is nothing to copy; the displayed dash is never copied.
        if (_suggestedPin is null) return;
        // A clipboard failure is swallowed, so the copy silently does nothing.
        try { System.Windows.Clipboard.SetText(_suggestedPin); }
        catch { /* clipboard busy */ }
    }

    private void ClearPin_Click(object sender, RoutedEventArgs e) => ClearPin();

    /// <summary>
    /// Drops the PIN, shows a dash and disables copy and clear. It runs after each successful
    /// registration, on a change of user, and on sign-out.
    /// </summary>
    void ClearPin()
    {
        _suggestedPin = null;
        txtPin.Text = "–";
        btnCopyPin.IsEnabled = btnClearPin.IsEnabled = false;
    }

    private void WindowsKeySettings_Click(object sender, RoutedEventArgs e)
        => Links.Open(Links.WindowsSecurityKeySettings);

    private void KeyName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => UpdateNameCount();

    /// <summary>
    /// Shows the raw length against 30, e.g. "Security key" gives 12/30.
    /// </summary>
    void UpdateNameCount() => txtNameCount.Text = $"{txtKeyName.Text.Length}/30";

    // ---------- registering ----------

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while busy or without a looked-up user.
        if (_busy || _user is null) return;
        // keep the local copy: the user can change the look-up box while we work
        var user = _user;

        // The name is trimmed; an empty name stops here before anything touches the key.
        var keyName = txtKeyName.Text.Trim();
        if (keyName.Length == 0)
        {
            Warn("Give the key a name (up to 30 characters) first.");
            txtKeyName.Focus();
            return;
        }
        // Admin accounts need an explicit OK; Cancel returns before any request is made.
        if (user.IsPrivileged)
        {
            const string text =
                "This is an ADMIN account. Entra won't sign a single-factor passkey into one: it fails with ui_required (90084), even though the picker and the prompts all work first.\n\n" +
                "To register one:\n" +
                "  1. Remove the tickBox under Admin keys in the passkey policy (FIDO2 settings, All users) - DRALATO-Scripts Set-DRALATOPasskeyProfiles.ps1 will do it and back the setting up first.\n" +
                "  2. Then add the key to this admin account and register it.\n" +
                "  3. Afterwards, tick it back on (FIDO2 settings and Fido2-Policy.md say why).\n\n" +
                "Register the passkey anyway? It will most likely fail.";
            if (System.Windows.MessageBox.Show(this, text, "Admin account", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;
        }

        // Created before the key is contacted and disposed in the finally block, so its token
        // covers the whole registration.
        _cts = new CancellationTokenSource();
        SetBusy(true);
        txtResult.Text = "";
        boxResult.Visibility = Visibility.Collapsed;
        // The PIN is read once up front, so a ClearPin during the awaits does not change the PIN
        // sent with this registration.
        var pin = _suggestedPin;

        try
        {
            // Stage one makes the credential on the key; stage two registers it with Entra under
            // the key name.
            var made = await MakeOnKeyAsync(user);
            // The AAGUID bytes are shown as a Guid, with a model name added when KeyModels knows
            // it, or "unknown" when the key gave none.
            Logger.Info("Key created on the key, AAGUID " + (made.AaGuid is { } g ? $"{new Guid(g)}{(KeyModels.TryLookup(g, out var model) ? " (" + model + ")" : "")}" : "unknown"));
            // With key-only ticked, an attestation format other than null or "none" is only
            // logged; the registration still goes on to Entra.
            if (chkKeyOnly.IsChecked == true && made.AttestedFormat is not null and not "none")
                Logger.Warning($"Registration key-storage preference: KeyOnly, but the key returned {made.AttestedFormat} attestation, which means this was another Microsoft credential provider or a roaming passkey, not the security key");

            // Sends the user, the made credential, the name and the PIN captured above.
            var registered = await _entra.RegisterPasskeyAsync(user, made, keyName, pin);
            txtResult.Text = $"Registered '{registered.DisplayName}' ({registered.Model}) for {user.UserPrincipalName}.";
            boxResult.Visibility = Visibility.Visible;

            // one use per PIN: lose it now, so a second key doesn't reuse it
            if (_suggestedPin is not null) ClearPin();

            // The list and summary are refreshed so the new passkey and the count appear.
            await RefreshPasskeysAsync();
            ShowUser();
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves nothing registered and is reported as a result, not as an error.
            Logger.Info("Registration cancelled");
            txtResult.Text = "Cancelled: no key was registered.";
            boxResult.Visibility = Visibility.Visible;
        }
        catch (AaguidRejectedException ex)
        {
            // The exception carries the refused AAGUID and the credential already made on the key.
            Logger.Warning("Entra refused the key's model: " + ex.Message);
            // Only an approved model continues; a refusal or failure was already reported inside
            // ApproveKeyModelAsync.
            if (await ApproveKeyModelAsync(ex.Aaguid))
            {
                Logger.Info("Key model approved: finishing on the registration just created on the key");
                // A failure here is reported like any other; thrown from this catch block it would
                // escape the handler and end the app.
                try
                {
                    // Reuses the credential from the exception, so the key is not asked to make a
                    // second one.
                    var registered = await _entra.FinishOnExistingAsync(user, ex.Credential, keyName, pin);
                    txtResult.Text = $"Key model approved, and '{registered.DisplayName}' registered for {user.UserPrincipalName}.";
                    boxResult.Visibility = Visibility.Visible;
                    if (_suggestedPin is not null) ClearPin();
                    await RefreshPasskeysAsync();
                    ShowUser();
                }
                catch (Exception finishEx)
                {
                    Logger.Error("Registration failed: " + Explain(finishEx));
                    Warn(Explain(finishEx));
                }
            }
        }
        catch (CreationOptionsRejectedException ex)
        {
            // The duplicate-ID refusal is explained in a message box only; nothing is retried.
            Logger.Warning(ex.Message);
            const string text =
                "Entra refused the registration challenge, saying a key with the same ID is already registered. This usually isn\'t the key: it is a registration that reached Entra earlier and was approved server-side, but was rejected locally on this PC (commonly because the new passkey would have to be created in a different provider, such as iCloud Keychain), so it has been sitting on Entra as a key that can never be signed with. Its own API won't remove one (it returns 204 without deleting), and it usually won't appear in the list.\n\n" +
                "To clear it:\n" +
                "  1. Erase the key's passkeys with Windows' own reset: USB-C, then Windows Hello\n     settings, then Security Key, then Reset (the button below opens it).\n     (Make sure Windows Hello preview features is off, and that the key doesn't\n     also sit in the standard Microsoft credential provider's USB allow-list.)\n  2. Your other passkeys keep working; the stale one then disappears from Entra\n     on its own, or check the Graph fallback above.\n  3. Register the key again using Windows' PIN (say Yes to 'Allow this app to create a\n     security key'), rather than iCloud Keychain.\n\n" +
                "(Some key models, eg the Yubico BIO, also refuse to let more than one passkey exist on the key at all.)";
            System.Windows.MessageBox.Show(this, text, "Left behind in Entra: reset the key", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (UiRequiredException ex)
        {
            // Shown as information rather than an error, with the service's own message.
            Logger.Warning("Entra wants interactive sign-in: " + ex.Message);
            System.Windows.MessageBox.Show(this, ex.Message, "Registering on this account", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Logger.Error("Registration failed: " + Explain(ex));
            Warn(Explain(ex));
        }
        finally { SetBusy(false); _cts?.Dispose(); _cts = null; }
    }

    /// <summary>
    /// Fetches creation options from Entra for the user, then has PasskeyService make the
    /// credential with the key-only choice, this window as owner and the registration's
    /// cancellation token.
    /// </summary>
    async Task<MadeCredential> MakeOnKeyAsync(EntraUser user)
    {
        Logger.Info("Getting a registration challenge for " + user.UserPrincipalName);
        var options = await _entra.GetCreationOptionsAsync(user);
        Logger.Info("Windows will ask you to insert and touch the key, and to enter its PIN (or create one)");
        // The native window handle lets the Windows security dialogs be owned by this window.
        var owner = new System.Windows.Interop.WindowInteropHelper(this).Handle;

        var made = await PasskeyService.MakeCredentialAsync(options, chkKeyOnly.IsChecked == true, owner, _cts?.Token ?? CancellationToken.None);
        // Brings this window back to the front once the Windows dialogs close.
        Activate();
        return made;
    }

    /// <summary>
    /// The radios and buttons belong to the picker window, which the attribute notes for the
    /// dispose analyser.
    /// </summary>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope",
        Justification = "controls added to the profile picker window belong to it")]
    PasskeyProfile? ChooseProfile(List<PasskeyProfile> options, string model)
    {
        // Builds a modal picker in code; it returns the chosen profile, or null on cancel or
        // close.
        var w = new Window
        {
            Title = "Which passkey profile?", Owner = this, Width = 520,
            SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
        };
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(22, 18, 22, 16) };
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = $"More than one passkey profile applies to {_user?.UserPrincipalName} and doesn't approve the {model}. Add it to which one? " +
                   "Pick the narrowest: the profile for admin accounts rather than one for everyone.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12)
        });
        var radios = new List<System.Windows.Controls.RadioButton>();
        // Profiles reached through something other than "All users" come first, and non-default
        // before default, because false sorts before true. A group-assigned profile therefore
        // precedes an All users default.
        foreach (var p in options.OrderBy(p => p.Via.Contains("All users")).ThenBy(p => p.IsDefault))
        {
            var rb = new System.Windows.Controls.RadioButton { Tag = p, Content = $"{p.Name}{(p.IsDefault ? " (default)" : "")}: {p.Summary}, via {string.Join(", ", p.Via)}", Margin = new Thickness(0, 0, 0, 8) };
            radios.Add(rb);
            panel.Children.Add(rb);
        }
        // The first radio is preselected; the only caller passes two or more profiles, so index 0
        // exists.
        radios[0].IsChecked = true;

        var buttons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        var ok = new System.Windows.Controls.Button { Content = "Use this profile", IsDefault = true, Margin = new Thickness(0, 0, 8, 0), Style = (Style)FindResource("PrimaryButton") };
        var cancel = new System.Windows.Controls.Button { Content = "Cancel", IsCancel = true };
        // Only OK sets DialogResult true; Cancel works through IsCancel and, like closing, yields
        // null.
        ok.Click += (_, _) => w.DialogResult = true;
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        w.Content = panel;
        // Returns the profile stored in the checked radio's Tag.
        return w.ShowDialog() == true ? radios.First(r => r.IsChecked == true).Tag as PasskeyProfile : null;
    }

    /// <summary>False to give up on this attempt (nothing is registered); true once the key model is approved.</summary>
    async Task<bool> ApproveKeyModelAsync(string aaguid)
    {
        // Resolves a readable model name for the messages.
        var model = await KeyModels.NameAsync(aaguid);
        // Candidates are allow-list profiles that apply to this user but do not allow this AAGUID.
        var hits = _user?.Profiles?.Where(p => p.IsAllowList && !p.Allows(aaguid)).ToList();
        PasskeyProfile? target = null;
        // With profiles known: no candidate warns and gives up, one is used directly, several go
        // to ChooseProfile, and cancelling gives up. With Profiles null, target stays null and no
        // profile ID is sent.
        if (_user?.Profiles is not null)
        {
            if (hits!.Count == 0)
            {
                Warn($"Entra refused this key ({model}, AAGUID {aaguid}), but none of the passkey profiles that apply to {_user.UserPrincipalName} " +
                     $"has an approved list it's missing from. Check the passkey policy (Tools, Check the passkey policy) and the user's groups.");
                return false;
            }
            target = hits.Count == 1 ? hits[0] : ChooseProfile(hits, model);
            if (target is null) { Logger.Info("No passkey profile chosen; nothing changed, nothing registered"); return false; }
        }
        var where = target is null ? "the passkey policy's approved list" : $"the passkey profile '{target.Name}' (applies to this user via {string.Join(", ", target.Via)})";
        // Defaults to No, so pressing Enter changes nothing.
        var answer = System.Windows.MessageBox.Show(this,
            $"Entra refused this key because its model isn't approved for {_user?.UserPrincipalName}.\n\n" +
            $"Key model: {model}\nAAGUID: {aaguid}\n\n" +
            $"Add it to {where} and finish registering?\n\n" +
            $"Every key of this model will then be allowed for everyone who gets that profile{(target?.Via.Contains("All users") == true ? " (that's All users)" : "")}. " +
            "It needs Authentication Policy Administrator; Microsoft may ask you to consent the first time. Choose No if this key model shouldn't be used: nothing is changed or registered.",
            "Approve this key model?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes) { Logger.Info($"Key model {model} not approved; nothing registered"); return false; }

        try
        {
            // Adds the AAGUID to the chosen profile, or with a null ID to the policy's list; the
            // returned text names where it went.
            var addedTo = await _entra.AddKeyModelAsync(aaguid, target?.Id);
            // The in-memory profile is updated too, so a later refusal this session does not offer
            // the same profile again.
            if (target is not null && !target.AaGuids.Contains(aaguid)) target.AaGuids.Add(aaguid);
            Logger.Info($"Approved {model} ({aaguid}) in {addedTo}");
            // The policy is re-read so the status and log show the new list.
            await CheckPolicyAsync();
            return true;
        }
        catch (Exception ex)
        {
            // A 403 gets a role hint plus a script command with the AAGUID and, when known, the
            // profile; other errors show their message.
            var text = ex is GraphException g && g.Status == 403
                ? $"{g.Message}\n\nApproving a key model needs Authentication Policy Administrator (or Global Administrator). Activate it in PIM, or ask someone who has it to run DRALATO-Scripts Set-DRALATOPasskeyProfiles.ps1 -AddKeyModel {aaguid}{(target is not null ? " -Profile '" + target.Name + "'" : "")}."
                : ex.Message;
            Logger.Error("Couldn't approve the key model: " + text);
            Warn("The key model wasn't approved, so the passkey wasn't registered.\n\n" + text);
            return false;
        }
    }

    /// <summary>
    /// Ignored while busy; the reset itself happens in Windows settings, not in this app.
    /// </summary>
    private async void ResetKey_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var ok = System.Windows.MessageBox.Show(this,
            "Resetting a security key to factory settings wipes EVERY passkey on it (for every account and site) and its PIN. It can't be undone.\n\n" +
            "Windows does the reset:\n" +
            "  1. In the window that opens, insert the key and choose Manage, then Reset.\n" +
            "  2. When asked, take the key out, put it back in and touch it within about 10 seconds.\n" +
            "  3. The key is then blank: register it again here, and Windows asks for a new PIN.\n\n" +
            "Open the Windows security key settings now?", "Reset a security key",
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (ok != MessageBoxResult.Yes) return;

        Logger.Info("Opened Windows security key settings for a factory reset");
        Links.Open(Links.WindowsSecurityKeySettings);

        // Without a looked-up user or any passkeys, only general after-reset instructions are
        // shown.
        if (_user is null || _passkeys.Count == 0)
        {
            System.Windows.MessageBox.Show(this, "When the reset is done, look up the user the key belonged to and remove its old passkey on the Passkeys on this account tab, then register the key again.", "After the reset", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Switches to the passkeys tab and waits 500 ms before the follow-up box.
        tabs.SelectedIndex = 1;
        await Task.Delay(500);
        // Only OK refreshes the list; the user must still remove the stale passkey by hand.
        if (System.Windows.MessageBox.Show(this,
            "When Windows says the key has been reset, its old passkey can't sign " + _user.UserPrincipalName + " in any more.\n\n" +
            "Select that passkey in the list (by name, model or date added), then choose Remove the selected passkey. Then register the key again on the Register a passkey tab.\n\n" +
            "Done with the reset?", "After the reset", MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
            await RefreshPasskeysAsync();
    }

    // ---------- the passkeys tab ----------

    async Task RefreshPasskeysAsync()
    {
        // No user means nothing to list.
        if (_user is null) return;
        try
        {
            _passkeys = await _entra.ListPasskeysAsync(_user);
            // The grid shows newest first; _passkeys itself keeps the order the service returned.
            dgPasskeys.ItemsSource = _passkeys.OrderByDescending(p => p.Created).ToList();
            txtPasskeysFor.Text = $"{_user.DisplayName} ({_user.UserPrincipalName}): {_passkeys.Count} passkey(s)";
        }
        catch (Exception ex)
        {
            // On failure the previous list and grid are kept, and only the heading changes.
            Logger.Warning("Couldn't list passkeys: " + Explain(ex));
            txtPasskeysFor.Text = "Couldn't list this user's passkeys";
        }
    }

    /// <summary>
    /// Without a looked-up user this runs a look-up instead of a refresh.
    /// </summary>
    private async void RefreshPasskeys_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (_user is null) { await LookUpAsync(); return; }
        SetBusy(true);
        try { await RefreshPasskeysAsync(); ShowUser(); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Needs a looked-up user and a selected grid row, then a Yes that defaults to No.
    /// </summary>
    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _user is null) return;
        if (dgPasskeys.SelectedItem is not PasskeyMethod method) { Warn("Select a passkey first."); return; }
        if (System.Windows.MessageBox.Show(this,
            $"Remove '{method.DisplayName}' ({method.Model}) from {_user.UserPrincipalName}?\n\n" +
            "The key will no longer sign them in. This can't be undone: the key would have to be registered again.",
            Links.ProductName, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        SetBusy(true);
        try
        {
            // After deleting, the list and summary are reloaded from the service.
            await _entra.DeletePasskeyAsync(_user, method);
            await RefreshPasskeysAsync();
            ShowUser();
        }
        catch (Exception ex) { Logger.Error("Remove failed: " + Explain(ex)); Warn(Explain(ex)); }
        finally { SetBusy(false); }
    }

    // ---------- check for updates ----------

    async Task CheckForUpdatesAsync(bool manual)
    {
        // Only a manual check stops for organisation-managed updates; the startup check skips this
        // branch and goes on to CheckAsync.
        if (manual && UpdateService.ManagedByOrganisation)
        {
            System.Windows.MessageBox.Show(this, "Updates for this app are managed by your organisation.", Links.ProductName);
            return;
        }
        // A null release means no newer version; only a manual check says so.
        var release = await _updates.CheckAsync();
        if (release is null)
        {
            if (manual) System.Windows.MessageBox.Show(this, "You have the latest version (" + Links.VersionDisplay + ").", Links.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new UpdatePromptDialog(release) { Owner = this };
        // Declining the prompt leaves everything as it is.
        if (dlg.ShowDialog() != true) return;

        var splash = new SplashScreen { Owner = this };
        splash.ShowUpdate(Links.VersionText, release.Version.ToString(3));
        splash.Show();
        try
        {
            var progress = new Progress<string>(s => splash.UpdateStatus(s));
            // Status strings flow to the splash through Progress. A null path is handled as a
            // folder that cannot be written, and the downloads page opens instead.
            var exe = await _updates.ApplyAsync(release, progress);
            if (exe is null)
            {
                splash.Close();
                System.Windows.MessageBox.Show(this, "This copy is in a folder you can't write to, so it can't update itself. The downloads page will open: replace the EXE with the new one.", Links.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);
                Links.Open(Links.Downloads);
                return;
            }
            splash.UpdateStatus("Updated to " + release.Version.ToString(3) + ". Restarting…");
            await Task.Delay(800);
            // Starts the updated EXE and shuts this instance down after a short pause on the
            // splash.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // Any update error closes the splash and is both logged and shown.
            splash.Close();
            Logger.Error("Update failed: " + ex.Message);
            System.Windows.MessageBox.Show(this, "The update didn't install: " + ex.Message, Links.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ---------- menu ----------

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // Already signed in, this only reports the account.
        if (_entra.SignedInAs is not null) { System.Windows.MessageBox.Show(this, "Signed in as " + _entra.SignedInAs + ".", Links.ProductName); return; }
        await EnsureSignedInAsync();
    }

    /// <summary>
    /// Signs out, replaces the service for the same tenant, clears all user state, then signs in
    /// again; a failure is shown and the status still refreshes.
    /// </summary>
    private async void SwitchAccount_Click(object sender, RoutedEventArgs e)
    {
        await _entra.SignOutAsync();
        _entra = new EntraService(_settings.Current.TenantId);
        ResetUser();
        try { await _entra.SignInAsync(true); await CheckPolicyAsync(); }
        catch (Exception ex) { Warn("Sign-in didn't complete:\n\n" + ex.Message); }
        RefreshStatus();
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // Clears the user state after signing out so nothing from the old session remains visible.
        await _entra.SignOutAsync();
        ResetUser();
        RefreshStatus();
    }

    /// <summary>
    /// Clears the user, policy, passkeys, result panels and PIN together.
    /// </summary>
    void ResetUser()
    {
        _user = null; _policy = null;
        _passkeys.Clear();
        boxUser.Visibility = boxPrivileged.Visibility = boxResult.Visibility = Visibility.Collapsed;
        dgPasskeys.ItemsSource = null;
        txtPasskeysFor.Text = "Look up a user first";
        ClearPin();
    }

    private async void CheckPolicy_Click(object sender, RoutedEventArgs e)
    {
        // On a fresh sign-in EnsureSignedInAsync already reads the policy silently, so the policy
        // is read once more here with details shown.
        if (!await EnsureSignedInAsync()) return;
        await CheckPolicyAsync(showDetails: true);
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e) => await CheckForUpdatesAsync(manual: true);

    /// <summary>
    /// Opens the log folder in Explorer; the path is quoted so spaces in it survive.
    /// </summary>
    private void OpenLogs_Click(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo("explorer.exe", "\"" + AppPaths.Logs + "\"") { UseShellExecute = true });

    private void Docs_Click(object sender, RoutedEventArgs e) => Links.Open(Links.Docs);
    private void WhatsNew_Click(object sender, RoutedEventArgs e) => Links.Open(Links.WhatsNew);
    private void Downloads_Click(object sender, RoutedEventArgs e) => Links.Open(Links.Downloads);
    private void Contact_Click(object sender, RoutedEventArgs e) => Links.Open(Links.Contact);
    private void About_Click(object sender, RoutedEventArgs e) { new AboutDialog { Owner = this }.ShowDialog(); }

    /// <summary>
    /// Renders a nullable setting as Yes, No, or "–" when it is unknown.
    /// </summary>
    internal static string Yn(bool? b) => b is null ? "–" : (b.Value ? "Yes" : "No");
}
