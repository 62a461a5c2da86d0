/*
 * HTTP client for the licence server's function: one POST per call to LicenseConfig.FunctionUrl (or
 * the address handed in), carrying the anon key headers and a JSON body whose "action" is activate,
 * validate or deactivate. The server's own message is passed on; a server that cannot be reached
 * gives the message "network" on activation and Offline on validation.
 */
using System.Net.Http.Json;
using System.Text.Json;
using LandeNia.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace LandeNia.Infrastructure.Licensing;

/// <summary>
/// <see cref="ILicenseActivationClient"/> over the licence server's HTTP function.
/// </summary>
public sealed class SupabaseLicenseClient : ILicenseActivationClient
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly ILogger<SupabaseLicenseClient> _logger;
    private readonly string _endpoint;

    public SupabaseLicenseClient(HttpClient http, ILogger<SupabaseLicenseClient> logger, string? endpoint = null)
    {
        _http = http;
        _logger = logger;
        _endpoint = endpoint ?? LicenseConfig.FunctionUrl;
    }

    public async Task<ActivationResult> ActivateAsync(string email, string licenseKey, string deviceFingerprint, CancellationToken cancellationToken = default)
    {
        var reply = await PostAsync(new Request("activate", email, licenseKey, deviceFingerprint, null), cancellationToken);
        if (reply is null) return new ActivationResult(false, string.Empty, "network", 0, LicenseConfig.MaxDevices);
        return new ActivationResult(reply.Success, reply.Token ?? string.Empty, reply.Message ?? string.Empty,
            reply.ActiveDevices, reply.MaxDevices ?? LicenseConfig.MaxDevices);
    }

    public async Task<ValidationOutcome> ValidateAsync(string token, CancellationToken cancellationToken = default)
    {
        var reply = await PostAsync(new Request("validate", null, null, null, token), cancellationToken);
        if (reply is null) return ValidationOutcome.Offline;
        return reply.Valid ? ValidationOutcome.StillValid : ValidationOutcome.Revoked;
    }

    public async Task DeactivateAsync(string token, CancellationToken cancellationToken = default)
    {
        var reply = await PostAsync(new Request("deactivate", null, null, null, token), cancellationToken);
        if (reply is { Success: false }) _logger.LogWarning("Deactivation refused: {Message}", reply.Message);
    }

    /// <summary>The server's JSON answer (also on an error status), or null when it could not be reached or read.</summary>
    private async Task<Reply?> PostAsync(Request request, CancellationToken cancellationToken)
    {
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = JsonContent.Create(request, options: JsonOptions),
            };
            message.Headers.Add("apikey", LicenseConfig.SupabaseAnonKey);
            message.Headers.TryAddWithoutValidation("Authorization", "Bearer " + LicenseConfig.SupabaseAnonKey);
            using var response = await _http.SendAsync(message, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            return JsonSerializer.Deserialize<Reply>(body, JsonOptions);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            _logger.LogInformation(ex, "Licence server not reachable ({Action})", request.Action);
            return null;
        }
    }

    private sealed record Request(string Action, string? Email, string? LicenseKey, string? DeviceFingerprint, string? Token);

    private sealed record Reply(bool Success, string? Token, string? Message, bool Valid, int ActiveDevices, int? MaxDevices);
}
