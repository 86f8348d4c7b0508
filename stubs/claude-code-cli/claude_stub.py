#!/usr/bin/env python3
"""Stand-in for the Claude Code CLI, for tests and tries on machines without its maker's service.

It speaks the CLI's stream-json on stdin/stdout as ClaudeCodeService uses it: user messages in,
system/init, replayed user messages, text deltas, the assistant message and a result (cost 0) out.
Each message is answered from its own text. Sessions are kept as the CLI keeps them, one JSON line
per message (with its cwd) in CLAUDE_CONFIG_DIR (else ~/.claude)/projects/<working folder>/<id>.jsonl,
and --resume continues one of the folder it runs in. Messages that arrive while one is answered are
queued; a control_request "cancel_queued_command" removes one that has not been read yet.
"""
import json, os, sys, threading, time, uuid

def arg(name):
    return sys.argv[sys.argv.index(name) + 1] if name in sys.argv else None

out_lock = threading.Lock()
def emit(obj):
    with out_lock:
        sys.stdout.write(json.dumps(obj) + "\n")
        sys.stdout.flush()

if arg("--input-format") != "stream-json" or arg("--output-format") != "stream-json":
    sys.stderr.write("this stand-in speaks stream-json only\n")
    sys.exit(2)

projects = os.path.join(os.environ.get("CLAUDE_CONFIG_DIR") or os.path.expanduser("~/.claude"), "projects")
session = arg("--resume") or str(uuid.uuid4())
store = os.path.join(projects, "".join(c if c.isascii() and c.isalnum() else "-" for c in os.getcwd()), session + ".jsonl")
turns = 0
if arg("--resume"):
    if not os.path.exists(store):
        emit({"type": "result", "subtype": "error", "is_error": True, "session_id": session,
              "result": "No conversation found with session ID: " + session, "total_cost_usd": 0})
        sys.exit(1)
    with open(store) as f:
        turns = sum(1 for line in f if json.loads(line).get("type") == "user")
os.makedirs(os.path.dirname(store), exist_ok=True)

def record(kind, message):
    with open(store, "a") as f:
        f.write(json.dumps({"type": kind, "sessionId": session, "cwd": os.getcwd(), "message": message,
                            "timestamp": time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime())}) + "\n")

emit({"type": "system", "subtype": "init", "session_id": session, "model": arg("--model")})

queue, cond, eof = [], threading.Condition(), [False]

def reader():
    for line in sys.stdin:
        try:
            msg = json.loads(line)
        except ValueError:
            continue
        with cond:
            if msg.get("type") == "control_request":
                req = msg.get("request", {})
                removed = False
                if req.get("subtype") == "cancel_queued_command":
                    hit = [m for m in queue if m.get("uuid") == req.get("uuid")]
                    for m in hit:
                        queue.remove(m)
                    removed = bool(hit)
                emit({"type": "control_response", "response": {"subtype": "success",
                      "request_id": msg.get("request_id"), "response": {"removed": removed}}})
                if removed:
                    emit({"type": "system", "subtype": "command_lifecycle", "uuid": req.get("uuid"),
                          "state": "cancelled", "session_id": session})
            elif msg.get("type") == "user":
                if msg.get("priority") == "now":
                    queue.insert(0, msg)
                else:
                    queue.append(msg)
            cond.notify()
    with cond:
        eof[0] = True
        cond.notify()

threading.Thread(target=reader, daemon=True).start()

while True:
    with cond:
        while not queue and not eof[0]:
            cond.wait()
        if not queue:
            break
        msg = queue.pop(0)
    content = msg.get("message", {}).get("content", "")
    text = content if isinstance(content, str) else " ".join(b.get("text", "") for b in content)
    emit({"type": "user", "isReplay": True, "uuid": msg.get("uuid"), "session_id": session,
          "message": {"role": "user", "content": text}})
    turns += 1
    record("user", {"role": "user", "content": text})
    reply = "You said: %s (message %d of this session)" % (text, turns)
    for word in reply.split(" "):
        emit({"type": "stream_event", "session_id": session,
              "event": {"type": "content_block_delta", "delta": {"type": "text_delta", "text": word + " "}}})
        time.sleep(0.02)
    emit({"type": "assistant", "session_id": session,
          "message": {"role": "assistant", "content": [{"type": "text", "text": reply}]}})
    record("assistant", {"role": "assistant", "model": arg("--model"), "content": [{"type": "text", "text": reply}]})
    emit({"type": "result", "subtype": "success", "is_error": False, "session_id": session,
          "result": reply, "total_cost_usd": 0})
