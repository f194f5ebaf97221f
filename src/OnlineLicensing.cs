using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SaasAiConnector;

/// <summary>
/// The licence service client for one licence key on this computer: enrolment, the lease check-in
/// and release downloads. The service's address is the LicenceService setting in modules.json.
/// </summary>
internal sealed class OnlineLicensing : IDisposable
{
    private readonly string _key;
    private readonly HttpClient _http;

    internal OnlineLicensing(string key)
    {
        _key = key.Trim();
        _http = new HttpClient
        {
            BaseAddress = new Uri(Config.Load(Path.Combine(AppContext.BaseDirectory, "modules.json")).LicenceService)
        };
        _http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + _key);
        _http.DefaultRequestHeaders.Add("X-Ralremex-Device", DeviceId);
    }

    /// <summary>This computer's fingerprint: the same on every start for the same machine and user.</summary>
    internal string DeviceId { get; } = Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(Environment.MachineName + "\n" + Environment.UserName)))[..24];

    internal DeviceLease? Lease { get; set; }

    /// <summary>The modules published for download.</summary>
    internal Dictionary<string, Release> Releases { get; set; } = [];

    internal string LicenceId => Lease?.LicenceId ?? "";

    /// <summary>
    /// Returns the service's word for this device, "active" once the owner has approved it. Once
    /// the service has answered, the key is saved for the next start.
    /// </summary>
    internal async Task<string> Enrol()
    {
        var answer = await Send(HttpMethod.Post, "enrol");
        SecretVault.Set("license", _key);
        return answer.GetProperty("status").GetString()!;
    }

    internal async Task CheckIn()
    {
        var answer = await Send(HttpMethod.Post, "checkin");
        Lease = answer.GetProperty("lease").Deserialize<DeviceLease>();
        Releases = answer.GetProperty("releases").Deserialize<Dictionary<string, Release>>()!;
    }

    internal void WritePolicy(IEnumerable<string> installed) => PolicyBridge.Write(Lease, installed);

    internal async Task<byte[]> Download(string module)
    {
        using var response = await _http.GetAsync(Releases[module].Url);
        if (!response.IsSuccessStatusCode) await Refusal(response);
        return await response.Content.ReadAsByteArrayAsync();
    }

    private async Task<JsonElement> Send(HttpMethod method, string path)
    {
        using var response = await _http.SendAsync(new HttpRequestMessage(method, path));
        if (!response.IsSuccessStatusCode) await Refusal(response);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>Throws with the service's reason, or its status code when it gives none.</summary>
    private static async Task Refusal(HttpResponseMessage response)
    {
        string? reason = null;
        try { reason = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString(); }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { }
        throw new InvalidOperationException(reason ?? $"The licence service refused the request ({(int)response.StatusCode}).");
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>A published module package: where to download it, and its SHA-256 in hex.</summary>
internal sealed record Release(string Url, string Sha256);
