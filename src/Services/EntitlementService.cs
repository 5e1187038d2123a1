/*
 * Keeps a subscription entitlement tied to a license key. Activation posts the key to the remote
 * API, stores the returned activation id, then validates at once, and RefreshAsync revalidates to
 * record whether access is granted, when it expires and when it was last confirmed. All of it
 * lives in one state object: changes through SetEntitled or sign-out are saved to plus.json and
 * announced through Changed, and the constructor reloads the file, so a restart keeps the last
 * answer. HasPlus needs no network: it trusts a grant for up to GraceWindow after the last
 * successful validation, unless the expiry has passed.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Tanuki.Services;

/// <summary>
/// Tanuki Plus, backed by Polar's Customer Portal license-key API.
///
/// /activate and /validate take only the key plus the organization id, so there
/// is no secret to protect and nothing to rotate.
///
///   POST /activate   -> { id }              the id is what /validate needs back
///   POST /validate   -> { status, ... }     "granted" is the one status to trust
///   POST /deactivate
///
/// API base, organization id and storefront links come from the optional
/// plus.config.json next to the other app data; the defaults live at the
/// top of this type. No calls are made until a key is activated or an explicit
/// Plus refresh is requested.
/// </summary>
public sealed class EntitlementService
{
    // The organization id is not a secret, so it lives in code.
    // From https://polar.sh/settings -> Organization, copy "Organization ID".
    private const string DefaultApiBase = "https://api.polar.sh";
    private const string DefaultOrganizationId = "REPLACE_WITH_ORGANIZATION_ID";

    // Storefront URLs: the hosted checkout and the customer portal.
    private const string DefaultCheckoutUrl = "https://buy.polar.sh/REPLACE_WITH_CHECKOUT_LINK_ID";
    private const string DefaultManageUrl = "https://polar.sh/example-org/portal";

    private readonly HttpClient _http;
    private readonly string _filePath;
    private readonly string _apiBase;
    private readonly string _organizationId;
    private readonly string _checkoutUrl;
    private readonly string _manageUrl;

    /// <summary>
    /// Changed in place by activation and refresh, and replaced by a fresh instance when loading
    /// fails and on sign-out; Save writes whichever instance is current.
    /// </summary>
    private PlusState _state = new();

    /// <summary>
    /// Raised by SetEntitled after it saves, and by SignOutAsync; ActivateAsync raises it only
    /// through the refresh it runs.
    /// </summary>
    public event Action? Changed;

    public EntitlementService(HttpClient http)
    {
        _http = http;

        var dir = AppPaths.DataRoot;
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "plus.json");

        // Each setting falls back on its own, so a config holding only ApiBase keeps the other
        // three defaults; a missing or unparseable file gives null and so all defaults. The file
        // is read once, so edits apply at the next construction.
        var overrides = LoadConfig(Path.Combine(dir, "plus.config.json"));
        _apiBase = Pick(overrides?.ApiBase, DefaultApiBase);
        _organizationId = Pick(overrides?.OrganizationId, DefaultOrganizationId);
        _checkoutUrl = Pick(overrides?.CheckoutUrl, DefaultCheckoutUrl);
        _manageUrl = Pick(overrides?.ManageUrl, DefaultManageUrl);

        Load();
    }

    /// <summary>
    /// Whitespace-only counts as absent, and a real value is trimmed, so "  x " becomes "x".
    /// </summary>
    private static string Pick(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    private static PlusConfig? LoadConfig(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<PlusConfig>(File.ReadAllText(path))
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// False while the organization id contains either marker; then activation, refresh and
    /// deactivation make no request.
    /// </summary>
    public bool IsConfigured =>
        !_organizationId.Contains("REPLACE_WITH") && !_organizationId.Contains("PASTE");

    public bool IsSandbox => _apiBase.Contains("sandbox");

    public bool IsSignedIn => !string.IsNullOrEmpty(_state.LicenseKey);

    /// <summary>The last four characters of the key, safe to show in the UI.</summary>
    public string? KeyHint =>
        string.IsNullOrEmpty(_state.LicenseKey)
            ? null
            : "••••" + _state.LicenseKey.Substring(
                _state.LicenseKey.Length - Math.Min(4, _state.LicenseKey.Length));

    /// <summary>
    /// For example, validated on day 0 and offline since, HasPlus stays true through day 14 and
    /// turns false after, or earlier if the expiry comes first.
    /// </summary>
    private static readonly TimeSpan GraceWindow = TimeSpan.FromDays(14);

    /// <summary>
    /// Where "Subscribe" sends the reader: a Polar hosted checkout.
    /// </summary>
    public string CheckoutLink => _checkoutUrl;

    public string ManageLink => _manageUrl;

    /// <summary>
    /// Computed from the clock on each read, so it can turn false with no Changed event. Entitled,
    /// validated 10 days ago, no expiry: true; validated 15 days ago: false.
    /// </summary>
    public bool HasPlus
    {
        get
        {
            if (!_state.Entitled || _state.LastValidatedUtc is not { } validatedAt)
                return false;

            if (_state.ExpiresAtUtc is { } expiresAt && expiresAt <= DateTimeOffset.UtcNow)
                return false;

            return DateTimeOffset.UtcNow - validatedAt <= GraceWindow;
        }
    }

    /// <summary>
    /// Active when Plus features should be usable right now.
    /// </summary>
    public PlusStatus Status => HasPlus ? PlusStatus.Active : PlusStatus.Free;

    public DateTimeOffset? LastValidatedAt => _state.LastValidatedUtc;

    public async Task<(bool Ok, string? Error)> ActivateAsync(string licenseKey)
    {
        if (!IsConfigured)
            return (false, "Subscriptions are not configured yet.");

        licenseKey = licenseKey.Trim();
        if (licenseKey.Length == 0)
            return (false, "Enter your license key.");

        try
        {
            using var resp = await PostAsync(
                "/v1/customer-portal/license-keys/activate",
                new { key = licenseKey, organization_id = _organizationId, label = Environment.MachineName });

            // 404 and 403 get their own messages; any other failure status gets a generic one, and
            // nothing is saved in any of these cases.
            if (resp.StatusCode == HttpStatusCode.NotFound)
                return (false, "That license key wasn't found.");
            if (resp.StatusCode == HttpStatusCode.Forbidden)
                return (false, "This key has reached its device limit. Sign out of Tanuki Plus on your other device, " +
                               "or remove it from the subscription portal, then try again.");
            if (!resp.IsSuccessStatusCode)
                return (false, "Couldn't activate this key. Please try again in a moment.");

            using var doc = await ReadJsonAsync(resp);
            // The key is saved before validation, so if validation then fails the reader stays
            // signed in with the key kept (IsSignedIn true, HasPlus false), and a later refresh
            // can try again.
            _state.LicenseKey = licenseKey;
            // A response without an id stores null, which is then sent as activation_id on
            // validate and keeps sign-out from calling deactivate.
            _state.ActivationId = doc.RootElement.TryGetProperty("id", out var id) ? id.GetString() : null;
            Save();

            var (ok, err) = await RefreshAsync();
            return ok ? (true, null) : (false, err ?? "Activated, but couldn't verify the subscription.");
        }
        catch (Exception ex)
        {
            return (false, "Network error: " + ex.Message);
        }
    }

    public async Task<(bool Ok, string? Error)> RefreshAsync()
    {
        // A null error means no request was made, as opposed to a failed one.
        if (!IsConfigured || string.IsNullOrEmpty(_state.LicenseKey))
            return (false, null);

        try
        {
            using var resp = await PostAsync(
                "/v1/customer-portal/license-keys/validate",
                new { key = _state.LicenseKey, organization_id = _organizationId, activation_id = _state.ActivationId });

            // Only a 404 revokes access; other failure statuses and exceptions leave the previous
            // entitlement as it was, so the grace window covers outages.
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                SetEntitled(false, null);
                return (false, "License key is no longer valid.");
            }
            if (!resp.IsSuccessStatusCode)
                return (false, "Couldn't verify subscription.");

            using var doc = await ReadJsonAsync(resp);
            var root = doc.RootElement;
            var status = root.TryGetProperty("status", out var s) ? s.GetString() : null;
            // A non-null expires_at that isn't a date throws here and is reported under the
            // "Offline" message.
            DateTimeOffset? expiresAt = root.TryGetProperty("expires_at", out var ex) && ex.ValueKind != JsonValueKind.Null
                ? ex.GetDateTimeOffset()
                : null;

            // A "granted" status with an expiry already past is not entitled and reports
            // "Subscription expired."
            var granted = status == "granted" && (expiresAt is null || expiresAt > DateTimeOffset.UtcNow);
            SetEntitled(granted, expiresAt);
            return granted ? (true, null) : (false, status == "granted" ? "Subscription expired." : "Subscription is not active.");
        }
        catch (Exception ex)
        {
            return (false, "Offline: " + ex.Message);
        }
    }

    /// <summary>
    /// A grant stamps LastValidatedUtc now, restarting the grace window; a denial clears it, so
    /// HasPlus stays false until the next grant.
    /// </summary>
    private void SetEntitled(bool entitled, DateTimeOffset? expiresAtUtc)
    {
        _state.Entitled = entitled;
        _state.ExpiresAtUtc = expiresAtUtc;
        _state.LastValidatedUtc = entitled ? DateTimeOffset.UtcNow : _state.LastValidatedUtc;
        if (!entitled)
            _state.LastValidatedUtc = null;

        Save();
        Changed?.Invoke();
    }

    public async Task SignOutAsync()
    {
        // Key and activation id are captured before the reset, since the new state holds neither.
        var key = _state.LicenseKey;
        var activationId = _state.ActivationId;
        // Local state is cleared and Changed raised before the network call, so the app goes free
        // immediately. The deactivate response and any exception are ignored.
        _state = new PlusState();
        Save();
        Changed?.Invoke();

        if (IsConfigured && !string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(activationId))
        {
            try
            {
                using var resp = await PostAsync(
                    "/v1/customer-portal/license-keys/deactivate",
                    new { key, organization_id = _organizationId, activation_id = activationId });
            }
            catch
            {
            }
        }
    }

    private Task<HttpResponseMessage> PostAsync(string path, object body)
    {
        var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return _http.PostAsync(_apiBase.TrimEnd('/') + path, content);
    }

    private static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage resp) =>
        JsonDocument.Parse(await resp.Content.ReadAsStringAsync());

    private void Load()
    {
        try
        {
            // A file holding JSON null also ends in a fresh state.
            if (File.Exists(_filePath))
                _state = JsonSerializer.Deserialize<PlusState>(File.ReadAllText(_filePath)) ?? new PlusState();
        }
        catch
        {
            _state = new PlusState();
        }
    }

    private void Save()
    {
        try
        {
            // Write failures are swallowed; the in-memory state then lasts only for this session.
            File.WriteAllText(_filePath,
                JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Serialized as-is to plus.json, license key included.
    /// </summary>
    private sealed class PlusState
    {
        public string? LicenseKey { get; set; }
        public string? ActivationId { get; set; }
        public bool Entitled { get; set; }
        public DateTimeOffset? ExpiresAtUtc { get; set; }
        public DateTimeOffset? LastValidatedUtc { get; set; }
    }

    /// <summary>
    /// Deserialized with default System.Text.Json options, which match property names
    /// case-sensitively, so the config keys must read exactly "ApiBase", "OrganizationId" and so
    /// on.
    /// </summary>
    private sealed class PlusConfig
    {
        public string? ApiBase { get; set; }
        public string? OrganizationId { get; set; }
        public string? CheckoutUrl { get; set; }
        public string? ManageUrl { get; set; }
    }
}
