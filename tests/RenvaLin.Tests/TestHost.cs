/*
 * Hosts every test. App starts the program in memory on its own temporary data folder, with the
 * licence service replaced by a TestLicense whose status tests can assign. AppTests gives each
 * test class instance one App and a client created on first use. xUnit builds a new instance per
 * test, so every test starts on fresh data. Http adds extensions that post JSON or multipart forms
 * and assert the status while returning the parsed body or error message.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using RenvaLin;

namespace RenvaLin.Tests;

/// <summary>Test-only licence: the real service needs Windows, so tests begin behind the check with this status.</summary>
public sealed class TestLicense : ILicenseService
{
    /// <summary>
    /// Both StatusAsync and RenewAsync return this property, so assigning it changes the licence
    /// for the next request. The other members throw.
    /// </summary>
    public LicenseStatusResponse Status { get; set; } = new("test", "test", true, true, "Licensed installation.");
    public Task<LicenseStatusResponse> StatusAsync(CancellationToken cancellationToken) => Task.FromResult(Status);
    public Task<LicenseStatusResponse> RenewAsync(CancellationToken cancellationToken) => Task.FromResult(Status);
    public Task<SubscriptionCheckoutResponse> CheckoutAsync(string interval, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<LicenseStatusResponse> ActivateAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<LicenseStatusResponse> ActivateCodeAsync(string code, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<LicenseStatusResponse> ImportAsync(string certificate, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<InstallationPairingResponse> PairingCodeAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
}

/// <summary>The program with a fresh data folder; settings are extra configuration keys.</summary>
public class App(params (string Key, string Value)[] settings) : WebApplicationFactory<Program>
{
    /// <summary>
    /// A new temporary folder is created for each App and removed in Dispose.
    /// </summary>
    public string DataRoot { get; } = Directory.CreateTempSubdirectory("renvalin-test-").FullName;
    public TestLicense License { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The data root, the parts directory and the feedback file all point into the temporary
        // folder.
        builder.UseSetting("DataRoot", DataRoot);
        builder.UseSetting("ReynoldsPartsDirectory", DataRoot);
        builder.UseSetting("FeedbackFile", Path.Combine(DataRoot, "feedback", "FEATURES_AND_FIXES.md"));
        foreach (var (key, value) in settings) builder.UseSetting(key, value);
        // Only the presence of this key is checked, not its value.
        if (settings.Any(setting => setting.Key == "EnableInventoryReceiving")) builder.UseEnvironment("Development");
        // Registers the License instance so the app resolves this object, and tests can change its
        // Status while the app runs.
        builder.ConfigureTestServices(services => services.AddSingleton<ILicenseService>(License));
    }

    protected override void Dispose(bool disposing)
    {
        // The host is disposed before its folder is deleted. An IOException during deletion is
        // ignored and leaves the folder behind.
        base.Dispose(disposing);
        try { Directory.Delete(DataRoot, true); } catch (IOException) { }
    }
}

public sealed class InventoryApp() : App(("EnableInventoryReceiving", "true"));

/// <summary>A test class with its own program, fresh data folder and client.</summary>
public abstract class AppTests(App? program = null) : IDisposable
{
    /// <summary>
    /// Without an argument the class gets a default App with no extra settings.
    /// </summary>
    protected readonly App app = program ?? new App();
    HttpClient? http;
    /// <summary>
    /// The client is created on first use and then reused for every call in the test.
    /// </summary>
    protected HttpClient client => http ??= app.CreateClient();
    public virtual void Dispose() => app.Dispose();
}

public static class Http
{
    /// <summary>
    /// Web defaults give camelCase property names when writing and case-insensitive matching when
    /// reading.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task<JsonElement> Json200(this Task<HttpResponseMessage> request)
    {
        // Fails with the status code and body unless the status is a success. An empty body
        // returns a default JsonElement, and other bodies are cloned so they outlive the disposed
        // document.
        using var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {body}");
        return body == "" ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    /// <summary>Asserts the status and returns the body's error message.</summary>
    public static async Task<string> Error(this Task<HttpResponseMessage> request, int status = 400)
    {
        // The status defaults to 400, and the body must be JSON with a string error property.
        using var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True((int)response.StatusCode == status, $"{(int)response.StatusCode}: {body}");
        return JsonDocument.Parse(body).RootElement.GetProperty("error").GetString()!;
    }

    /// <summary>
    /// A null body is sent as an empty JSON object.
    /// </summary>
    public static Task<HttpResponseMessage> Post(this HttpClient client, string url, object? body = null) =>
        client.PostAsJsonAsync(url, body ?? new { }, Json);

    /// <summary>
    /// A multipart upload with file parts only.
    /// </summary>
    public static Task<HttpResponseMessage> Upload(this HttpClient client, string url, params (string Name, string FileName, byte[] Bytes)[] files) =>
        client.Form(url, [], files);

    public static Task<HttpResponseMessage> Form(this HttpClient client, string url, (string Name, string Value)[] fields, params (string Name, string FileName, byte[] Bytes)[] files)
    {
        // Text fields are added first and then the files, each with its form name and file name.
        var form = new MultipartFormDataContent();
        foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
        foreach (var (name, fileName, bytes) in files) form.Add(new ByteArrayContent(bytes), name, fileName);
        return client.PostAsync(url, form);
    }

    public static async Task<byte[]> Bytes(this HttpClient client, string url)
    {
        using var response = await client.GetAsync(url);
        // Fails with the status and body text unless the download succeeded.
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadAsByteArrayAsync();
    }
}
