namespace ZenviVo.Models;

/// <summary>
/// The game server's answer to the status query; Online is false when it did not answer.
/// </summary>
public class ServerStatus
{
    public bool Online { get; set; }
    public bool Passworded { get; set; }
    public int Players { get; set; }
    public int MaxPlayers { get; set; }
    public string HostName { get; set; } = string.Empty;
    public long PingMs { get; set; }
}
