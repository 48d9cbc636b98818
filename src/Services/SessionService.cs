using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using ZenviVo.Models;

namespace ZenviVo.Services;

/// <summary>
/// Registers a play session with the server before the game starts: a single-use challenge,
/// answered with an HMAC proof over the session's details and the folder check's report.
/// </summary>
public static partial class SessionService
{
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>The session server's address, e.g. a stand-in's for tests.</summary>
    public static string ApiBaseUrl { get; set; } = "https://gameserver.example/api/launcher/";

    /// <summary>The session's token, or null (logged) when the server refused or could not be reached.</summary>
    public static async Task<string?> RegisterAsync(string playerName, ClientMode client, string? report, CancellationToken cancellationToken)
    {
        try
        {
            var baseUri = new Uri(ApiBaseUrl);
            var challenge = await HttpClient.GetFromJsonAsync(new Uri(baseUri, "challenge"), LauncherJsonContext.Default.ChallengeResponse, cancellationToken);
            if (string.IsNullOrEmpty(challenge?.Nonce))
            {
                Log.Warn("The session server sent no challenge");
                return null;
            }

            var request = new SessionRequest
            {
                Name = playerName,
                Version = UpdateService.CurrentVersion,
                Client = client == ClientMode.OpenMp ? "openmp" : "samp",
                Report = report,
                Nonce = challenge.Nonce,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                MachineId = MachineIdService.GetMachineId(),
                KeyVersion = KeyVersion
            };
            request.Proof = Sign(string.Join('\n', request.Name, request.Version, request.Client, request.Nonce, request.Timestamp, request.MachineId));
            request.ReportSig = report == null ? null : Sign(report);

            using var response = await HttpClient.PostAsJsonAsync(new Uri(baseUri, "session"), request, LauncherJsonContext.Default.SessionRequest, cancellationToken);
            response.EnsureSuccessStatusCode();
            var session = await response.Content.ReadFromJsonAsync(LauncherJsonContext.Default.SessionResponse, cancellationToken);
            if (session is { Ok: true } && !string.IsNullOrEmpty(session.Token))
            {
                return session.Token;
            }
            Log.Warn($"The session server refused the session for {playerName}");
            return null;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            Log.Warn($"Session registration failed: {ex.Message}");
            return null;
        }
    }

    // Lower-case hex HMAC-SHA256 with the session key.
    private static string Sign(string text) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(SessionKey, Encoding.UTF8.GetBytes(text)));
}
