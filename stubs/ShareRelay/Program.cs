// Stand-in for the live-sharing relay that ElriTra's ShareSession talks to (README, "Stand-ins"): the WebSocket at
// /ElriTra/ShareDoc.ashx and the read-only browser view at /ElriTra/ViewDoc.aspx?nr=ROOM&k=KEY, plain HTTP on
// 127.0.0.1. Start: dotnet run --project stubs/ShareRelay -- --urls http://127.0.0.1:5080
// and point ElriTra at it with ELRITRA_SHARE_URL=ws://127.0.0.1:5080/ElriTra/ShareDoc.ashx
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using ShareRelay;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
WebApplication app = builder.Build();
app.UseWebSockets();

app.Map("/ElriTra/ShareDoc.ashx", async (HttpContext http) =>
{
    if (!http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = StatusCodes.Status400BadRequest; return; }
    using WebSocket socket = await http.WebSockets.AcceptWebSocketAsync();
    Peer peer = new(socket);
    Task pump = peer.PumpAsync();
    byte[] chunk = new byte[64 * 1024];
    using MemoryStream message = new();
    try
    {
        while (true)
        {
            WebSocketReceiveResult received = await socket.ReceiveAsync(new ArraySegment<byte>(chunk), http.RequestAborted);
            if (received.MessageType == WebSocketMessageType.Close) break;
            message.Write(chunk, 0, received.Count);
            if (!received.EndOfMessage) continue;
            Relay.Handle(peer, Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
            message.SetLength(0);
        }
    }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
    Relay.Disconnected(peer);
    peer.Close();
    await pump;
});

// The browser view: asks for the code without k; with the right one shows the text and follows it live
// (the page's script reads the same address with &live=1 as a stream of server-sent events).
app.MapGet("/ElriTra/ViewDoc.aspx", async (HttpContext http) =>
{
    string number = http.Request.Query["nr"].ToString();
    string key = new(http.Request.Query["k"].ToString().Where(char.IsAsciiDigit).ToArray());
    bool hasKey = http.Request.Query.ContainsKey("k");
    if (http.Request.Query.ContainsKey("live"))
    {
        if (Relay.Watch(number, key, out Room? room) is not { } viewer) { http.Response.StatusCode = StatusCodes.Status404NotFound; return; }
        http.Response.ContentType = "text/event-stream";
        try
        {
            await foreach (string current in viewer.Reader.ReadAllAsync(http.RequestAborted))
            {
                await http.Response.WriteAsync("data: " + JsonValue.Create(current).ToJsonString() + "\n\n", http.RequestAborted);
                await http.Response.Body.FlushAsync(http.RequestAborted);
            }
            await http.Response.WriteAsync("event: end\ndata: \n\n");
        }
        catch (OperationCanceledException) { }
        finally { Relay.Unwatch(room!, viewer); }
        return;
    }
    string body;
    if (!hasKey || !Relay.Shown(number, key, out string title, out string text))
    {
        http.Response.StatusCode = hasKey ? StatusCodes.Status404NotFound : StatusCodes.Status200OK;
        body = (hasKey ? "<p>Unter dieser Nummer ist nichts zum Mitlesen freigegeben – oder der Code stimmt nicht.</p>" : "")
            + "<form method=\"get\"><input type=\"hidden\" name=\"nr\" value=\"" + WebUtility.HtmlEncode(number) + "\">"
            + "<label>Code fürs Mitlesen: <input name=\"k\" inputmode=\"numeric\" autofocus></label> <button>Mitlesen</button></form>";
    }
    else
    {
        // The page holds the text of this moment; the live stream takes over from there.
        body = "<h1>" + WebUtility.HtmlEncode(title) + "</h1><p id=\"s\">Live mitlesen – nur lesend.</p><pre id=\"t\">"
            + WebUtility.HtmlEncode(text) + "</pre><script>const s = new EventSource(location.href + '&live=1');"
            + "s.onmessage = e => document.getElementById('t').textContent = JSON.parse(e.data);"
            + "s.addEventListener('end', () => { s.close(); document.getElementById('s').textContent = 'Das Mitlesen ist beendet.'; });</script>";
    }
    http.Response.ContentType = "text/html; charset=utf-8";
    await http.Response.WriteAsync("<!DOCTYPE html><html lang=\"de\"><head><meta charset=\"utf-8\"><title>ElriTra – mitlesen</title>"
        + "<style>body{font-family:sans-serif;margin:2em}pre{white-space:pre-wrap;border:1px solid #ccc;padding:1em}</style></head><body>"
        + body + "</body></html>");
});

app.Run();
