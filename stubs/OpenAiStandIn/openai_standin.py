#!/usr/bin/env python3
"""Stand-in for the OpenAI API (Responses and realtime transcription), NOT the real service.

It lets ElriTra's AI functions run and be tested on this machine. Start:

    python3 stubs/OpenAiStandIn/openai_standin.py [PORT]      (no PORT or 0: a free port)

It listens on 127.0.0.1 only and prints its base address (http://127.0.0.1:PORT/v1) as the first
line; start ElriTra with OPENAI_BASE_URL set to it and OPENAI_API_KEY set to any non-empty value.
Every reply is computed from the request:

POST /v1/responses, by what the request holds:
  - an input_image: the picture is read by tesseract (tesseract-ocr, languages deu+eng); each text
    line becomes one row of {"lines":[{"cells":[...]}],"codes":[]} (codes are left to the program).
  - text.format.name "editor_chat": the selection (first user message) is changed by the CHANGES
    words found in all later user messages; with none found the reply is a question about them.
  - "beautify_result": the code re-indented by its braces, with the indent the instructions name,
    lines ending in "\\n".
  - "intelligent_dictation": every already inserted utterance found in the document gets its
    spoken punctuation ("Komma", "Punkt", "Fragezeichen", "neue Zeile", ...) replaced; one that is
    not found gives a question.
  - no format (a plain instruction): the selection changed by the CHANGES words of the instruction.

GET /v1/realtime (WebSocket): session.update is answered with session.updated; every
input_audio_buffer.commit with input_audio_buffer.committed, one transcription delta per word and
transcription.completed. Transcript rule: the committed audio (PCM16LE, 24 kHz, mono) is a row of
tone bursts parted by at least 1 ms of silence (|sample| <= 300); a burst of f Hz is the character
ALPHABET[round((f - 400) / 50)], f measured by counting zero crossings. Anything else is ignored.
"""
import array, base64, hashlib, json, re, struct, subprocess, sys, tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ALPHABET = " abcdefghijklmnopqrstuvwxyz"
CHANGES = [(("groß", "upper"), str.upper), (("klein", "lower"), str.lower),
           (("sortier", "sort"), lambda text: "\n".join(sorted(text.split("\n"))))]
SPOKEN = [(r"\s*\bneuer Absatz\b\s*", "\n\n"), (r"\s*\bneue Zeile\b\s*", "\n"), (r"\s*\bKomma\b", ","),
          (r"\s*\bDoppelpunkt\b", ":"), (r"\s*\bPunkt\b", "."), (r"\s*\bFragezeichen\b", "?"),
          (r"\s*\bAusrufezeichen\b", "!")]


def change(words, text):
    """Applies the first CHANGES entry whose word occurs in words; None when none does."""
    for keys, apply in CHANGES:
        if any(key in words.lower() for key in keys):
            return apply(text)
    return None


def editor_chat(request):
    messages = [m["content"] for m in request["input"] if m.get("role") == "user" and isinstance(m.get("content"), str)]
    selection = messages[0].split("\n", 1)[1] if "\n" in messages[0] else ""
    result = change(" ".join(messages[1:]), selection)
    if result is None:
        return {"kind": "question", "text": f"Was soll mit dem Text geschehen? „{messages[-1]}“ nennt weder groß, klein noch sortieren."}
    return {"kind": "result", "text": result}


def beautify(request):
    match = re.search(r"Indentation: (\d+) spaces", request.get("instructions", ""))
    indent = " " * int(match.group(1)) if match else "\t"
    lines, depth = [], 0
    for line in request["input"][0]["content"].splitlines():
        line = line.strip()
        depth -= line.startswith("}")
        lines.append(indent * max(depth, 0) + line if line else "")
        depth += line.count("{") - line.count("}") + line.startswith("}")
    return {"code": "\n".join(lines)}


def dictation(request):
    data = json.loads(request["input"][0]["content"])
    edits, question = [], ""
    for utterance in data["utterances"]:
        spoken = utterance["text"]
        if not utterance["alreadyInserted"] or spoken not in data["document"]:
            question = f"Wohin gehört „{spoken}“?"
            continue
        written = spoken
        for pattern, replacement in SPOKEN:
            written = re.sub(pattern, replacement, written, flags=re.IGNORECASE)
        edits.append({"old_text": spoken, "new_text": written})
    return {"edits": edits, "question": question}


def instruction(request):
    data = json.loads(request["input"][0]["content"])
    result = change(data["instruction"], data["selection"])
    return data["selection"] if result is None else result


def ocr(image_url):
    with tempfile.NamedTemporaryFile(suffix=".png") as image:
        image.write(base64.b64decode(image_url.split(",", 1)[1]))
        image.flush()
        text = subprocess.run(["tesseract", image.name, "stdout", "-l", "deu+eng"], capture_output=True,
                              text=True, timeout=120, check=True).stdout
    cell = {"columnSpan": None, "rowSpan": None, "horizontal": None, "vertical": None}
    return {"lines": [{"cells": [dict(cell, text=line.strip())]} for line in text.splitlines() if line.strip()], "codes": []}


def answer(request):
    images = [part["image_url"] for message in request["input"] if isinstance(message.get("content"), list)
              for part in message["content"] if part.get("type") == "input_image"]
    name = request.get("text", {}).get("format", {}).get("name")
    if images:
        return json.dumps(ocr(images[0]), ensure_ascii=False)
    handlers = {"editor_chat": editor_chat, "beautify_result": beautify, "intelligent_dictation": dictation}
    if name in handlers:
        return json.dumps(handlers[name](request), ensure_ascii=False)
    return instruction(request)


def transcribe(pcm):
    samples, text, burst, quiet = array.array("h", pcm), [], [], 0
    if sys.byteorder == "big":
        samples.byteswap()
    for sample in list(samples) + [0] * 24:
        quiet = quiet + 1 if abs(sample) <= 300 else 0
        burst.append(sample)
        if quiet == 24:
            burst = burst[:-24]
            if len(burst) >= 120:
                crossings = sum((a < 0) != (b < 0) for a, b in zip(burst, burst[1:]))
                index = round((crossings * 24000 / (2 * len(burst)) - 400) / 50)
                if 0 <= index < len(ALPHABET):
                    text.append(ALPHABET[index])
            burst = []
        elif quiet > 24:
            burst = []
    return "".join(text).strip()


class Handler(BaseHTTPRequestHandler):
    def authorized(self):
        if self.headers.get("Authorization", "").startswith("Bearer ") and len(self.headers["Authorization"]) > 7:
            return True
        self.reply(401, {"error": {"message": "Missing API key."}})
        return False

    def reply(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        if not self.path.endswith("/responses"):
            return self.reply(404, {"error": {"message": "Unknown path."}})
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        if not self.authorized():
            return
        try:
            text = answer(request)
        except (KeyError, ValueError, IndexError, subprocess.SubprocessError) as error:
            return self.reply(400, {"error": {"message": f"Stand-in cannot answer: {error!r}"}})
        self.reply(200, {"id": "resp_standin", "object": "response", "status": "completed", "model": request.get("model"),
                         "output": [{"type": "message", "role": "assistant", "status": "completed",
                                     "content": [{"type": "output_text", "text": text, "annotations": []}]}]})

    def do_GET(self):
        if "/realtime" not in self.path or self.headers.get("Upgrade", "").lower() != "websocket":
            return self.reply(404, {"error": {"message": "Unknown path."}})
        if not self.authorized():
            return
        accept = base64.b64encode(hashlib.sha1((self.headers["Sec-WebSocket-Key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11").encode()).digest())
        self.send_response(101)
        self.send_header("Upgrade", "websocket")
        self.send_header("Connection", "Upgrade")
        self.send_header("Sec-WebSocket-Accept", accept.decode())
        self.end_headers()
        self.wfile.flush()
        audio, previous, count = bytearray(), None, 0
        while (message := self.receive()) is not None:
            event = json.loads(message)
            if event["type"] == "session.update":
                self.send({"type": "session.updated", "session": event["session"]})
            elif event["type"] == "input_audio_buffer.append":
                audio += base64.b64decode(event["audio"])
            elif event["type"] == "input_audio_buffer.commit":
                count += 1
                item = f"item_{count}"
                self.send({"type": "input_audio_buffer.committed", "item_id": item, "previous_item_id": previous})
                transcript = transcribe(bytes(audio))
                for word in re.findall(r"\s*\S+", transcript):
                    self.send({"type": "conversation.item.input_audio_transcription.delta", "item_id": item, "delta": word})
                self.send({"type": "conversation.item.input_audio_transcription.completed", "item_id": item, "transcript": transcript})
                audio, previous = bytearray(), item

    def receive(self):
        """One text message from the client (frames joined); None when it closes."""
        message = b""
        while True:
            head = self.rfile.read(2)
            if len(head) < 2:
                return None
            length = head[1] & 0x7F
            if length >= 126:
                length = struct.unpack(">H" if length == 126 else ">Q", self.rfile.read(2 if length == 126 else 8))[0]
            mask = self.rfile.read(4) if head[1] & 0x80 else b"\0\0\0\0"
            payload = bytes(b ^ mask[i % 4] for i, b in enumerate(self.rfile.read(length)))
            opcode = head[0] & 0x0F
            if opcode == 8:
                self.wfile.write(b"\x88\x00")
                return None
            if opcode in (0, 1, 2):
                message += payload
                if head[0] & 0x80:
                    return message

    def send(self, event):
        data = json.dumps(event, ensure_ascii=False).encode()
        size = bytes([len(data)]) if len(data) < 126 else struct.pack(">BH", 126, len(data)) if len(data) < 65536 else struct.pack(">BQ", 127, len(data))
        self.wfile.write(b"\x81" + size + data)
        self.wfile.flush()


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    server.daemon_threads = True
    print(f"http://127.0.0.1:{server.server_address[1]}/v1", flush=True)
    server.serve_forever()
