// Part of the MongoDB stand-in (see Program.cs): the wire protocol and the commands.
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoStandIn;

/// <summary>
/// Accepts driver connections on a loopback port and answers each command from the store.
/// </summary>
public sealed class Server(IPAddress address, int port)
{
    private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
    private readonly TcpListener _listener = new(address, port);
    private readonly Store _store = new();
    private int _requestId, _connectionId;

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public void Stop() => _listener.Stop();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = ServeAsync(client, Interlocked.Increment(ref _connectionId));
        }
    }

    private async Task ServeAsync(TcpClient client, int connectionId)
    {
        using var connection = client;
        var stream = client.GetStream();
        var header = new byte[16];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                var body = new byte[BitConverter.ToInt32(header, 0) - 16];
                await stream.ReadExactlyAsync(body);
                var requestId = BitConverter.ToInt32(header, 4);
                var reply = BitConverter.ToInt32(header, 12) switch
                {
                    OpQuery => Reply(OpReply, requestId, [.. new byte[20]], Run(ReadQuery(body), connectionId)),
                    OpMsg => Reply(OpMsg, requestId, [0, 0, 0, 0, 0], Run(ReadMessage(body), connectionId)),
                    var opCode => throw new NotSupportedException($"opCode {opCode}")
                };
                await stream.WriteAsync(reply);
            }
        }
        catch (Exception e) when (e is EndOfStreamException or IOException or ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// OP_QUERY: flags, "db.$cmd", skip, return count, then the command.
    /// </summary>
    private static BsonDocument ReadQuery(byte[] body)
    {
        var end = Array.IndexOf(body, (byte)0, 4);
        var command = ReadDocument(body, end + 9);
        command["$db"] = Encoding.UTF8.GetString(body, 4, end - 4).Split('.')[0];
        return command;
    }

    /// <summary>
    /// OP_MSG: flags, then a body section (kind 0) and document sequences (kind 1) that join it
    /// as arrays.
    /// </summary>
    private static BsonDocument ReadMessage(byte[] body)
    {
        var command = new BsonDocument();
        var end = (BitConverter.ToInt32(body, 0) & 1) == 1 ? body.Length - 4 : body.Length;
        for (var offset = 4; offset < end;)
        {
            if (body[offset++] == 0)
            {
                var document = ReadDocument(body, offset);
                command.Merge(document);
                offset += BitConverter.ToInt32(body, offset);
                continue;
            }
            var sectionEnd = offset + BitConverter.ToInt32(body, offset);
            var nameEnd = Array.IndexOf(body, (byte)0, offset + 4);
            var documents = new BsonArray();
            for (var at = nameEnd + 1; at < sectionEnd; at += BitConverter.ToInt32(body, at))
                documents.Add(ReadDocument(body, at));
            command[Encoding.UTF8.GetString(body, offset + 4, nameEnd - offset - 4)] = documents;
            offset = sectionEnd;
        }
        return command;
    }

    private static BsonDocument ReadDocument(byte[] body, int offset) =>
        BsonSerializer.Deserialize<BsonDocument>(body.AsSpan(offset, BitConverter.ToInt32(body, offset)).ToArray());

    private byte[] Reply(int opCode, int responseTo, byte[] prefix, BsonDocument document)
    {
        var bytes = document.ToBson();
        using var output = new MemoryStream();
        output.Write(BitConverter.GetBytes(16 + prefix.Length + bytes.Length));
        output.Write(BitConverter.GetBytes(Interlocked.Increment(ref _requestId)));
        output.Write(BitConverter.GetBytes(responseTo));
        output.Write(BitConverter.GetBytes(opCode));
        if (opCode == OpReply)
            BitConverter.GetBytes(1).CopyTo(prefix, 16);
        output.Write(prefix);
        output.Write(bytes);
        return output.ToArray();
    }

    private BsonDocument Run(BsonDocument command, int connectionId)
    {
        var name = command.GetElement(0).Name;
        var database = command["$db"].AsString;
        try
        {
            return name switch
            {
                "hello" or "isMaster" or "ismaster" => Hello(connectionId),
                "ping" or "endSessions" => Ok(),
                "insert" => Ok(_store.Insert(database, command[0].AsString, command["documents"].AsBsonArray)),
                "update" => _store.Update(database, command[0].AsString, command["updates"].AsBsonArray),
                "delete" => Ok(_store.Delete(database, command[0].AsString, command["deletes"].AsBsonArray)),
                "find" => Cursor(database, command[0].AsString, _store.Find(database, command[0].AsString,
                    command.GetValue("filter", new BsonDocument()).AsBsonDocument,
                    command.GetValue("skip", 0).ToInt32(), Math.Abs(command.GetValue("limit", 0).ToInt32()))),
                "aggregate" => Cursor(database, command[0].AsString, _store.Aggregate(database, command[0].AsString, command["pipeline"].AsBsonArray)),
                "killCursors" => new BsonDocument { { "cursorsKilled", command["cursors"] }, { "cursorsNotFound", new BsonArray() }, { "ok", 1.0 } },
                _ => Error(59, "CommandNotFound", $"no such command: '{name}'")
            };
        }
        catch (Exception e) when (e is NotSupportedException or InvalidCastException or KeyNotFoundException or ArgumentException)
        {
            // Any of these failures comes back as BadValue with code 2, whereas a real server
            // reports a code suited to the particular failure.
            return Error(2, "BadValue", e.Message);
        }
    }

    /// <summary>
    /// Always reports fixed values as a writable primary with wire versions 0 to 21, whereas a real
    /// server reports its own role, limits and versions.
    /// </summary>
    private static BsonDocument Hello(int connectionId) => new()
    {
        { "helloOk", true },
        { "isWritablePrimary", true },
        { "ismaster", true },
        { "maxBsonObjectSize", 16 * 1024 * 1024 },
        { "maxMessageSizeBytes", 48_000_000 },
        { "maxWriteBatchSize", 100_000 },
        { "localTime", DateTime.UtcNow },
        { "logicalSessionTimeoutMinutes", 30 },
        { "connectionId", connectionId },
        { "minWireVersion", 0 },
        { "maxWireVersion", 21 },
        { "readOnly", false },
        { "ok", 1.0 }
    };

    private static BsonDocument Ok(long n = 0) => new() { { "n", (int)n }, { "ok", 1.0 } };

    /// <summary>
    /// Every result goes back whole in firstBatch with cursor id 0, so the driver never sends
    /// getMore; a real server can return a live cursor and send further batches for large results.
    /// </summary>
    private static BsonDocument Cursor(string database, string collection, List<BsonDocument> documents) => new()
    {
        { "cursor", new BsonDocument { { "firstBatch", new BsonArray(documents) }, { "id", 0L }, { "ns", $"{database}.{collection}" } } },
        { "ok", 1.0 }
    };

    private static BsonDocument Error(int code, string codeName, string message) => new()
    {
        { "ok", 0.0 }, { "errmsg", message }, { "code", code }, { "codeName", codeName }
    };
}
