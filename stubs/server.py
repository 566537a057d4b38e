#!/usr/bin/env python3
"""Stand-in for the remote-workspace server, which pairs bridges and relays their commands and
files to remote computers. This one serves the bridge's API on 127.0.0.1 with this machine as the
only target: jobs run with the local shell, files are read and written under FOLDER.

Usage: server.py PORT FOLDER   (PORT 0 picks a free one). It prints its address, then the
one-time pairing code, which pairs one bridge once.
"""
import base64, json, os, secrets, signal, socket, subprocess, sys, threading, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

root = os.path.realpath(sys.argv[2])
target = socket.gethostname()
lock = threading.Lock()
codes = {secrets.token_hex(4)}
devices = {}  # token -> device id
jobs = {}     # job id -> job
keys = {}     # (device id, idempotency key) -> job id


def collect(job, process):
    for chunk in iter(lambda: process.stdout.read1(65536), b""):
        with lock:
            job["output"] = (job["output"] + chunk.decode(errors="replace"))[-1048576:]
    code = process.wait()
    with lock:
        if job["status"] == "running":
            job["status"], job["exit_code"] = "exited", code


def view(job):
    return {k: v for k, v in job.items() if k not in ("device", "process")}


def place(remote):
    path = os.path.realpath(os.path.join(root, remote.lstrip("/\\")))
    if os.path.commonpath([path, root]) != root:
        raise PermissionError("remote_path 超出目标的共享目录。")
    return path


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def answer(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        path = self.path.split("?")[0].strip("/").split("/")
        if (method, path) == ("POST", ["bridge", "pair"]):
            return self.pair(body)
        device = devices.get(self.headers.get("Authorization", "")[len("Bearer "):])
        if device is None:
            return self.answer(401, {"error": "桥凭据无效，请重新配对。"})
        if (method, path) == ("GET", ["bridge", "targets"]):
            return self.answer(200, {"targets": [{"target_id": target, "name": target, "online": True}]})
        if path[:2] == ["bridge", "jobs"] and len(path) > 2:
            with lock:
                job = jobs.get(path[2])
                if job is None or job["device"] != device:
                    return self.answer(404, {"error": "任务不存在。"})
                if (method, path[3:]) == ("POST", ["cancel"]) and job["status"] == "running":
                    os.killpg(job["process"].pid, signal.SIGKILL)
                    job["status"] = "cancelled"
                return self.answer(200, view(job))
        if body.get("target_id") != target:
            return self.answer(404, {"error": "目标不存在或不可用。"})
        try:
            if (method, path) == ("POST", ["bridge", "jobs"]):
                return self.submit(device, body)
            if (method, path) == ("POST", ["bridge", "files", "upload"]):
                content = base64.b64decode(body["content_base64"])
                with open(place(body["remote_path"]), "wb") as f:
                    f.write(content)
                return self.answer(200, {"target_id": target, "remote_path": body["remote_path"], "size": len(content)})
            if (method, path) == ("POST", ["bridge", "files", "download"]):
                with open(place(body["remote_path"]), "rb") as f:
                    content = f.read()
                return self.answer(200, {"target_id": target, "remote_path": body["remote_path"], "size": len(content),
                                         "content_base64": base64.b64encode(content).decode()})
        except (OSError, KeyError, ValueError) as error:
            return self.answer(400, {"error": str(error)})
        self.answer(404, {"error": "未知接口。"})

    def pair(self, body):
        with lock:
            if body.get("code") not in codes or not body.get("machine_id"):
                return self.answer(403, {"error": "配对码无效或已使用。"})
            codes.discard(body["code"])
            token, device = "rwbridge_" + secrets.token_urlsafe(24), str(uuid.uuid4())
            devices[token] = device
        self.answer(200, {"device_id": device, "token": token})

    def submit(self, device, body):
        with lock:
            job = jobs.get(keys.get((device, body["idempotency_key"])))
            if job is None:
                process = subprocess.Popen(body["command"], shell=True, cwd=body.get("cwd") or root,
                                           stdin=subprocess.DEVNULL, stdout=subprocess.PIPE,
                                           stderr=subprocess.STDOUT, start_new_session=True)
                known = uuid.uuid4().hex
                job = jobs[known] = {"job_id": known, "target_id": target, "status": "running", "exit_code": None,
                                     "output": "", "idempotency_key": body["idempotency_key"],
                                     "device": device, "process": process}
                keys[(device, body["idempotency_key"])] = known
                threading.Thread(target=collect, args=(job, process), daemon=True).start()
            self.answer(200, view(job))


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
print(f"http://127.0.0.1:{server.server_address[1]}/", flush=True)
print(f"pairing code: {next(iter(codes))}", flush=True)
server.serve_forever()
