#!/usr/bin/env python3
"""Stand-in for the LLM providers SelriTo talks to (OpenAI, Ollama, Anthropic wire formats).
It has no model: a chat answer restates the last user message (and, when a system prompt carries
knowledge text, the first line of it that shares a word with the question); an embedding is a
hashed bag of the text's words. Usage: llm_stub.py [port] (default 11434)."""
import hashlib, json, re, sys
from http.server import ThreadingHTTPServer
from stubhttp import StubHandler

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 11434
DIM = 64


def words(text):
    return re.findall(r"\w+", (text or "").lower())


def embed(text):
    vec = [0.0] * DIM
    for w in words(text):
        vec[int(hashlib.sha1(w.encode()).hexdigest(), 16) % DIM] += 1.0
    norm = sum(v * v for v in vec) ** 0.5 or 1.0
    return [v / norm for v in vec]


def text_of(content):
    if isinstance(content, list):
        return " ".join(p.get("text", "") for p in content if isinstance(p, dict))
    return content or ""


def answer(system, messages):
    question = next((text_of(m.get("content")) for m in reversed(messages) if m.get("role") == "user"), "")
    asked = set(words(question))
    fact = next((line.strip() for line in (system or "").splitlines()
                 if line.strip() and asked & set(words(line)) and len(line) < 400), None)
    reply = f"You asked: {question.strip()}"
    return reply + (f"\n{fact}" if fact else ""), len(words(question)), len(words(reply))


class Handler(StubHandler):
    def do_GET(self):
        if self.path.endswith("/models"):
            self.send(200, {"data": [{"id": "stub-model"}]})
        elif self.path.endswith("/api/tags"):
            self.send(200, {"models": [{"name": "stub-model"}]})
        else:
            self.send(404, {"error": "not found"})

    def do_POST(self):
        req = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        path = self.path.rstrip("/")
        msgs = req.get("messages", [])
        system = req.get("system") if isinstance(req.get("system"), str) else text_of(req.get("system"))
        system = system or "\n".join(text_of(m.get("content")) for m in msgs if m.get("role") == "system")
        if path.endswith("/chat/completions"):
            text, tin, tout = answer(system, msgs)
            self.send(200, {"id": "stub", "object": "chat.completion", "model": req.get("model"),
                            "choices": [{"index": 0, "message": {"role": "assistant", "content": text}, "finish_reason": "stop"}],
                            "usage": {"prompt_tokens": tin, "completion_tokens": tout}})
        elif path.endswith("/v1/messages"):
            text, tin, tout = answer(system, msgs)
            self.send(200, {"id": "stub", "type": "message", "role": "assistant", "model": req.get("model"),
                            "content": [{"type": "text", "text": text}], "stop_reason": "end_turn",
                            "usage": {"input_tokens": tin, "output_tokens": tout}})
        elif path.endswith("/api/chat"):
            text, tin, tout = answer(system, msgs)
            self.send(200, {"model": req.get("model"), "message": {"role": "assistant", "content": text}, "done": True,
                            "prompt_eval_count": tin, "eval_count": tout})
        elif path.endswith("/embeddings"):
            inputs = req.get("input") if isinstance(req.get("input"), list) else [req.get("input", "")]
            self.send(200, {"data": [{"index": i, "embedding": embed(t)} for i, t in enumerate(inputs)],
                            "usage": {"prompt_tokens": sum(len(words(t)) for t in inputs)}})
        elif path.endswith("/api/embed"):
            inputs = req.get("input") if isinstance(req.get("input"), list) else [req.get("input", "")]
            self.send(200, {"embeddings": [embed(t) for t in inputs], "prompt_eval_count": sum(len(words(t)) for t in inputs)})
        else:
            self.send(404, {"error": "not found"})


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
