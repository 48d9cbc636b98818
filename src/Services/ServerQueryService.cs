using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ZenviVo.Models;

namespace ZenviVo.Services;

/// <summary>
/// Asks the game server for its status over the SA-MP query protocol (UDP, on the game port),
/// which SA-MP and open.mp servers both answer.
/// </summary>
public static class ServerQueryService
{
    private const int Attempts = 3;
    private static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The server's status; Online is false when it did not answer or answered something that is
    /// not a status reply. Only a cancelled token throws.
    /// </summary>
    public static async Task<ServerStatus> QueryAsync(string host, int port, CancellationToken cancellationToken = default)
    {
        if (await ResolveIPv4Async(host, cancellationToken) is not { } address)
        {
            return new ServerStatus();
        }

        // "SAMP", the server's IPv4 address, its port (little-endian) and the opcode 'i' (information).
        var request = new byte[11];
        Encoding.ASCII.GetBytes("SAMP", request);
        address.GetAddressBytes().CopyTo(request, 4);
        BinaryPrimitives.WriteUInt16LittleEndian(request.AsSpan(8), (ushort)port);
        request[10] = (byte)'i';

        var endpoint = new IPEndPoint(address, port);
        using var client = new UdpClient(AddressFamily.InterNetwork);
        for (var attempt = 0; attempt < Attempts; attempt++)
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(AttemptTimeout);
            try
            {
                var stopwatch = Stopwatch.StartNew();
                await client.SendAsync(request, endpoint, timeoutCts.Token);
                var reply = await client.ReceiveAsync(timeoutCts.Token);
                return reply.RemoteEndPoint.Equals(endpoint)
                    ? ParseReply(reply.Buffer, request, stopwatch.ElapsedMilliseconds)
                    : new ServerStatus();
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // No answer within this attempt.
            }
            catch (SocketException)
            {
                // Windows reports an ICMP "port unreachable" from an earlier send here.
            }
        }
        return new ServerStatus();
    }

    // The reply repeats the 11 request bytes, then: password flag (1 byte), players and max players
    // (2 bytes each, little-endian), then host name, game mode and language, each a 4-byte
    // little-endian length and that many bytes.
    private static ServerStatus ParseReply(byte[] reply, byte[] request, long pingMs)
    {
        var offline = new ServerStatus();
        if (reply.Length < 16 || !reply.AsSpan(0, 11).SequenceEqual(request))
        {
            return offline;
        }
        var offset = 16;
        var strings = new string[3];
        for (var i = 0; i < strings.Length; i++)
        {
            if (reply.Length - offset < 4)
            {
                return offline;
            }
            var length = BinaryPrimitives.ReadUInt32LittleEndian(reply.AsSpan(offset));
            offset += 4;
            if (length > (uint)(reply.Length - offset))
            {
                return offline;
            }
            strings[i] = Encoding.Latin1.GetString(reply, offset, (int)length);
            offset += (int)length;
        }
        return new ServerStatus
        {
            Online = true,
            Passworded = reply[11] != 0,
            Players = BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(12)),
            MaxPlayers = BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(14)),
            HostName = strings[0],
            PingMs = pingMs
        };
    }

    /// <summary>
    /// The host's IPv4 address: the host itself when it is one, else the first the DNS gives; null
    /// when it does not resolve.
    /// </summary>
    internal static async Task<IPAddress?> ResolveIPv4Async(string host, CancellationToken cancellationToken)
    {
        if (IPAddress.TryParse(host, out var address) && address.AddressFamily == AddressFamily.InterNetwork)
        {
            return address;
        }
        try
        {
            return (await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, cancellationToken)).FirstOrDefault();
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            return null;
        }
    }
}
