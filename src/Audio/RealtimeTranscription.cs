/*
 * Streams 24-kHz 16-bit PCM to the realtime transcription service over a WebSocket and reports
 * each utterance's text, tagged with the cursor position it started at, through the onText
 * callback. Callers push audio and cursor moves into one bounded channel. SendAudioAsync reads it,
 * detects speech and pauses by peak level and commits each utterance manually. ReceiveAsync pairs
 * each new server item with the oldest queued start position and publishes updates in transcript
 * order. Connect or configure must run before audio is sent, and FinishAsync waits until every
 * commit has a completed transcript. Throughout, 48 bytes equal one millisecond of audio.
 */
using System.Buffers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace ElriTra.Audio;

/// Transkribiert 24-kHz-PCM inkrementell über Realtime Transcription
/// (<c>intent=transcription</c>). Eine lokale Pausenerkennung schließt jede Äußerung ab;
/// Zwischenergebnisse erscheinen noch während der Sprecher redet. Die beim JEWEILIGEN
/// Beginn der Äußerung erfasste Cursorposition bleibt an ihrem Äußerungsslot, auch wenn
/// mehrere Äußerungen parallel transkribiert werden und in anderer Reihenfolge fertig
/// werden. Wird der Cursor verlegt, startet die nächste Äußerung an der neuen Position.
internal sealed class RealtimeTranscription : IAsyncDisposable
{
    private readonly WebSocket socket;
    /// <summary>
    /// Cancelled only by DisposeAsync; its token stops the audio loop, pending receives and every
    /// send.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Holds up to 200 packets: AppendAudio and ChangePosition may write from different threads,
    /// and SendAudioAsync is the only reader.
    /// </summary>
    private readonly System.Threading.Channels.Channel<Packet> audio =
        System.Threading.Channels.Channel.CreateBounded<Packet>(
            new System.Threading.Channels.BoundedChannelOptions(200) { SingleReader = true, SingleWriter = false });

    // Die Position wird chronologisch im selben Stream wie das Audio gelesen (nicht beim
    // Schreiben erfasst).
    private readonly Func<TranscriptionUpdate, Task> onText;
    /// <summary>
    /// Filled by the sender when an utterance starts and drained by the receiver when an item id
    /// appears for the first time, so start positions pair with items strictly in commit order.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<long> positions = new();
    /// <summary>
    /// Maps each server item id to its start position; an item is only published once it has an
    /// entry here.
    /// </summary>
    private readonly Dictionary<string, long> itemPositions = new();
    /// <summary>
    /// Last text handed to onText per item, used to skip updates that would repeat it.
    /// </summary>
    private readonly Dictionary<string, string> published = new();
    /// <summary>
    /// Items whose final update was already delivered, so a completed item is reported as final
    /// exactly once.
    /// </summary>
    private readonly HashSet<string> publishedFinal = new();
    private readonly DictationTranscript transcript = new();
    /// <summary>
    /// Number of commits sent; together with completed, it decides when FinishAsync may return.
    /// </summary>
    private int committed;
    /// <summary>
    /// Counts distinct completed items; completedItems guards against double counting.
    /// </summary>
    private int completed;
    /// <summary>
    /// Set to 1 once the audio loop has drained the channel and sent its last commit.
    /// </summary>
    private int sendingFinished;
    /// <summary>
    /// Completed when the server answers session.update with session.updated.
    /// </summary>
    private readonly TaskCompletionSource configured = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed once sending has finished and completed has caught up with committed.
    /// </summary>
    private readonly TaskCompletionSource finalized = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly HashSet<string> completedItems = new();
    /// <summary>
    /// Both start as completed tasks, so WatchAsync and DisposeAsync can await them even if
    /// configuration never started them.
    /// </summary>
    private Task receiver = Task.CompletedTask;
    private Task sender = Task.CompletedTask;

    /// <summary>
    /// Completes or faults as soon as either the sender or the receiver ends; each read starts a
    /// new wait.
    /// </summary>
    internal Task Completion => WatchAsync();

    internal RealtimeTranscription(WebSocket connectedSocket,
        Func<TranscriptionUpdate, Task> onText)
    {
        socket = connectedSocket;
        this.onText = onText;
    }

    /// <summary>
    /// Opens the socket with a bearer header and 20-second keep-alives, then configures the
    /// session; any failure disposes what was created and rethrows.
    /// </summary>
    internal static async Task<RealtimeTranscription> ConnectAsync(string key, string model,
        Func<TranscriptionUpdate, Task> onText, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new InvalidOperationException("Bitte OPENAI_API_KEY hinterlegen, wie für die übrigen KI-Funktionen.");
        }

        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + key.Trim());
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        RealtimeTranscription? session = null;
        try
        {
            // The same address as the other AI functions (OPENAI_BASE_URL), with https turned into
            // wss and http into ws.
            await socket.ConnectAsync(
                new Uri("ws" + OpenAiClient.BaseUrl[4..] + "/realtime?intent=transcription"), token).ConfigureAwait(false);
            session = new RealtimeTranscription(socket, onText);
            await session.ConfigureAsync(model, token).ConfigureAwait(false);
            return session;
        }
        catch
        {
            // A created session owns the socket and its running receiver, so disposing it also
            // aborts them.
            if (session is not null)
            {
                await session.DisposeAsync();
            }
            else
            {
                socket.Dispose();
            }

            throw;
        }
    }

    internal async Task ConfigureAsync(string model, CancellationToken token)
    {
        receiver = ReceiveAsync();
        // turn_detection is null, which switches off the server's own turn detection; utterances
        // end only through the commits sent by SendAudioAsync.
        await SendAsync(new
        {
            type = "session.update",
            session = new
            {
                type = "transcription",
                audio = new
                {
                    input = new
                    {
                        format = new { type = "audio/pcm", rate = 24000 },
                        transcription = new { model, language = new[] { "de" }, prompt = "minimal" },
                        turn_detection = (object?)null
                    }
                }
            }
        }, token).ConfigureAwait(false);

        // Der Empfang muss direkt nach dem Handshake laufen: Zwischen session.update und
        // session.updated kann Serverfehler (z. B. Modell abgelehnt) antworten, und das
        // nicht gelesene Server-Close hängt ClientWebSocket.SendAsync sonst dauerhaft.
        Task finished = await Task.WhenAny(configured.Task, receiver)
            .WaitAsync(token).ConfigureAwait(false);
        // Awaiting the finished task rethrows a receiver error, such as a rejected model.
        await finished.ConfigureAwait(false);
        // Reached when the receiver ended without an error before session.updated arrived.
        if (!configured.Task.IsCompletedSuccessfully)
        {
            throw new IOException("OpenAI hat die Diktat-Sitzung nicht bestätigt.");
        }

        // Audio is only read after confirmation; until then, appended packets wait in the channel.
        sender = SendAudioAsync();
    }

    /// <summary>
    /// Empty buffers are dropped, so they never start or extend an utterance.
    /// </summary>
    internal void AppendAudio(byte[] pcm)
    {
        if (pcm.Length == 0)
        {
            return;
        }
        // A full channel ends the session: completing the writer with an error makes the reading
        // loop fail with that error once it gets to it.
        if (!audio.Writer.TryWrite(new Packet(pcm)))
        {
            audio.Writer.TryComplete(new IOException("Die Diktat-Verbindung ist zu langsam. Bitte erneut starten."));
        }
    }

    /// <summary>
    /// The position travels in the same channel as the audio, so it takes effect exactly between
    /// the chunks written before and after it.
    /// </summary>
    internal void ChangePosition(long position)
    {
        if (!audio.Writer.TryWrite(new Packet(null, position)))
        {
            audio.Writer.TryComplete(new IOException("Die Diktat-Verbindung ist zu langsam. Bitte erneut starten."));
        }
    }

    /// <summary>
    /// Awaiting the first finished task propagates its exception, so Completion faults when either
    /// loop fails.
    /// </summary>
    private async Task WatchAsync()
    {
        Task finished = await Task.WhenAny(sender, receiver).ConfigureAwait(false);
        await finished.ConfigureAwait(false);
    }

    /// <summary>
    /// Audio null marks a cursor move carrying Position; otherwise Position is unused.
    /// </summary>
    private sealed record Packet(byte[]? Audio, long Position = 0);

    private async Task SendAsync(object message, CancellationToken token)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        await socket.SendAsync(bytes.AsMemory(), WebSocketMessageType.Text, true, token).ConfigureAwait(false);
    }

    private async Task SendAudioAsync()
    {
        // Der Realtime-Dienst verlangt mindestens 100 ms je manuell festgeschriebenem
        // Abschnitt. Darunter wird jede Äußerung mit Stille auf diese Länge gebracht.
        const long minimumMs = 100;
        // Quiet chunks from just before speech starts, sent ahead of the first loud chunk so soft
        // word onsets are not cut off.
        var preroll = new Queue<byte[]>();
        long bytesInTurn = 0, silentBytes = 0;
        long position = 0;

        await foreach (Packet packet in audio.Reader.ReadAllAsync(lifetime.Token).ConfigureAwait(false))
        {
            byte[]? chunk = packet.Audio;
            if (chunk is null)
            {
                // A cursor move closes the running utterance, so the text spoken before and after
                // the move belongs to different items.
                if (bytesInTurn > 0)
                {
                    await CommitAsync().ConfigureAwait(false);
                }

                position = packet.Position;
                // Quiet audio from before the move must not open the next utterance at the new
                // position.
                preroll.Clear();
                continue;
            }

            // A chunk counts as speech when its peak level is above the fixed threshold;
            // everything else counts as silence.
            bool speech = AudioLevel.PeakPcm16(chunk) > 0.005f;
            if (bytesInTurn == 0)
            {
                if (!speech)
                {
                    preroll.Enqueue(chunk);
                    // With 10 ms chunks of 480 bytes, the 21st quiet chunk makes 10080 bytes,
                    // above 9600, so the oldest is dropped and 20 chunks (200 ms) remain.
                    while (preroll.Sum(static b => b.Length) > 48 * 200) // ~200 ms
                    {
                        preroll.Dequeue();
                    }
                    continue;
                }

                // The position is queued only when speech actually starts, one entry per
                // utterance, which matches the later commit.
                positions.Enqueue(position);
                while (preroll.TryDequeue(out byte[]? before))
                {
                    await AppendChunkAsync(before).ConfigureAwait(false);
                    bytesInTurn += before.Length;
                }
            }

            await AppendChunkAsync(chunk).ConfigureAwait(false);
            bytesInTurn += chunk.Length;
            // Any loud chunk resets the silence run, so only uninterrupted quiet counts towards
            // the pause.
            silentBytes = speech ? 0 : silentBytes + chunk.Length;

            // With 480-byte chunks, 60 quiet chunks in a row reach 28800 bytes and end the
            // utterance; 960000 bytes, or 20 s, commit even during continuous speech.
            if (silentBytes >= 48 * 600 // 600 ms Stille beenden die Äußerung
                || bytesInTurn >= 48 * 20_000) // 20 s erzwingen ein Zwischenergebnis
            {
                await CommitAsync().ConfigureAwait(false);
            }
        }

        // A channel completed without error by FinishAsync or DisposeAsync still commits the last
        // open utterance.
        if (bytesInTurn > 0)
        {
            await CommitAsync().ConfigureAwait(false);
        }

        // Only now can finalized succeed, because no further commits can follow.
        Volatile.Write(ref sendingFinished, 1);
        CheckFinalized();

        async Task CommitAsync()
        {
            // A 60 ms utterance of 2880 bytes gets 1920 zero bytes appended, reaching the required
            // 4800.
            if (bytesInTurn < minimumMs * 48)
            {
                await AppendChunkAsync(new byte[minimumMs * 48 - bytesInTurn])
                    .ConfigureAwait(false);
            }
            // The counter is raised before the commit is sent, so a fast completion can never make
            // completed overtake committed.
            Interlocked.Increment(ref committed);
            await SendAsync(new { type = "input_audio_buffer.commit" }, lifetime.Token)
                .ConfigureAwait(false);
            bytesInTurn = silentBytes = 0;
        }
    }

    private async Task AppendChunkAsync(byte[] chunk)
    {
        await SendAsync(new
        {
            type = "input_audio_buffer.append",
            audio = Convert.ToBase64String(chunk)
        }, lifetime.Token).ConfigureAwait(false);
    }

    private void CheckFinalized()
    {
        if (Volatile.Read(ref sendingFinished) != 0
            && Volatile.Read(ref completed) >= Volatile.Read(ref committed))
        {
            finalized.TrySetResult();
        }
    }

    /// <summary>
    /// Reassembles fragmented frames into one JSON message in a 16 KiB buffer; a Close frame, an
    /// error event or a message above 2 MiB ends the loop with an exception, which faults
    /// Completion.
    /// </summary>
    private async Task ReceiveAsync()
    {
        var buffer = new byte[16 * 1024];
        while (!lifetime.IsCancellationRequested)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), lifetime.Token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    throw new IOException("Die Verbindung zum Diktat-Dienst wurde geschlossen.");
                }
                message.Write(buffer, 0, result.Count);
                if (message.Length > 2 * 1024 * 1024)
                {
                    throw new IOException("Ungültige Diktat-Antwort.");
                }
            }
            while (!result.EndOfMessage);

            using JsonDocument json = JsonDocument.Parse(message.ToArray());
            JsonElement root = json.RootElement;
            string? type = root.GetProperty("type").GetString();
            if (type == "session.updated")
            {
                configured.TrySetResult();
                continue;
            }
            // Both the session-wide error and a failed item transcription end the whole session.
            if (type is "error" or "conversation.item.input_audio_transcription.failed")
            {
                string detail = root.TryGetProperty("error", out JsonElement error)
                    && error.TryGetProperty("message", out JsonElement messageText)
                    ? messageText.GetString() ?? "" : "Transkription fehlgeschlagen.";
                throw new InvalidOperationException("OpenAI-Diktat: " + detail);
            }
            // Only item events matter from here on; anything without item_id is skipped.
            if (!root.TryGetProperty("item_id", out JsonElement itemId))
            {
                continue;
            }

            string id = itemId.GetString()!;
            if (type is not ("input_audio_buffer.committed"
                or "conversation.item.input_audio_transcription.delta"
                or "conversation.item.input_audio_transcription.completed"))
            {
                continue;
            }
            // The first event of any of the three types for an unknown item claims the oldest
            // queued start position.
            if (!itemPositions.TryGetValue(id, out _))
            {
                if (!positions.TryDequeue(out long itemStart))
                {
                    throw new IOException("Ein Diktatabschnitt konnte keiner Cursorposition zugeordnet werden.");
                }
                itemPositions.Add(id, itemStart);
            }
            if (type == "input_audio_buffer.committed")
            {
                transcript.Commit(id, root.TryGetProperty("previous_item_id", out JsonElement prev)
                    ? prev.GetString() : null);
            }
            else if (type == "conversation.item.input_audio_transcription.delta")
            {
                transcript.Delta(id, root.TryGetProperty("delta", out JsonElement delta)
                    ? delta.GetString() ?? "" : "");
            }
            else if (type == "conversation.item.input_audio_transcription.completed")
            {
                transcript.Complete(id, root.GetProperty("transcript").GetString() ?? "");
                // The set guarantees that a repeated completed event for the same item is counted
                // only once.
                if (completedItems.Add(id))
                {
                    Interlocked.Increment(ref completed);
                }
            }
            else
            {
                continue;
            }
            // Walks the items in transcript order, stops at the first one without a position, and
            // stops after the first unfinished one, so later utterances are never reported before
            // earlier ones are complete.
            foreach (string turn in transcript.ItemIds)
            {
                if (!itemPositions.TryGetValue(turn, out long start))
                {
                    break;
                }
                string text = transcript.TurnText(turn);
                // Empty text is only sent when something was published for the item before, so a
                // shrunken result also reaches the callback.
                if (text.Length > 0 || published.ContainsKey(turn))
                {
                    bool final = completedItems.Contains(turn);
                    // Sends when the text is new or changed, or when the item has just become
                    // final, even if the text stays the same.
                    if (!published.TryGetValue(turn, out string? previous)
                        || previous != text
                        || final && !publishedFinal.Contains(turn))
                    {
                        await onText(new TranscriptionUpdate(turn, start, text, final))
                            .ConfigureAwait(false);
                        published[turn] = text;
                        if (final)
                        {
                            publishedFinal.Add(turn);
                        }
                    }
                }
                if (!completedItems.Contains(turn))
                {
                    break;
                }
            }
            CheckFinalized();
        }
    }

    /// <summary>
    /// Completes the channel without error, waits up to 8 s for the last commit and then up to 15 s
    /// for all transcripts; a timeout or a receiver error surfaces as an exception.
    /// </summary>
    internal async Task FinishAsync()
    {
        audio.Writer.TryComplete();
        await sender.WaitAsync(TimeSpan.FromSeconds(8)).ConfigureAwait(false);
        Task finished = await Task.WhenAny(finalized.Task, receiver)
            .WaitAsync(TimeSpan.FromSeconds(15)).ConfigureAwait(false);
        await finished.ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        lifetime.Cancel();
        audio.Writer.TryComplete();
        // Abort cancels pending sends and receives right away, so awaiting both loops afterwards
        // cannot hang.
        socket.Abort();
        try
        {
            await Task.WhenAll(sender, receiver).ConfigureAwait(false);
        }
        catch
        {
            /* Laufende Diktatsitzung wird ohne weitere Änderungen verworfen. */
        }
        socket.Dispose();
        lifetime.Dispose();
    }
}
