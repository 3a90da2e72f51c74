// Stand-in for the live-sharing relay (README, "Stand-ins"): rooms, participants and web viewers kept in memory,
// one ShareServerDocument per room as the authority for its text. Speaks the JSON messages ShareSession sends.
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using ElriTra.Share;

namespace ShareRelay;

/// <summary>One WebSocket connection. Messages leave through an outbox in the order they were produced.</summary>
internal sealed class Peer(WebSocket socket)
{
    private readonly Channel<string> outbox = Channel.CreateUnbounded<string>();
    public Room? Room;
    public Member? Member;

    public void Send(JsonObject message) => outbox.Writer.TryWrite(message.ToJsonString());

    /// <summary>Sends what is queued, then closes the connection.</summary>
    public void Close() => outbox.Writer.TryComplete();

    public async Task PumpAsync()
    {
        try
        {
            await foreach (string json in outbox.Reader.ReadAllAsync())
                await socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
    }
}

internal sealed class Member(string id, string client, int color)
{
    public readonly string Id = id, Client = client;
    public readonly int Color = color;
    public string Name = "";
    public bool Owner;
    public Peer? Peer;                      // null while disconnected
    public DateTime AwaySince;
    public List<(int From, int To)>? Selection;
    public int SelectionRevision;
}

internal sealed class Room(string number, string? pin, string title, string language, string text)
{
    public readonly string Number = number, Title = title, OwnerToken = Guid.NewGuid().ToString("N");
    public readonly string? Pin = pin;
    public string Language = language;
    public readonly ShareServerDocument Document = new(text);
    public readonly List<Member> Members = [];
    public readonly Dictionary<string, string> Ids = [];    // client key → participant id, for good
    public bool WebAllowed;
    public string? WebKey;
    public readonly List<Channel<string>> Viewers = [];     // open browser views, each fed the current text
}

internal static class Relay
{
    private const int MaxLength = 5_000_000, MaxMembers = 20, MaxRooms = 1000;
    /// <summary>As long as a client keeps trying to reconnect.</summary>
    private static readonly TimeSpan AwayLimit = TimeSpan.FromMinutes(2);
    public static readonly object Gate = new();
    public static readonly Dictionary<string, Room> Rooms = [];

    public static void Handle(Peer peer, string json)
    {
        lock (Gate)
        {
            try
            {
                JsonObject message = JsonNode.Parse(json)!.AsObject();
                string? type = (string?)message["type"];
                if (peer.Room is not { } room || peer.Member is not { } member)
                {
                    if (type == "create") Create(peer, message);
                    else if (type == "join") Join(peer, message);
                    return;
                }
                switch (type)
                {
                    case "op": Op(room, member, peer, message); break;
                    case "sel": Select(room, member, message); break;
                    case "lang":
                        room.Language = (string?)message["language"] ?? room.Language;
                        Broadcast(room, new JsonObject { ["type"] = "language", ["language"] = room.Language }, member);
                        break;
                    case "web": Web(room, member, peer, message); break;
                    case "end":
                        if ((string?)message["ownerToken"] == room.OwnerToken) End(room, "owner");
                        else peer.Send(Error("not-owner"));
                        break;
                    case "leave":
                        Remove(room, member);
                        peer.Room = null;
                        peer.Member = null;
                        peer.Close();
                        break;
                }
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException or NullReferenceException)
            {
                // A malformed message is dropped.
            }
        }
    }

    private static void Create(Peer peer, JsonObject m)
    {
        string? number = (string?)m["room"], pin = (string?)m["pin"], key = (string?)m["webKey"];
        string text = (string?)m["text"] ?? "";
        string? error = number is not null && !IsDigits(number) ? "bad-room"
            : pin is not null && !IsDigits(pin) ? "bad-pin"
            : key is not null && !IsDigits(key) ? "bad-key"
            : number is { Length: < 9 } && pin is null ? "pin-required"
            : number is not null && Rooms.ContainsKey(number) ? "room-taken"
            : text.Length > MaxLength ? "too-large"
            : Rooms.Count >= MaxRooms ? "busy" : null;
        if (error is not null) { Fail(peer, error); return; }
        while (number is null || Rooms.ContainsKey(number))
            number = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(CultureInfo.InvariantCulture);
        Room room = new(number, pin, (string?)m["title"] ?? "", (string?)m["language"] ?? "Text", text);
        if ((bool?)m["web"] == true) { room.WebAllowed = true; room.WebKey = key ?? NewKey(); }
        Rooms[number] = room;
        Member member = Enter(room, peer, m, owner: true);
        peer.Send(new JsonObject
        {
            ["type"] = "created", ["room"] = number, ["ownerToken"] = room.OwnerToken,
            ["rev"] = room.Document.Revision, ["id"] = member.Id, ["color"] = member.Color,
        });
        Presence(room);
        Viewers(room);
    }

    private static void Join(Peer peer, JsonObject m)
    {
        string number = (string?)m["room"] ?? "";
        if (!IsDigits(number)) { Fail(peer, "bad-room"); return; }
        Rooms.TryGetValue(number, out Room? room);
        bool owner = room is not null && (string?)m["ownerToken"] == room.OwnerToken;
        // A wrong or missing PIN looks just like a number nobody shares.
        if (room is null || !owner && room.Pin is not null && (string?)m["pin"] != room.Pin) { Fail(peer, "room-not-found"); return; }
        if (room.Members.Count >= MaxMembers && !room.Members.Exists(x => x.Client == (string?)m["client"])) { Fail(peer, "room-full"); return; }
        Member member = Enter(room, peer, m, owner);
        JsonObject reply = new()
        {
            ["type"] = "joined", ["room"] = number, ["rev"] = room.Document.Revision, ["id"] = member.Id,
            ["color"] = member.Color, ["owner"] = member.Owner, ["title"] = room.Title, ["language"] = room.Language,
        };
        // Catch-up: the operations since the client's revision, or the full text when there is none or it is too old.
        List<ShareServerDocument.Entry>? since = m["rev"] is null ? null : room.Document.Since((int)m["rev"]!);
        if (since is null) reply["text"] = room.Document.Text;
        else reply["ops"] = new JsonArray(since.Select(e => (JsonNode)new JsonObject
        {
            ["rev"] = e.Revision, ["id"] = e.Client, ["seq"] = e.Sequence, ["ops"] = Ops(e.Operation),
        }).ToArray());
        peer.Send(reply);
        Presence(room);
        Viewers(room, member);
        foreach (Member other in room.Members)
            if (other != member && other.Peer is not null && SelectionMessage(room, other) is { } selection) peer.Send(selection);
    }

    /// <summary>Adds the client to the room, or gives its participant (same client key, same id and colour) the new connection.</summary>
    private static Member Enter(Room room, Peer peer, JsonObject m, bool owner)
    {
        string client = (string?)m["client"] ?? Guid.NewGuid().ToString("N");
        Member? member = room.Members.Find(x => x.Client == client);
        if (member is null)
        {
            if (!room.Ids.TryGetValue(client, out string? id))
                room.Ids[client] = id = (room.Ids.Count + 1).ToString(CultureInfo.InvariantCulture);
            member = new Member(id, client, int.Parse(id, CultureInfo.InvariantCulture) - 1);
            room.Members.Add(member);
        }
        member.Name = (string?)m["name"] ?? "";
        member.Owner |= owner;
        if (member.Peer is { } old && old != peer) { old.Room = null; old.Member = null; old.Close(); }
        member.Peer = peer;
        peer.Room = room;
        peer.Member = member;
        return member;
    }

    private static void Op(Room room, Member member, Peer peer, JsonObject m)
    {
        int seq = (int)m["seq"]!;
        TextOperation? operation = null;
        try
        {
            if (m["ops"] is JsonArray items)
                operation = TextOperation.FromComponents(items.Select(c => c!.GetValueKind() == System.Text.Json.JsonValueKind.String ? (object)c.GetValue<string>() : c.GetValue<long>()));
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException) { }
        ShareServerDocument.Entry? entry = null;
        ShareServerDocument.Outcome outcome = operation is null ? ShareServerDocument.Outcome.Rejected
            : room.Document.Receive((int)m["rev"]!, operation, member.Id, seq, MaxLength, out entry);
        if (outcome == ShareServerDocument.Outcome.Applied)
        {
            peer.Send(new JsonObject { ["type"] = "ack", ["seq"] = seq, ["rev"] = entry!.Revision });
            Broadcast(room, new JsonObject { ["type"] = "op", ["rev"] = entry.Revision, ["id"] = member.Id, ["seq"] = seq, ["ops"] = Ops(entry.Operation) }, member);
            foreach (Channel<string> viewer in room.Viewers) viewer.Writer.TryWrite(room.Document.Text);
        }
        else if (outcome == ShareServerDocument.Outcome.Rejected)
        {
            peer.Send(new JsonObject { ["type"] = "reset", ["rev"] = room.Document.Revision, ["text"] = room.Document.Text });
            if (operation is not null && room.Document.Length + operation.TargetLength - operation.BaseLength > MaxLength)
                peer.Send(Error("too-large"));
        }
        // A duplicate (a retransmit already applied) needs no answer: the client learns of it in its catch-up.
    }

    private static void Select(Room room, Member member, JsonObject m)
    {
        int rev = (int?)m["rev"] ?? room.Document.Revision;
        member.Selection = [];
        member.SelectionRevision = room.Document.Revision;
        foreach (JsonArray range in (m["ranges"] as JsonArray ?? []).OfType<JsonArray>().Where(r => r.Count == 2))
        {
            int from = room.Document.TransformIndex(rev, (int)range[0]!), to = room.Document.TransformIndex(rev, (int)range[1]!);
            if (from >= 0 && to >= 0) member.Selection.Add((from, to));
        }
        Broadcast(room, SelectionMessage(room, member)!, member);
    }

    /// <summary>The participant's last selection, moved to the current revision.</summary>
    private static JsonObject? SelectionMessage(Room room, Member member)
    {
        if (member.Selection is null) return null;
        JsonArray ranges = [];
        foreach ((int from, int to) in member.Selection)
        {
            int a = room.Document.TransformIndex(member.SelectionRevision, from), b = room.Document.TransformIndex(member.SelectionRevision, to);
            if (a >= 0 && b >= 0) ranges.Add(new JsonArray(a, b));
        }
        return new JsonObject { ["type"] = "sel", ["id"] = member.Id, ["ranges"] = ranges };
    }

    private static void Web(Room room, Member member, Peer peer, JsonObject m)
    {
        if (!member.Owner) { peer.Send(Error("not-owner")); return; }
        bool allow = (bool?)m["allow"] ?? false;
        string? key = (string?)m["key"];
        if (allow && key is not null && !IsDigits(key)) { peer.Send(Error("bad-key")); return; }
        string? newKey = allow ? key ?? room.WebKey ?? NewKey() : null;
        // Shutting the view sends every open browser view away; a new code only locks out old links.
        if (!allow) CloseViewers(room);
        room.WebAllowed = allow;
        room.WebKey = newKey;
        Viewers(room);
    }

    /// <summary>Title and text of a room that shows itself to browsers under that key.</summary>
    public static bool Shown(string number, string key, out string title, out string text)
    {
        lock (Gate)
        {
            bool shown = Rooms.TryGetValue(number, out Room? room) && room.WebAllowed && key == room.WebKey;
            (title, text) = shown ? (room!.Title, room.Document.Text) : ("", "");
            return shown;
        }
    }

    /// <summary>Registers an open browser view of the room; null when the room does not show itself under that key.</summary>
    public static Channel<string>? Watch(string number, string key, out Room? room)
    {
        lock (Gate)
        {
            if (!Rooms.TryGetValue(number, out room) || !room.WebAllowed || key != room.WebKey) return null;
            Channel<string> viewer = Channel.CreateUnbounded<string>();
            viewer.Writer.TryWrite(room.Document.Text);
            room.Viewers.Add(viewer);
            Viewers(room);
            return viewer;
        }
    }

    public static void Unwatch(Room room, Channel<string> viewer)
    {
        lock (Gate)
        {
            if (room.Viewers.Remove(viewer) && Rooms.GetValueOrDefault(room.Number) == room) Viewers(room);
        }
    }

    /// <summary>The connection dropped without "leave": the participant shows offline; away too long, it is removed,
    /// and an owner away too long ends the room.</summary>
    public static void Disconnected(Peer peer)
    {
        lock (Gate)
        {
            if (peer.Room is not { } room || peer.Member is not { } member || member.Peer != peer) return;
            member.Peer = null;
            DateTime since = member.AwaySince = DateTime.UtcNow;
            Presence(room);
            _ = Task.Delay(AwayLimit).ContinueWith(_ =>
            {
                lock (Gate)
                {
                    if (Rooms.GetValueOrDefault(room.Number) != room || member.Peer is not null || member.AwaySince != since) return;
                    if (member.Owner) End(room, "owner-gone");
                    else Remove(room, member);
                }
            });
        }
    }

    private static void Remove(Room room, Member member)
    {
        room.Members.Remove(member);
        room.Document.Forget(member.Id);
        if (room.Members.Count > 0) Presence(room);
        else { Rooms.Remove(room.Number); CloseViewers(room); }
    }

    private static void End(Room room, string reason)
    {
        Rooms.Remove(room.Number);
        foreach (Member member in room.Members)
        {
            if (member.Peer is not { } peer) continue;
            peer.Send(new JsonObject { ["type"] = "ended", ["reason"] = reason });
            peer.Room = null;
            peer.Member = null;
            peer.Close();
        }
        CloseViewers(room);
    }

    private static void CloseViewers(Room room)
    {
        foreach (Channel<string> viewer in room.Viewers) viewer.Writer.TryComplete();
        room.Viewers.Clear();
    }

    private static void Presence(Room room) => Broadcast(room, new JsonObject
    {
        ["type"] = "presence",
        ["participants"] = new JsonArray(room.Members.Select(p => (JsonNode)new JsonObject
        {
            ["id"] = p.Id, ["name"] = p.Name, ["color"] = p.Color, ["owner"] = p.Owner, ["online"] = p.Peer is not null,
        }).ToArray()),
    });

    /// <summary>Whether web viewers may read along and how many do; the key only to owners.</summary>
    private static void Viewers(Room room, Member? only = null)
    {
        foreach (Member member in room.Members)
        {
            if (member.Peer is null || only is not null && member != only) continue;
            JsonObject message = new() { ["type"] = "viewers", ["allowed"] = room.WebAllowed, ["count"] = room.Viewers.Count };
            if (member.Owner && room.WebKey is not null) message["key"] = room.WebKey;
            member.Peer.Send(message);
        }
    }

    private static void Broadcast(Room room, JsonObject message, Member? except = null)
    {
        foreach (Member member in room.Members)
            if (member != except) member.Peer?.Send(message);
    }

    private static void Fail(Peer peer, string code)
    {
        peer.Send(Error(code));
        peer.Close();
    }

    private static JsonObject Error(string code) => new() { ["type"] = "error", ["code"] = code };

    private static JsonArray Ops(TextOperation operation) =>
        new(operation.Components.Select(c => c is string text ? JsonValue.Create(text) : (JsonNode)JsonValue.Create((int)c!)).ToArray());

    /// <summary>Room numbers, PINs and viewer codes: 4 to 12 ASCII digits.</summary>
    private static bool IsDigits(string value) => value.Length is >= 4 and <= 12 && value.All(char.IsAsciiDigit);

    private static string NewKey() => RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString(CultureInfo.InvariantCulture);
}
