/*
 * Measures a game server's players online, capacity and response time with a raw TCP status ping.
 * CheckAsync builds a handshake and a status request from WriteInt's variable-length integers,
 * then reads the reply's length, packet id and JSON body through ReadInt. One 4.5-second limit
 * covers the whole exchange.
 */
namespace Lorlelio;

/// <summary>Текущий обмен Minecraft List Ping без запуска клиента.</summary>
internal record Online(int Players, int Capacity, long Ms)
{
    /// <summary>
    /// Writes seven bits per byte, low bits first, and sets the high bit while more bytes follow,
    /// so 300 becomes 0xAC then 0x02.
    /// </summary>
    static void WriteInt(Stream stream, int n)
    {
        for (; n > 127; n >>= 7) stream.WriteByte((byte)(n | 128));
        stream.WriteByte((byte)n);
    }

    /// <summary>
    /// Reverses WriteInt using at most four bytes (28 bits): 0xAC then 0x02 gives 44 + (2 &lt;&lt;
    /// 7) = 300, and a fourth byte that still has its high bit set throws.
    /// </summary>
    static async Task<int> ReadInt(Stream stream, CancellationToken ct)
    {
        var b = new byte[1];
        var value = 0;
        for (var i = 0; i < 4; i++)
        {
            await stream.ReadExactlyAsync(b, ct);
            value |= (b[0] & 127) << (7 * i);
            if (b[0] < 128) return value;
        }
        throw new InvalidDataException();
    }

    public static async Task<Online> CheckAsync(string server, CancellationToken stop)
    {
        // Uri разделит host:port и вернет безопасное для DNS имя.
        var address = new Uri("http://" + Settings.ServerAddress(server));
        // Linking means either the caller's stop or the timeout aborts the connect, the write and
        // every read.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
        timeout.CancelAfter(4500);
        var token = timeout.Token;
        using var client = new System.Net.Sockets.TcpClient { NoDelay = true };
        await client.ConnectAsync(address.DnsSafeHost, address.Port, token);
        using var stream = client.GetStream();
        using var hello = new MemoryStream();
        WriteInt(hello, 0);
        WriteInt(hello, 763);
        var host = System.Text.Encoding.UTF8.GetBytes(address.DnsSafeHost);
        WriteInt(hello, host.Length);
        hello.Write(host);
        // The port goes out big-endian in two bytes, e.g. 25565 as 0x63, 0xDD.
        hello.WriteByte((byte)(address.Port >> 8));
        hello.WriteByte((byte)address.Port);
        WriteInt(hello, 1);
        using var request = new MemoryStream();
        WriteInt(request, (int)hello.Length);
        hello.WriteTo(request);
        // The two bytes after the length-prefixed handshake form a one-byte packet whose id is 0.
        request.WriteByte(1);
        request.WriteByte(0);
        // The clock starts just before sending and the result is floored at 1 ms.
        var then = Environment.TickCount64;
        await stream.WriteAsync(request.ToArray(), token);

        var packet = await ReadInt(stream, token);
        if (packet < 3 || packet > 1 << 19 || await ReadInt(stream, token) != 0) throw new InvalidDataException();
        var length = await ReadInt(stream, token);
        // The string plus its own prefix and the id byte must fit in the packet, so a packet of
        // 100 allows at most 98 bytes.
        if (length <= 0 || length > packet - 2) throw new InvalidDataException();
        var response = new byte[length];
        await stream.ReadExactlyAsync(response, token);
        using var data = System.Text.Json.JsonDocument.Parse(response);
        var players = data.RootElement.GetProperty("players");
        return new(players.GetProperty("online").GetInt32(), players.GetProperty("max").GetInt32(),
            Math.Max(1, Environment.TickCount64 - then));
    }
}
