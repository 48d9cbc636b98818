using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using ZenviVo.Models;

namespace ZenviVo.Services;

/// <summary>
/// Keeps the session alive while the game from the GTA folder runs: it polls the session server
/// right away and then every 30 seconds, taking on the token each answer rotates to. It stops when
/// the game exits, when the server ends the session, or when disposed.
/// </summary>
public sealed class AntiCheatService : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly string _gtaDirectory;
    private readonly string _machineId;
    private readonly CancellationTokenSource _stop = new();
    private string _token;
    private Task? _loop;

    public AntiCheatService(string gtaDirectory, string token, string machineId)
    {
        _gtaDirectory = gtaDirectory;
        _token = token;
        _machineId = machineId;
    }

    /// <summary>Raised with the new token each time the server rotates it.</summary>
    public event Action<string>? TokenRotated;

    /// <summary>The monitoring loop, done once it has stopped.</summary>
    internal Task Completion => _loop ?? Task.CompletedTask;

    /// <summary>Starts the monitoring loop in the background.</summary>
    public void Start() => _loop ??= Task.Run(() => RunAsync(_stop.Token));

    public void Dispose() => _stop.Cancel();

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        Log.Info("Anti-cheat monitoring started");
        try
        {
            while (GameLauncherService.FindGameProcess(_gtaDirectory) is { } game)
            {
                using (game)
                {
                    if (!await PollAsync(cancellationToken))
                    {
                        return;
                    }
                    // The wait ends early when the game exits, so monitoring stops with it.
                    using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    waitCts.CancelAfter(PollInterval);
                    try
                    {
                        await game.WaitForExitAsync(waitCts.Token);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                    }
                }
            }
            Log.Info("Game exited; anti-cheat monitoring stopped");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            Log.Info("Anti-cheat monitoring stopped");
        }
    }

    // False when the server ended the session.
    private async Task<bool> PollAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(SessionService.ApiBaseUrl), "poll"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            request.Headers.Add("X-Machine-Id", _machineId);
            using var response = await HttpClient.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();
            var poll = await response.Content.ReadFromJsonAsync(LauncherJsonContext.Default.PollResponse, cancellationToken);
            if (poll is not { Ok: true })
            {
                Log.Warn("The server ended the launcher session; anti-cheat monitoring stopped");
                return false;
            }
            if (!string.IsNullOrEmpty(poll.Token) && poll.Token != _token)
            {
                _token = poll.Token;
                TokenRotated?.Invoke(_token);
            }
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The network may come back; the next poll tries again.
            Log.Warn($"Anti-cheat poll failed: {ex.Message}");
        }
        return true;
    }
}
