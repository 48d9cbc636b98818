// Stand-in for the game server's status query, which can't be had here: it answers the SA-MP
// query protocol's information request ('i') over UDP on 127.0.0.1 with the host name, player
// counts and password flag it was given. It runs no game.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ServerStub;

public sealed class QueryServer : IDisposable
{
    private readonly UdpClient _socket;
    private readonly string _hostName;
    private readonly int _players;
    private readonly int _maxPlayers;
    private readonly bool _passworded;

    public QueryServer(string hostName, int players, int maxPlayers, bool passworded, int port = 0)
    {
        _hostName = hostName;
        _players = players;
        _maxPlayers = maxPlayers;
        _passworded = passworded;
        _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
    }

    public int Port => ((IPEndPoint)_socket.Client.LocalEndPoint!).Port;

    public void Start() => _ = Task.Run(AnswerAsync);

    public void Dispose() => _socket.Dispose();

    private async Task AnswerAsync()
    {
        while (true)
        {
            UdpReceiveResult packet;
            try
            {
                packet = await _socket.ReceiveAsync();
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }
            var request = packet.Buffer;
            if (request.Length < 11 || Encoding.ASCII.GetString(request, 0, 4) != "SAMP" || request[10] != 'i')
            {
                continue;
            }
            // The request's 11 bytes, then password flag, players, max players and three
            // length-prefixed strings: host name, game mode, language.
            using var reply = new MemoryStream();
            using var writer = new BinaryWriter(reply);
            writer.Write(request, 0, 11);
            writer.Write((byte)(_passworded ? 1 : 0));
            writer.Write((ushort)_players);
            writer.Write((ushort)_maxPlayers);
            foreach (var text in new[] { _hostName, "Roleplay", "English" })
            {
                var bytes = Encoding.Latin1.GetBytes(text);
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
            writer.Flush();
            await _socket.SendAsync(reply.ToArray(), packet.RemoteEndPoint);
        }
    }
}
