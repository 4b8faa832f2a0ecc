using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace TelviRix.Core;

public enum LicenseState
{
    Valid,
    Invalid,
    /// <summary>The licence server is not set or did not answer; retrying may help.</summary>
    Unavailable,
}

public sealed record LicenseResult(LicenseState State, string Message);

/// <summary>
/// Checks the saved licence code (<see cref="ToolPaths.LicenseFile"/>) with the licence server named
/// in the settings: POST {"code": ...} to &lt;LicenseServer&gt;/check, answered with
/// {"valid": bool, "message": str, "expires": ISO time}.
/// </summary>
public sealed class LicenseService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private DateTimeOffset? _validUntil;

    /// <summary>True while the last answer was valid and has not expired.</summary>
    public bool SessionValid() => _validUntil is { } until && DateTimeOffset.UtcNow < until;

    public async Task<LicenseResult> CheckAsync()
    {
        _validUntil = null;
        var code = "";
        try
        {
            if (File.Exists(ToolPaths.LicenseFile))
                code = (await File.ReadAllTextAsync(ToolPaths.LicenseFile)).Trim();
        }
        catch { }
        if (code.Length == 0)
            return new(LicenseState.Invalid, "No licence is activated yet. Enter your licence code.");

        var server = AppSettings.Load().LicenseServer.Trim().TrimEnd('/');
        if (server.Length == 0)
            return new(LicenseState.Unavailable, "The licence server is not set (LicenseServer in config/settings.json).");

        Answer? answer;
        try
        {
            using var response = await Http.PostAsync(server + "/check",
                new StringContent(JsonSerializer.Serialize(new { code }), Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
            answer = await response.Content.ReadFromJsonAsync<Answer>(JsonSerializerOptions.Web);
        }
        catch (Exception ex)
        {
            return new(LicenseState.Unavailable, "The licence server could not be reached: " + ex.Message);
        }

        if (answer is { Valid: true, Expires: { } expires } && expires > DateTimeOffset.UtcNow)
        {
            _validUntil = expires;
            return new(LicenseState.Valid, answer.Message ?? "Licence valid until " + expires.ToLocalTime().ToString("g") + ".");
        }
        return new(LicenseState.Invalid, answer?.Message ?? "The licence is not valid.");
    }

    private sealed record Answer(bool Valid, string? Message, DateTimeOffset? Expires);
}
