/*
 * Checks ServerQueryService.QueryAsync against a ServerStub QueryServer and against a raw UDP
 * socket that the test answers by hand. A full reply fills every status field, including a
 * non-ASCII host name. A truncated reply or silence gives an offline status, and an
 * already-cancelled token surfaces as OperationCanceledException.
 */
using System.Net;
using System.Net.Sockets;
using ServerStub;
using ZenviVo.Services;

namespace ZenviVo.Tests;

public class ServerQueryTests
{
    [Fact]
    public async Task QueryAsync_reads_the_servers_status()
    {
        // The ñ checks that a non-ASCII host name survives the server's encoding and the client's
        // decoding.
        using var server = new QueryServer("Vice City Roleplay ñ", players: 37, maxPlayers: 200, passworded: true);
        server.Start();

        var status = await ServerQueryService.QueryAsync("localhost", server.Port);
        Assert.True(status.Online);
        Assert.True(status.Passworded);
        Assert.Equal(37, status.Players);
        Assert.Equal(200, status.MaxPlayers);
        Assert.Equal("Vice City Roleplay ñ", status.HostName);
        // The ping is measured locally, so only a loose range is checked.
        Assert.InRange(status.PingMs, 0, 2000);
    }

    [Fact]
    public async Task QueryAsync_is_offline_when_nothing_answers_or_the_reply_is_short_and_stops_when_cancelled()
    {
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)socket.Client.LocalEndPoint!).Port;

        // The query starts before the socket reads, so its request is already in flight. The reply
        // echoes the request and then adds three bytes, too few to hold a status.
        var query = ServerQueryService.QueryAsync("127.0.0.1", port);
        var request = await socket.ReceiveAsync();
        byte[] shortReply = [.. request.Buffer, 0, 5, 0];
        await socket.SendAsync(shortReply, request.RemoteEndPoint);
        Assert.False((await query).Online);

        // The socket stays open and silent.
        Assert.False((await ServerQueryService.QueryAsync("127.0.0.1", port)).Online);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => ServerQueryService.QueryAsync("127.0.0.1", port, new CancellationToken(canceled: true)));
    }
}
