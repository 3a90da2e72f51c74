using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;

namespace ElriTra.Share;

/// <summary>
/// One editing session on a shared document: the WebSocket connection, the operational transformation
/// (what another participant already did is a concurrent change on top of your unsent characters) and the
/// rendering of remote cursors.
///
/// WebSocket reference: https://learn.microsoft.com/dotnet/api/system.net.websockets.clientwebsocket
/// </summary>
internal sealed class ShareSession
{
    /// <summary>The default relay. Overridable with the ELRITRA_SHARE_URL environment variable – used by
    /// the protocol tests and for running your own server.</summary>
    internal const string DefaultEndpoint = "wss://relay.example/ElriTra/ShareDoc.ashx";

    private readonly Uri endpoint;
    private bool holdMessages;
    private ClientWebSocket? socket;
    private CancellationTokenSource? socketStop;
    private Task? receiving;
    private TaskCompletionSource<JsonObject>? handshake;
    private TextEditor? editor;
    private RemoteCursorRenderer? cursors;
    private string? ownerToken;
    private string? pin;
    private bool finished;
    private bool applyingRemote;
    private bool suppressUndo;
    private bool selectionPending;
    private bool reconnecting;
    private bool forceFullText;
    private DateTime? disconnectedSince;
    private int revision;
    private TextOperation? outstanding;
    private int outstandingSeq;
    private ClientWebSocket? outstandingSentOn;
    private TextOperation? buffer;

    /// <summary>Own numbers need at least MinRoomDigits digits; below MinUnprotectedRoomDigits the server
    /// demands a PIN. Up to MaxRoomDigits digits are accepted.</summary>
    internal const int MinRoomDigits = 4;
    internal const int MaxRoomDigits = 12;
    internal const int MinUnprotectedRoomDigits = 9;
    /// <summary>PINs and viewer codes: MinSecretDigits to MaxSecretDigits digits.</summary>
    internal const int MinSecretDigits = 4;
    internal const int MaxSecretDigits = 12;
    private readonly string clientKey = Guid.NewGuid().ToString("N");

    /// <summary>The relay address. ELRITRA_SHARE_URL takes precedence – that is how the protocol tests
    /// and your own servers point the app somewhere else.</summary>
    internal static Uri Endpoint
    {
        get
        {
            string? configured = Environment.GetEnvironmentVariable("ELRITRA_SHARE_URL");
            // An empty variable counts as unset.
            return new Uri(configured is { Length: > 0 } ? configured : DefaultEndpoint);
        }
    }
    private readonly SemaphoreSlim sendLock = new(1, 1);
    private readonly DispatcherTimer pingTimer = new() { Interval = TimeSpan.FromSeconds(20) };
    private readonly DispatcherTimer selectionTimer = new() { Interval = TimeSpan.FromMilliseconds(80) };
    private readonly ShareUndo undo = new();

    // JSON objects received before the message loop is running; handled in order once the session exists.
    private readonly List<JsonObject> beforeAttach = [];

    // Messages held while a reconnect is bringing the session up to date, so no change can slip in between.
    private readonly List<JsonObject> held = [];
    private int nextSeq = 1;

    internal sealed record JoinResult(ShareSession Session, string Text, string Title, string Language);

    private ShareSession(Uri endpoint, string name)
    {
        this.endpoint = endpoint;
        Name = name;
        pingTimer.Tick += (_, _) => Send(new JsonObject { ["type"] = "ping" });
        selectionTimer.Tick += (_, _) => { selectionTimer.Stop(); SendSelection(); };
    }

    public string RoomId { get; private set; } = "";

    /// <summary>The display name this participant shows to the others.</summary>
    public string Name { get; }
    public string MyId { get; private set; } = "";
    public int MyColor { get; private set; }
    public bool IsOwner { get; private set; }
    public IReadOnlyList<ShareParticipant> Participants { get; private set; } = [];
    public bool IsConnected => socket?.State == WebSocketState.Open && !reconnecting;
    public bool IsFinished => finished;

    /// <summary>Filled in by the server's "viewers" message; the key is only on the owner's screen, where it
    /// is already built into ViewerLink.</summary>
    public bool WebViewersAllowed { get; private set; }
    public int WebViewerCount { get; private set; }
    public string? WebViewerKey { get; private set; }

    /// <summary>The PIN this session connected with.</summary>
    public string? Pin => pin;

    /// <summary>The web page where viewers read along: ViewDoc.aspx next to the relay, with the number and,
    /// if set, the viewer key.</summary>
    internal Uri ViewerLink => new UriBuilder(endpoint)
    {
        Scheme = endpoint.Scheme == Uri.UriSchemeWss ? "https" : "http",
        Path = endpoint.AbsolutePath[..(endpoint.AbsolutePath.LastIndexOf('/') + 1)] + "ViewDoc.aspx",
        Query = "nr=" + RoomId + (WebViewerKey is null ? "" : "&k=" + WebViewerKey),
    }.Uri;

    internal static string FormatViewKey(string key) => FormatRoom(key);

    /// <summary>The ASCII digits of what was typed, e.g. to count a PIN without its spaces.</summary>
    internal static List<char> Digits(string? text) => [.. (text ?? "").Where(char.IsAsciiDigit)];

    public event Action? Changed;
    public event Action<string>? Ended;

    /// <summary>Another participant switched the syntax highlighting; the argument is AvaloniaEdit's name for it.</summary>
    public event Action<string>? LanguageChanged;

    /// <summary>Something that is not the connection breaking for good – shown as a status line in the panel.</summary>
    public event Action<string>? Notice;

    /// <summary>4 (like MinSecretDigits) to 12 (like MaxSecretDigits) ASCII digits.</summary>
    internal static bool IsPin(string pin) => pin.Length is >= MinSecretDigits and <= MaxSecretDigits && pin.All(char.IsAsciiDigit);
    /// <summary>Normalises the code a viewer typed: returns its digits, or null if there are too few or
    /// something stray is in there. Spaces and dashes are allowed, like in the owner's number.</summary>
    internal static string? NormalizeViewKey(string input)
    {
        string key = new(input.Where(char.IsAsciiDigit).ToArray());
        // Digits are counted with IsAsciiDigit, so other Unicode digits count as stray characters
        // and make the code invalid.
        return key.Length is >= MinSecretDigits and <= MaxSecretDigits && input.All(c => char.IsAsciiDigit(c) || char.IsWhiteSpace(c) || c is '-' or '.') ? key : null;
    }

    /// <summary>A fresh, unguessable share code for the owner to hand out – the view counterpart of what the
    /// owner picks as a PIN for the document itself.</summary>
    internal static string RandomViewKey() => RandomNumberGenerator.GetInt32(100000, 1_000_000).ToString(CultureInfo.InvariantCulture);

    internal static string FormatRoom(string room) =>
        room.Length % 3 == 0 && room.Length > 3 ? string.Join(" ", Enumerable.Range(0, room.Length / 3).Select(i => room.Substring(i * 3, 3))) : room;

    /// <summary>Normalises the number (MinRoomDigits to MaxRoomDigits digits, spaces and dashes allowed).
    /// Returns the plain digits, or null when the input is not a valid number.</summary>
    internal static string? NormalizeRoom(string input)
    {
        // Digits are counted with IsAsciiDigit, so other Unicode digits count as stray characters.
        string digits = new(input.Where(char.IsAsciiDigit).ToArray());
        return digits.Length is >= MinRoomDigits and <= MaxRoomDigits && input.All(c => char.IsAsciiDigit(c) || char.IsWhiteSpace(c) || c is '-' or '.') ? digits : null;
    }

    /// <summary>A fresh, unguessable number of the same shape the server hands out – for the "pick a number"
    /// box in the Share dialog, offering hard-to-guess digits instead of the shortest valid number.</summary>
    internal static string RandomRoom() => RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(CultureInfo.InvariantCulture);

    internal static async Task<ShareSession> CreateAsync(
        TextEditor editor, string name, string title, string language, Uri? endpoint = null, CancellationToken cancellation = default,
        string? room = null, bool allowWebViewers = false, string? pin = null, string? webKey = null)
    {
        ShareSession session = new(endpoint ?? Endpoint, name) { pin = string.IsNullOrEmpty(pin) ? null : pin };
        var message = new JsonObject
        {
            ["type"] = "create", ["name"] = name, ["client"] = session.clientKey,
            ["title"] = title, ["language"] = language, ["text"] = editor.Text,
            ["web"] = allowWebViewers,
        };
        session.WebViewersAllowed = allowWebViewers;
        if (allowWebViewers && webKey is not null) message["webKey"] = webKey;
        if (room is not null) message["room"] = room;                       // without one the relay picks a number
        if (session.pin is not null) message["pin"] = session.pin;          // required for short own numbers
        JsonObject reply = await session.ConnectAsync(message, cancellation);
        session.RoomId = (string)reply["room"]!;
        session.ownerToken = (string?)reply["ownerToken"];
        session.revision = (int)reply["rev"]!;
        session.MyId = (string)reply["id"]!;
        session.MyColor = (int)reply["color"]!;
        session.IsOwner = true;
        session.Attach(editor);
        return session;
    }

    internal static async Task<JoinResult> JoinAsync(string room, string name, Uri? endpoint = null, CancellationToken cancellation = default, string? pin = null)
    {
        ShareSession session = new(endpoint ?? Endpoint, name) { pin = string.IsNullOrEmpty(pin) ? null : pin };
        JsonObject message = new()
        {
            ["type"] = "join", ["room"] = room, ["name"] = name, ["client"] = session.clientKey,
        };
        if (session.pin is not null) message["pin"] = session.pin;
        JsonObject reply = await session.ConnectAsync(message, cancellation);
        session.RoomId = (string)reply["room"]!;
        session.revision = (int)reply["rev"]!;
        session.MyId = (string)reply["id"]!;
        session.MyColor = (int)reply["color"]!;
        session.IsOwner = (bool?)reply["owner"] ?? false;
        return new(session, (string?)reply["text"] ?? "", (string?)reply["title"] ?? "", (string?)reply["language"] ?? "Text");
    }

    internal void Attach(TextEditor target)
    {
        editor = target;
        // A limit of 0 turns off AvaloniaEdit's own undo. It would reverse remote edits too, while
        // ShareUndo only reverses our own. Detach restores the limit.
        target.Document.UndoStack.SizeLimit = 0;
        target.Document.Changed += Document_Changed;
        target.TextArea.SelectionChanged += Selection_Changed;
        target.TextArea.Caret.PositionChanged += Selection_Changed;
        cursors = new RemoteCursorRenderer(target);
        target.TextArea.TextView.BackgroundRenderers.Add(cursors);
        pingTimer.Start();
        // A copy is iterated because Handle could add to beforeAttach again if the editor were
        // still null.
        foreach (JsonObject message in beforeAttach.ToArray()) Handle(message);
        beforeAttach.Clear();
        UpdateCursorNames();
        // The first caret position is announced at once instead of waiting for a selection change.
        SendSelection();
    }

    private void Detach()
    {
        pingTimer.Stop();
        selectionTimer.Stop();
        if (editor is null) return;
        editor.Document.Changed -= Document_Changed;
        editor.TextArea.SelectionChanged -= Selection_Changed;
        editor.TextArea.Caret.PositionChanged -= Selection_Changed;
        if (cursors is not null) { editor.TextArea.TextView.BackgroundRenderers.Remove(cursors); editor.TextArea.TextView.InvalidateLayer(cursors.Layer); }
        // Clearing afterwards removes any history recorded under the shared state, so undo after
        // leaving cannot reach into the session.
        editor.Document.UndoStack.SizeLimit = int.MaxValue;    // AvaloniaEdit's regular limit
        editor.Document.UndoStack.ClearAll();
    }

    // --- Connection -------------------------------------------------------------------------

    private async Task<JsonObject> ConnectAsync(JsonObject hello, CancellationToken cancellation)
    {
        ClientWebSocket ws = new();
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        CancellationTokenSource stop = new();
        try
        {
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                timeout.CancelAfter(HandshakeTimeout);
                try { await ws.ConnectAsync(endpoint, timeout.Token); }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
                { throw new ShareException("Der Server antwortet nicht.", null); }
                catch (WebSocketException ex) { throw new ShareException("Keine Verbindung zum Server: " + (ex.InnerException?.Message ?? ex.Message), null); }
            }
            // Any earlier socket is cut off before the new one becomes current. Its receive loop
            // then posts ConnectionLost, which the ws != socket check ignores.
            socket?.Abort();
            socket = ws;
            socketStop = stop;
            // Continuations run asynchronously so that completing the handshake from Receive on
            // the UI thread does not run the awaiting caller inline inside the message handler.
            handshake = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The receive loop starts before the hello is sent, so the reply cannot arrive while
            // nobody is listening.
            receiving = ReceiveLoopAsync(ws, stop.Token);
            await SendAsync(ws, hello.ToJsonString());
            using CancellationTokenRegistration registration = cancellation.Register(() => handshake.TrySetCanceled());
            // The timeout applies to the reply separately from the connect timeout, so in the
            // worst case the wait is about 20 s plus 20 s. A TimeoutException is turned into a
            // ShareException below.
            return await handshake.Task.WaitAsync(HandshakeTimeout, cancellation);
        }
        catch (TimeoutException) { Abort(ws, stop); throw new ShareException("Der Server antwortet nicht.", null); }
        catch { Abort(ws, stop); throw; }
    }

    private void Abort(ClientWebSocket ws, CancellationTokenSource stop)
    {
        stop.Cancel();
        try { ws.Abort(); } catch { }
        if (socket == ws) socket = null;
    }

    // Receives on the thread-pool; everything that touches the editor is handed to the UI thread.
    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken stop)
    {
        byte[] chunk = new byte[64 * 1024];
        using MemoryStream message = new();
        try
        {
            while (!stop.IsCancellationRequested)
            {
                WebSocketReceiveResult received = await ws.ReceiveAsync(new ArraySegment<byte>(chunk), stop).ConfigureAwait(false);
                if (received.MessageType == WebSocketMessageType.Close) break;
                // One message can arrive across several 64 KiB chunks, and the text is decoded
                // only once the frame is complete. Decoding per chunk could split a multi-byte
                // UTF-8 character.
                message.Write(chunk, 0, received.Count);
                if (!received.EndOfMessage) continue;
                // GetBuffer avoids a copy. Only the first Length bytes are valid, because the
                // buffer can be larger and keeps old data after SetLength(0).
                string json = System.Text.Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                Dispatcher.UIThread.Post(() => Receive(ws, json));
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        catch (ObjectDisposedException) { }
        // The loss is always reported after the loop ends, for any reason. ConnectionLost then
        // ignores sockets that are no longer current.
        Dispatcher.UIThread.Post(() => ConnectionLost(ws));
    }

    private void Receive(ClientWebSocket ws, string json)
    {
        // Messages from a replaced or aborted socket are still queued on the dispatcher. They are
        // dropped so an old connection cannot alter state after a reconnect.
        if (ws != socket || finished) return;
        JsonObject message;
        try { message = JsonNode.Parse(json)!.AsObject(); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
        {
            DiagnosticLog.Write("share.bad-message", ex.Message);
            return;
        }
        // While a handshake is pending, the first "created" or "joined" reply completes it instead
        // of being handled as a normal message.
        if (handshake is { Task.IsCompleted: false } && (string?)message["type"] is "created" or "joined")
        {
            handshake.TrySetResult(message);
            return;
        }
        if (handshake is { Task.IsCompleted: false } && (string?)message["type"] == "error")
        {
            handshake.TrySetException(new ShareException(ErrorText((string?)message["code"]), (string?)message["code"]));
            return;
        }
        Handle(message);
    }

    private void ConnectionLost(ClientWebSocket ws)
    {
        // A stale socket's loop ends after every reconnect or resync, and it must not trigger yet
        // another reconnect.
        if (ws != socket || finished) return;
        socket = null;
        handshake?.TrySetException(new ShareException("Die Verbindung zum Server wurde getrennt.", null));
        // CreateAsync attaches only after the handshake and JoinAsync never attaches here. Until
        // Attach runs, a loss only fails the handshake, and the caller sees the exception.
        if (editor is null) return;                                     // still setting up – the creator handles it
        disconnectedSince ??= DateTime.UtcNow;
        Changed?.Invoke();
        _ = ReconnectAsync();
    }

    private static readonly TimeSpan ReconnectLimit = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(20);

    private async Task ReconnectAsync()
    {
        if (reconnecting || finished) return;
        reconnecting = true;
        Notice?.Invoke("Verbindung zum Teilen-Server unterbrochen – verbinde neu …");
        TimeSpan delay = TimeSpan.FromSeconds(1);
        try
        {
            while (!finished)
            {
                await Task.Delay(delay);
                if (finished) return;
                // From here until Rejoined, incoming messages are parked in held. Otherwise a live
                // "op" could be applied before the replayed history and land on the wrong
                // revision.
                holdMessages = true;
                held.Clear();
                JsonObject message = new()
                {
                    ["type"] = "join", ["room"] = RoomId, ["name"] = Name, ["client"] = clientKey,
                };
                // Owner credentials first, otherwise the PIN the session came in with.
                if (ownerToken is not null) message["ownerToken"] = ownerToken;
                else if (pin is not null) message["pin"] = pin;
                // Sending a revision asks for a replay of the operations since then. If it is left
                // out, the server returns the full text instead, which is needed after a length
                // mismatch.
                if (!forceFullText) message["rev"] = revision;
                try
                {
                    JsonObject reply = await ConnectAsync(message, CancellationToken.None);
                    reconnecting = false;
                    Rejoined(reply);
                    return;
                }
                catch (ShareException ex) when (ex.Code == "room-not-found")
                {
                    Finish("Die Freigabe ist beendet.");
                    return;
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Write("share.reconnect-failed", ex.Message);
                    if (disconnectedSince is { } since && DateTime.UtcNow - since > ReconnectLimit)
                    {
                        Finish("Die Verbindung zum Teilen-Server ist verloren gegangen.");
                        return;
                    }
                    // The backoff doubles from 1 second and is capped at 10 seconds: 1, 2, 4, 8,
                    // 10, 10 and so on. Retries end two minutes after the drop was first seen.
                    delay = TimeSpan.FromSeconds(Math.Min(10, delay.TotalSeconds * 2));
                }
            }
        }
        finally
        {
            reconnecting = false;
            // Once the reconnect has finished, nothing will ever release the held queue. Clearing
            // the flag lets Handle stop parking messages.
            if (finished) holdMessages = false;
        }
    }

    private void Rejoined(JsonObject reply)
    {
        disconnectedSince = null;
        MyId = (string)reply["id"]!;
        if (reply["ops"] is JsonArray history && !forceFullText)
        {
            // The server replays everything that happened since the revision we had. Our own not-yet
            // -acknowledged operation usually got through despite the dropped connection – recognise it by
            // our id and sequence number instead of applying it twice.
            foreach (JsonObject item in history.OfType<JsonObject>())
            {
                int rev = (int)item["rev"]!;
                // The relay echoes our own operation in the replay. Matching it by id and seq
                // turns it into an ack instead of applying our text twice. Before the first
                // reconnect MyId has already been updated from this reply, so this relies on the
                // relay keeping the same id for the same client key.
                if ((string?)item["id"] == MyId && outstanding is not null && (int)item["seq"]! == outstandingSeq)
                    ServerAck(rev);
                else
                    ApplyServer(rev, ParseOperation(item["ops"]));
            }
            // If our operation was neither in the replay nor sent on the new socket, it has to go
            // out again. Without this resend, outstanding would never be acked and would block
            // every later send.
            if (outstanding is not null && outstandingSentOn != socket) SendOutstanding();
        }
        else Reset((int)reply["rev"]!, (string?)reply["text"] ?? "");
        forceFullText = false;
        holdMessages = false;
        foreach (JsonObject message in held.ToArray()) Handle(message);
        held.Clear();
        Notice?.Invoke("Verbindung zum Teilen-Server wiederhergestellt.");
        Changed?.Invoke();
        SendSelection();
    }

    private void Send(JsonObject message)
    {
        ClientWebSocket? ws = socket;
        if (ws is not { State: WebSocketState.Open } || reconnecting) return;
        _ = SendLoggedAsync(ws, message.ToJsonString());
    }

    // Sends in the background: a failure is logged and ends the connection – never an unobserved task exception.
    private async Task SendLoggedAsync(ClientWebSocket ws, string json)
    {
        try { await SendAsync(ws, json); }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException)
        {
            DiagnosticLog.Write("share.send-failed", ex.Message);
            try { ws.Abort(); } catch { }   // the receive loop notices and reconnects
        }
    }

    private async Task SendAsync(ClientWebSocket ws, string json)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json);
        await sendLock.WaitAsync();
        try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None); }
        finally { sendLock.Release(); }
    }

    private static string ErrorText(string? code) => code switch
    {
        "room-not-found" => "Unter dieser Nummer ist kein Dokument geteilt – oder die PIN stimmt nicht.",
        "pin-required" => $"Eigene Nummern mit weniger als {MinUnprotectedRoomDigits} Stellen brauchen eine PIN ({MinSecretDigits} bis {MaxSecretDigits} Ziffern).",
        "bad-pin" => $"Die PIN besteht aus {MinSecretDigits} bis {MaxSecretDigits} Ziffern.",
        "bad-key" => $"Der Code fürs Mitlesen besteht aus {MinSecretDigits} bis {MaxSecretDigits} Ziffern.",
        "room-taken" => "Diese Nummer ist schon vergeben. Bitte eine andere wählen.",
        "bad-room" => $"Die Nummer muss aus {MinRoomDigits} bis {MaxRoomDigits} Ziffern bestehen.",
        "rate-limited" => "Zu viele Versuche – bitte in ein paar Minuten noch einmal.",
        "too-large" => "Das Dokument ist zum Teilen zu groß (höchstens 5 Millionen Zeichen).",
        "room-full" => "Dieses geteilte Dokument hat schon die höchste Teilnehmerzahl.",
        "busy" => "Der Teilen-Server ist gerade voll – bitte später noch einmal.",
        "not-owner" => "Nur wer das Dokument geteilt hat, kann das Teilen beenden.",
        _ => "Der Teilen-Server hat die Anfrage abgelehnt" + (code is null ? "." : " (" + code + ")."),
    };

    // --- Messages ---------------------------------------------------------------------------

    private void Handle(JsonObject message)
    {
        string? type = (string?)message["type"];
        if (holdMessages) { held.Add(message); return; }
        // These types need the editor or its document. A session created with CreateAsync gets
        // them replayed in order by Attach. Presence, viewers and acks work without the editor.
        if (editor is null && type is "op" or "sel" or "reset" or "ended")
        { beforeAttach.Add(message); return; }                          // wait until the editor is attached
        switch (type)
        {
            // An ack that matches no outstanding sequence number is ignored. This can happen when
            // the replay in Rejoined already counted the operation as acknowledged.
            case "ack" when (int)message["seq"]! == outstandingSeq && outstanding is not null:
                ServerAck((int)message["rev"]!);
                break;
            case "op":
                ApplyServer((int)message["rev"]!, ParseOperation(message["ops"]));
                break;
            case "sel":
                RemoteSelection((string?)message["id"], message["ranges"] as JsonArray);
                break;
            case "presence":
                Presence(message["participants"] as JsonArray);
                break;
            case "language":
                string? language = (string?)message["language"];
                if (language is { Length: > 0 }) LanguageChanged?.Invoke(language);
                break;
            case "viewers":
                WebViewersAllowed = (bool?)message["allowed"] ?? false;
                WebViewerCount = (int?)message["count"] ?? 0;
                WebViewerKey = WebViewersAllowed ? (string?)message["key"] : null;
                Changed?.Invoke();
                break;
            case "reset":
                Reset((int)message["rev"]!, (string?)message["text"] ?? "");
                break;
            case "ended":
                Finish((string?)message["reason"] switch
                {
                    "owner" when !IsOwner => "Der Besitzer hat das Teilen beendet.",
                    "owner" => "Teilen beendet.",
                    "owner-gone" => "Das Teilen wurde beendet, weil der Besitzer nicht mehr verbunden ist.",
                    _ => "Das Teilen wurde beendet.",
                });
                break;
            case "error":
                Notice?.Invoke(ErrorText((string?)message["code"]));
                break;
        }
    }

    private static TextOperation ParseOperation(JsonNode? node) =>
        node is JsonArray items
            ? TextOperation.FromComponents(items.Select(c => c!.GetValueKind() == System.Text.Json.JsonValueKind.String ? (object)c.GetValue<string>() : c.GetValue<long>()))
            : throw new FormatException("Operation fehlt.");

    private void Presence(JsonArray? list)
    {
        if (list is null) return;
        Participants = list.OfType<JsonObject>().Select(p => new ShareParticipant(
            (string)p["id"]!, (string?)p["name"] ?? "", (int?)p["color"] ?? 0, (bool?)p["owner"] ?? false, (bool?)p["online"] ?? false)).ToList();
        UpdateCursorNames();
        Changed?.Invoke();
    }

    private void UpdateCursorNames() =>
        cursors?.Keep(Participants.Where(p => p.Online && p.Id != MyId).ToDictionary(p => p.Id));

    /// <summary>Switches the syntax highlighting for everyone.</summary>
    public void SetLanguage(string language)
    {
        if (finished) return;
        Send(new JsonObject { ["type"] = "lang", ["language"] = language });
    }

    /// <summary>For the owner only. True lets web viewers read along on the ViewDoc page, optionally with the
    /// given key; false shuts that page.</summary>
    public void SetWebViewers(bool allow, string? key = null)
    {
        if (!IsOwner || finished) return;
        WebViewersAllowed = allow;
        // The viewer count and key are reset right away. The server's later "viewers" message
        // overwrites these values.
        if (!allow) { WebViewerCount = 0; WebViewerKey = null; }      // the server's own view, optimistically so the dialog is right at once
        else if (key is not null) WebViewerKey = key;
        JsonObject message = new() { ["type"] = "web", ["allow"] = allow };
        if (allow && key is not null) message["key"] = key;         // the number whose ViewerLink the owner has already handed out
        Send(message);
        Changed?.Invoke();
    }

    // --- Local editing ----------------------------------------------------------------------

    private void Document_Changed(object? sender, DocumentChangeEventArgs e)
    {
        if (applyingRemote || finished) return;
        TextDocument document = editor!.Document;
        // The base length is the length before the change. For example, a 10-character document
        // where 2 characters are replaced by 5 now has length 13, and 13 - 5 + 2 = 10.
        TextOperation change = TextOperation.Replace(
            document.TextLength - e.InsertionLength + e.RemovalLength, e.Offset, e.RemovalLength, e.InsertedText.Text);
        if (!suppressUndo)
            undo.Record(TextOperation.Replace(document.TextLength, e.Offset, e.InsertionLength, e.RemovedText.Text));
        if (outstanding is null)
        {
            outstanding = change;
            outstandingSeq = nextSeq++;
            SendOutstanding();
        }
        else buffer = buffer is null ? change : TextOperation.Compose(buffer, change);      // a round-trip is in flight
    }

    private void SendOutstanding()
    {
        if (outstanding is null || !IsConnected) return;
        outstandingSentOn = socket;
        Send(new JsonObject { ["type"] = "op", ["rev"] = revision, ["seq"] = outstandingSeq, ["ops"] = ToJson(outstanding) });
    }

    private static JsonArray ToJson(TextOperation operation) =>
        new(operation.Components.Select<object, JsonNode>(c => c is string text ? JsonValue.Create(text)! : JsonValue.Create((int)c)!).ToArray());

    // The server sent ours back: it is now part of the document and the next one may go.
    private void ServerAck(int rev)
    {
        revision = rev;
        if (buffer is not null)
        {
            outstanding = buffer;
            buffer = null;
            outstandingSeq = nextSeq++;
            SendOutstanding();
        }
        else
        {
            outstanding = null;
            if (selectionPending) SendSelection();      // held back until the text was acknowledged
        }
    }

    // Someone else typed: transform that operation across our two unsent ones, then apply it in place – the
    // caret and selection are adjusted by the editor itself.
    private void ApplyServer(int rev, TextOperation operation)
    {
        revision = rev;
        if (outstanding is not null)
        {
            // Standard operational transformation. The first output is our operation rebased onto
            // the server's, and the second is the server's operation rebased past ours.
            // Outstanding goes first because it sits directly on the server revision; the buffer
            // sits on top of it.
            TextOperation.Transform(outstanding, operation, out outstanding, out operation);
        }
        if (buffer is not null)
        {
            // The operation has already been moved past outstanding, so it now shares a base with
            // the buffer. Reversing these two transforms would pair operations that start from
            // different texts.
            TextOperation.Transform(buffer, operation, out buffer, out operation);
        }
        // Both pending operations have been transformed, so the remote operation must now start
        // from exactly our current text. If the base length differs, the copies have diverged.
        // Applying it anyway would throw or corrupt the text, so the session resynchronizes and
        // stops here.
        if (operation.BaseLength != editor!.Document.TextLength) { Resynchronize(); return; }
        applyingRemote = true;
        try { ApplyToDocument(editor.Document, operation); }
        finally { applyingRemote = false; }
        // Remote edits stay in our undo history and are carried along, so undo only ever reverses own edits.
        undo.Transform(operation);
    }

    private static void ApplyToDocument(TextDocument document, TextOperation operation)
    {
        using (document.RunUpdate())
        {
            int index = 0;
            foreach (object component in operation.Components)
            {
                if (component is string inserted) { document.Insert(index, inserted); index += inserted.Length; }
                else if ((int)component > 0) index += (int)component;
                else document.Remove(index, -(int)component);
            }
        }
    }

    private void Reset(int rev, string text)
    {
        // This is captured before outstanding and buffer are cleared below, because both are
        // dropped unsent.
        bool hadUnsentChanges = outstanding is not null || buffer is not null;
        revision = rev;
        outstanding = null;
        buffer = null;
        TextDocument document = editor!.Document;
        if (document.Text != text)
        {
            // Swap only the part that differs, so scroll position survives wherever possible.
            string current = document.Text;
            int start = 0;
            int shortest = Math.Min(current.Length, text.Length);
            while (start < shortest && current[start] == text[start]) start++;
            int end = 0;
            while (end < shortest - start && current[^(end + 1)] == text[^(end + 1)]) end++;
            applyingRemote = true;
            try { document.Replace(start, current.Length - start - end, text[start..(text.Length - end)]); }
            finally { applyingRemote = false; }
        }
        // After the text is replaced, the stored inverses point at text that no longer exists.
        undo.Clear();
        if (hadUnsentChanges)
            Notice?.Invoke("Der Text wurde mit dem Server abgeglichen; die letzten, noch nicht übertragenen Änderungen gingen dabei verloren.");
    }

    private void Resynchronize()
    {
        // Our text and the server's disagree about the length: drop the connection, the reconnect then
        // fetches the server's full text.
        DiagnosticLog.Write("share.resync", "room=" + RoomId);
        // This also stops Rejoined from applying a replay on top of a text already known to be out
        // of step.
        forceFullText = true;                                           // do not even trust the revision on the next join
        ClientWebSocket? ws = socket;
        if (ws is not null)
        {
            // The receive loop is cancelled before the abort. The loop then posts ConnectionLost,
            // which starts the reconnect.
            socketStop?.Cancel();
            try { ws.Abort(); } catch { }
        }
    }

    private void Selection_Changed(object? sender, EventArgs e)
    {
        // Restarting the timer debounces selection updates: a burst of caret moves sends one "sel"
        // 80 ms after the last one.
        selectionTimer.Stop();
        selectionTimer.Start();
    }

    private void SendSelection()
    {
        if (editor is null || finished) return;
        // Remote peers read offsets against the server text, and ours include an unacknowledged
        // edit. The send is deferred until ServerAck clears outstanding.
        if (outstanding is not null) { selectionPending = true; return; }   // indices only make sense in the acknowledged text
        selectionPending = false;
        TextArea area = editor.TextArea;
        JsonArray ranges = [];
        if (area.Selection.IsEmpty)
        {
            ranges.Add(new JsonArray(editor.CaretOffset, editor.CaretOffset));
        }
        else if (area.Selection is RectangleSelection)
        {
            // Rectangular selections are capped at 50 segments to bound the message size.
            foreach (SelectionSegment segment in area.Selection.Segments.Take(50))
                ranges.Add(new JsonArray(segment.StartOffset, segment.EndOffset));
        }
        else
        {
            int anchor = editor.Document.GetOffset(area.Selection.StartPosition.Location);
            ranges.Add(new JsonArray(anchor, editor.CaretOffset));
        }
        Send(new JsonObject { ["type"] = "sel", ["rev"] = revision, ["ranges"] = ranges });
    }

    private void RemoteSelection(string? id, JsonArray? ranges)
    {
        if (cursors is null || ranges is null || id == MyId) return;
        int length = editor!.Document.TextLength;
        int Adjust(int index)
        {
            // The sender's indices refer to the text as it was when they sent – our not-yet-acknowledged
            // operation has to be applied to them before they fit our document.
            if (outstanding is not null) index = outstanding.TransformIndex(index);
            if (buffer is not null) index = buffer.TransformIndex(index);
            // Offsets are clamped so that a sender on another revision can never place a cursor
            // outside the document.
            return Math.Clamp(index, 0, length);
        }
        List<(int From, int To)> localRanges = ranges.OfType<JsonArray>().Where(r => r.Count == 2)
            .Select(r => (Adjust((int)r[0]!), Adjust((int)r[1]!))).ToList();
        ShareParticipant? participant = Participants.FirstOrDefault(p => p.Id == id);
        if (participant is not null) cursors.Set(participant, localRanges);
    }

    // --- Undo / redo (local edits only) -----------------------------------------------------

    public bool CanUndo => !finished && undo.CanUndo;
    public bool CanRedo => !finished && undo.CanRedo;

    public void Undo()
    {
        if (editor is null || undo.PopUndo() is not { } operation) return;
        // The inverse has to be taken against the text before the operation is applied, so redo
        // can restore it exactly.
        undo.PushRedo(operation.Invert(editor.Document.Text));
        ApplyOwn(operation);
    }

    public void Redo()
    {
        if (editor is null || undo.PopRedo() is not { } operation) return;
        undo.PushUndo(operation.Invert(editor.Document.Text));
        ApplyOwn(operation);
    }

    private void ApplyOwn(TextOperation operation)
    {
        suppressUndo = true;
        try { ApplyToDocument(editor!.Document, operation); }
        finally { suppressUndo = false; }
        // The caret goes to the first retained length, which is where the edit starts. It falls
        // back to 0 when the operation starts with an insert or delete, or when the leading retain
        // is 0.
        editor!.CaretOffset = operation.Components.FirstOrDefault() is int start and > 0
            ? Math.Min(start, editor.Document.TextLength) : 0;
        editor.ScrollTo(editor.TextArea.Caret.Line, editor.TextArea.Caret.Column);
    }

    /// <summary>The owner ends the share for everyone; everyone else steps away on their own.</summary>
    public async Task EndAsync()
    {
        if (finished) return;
        ClientWebSocket? ws = socket;
        if (ws is { State: WebSocketState.Open } && ownerToken is not null)
        {
            try
            {
                await SendAsync(ws, new JsonObject { ["type"] = "end", ["ownerToken"] = ownerToken }.ToJsonString()).WaitAsync(TimeSpan.FromSeconds(3));
            }
            catch (Exception ex) { DiagnosticLog.Write("share.end-failed", ex.Message); }
        }
        Finish("Teilen beendet.");
    }

    public async Task LeaveAsync()
    {
        if (finished) return;
        ClientWebSocket? ws = socket;
        if (ws is { State: WebSocketState.Open })
        {
            try
            {
                await SendAsync(ws, new JsonObject { ["type"] = "leave" }.ToJsonString()).WaitAsync(TimeSpan.FromSeconds(3));
            }
            catch (Exception ex) { DiagnosticLog.Write("share.leave-failed", ex.Message); }
        }
        Finish("Geteiltes Dokument verlassen.");
    }

    /// <summary>App shutdown: say goodbye briefly (notepad must never lag on exit), then drop the connection.</summary>
    public void Close()
    {
        if (finished) return;
        ClientWebSocket? ws = socket;
        if (ws is { State: WebSocketState.Open })
        {
            JsonObject message = IsOwner && ownerToken is not null
                ? new JsonObject { ["type"] = "end", ["ownerToken"] = ownerToken }
                : new JsonObject { ["type"] = "leave" };
            // The send runs on the pool and the wait is bounded. The await inside SendAsync would
            // otherwise need the UI thread this method is blocking.
            try { Task.Run(() => SendAsync(ws, message.ToJsonString())).Wait(TimeSpan.FromSeconds(1)); }
            catch { }
        }
        // This is set before Shutdown so that receive and connection-lost callbacks already queued
        // are ignored.
        finished = true;
        Task shutdown = Shutdown();
        // At app exit, the closing handshake gets at most about 1.5 s. Shutdown aborts the socket
        // itself after its own 2 s limits.
        try { shutdown.Wait(TimeSpan.FromSeconds(1.5)); } catch { }
    }

    private void Finish(string reason)
    {
        if (finished) return;
        // finished is set first, so the Ended handler and any re-entrant call find the session
        // already finished.
        finished = true;
        _ = Shutdown();
        Ended?.Invoke(reason);
    }

    private Task Shutdown()
    {
        Task shutdown = Task.CompletedTask;
        ClientWebSocket? ws = socket;
        if (ws is not null)
        {
            // socket is cleared first, so the ConnectionLost posted by the ending receive loop is
            // ignored and does not reconnect.
            socket = null;
            CancellationTokenSource? stop = socketStop;
            Task receiveLoop = receiving ?? Task.CompletedTask;
            shutdown = Task.Run(async () =>
            {
                try
                {
                    using CancellationTokenSource timeout = new(2000);
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token);
                    await receiveLoop.WaitAsync(TimeSpan.FromSeconds(2));     // avoid aborting mid-receive
                }
                catch { }
                stop?.Cancel();
                ws.Abort();
            });
        }
        else socketStop?.Cancel();
        // A ConnectAsync still waiting, such as one inside ReconnectAsync, is released instead of
        // running into its timeout.
        handshake?.TrySetCanceled();
        Detach();
        return shutdown;
    }
}
