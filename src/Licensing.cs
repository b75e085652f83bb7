/*
 * Manages this installation's license through a per-user, Windows-protected JSON record on disk.
 * The record holds a generated installation identity, the current signed lease or certificate,
 * cached signing keys and any unfinished purchase. Every public operation runs under one semaphore
 * and reaches the record through Data, which loads it lazily, and each state change is followed by
 * Save. A purchase starts with checkout and then activate, or is paired by activation code, or
 * arrives as an imported offline certificate; renew later refreshes the lease with a bearer
 * credential. Each lease passes through Validate, whose claims decide the tier and whether coding
 * and export are allowed.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace RenvaLin;

/// <summary>
/// root is the directory that holds the record, and clock supplies every time used, so expiry and
/// rollback checks follow it.
/// </summary>
public sealed class LicenseService(
  string root,
  HttpClient http,
  ILogger<LicenseService> logger,
  TimeProvider clock) : ILicenseService
{
  /// <summary>
  /// Sent in every request body, and required to equal the productId claim of any lease.
  /// </summary>
  public const string ProductId = "renvalin";
  /// <summary>
  /// Base of every service endpoint, the required token issuer, and the origin that a checkout URL
  /// must match exactly.
  /// </summary>
  public const string Issuer = "https://license.vendor.example";
  private const string SupportEmail = "support@license-desk.example";
  private const string Audience = "syterio-license:renvalin:production";
  /// <summary>
  /// Extra entropy for DPAPI. The same bytes are needed to unprotect, so changing them makes
  /// existing records unreadable.
  /// </summary>
  private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RenvaLin licensing v1");
  /// <summary>
  /// Allows one holder at a time. SemaphoreSlim is not reentrant, so code already inside Locked
  /// calls StatusCore rather than StatusAsync.
  /// </summary>
  private readonly SemaphoreSlim gate = new(1, 1);
  private readonly string path = Path.Combine(root, "installation.bin");
  /// <summary>
  /// Null means the record is not yet loaded, or was discarded after a failed Save so that the next
  /// access rereads the disk.
  /// </summary>
  private Installation? installation;

  private Installation Data => installation ?? LoadInstallation();

  /// <summary>
  /// Current values (Credential, ActivationCode, Token) are written only after a lease validates.
  /// The Pending fields hold a purchase in flight so that it survives a restart.
  /// </summary>
  private sealed class Installation
  {
    /// <summary>
    /// Generated once when no file exists. Every request and lease is bound to it, and loading
    /// rejects a value that is not a hyphenated GUID.
    /// </summary>
    public string ComputerCode { get; set; } = Guid.NewGuid().ToString();
    public string Credential { get; set; } = "";
    public string ActivationCode { get; set; } = "";
    /// <summary>
    /// Holds either a renewable lease or an imported perpetual certificate; empty means unlicensed.
    /// </summary>
    public string Token { get; set; } = "";
    /// <summary>
    /// Raw JWKS JSON merged across fetches, filtered again by ParseTrustedKeys on every use.
    /// </summary>
    public string Jwks { get; set; } = "";
    /// <summary>
    /// Highest clock reading recorded, used to detect the clock being set back.
    /// </summary>
    public DateTimeOffset LastSeen { get; set; }
    public string CheckoutId { get; set; } = "";
    public string CheckoutUrl { get; set; } = "";
    public string PollSecret { get; set; } = "";
    public string PendingCredential { get; set; } = "";
    public string PendingActivationCode { get; set; } = "";
    /// <summary>
    /// Either "checkout" or "pairing", telling RenewAsync which purchase a recovered credential
    /// came from.
    /// </summary>
    public string PendingOperation { get; set; } = "";
    /// <summary>
    /// Set after the service refuses renewal, and makes the status "suspended" until a later
    /// activation, import or renewal clears it.
    /// </summary>
    public string Denial { get; set; } = "";
  }

  /// <summary>
  /// Encrypts the whole record for the current Windows user and writes it to a uniquely named
  /// temporary file before moving it into place, so the target is only replaced by a fully written
  /// file. With overwrite false the move throws IOException if the file already exists, which
  /// LoadInstallation uses to detect a concurrent first run.
  /// </summary>
  private void Save(bool overwrite = true)
  {
    if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Licensing currently requires Windows.");
    var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try
    {
      Directory.CreateDirectory(root);
      var data = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(installation!, Store.Json), Entropy, DataProtectionScope.CurrentUser);
      File.WriteAllBytes(temporary, data);
      File.Move(temporary, path, overwrite);
    }
    catch
    {
      // The in-memory record may now hold changes that are not on disk; dropping it makes the next
      // Data access reload the last saved state.
      installation = null;
      throw;
    }
    finally
    {
      // The temporary file only remains when the move did not happen.
      if (File.Exists(temporary)) File.Delete(temporary);
    }
  }

  /// <summary>
  /// The wait honours ct, and the permit is released whether the action returns or throws.
  /// </summary>
  private async Task<T> Locked<T>(Func<Task<T>> action, CancellationToken ct)
  {
    await gate.WaitAsync(ct);
    try { return await action(); } finally { gate.Release(); }
  }
  public Task<LicenseStatusResponse> StatusAsync(CancellationToken ct) => Locked(() => StatusCore(ct), ct);

  /// <summary>
  /// Must run only while the gate is held. It checks clock rollback, then denial, then a missing
  /// token, then full validation, and validation failures become an "invalid" status instead of
  /// exceptions.
  /// </summary>
  private async Task<LicenseStatusResponse> StatusCore(CancellationToken ct)
  {
    var data = Data;
    var now = clock.GetUtcNow();
    // Five minutes of backward drift is tolerated, and only once a credential exists. Example:
    // with LastSeen 10:00 and now 09:54, 09:59 < 10:00 gives invalid; with now 09:56, 10:01
    // passes.
    if (data.Credential != "" && now.AddMinutes(5) < data.LastSeen) return Status("invalid", false, false, "The Windows clock moved backwards. Correct it and refresh the license.");
    // LastSeen only moves forward, and each status call with an advanced clock rewrites the file.
    if (now > data.LastSeen) { data.LastSeen = now; Save(); }
    if (data.Denial != "") return Status("suspended", false, false, data.Denial);
    if (data.Token == "") return Status("unlicensed", false, false, "Preparation mode: set up accounts, import invoices, and practice coding. A license is required to save coding, approve, or export accounting packets.");
    try
    {
      return await Validate(data.Token, ct);
    }
    catch (LicenseValidationException validation)
    {
      logger.LogWarning("Installation license rejected: {Reason}", validation.Message);
      return Status("invalid", false, false, validation.Message);
    }
  }

  /// <summary>
  /// CheckoutPending is read from the record at call time, so callers that clear CheckoutId
  /// afterwards override it with a with-expression.
  /// </summary>
  private LicenseStatusResponse Status(string status, bool write, bool export, string message, DateTimeOffset? exp = null, DateTimeOffset? grace = null, DateTimeOffset? paid = null) =>
    new(Data.ComputerCode, status, write, export, message, exp, grace, paid, Data.CheckoutId != "");

  /// <summary>
  /// Checks signature, issuer, audience and lifetime (ES256 only, one minute of skew) using keys
  /// found by the header's kid, then enforces the product, installation and permission claims. Any
  /// rejection throws LicenseValidationException, and the tier claim becomes the status string.
  /// </summary>
  private async Task<LicenseStatusResponse> Validate(string token, CancellationToken ct)
  {
    var jwt = new JsonWebToken(token);
    var keys = await Keys(jwt.Kid ?? "", ct);
    var result = await new JsonWebTokenHandler().ValidateTokenAsync(token, new TokenValidationParameters
    {
      ValidateIssuer = true, ValidIssuer = Issuer,
      ValidateAudience = true, ValidAudience = Audience,
      ValidateLifetime = true,
      RequireExpirationTime = true,
      ClockSkew = TimeSpan.FromMinutes(1),
      ValidAlgorithms = [SecurityAlgorithms.EcdsaSha256],
      RequireSignedTokens = true,
      IssuerSigningKeys = keys
    });
    if (!result.IsValid || result.SecurityToken is not JsonWebToken validated) throw new LicenseValidationException(result.Exception?.Message ?? "The license certificate is invalid.");
    // The payload is reread as raw JSON so that custom numeric and array claims can be inspected.
    var claims = JsonSerializer.Deserialize<JsonElement>(Base64UrlEncoder.Decode(validated.EncodedPayload));
    if (String(claims, "productId") != ProductId) throw new LicenseValidationException("The certificate is for a different product.");
    // Binds the lease to this installation's identity.
    if (!Guid.TryParse(String(claims, "installationId"), out var tokenInstallation) || tokenInstallation != Guid.Parse(Data.ComputerCode)) throw new LicenseValidationException("The certificate belongs to another computer.");
    if (claims.TryGetProperty("permissions", out var permissions) && permissions.EnumerateArray().Any(f => f.ValueKind != JsonValueKind.String || f.GetString() is not ("coding" or "export"))) throw new LicenseValidationException("The certificate grants an unrecognized capability.");
    // Number yields -1 for a missing or non-integer claim, so absent grace or export bounds
    // withhold those rights.
    long now = clock.GetUtcNow().ToUnixTimeSeconds(), expires = Number(claims, "exp"), grace = Number(claims, "graceUntil"), issued = Number(claims, "iat");
    if (expires < now) throw new LicenseValidationException($"The license expired. To keep editing and continue transmitting existing connections, chats, file transfers, and sessions, renew at {Issuer} or contact {SupportEmail}; data and accounting exports remain available and access is never remotely locked.");
    // Coding needs an unexpired grace period and the coding permission. Example: with now 1000,
    // graceUntil 1200 and ["coding"], write is granted; with graceUntil absent (-1) it is not.
    bool write = grace > now && permissions.EnumerateArray().Any(f => f.GetString() == "coding");
    // Export depends on the issue time, not the current time. Example: iat 1000 with exportFrom
    // 500 and exportUntil 2000 allows export when "export" is granted, however late the check
    // runs.
    bool export = issued >= Number(claims, "exportFrom") && issued <= Number(claims, "exportUntil") && permissions.EnumerateArray().Any(f => f.GetString() == "export");
    return Status(String(claims, "tier"), write, export, write ? "Licensed installation." : $"Renew or contact {SupportEmail}; existing accounting data and exports remain available.", DateTimeOffset.FromUnixTimeSeconds(expires), DateTimeOffset.FromUnixTimeSeconds(grace), DateTimeOffset.FromUnixTimeSeconds(issued));
  }

  /// <summary>
  /// A missing or non-string claim reads as an empty string.
  /// </summary>
  private static string String(JsonElement claims, string name) => claims.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
  private static long Number(JsonElement claims, string name) => claims.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : -1;

  /// <summary>
  /// Keeps only public P-256 ES256 keys marked for signature use and verify, and carrying a kid;
  /// other keys in the set are dropped. An ArgumentException while parsing becomes a validation
  /// failure.
  /// </summary>
  internal static JsonWebKey[] ParseTrustedKeys(string text)
  {
    try
    {
      return new JsonWebKeySet(text).Keys.Where(k => k.Kty == "EC" && k.Crv == "P-256" && k.Alg == "ES256" && k.Use == "sig" && k.D == null && k.KeyOps.Contains("verify") && !string.IsNullOrWhiteSpace(k.Kid)).ToArray();
    }
    catch (ArgumentException)
    {
      throw new LicenseValidationException("The license signing key response is invalid.");
    }
  }

  /// <summary>
  /// Uses the cached keys when one matches kid. Otherwise it fetches the published set, requires
  /// the kid there, stores the set, and returns only the fetched keys.
  /// </summary>
  private async Task<IEnumerable<SecurityKey>> Keys(string kid, CancellationToken ct)
  {
    var keys = Data.Jwks == "" ? [] : ParseTrustedKeys(Data.Jwks);
    if (!keys.Any(k => k.Kid == kid))
    {
      using var response = await http.GetAsync(Issuer + "/.well-known/jwks.json", ct);
      await RequireRemoteSuccess(response, ct);
      var text = await LimitedBody(response, ct);
      keys = ParseTrustedKeys(text);
      if (!keys.Any(k => k.Kid == kid)) throw new LicenseValidationException("The license signing key is not published by SYTERIO Software.");
      // The first fetch is stored verbatim.
      if (Data.Jwks == "") Data.Jwks = text;
      else
      {
        // Retain previous current keys until every still-valid certificate for this installation has naturally expired.
        using var oldDocument = JsonDocument.Parse(text);
        using var merged = JsonDocument.Parse(Data.Jwks);
        // Stored keys come first, so when both sets carry a kid the stored entry is kept. Entries
        // are cloned because both documents are disposed at the end of this block.
        var all = merged.RootElement.GetProperty("keys").EnumerateArray().Concat(oldDocument.RootElement.GetProperty("keys").EnumerateArray());
        var unique = all.GroupBy(key => String(key, "kid")).Select(group => group.First().Clone()).ToArray();
        Data.Jwks = JsonSerializer.Serialize(new { keys = unique });
      }
      // Persisting the keys lets later validations skip the fetch.
      Save();
    }
    return keys;
  }

  /// <summary>
  /// Starts a subscription purchase, allowed only with no license, credential or token. An existing
  /// checkout is returned without contacting the service.
  /// </summary>
  public async Task<SubscriptionCheckoutResponse> CheckoutAsync(string interval, CancellationToken ct) =>
    await Locked(async () =>
    {
      Accounting.Require(interval is "monthly" or "annual", "Choose monthly or annual billing.");
      Accounting.Require(!(await StatusCore(ct)).CanWrite && Data.Credential == "" && Data.Token == "", "This installation already has a license or subscription. Contact support at support@license-desk.example to change billing; do not purchase a duplicate.");
      if (Data.CheckoutId != "") return new SubscriptionCheckoutResponse(Data.CheckoutUrl);
      // A failed first network attempt must be resumable after restarting. The server activates only this already-disclosed credential.
      var credential = IsSecret(Data.PendingCredential) ? Data.PendingCredential : Secret();
      // A fresh activation code is drawn on every attempt, while the credential is reused.
      var code = Secret();
      // Pending state is saved before the request, so if the process stops after the service has
      // seen the code, the credential is still on disk for RenewAsync to recover.
      Data.PendingCredential = credential; Data.PendingActivationCode = code; Data.PendingOperation = "checkout"; Save();
      using var response = await http.PostAsJsonAsync(Issuer + "/v2/desktop/checkout", new { productId = ProductId, installationId = Data.ComputerCode, interval, activationCode = code }, ct);
      await RequireRemoteSuccess(response, ct);
      using var json = JsonDocument.Parse(await LimitedBody(response, ct));
      var checkout = String(json.RootElement, "checkoutId");
      var poll = String(json.RootElement, "pollSecret");
      var url = String(json.RootElement, "checkoutUrl");
      // Accepts only 201 Created, a GUID checkout id, and a poll secret of 32 to 256 characters.
      // The URL must be absolute, on exactly the issuer's scheme, host and port, with a fragment
      // of at least 16 characters, '#' included.
      if (response.StatusCode is not System.Net.HttpStatusCode.Created || !Guid.TryParse(checkout, out _) || poll.Length is < 32 or > 256 ||
        !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.GetLeftPart(UriPartial.Authority) != Issuer || uri.Fragment.Length < 16)
        throw new InvalidDataException("The licensing service returned an invalid checkout. No license was activated.");
      // Checkout fields are stored only after every check passes.
      Data.CheckoutId = checkout; Data.CheckoutUrl = url; Data.PollSecret = poll; Data.PendingCredential = credential; Data.PendingActivationCode = code; Save();
      return new SubscriptionCheckoutResponse(url);
    }, ct);

  /// <summary>
  /// Polls for the checkout's result, sending the poll secret and the pending credential.
  /// </summary>
  public async Task<LicenseStatusResponse> ActivateAsync(CancellationToken ct) =>
    await Locked(async () =>
    {
      Accounting.Require(Data.CheckoutId != "", "There is no checkout awaiting activation.");
      using var response = await http.PostAsJsonAsync(Issuer + "/v2/desktop/activate", new { productId = ProductId, installationId = Data.ComputerCode, checkoutId = Data.CheckoutId, pollSecret = Data.PollSecret, credential = Data.PendingCredential }, ct);
      // A 404 or 410 means the checkout no longer exists, so local purchase state is cleared.
      // RequireRemoteSuccess below still throws, so the caller sees the failure but can start a
      // new checkout.
      if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
      {
        Data.CheckoutId = Data.CheckoutUrl = Data.PollSecret = Data.PendingCredential = Data.PendingActivationCode = Data.PendingOperation = ""; Save();
      }
      await RequireRemoteSuccess(response, ct);
      var responseText = await LimitedBody(response, ct);
      using var json = JsonDocument.Parse(responseText);
      var data = json.RootElement;
      // An unpaid checkout keeps CheckoutId, so this status reports CheckoutPending true.
      if (String(data, "status") == "pending") return Status("pending", false, false, "Payment is not yet verified. Complete checkout, then check activation again.");
      // The service must echo the credential that was sent, tying the lease to it.
      if (String(data, "status") != "active" || String(data, "credential") != Data.PendingCredential) throw new InvalidDataException("The licensing service returned an invalid activation response.");
      var token = String(data, "lease");
      // The lease must validate and grant coding before anything is stored, so a bad lease leaves
      // the pending purchase in place for a retry.
      var status = await Validate(token, ct); Accounting.Require(status.CanWrite, "The activated license does not grant current coding access.");
      // Promotes the pending credential and code to current, and clears all purchase and denial
      // state in a single save.
      Data.Token = token; Data.LastSeen = clock.GetUtcNow(); Data.Credential = Data.PendingCredential; Data.ActivationCode = Data.PendingActivationCode; Data.CheckoutId = Data.CheckoutUrl = Data.PollSecret = Data.PendingCredential = Data.PendingActivationCode = Data.PendingOperation = Data.Denial = ""; Save();
      // status was built while CheckoutId was still set.
      return status with { CheckoutPending = false };
    }, ct);

  /// <summary>
  /// Activates with a 64-character code entered by the user, allowed only when nothing is licensed
  /// or pending.
  /// </summary>
  public async Task<LicenseStatusResponse> ActivateCodeAsync(string code, CancellationToken ct) =>
    await Locked(async () =>
    {
      Accounting.Require(IsSecret(code), "Enter the 64-character purchase activation code.");
      Accounting.Require(Data.CheckoutId == "" && Data.Token == "" && Data.Credential == "", "This installation already has a license or pending purchase.");
      // Repeating the same code skips the save and reuses the stored credential. A different code
      // keeps any well-formed pending credential but replaces the code.
      if (Data.PendingActivationCode != code || Data.PendingOperation != "pairing")
      {
        if (!IsSecret(Data.PendingCredential)) Data.PendingCredential = Secret();
        Data.PendingActivationCode = code;
        Data.PendingOperation = "pairing";
        Save();
      }
      using var response = await http.PostAsJsonAsync(Issuer + "/v2/desktop/activate-code", new { productId = ProductId, installationId = Data.ComputerCode, activationCode = code, credential = Data.PendingCredential }, ct);
      await RequireRemoteSuccess(response, ct);
      var json = await LimitedBody(response, ct);
      using var data = JsonDocument.Parse(json);
      if (String(data.RootElement, "status") != "active" || String(data.RootElement, "credential") != Data.PendingCredential) throw new InvalidDataException("The licensing service returned an invalid activation response.");
      var token = String(data.RootElement, "lease");
      var status = await Validate(token, ct); Accounting.Require(status.CanWrite, "The license does not grant current coding access.");
      // Here the entered code itself becomes ActivationCode.
      Data.Token = token; Data.LastSeen = clock.GetUtcNow(); Data.Credential = Data.PendingCredential; Data.ActivationCode = code; Data.PendingCredential = Data.PendingActivationCode = Data.PendingOperation = Data.Denial = ""; Save();
      return status;
    }, ct);

  /// <summary>
  /// Installs an offline certificate that must validate and carry the "perpetual" tier with coding
  /// permission. It is refused while a credential, checkout or pairing is pending.
  /// </summary>
  public async Task<LicenseStatusResponse> ImportAsync(string certificate, CancellationToken ct) =>
    await Locked(async () =>
    {
      Accounting.Require(!string.IsNullOrWhiteSpace(certificate), "Paste the owner-issued perpetual certificate.");
      // Validation runs before the state check, so a bad certificate is reported even when the
      // import would be refused anyway.
      var status = await Validate(certificate.Trim(), ct);
      Accounting.Require(status.Status == "perpetual" && status.CanWrite, "Import an offline perpetual certificate with coding permission.");
      Accounting.Require(Data.Credential == "" && Data.CheckoutId == "" && Data.PendingOperation != "pairing", "Contact support at support@license-desk.example to replace an existing subscription or pending purchase with a perpetual license.");
      // Stored trimmed, as validated. No credential is stored, so RenewAsync only reports status
      // for this license.
      Data.Token = certificate.Trim();
      Data.PendingCredential = Data.PendingActivationCode = Data.PendingOperation = "";
      Data.Denial = "";
      Save();
      return status;
    }, ct);

  /// <summary>
  /// Refreshes the lease with a bearer credential, falling back to the pending one to recover a
  /// purchase whose activation response never arrived. Without a well-formed credential it only
  /// returns the status.
  /// </summary>
  public async Task<LicenseStatusResponse> RenewAsync(CancellationToken ct) =>
    await Locked(async () =>
    {
      var credential = Data.Credential != "" ? Data.Credential : Data.PendingCredential;
      if (!IsSecret(credential)) return await StatusCore(ct);
      bool recovering = Data.Credential == "";
      using var request = new HttpRequestMessage(HttpMethod.Post, Issuer + "/v2/desktop/renew") { Content = JsonContent.Create(new { productId = ProductId, installationId = Data.ComputerCode }) };
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
      using var response = await http.SendAsync(request, ct);
      // During recovery, a 401 means the pending credential was never activated; the pairing
      // marker is dropped but the credential is kept.
      if (recovering && response.StatusCode == HttpStatusCode.Unauthorized)
      {
        if (Data.PendingOperation == "pairing") { Data.PendingOperation = ""; Save(); }
        logger.LogInformation("The pending installation credential is not activated.");
        return await StatusCore(ct);
      }
      // A 401 for a current credential, or a 403 in any case, is recorded as a denial, and
      // StatusCore then reports suspended. The credential is stored so that later renewals keep
      // using it.
      if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
      {
        Data.Credential = credential;
        Data.Denial = $"The licensing service denied this installation. Existing accounting data remains available; contact support at support@license-desk.example.";
        Save();
        logger.LogWarning("Licensing service denied installation renewal with HTTP {Status}", (int)response.StatusCode);
        return await StatusCore(ct);
      }
      // Any other failure throws before the record changes.
      await RequireRemoteSuccess(response, ct);
      var json = await LimitedBody(response, ct);
      using var data = JsonDocument.Parse(json);
      var token = String(data.RootElement, "lease");
      var status = await Validate(token, ct);
      Accounting.Require(status.CanWrite, "The renewed license does not grant current coding access.");
      // On recovery, a completed checkout's activation code becomes ActivationCode and all
      // purchase state is cleared; a recovered pairing leaves ActivationCode unchanged.
      Data.Token = token; Data.LastSeen = clock.GetUtcNow(); Data.Credential = credential; if (recovering) { if (Data.PendingOperation == "checkout" && Data.CheckoutId != "") Data.ActivationCode = Data.PendingActivationCode; Data.CheckoutId = Data.CheckoutUrl = Data.PollSecret = Data.PendingCredential = Data.PendingActivationCode = Data.PendingOperation = ""; } Data.Denial = ""; Save();
      return status with { CheckoutPending = false };
    }, ct);

  /// <summary>
  /// Returns the stored activation code only while the license currently allows coding.
  /// </summary>
  public async Task<InstallationPairingResponse> PairingCodeAsync(CancellationToken ct) =>
    await Locked(async () =>
    {
      var status = await StatusCore(ct);
      Accounting.Require(status.CanWrite && Data.ActivationCode != "", "No active subscription purchase code is available.");
      return new InstallationPairingResponse(Data.ActivationCode);
    }, ct);

  /// <summary>
  /// Produces 32 random bytes as 64 lowercase hex characters. IsSecret accepts exactly this form
  /// and rejects null, uppercase or any other length.
  /// </summary>
  private static string Secret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
  private static bool IsSecret(string? value) => value?.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

  /// <summary>
  /// Reads at most 65,536 bytes and stops as soon as the next chunk would pass the limit. Example:
  /// with 63,000 bytes buffered, a 4,096-byte chunk makes 67,096 and throws. The result is decoded
  /// as UTF-8.
  /// </summary>
  private static async Task<string> LimitedBody(HttpResponseMessage response, CancellationToken ct)
  {
    await using var stream = await response.Content.ReadAsStreamAsync(ct);
    using var buffer = new MemoryStream();
    var chunk = new byte[4096]; int count;
    while ((count = await stream.ReadAsync(chunk, ct)) > 0)
    {
      // Downloading a hostile/misdirected resource before rejecting its size can exhaust the local Windows service.
      if (buffer.Length + count > 65_536) throw new InvalidDataException("The licensing response is too large.");
      buffer.Write(chunk, 0, count);
    }
    return Encoding.UTF8.GetString(buffer.ToArray());
  }

  /// <summary>
  /// Returns on any 2xx status. Otherwise it reads the body within the same limit and throws an
  /// exception carrying the status code, with a separate message for 429.
  /// </summary>
  private static async Task RequireRemoteSuccess(HttpResponseMessage response, CancellationToken ct)
  {
    if (response.IsSuccessStatusCode) return;
    await LimitedBody(response, ct);
    throw new LicenseServiceUnavailableException(
      response.StatusCode == HttpStatusCode.TooManyRequests
        ? "Too many licensing requests. Wait a few minutes before retrying."
        : $"The licensing service could not complete the request (HTTP {(int)response.StatusCode}). No license was granted; your data was not changed.", response.StatusCode);
  }

  /// <summary>
  /// An existing file is decrypted for the current user and must carry a hyphenated GUID identity.
  /// If there is no file, a new record with a fresh identity is written without overwriting.
  /// </summary>
  private Installation LoadInstallation()
  {
    if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Licensing currently requires Windows.");
    if (File.Exists(path))
    {
      var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
      installation = JsonSerializer.Deserialize<Installation>(bytes, Store.Json) ?? throw new InvalidDataException("The installation license file is empty.");
      if (!Guid.TryParseExact(installation.ComputerCode, "D", out _)) throw new InvalidDataException($"The installation identity is invalid. Contact support at {SupportEmail}; do not delete the license file.");
    }
    else
    {
      installation = new();
      try { Save(overwrite: false); }
      catch (IOException) when (File.Exists(path))
      {
        // A parallel local process won initialization; never overwrite or invent a second identity.
        logger.LogInformation("Another local process initialized the installation identity.");
        // Data then reloads the file written by the other process.
        installation = null;
        return Data;
      }
    }
    return installation;
  }
}
