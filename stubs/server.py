#!/usr/bin/env python3
"""Stand-in for the game's two servers, for running the launcher on this machine.

One process on 127.0.0.1 answers for both:
- the Build API (base http://127.0.0.1:<port>/api/v1/): GET build?platform=, playtest/status,
  playtest/access, the launcher manifest (GET /api/launcher/manifest?platform=) and the downloads it
  hands out (GET /downloads/<file>, with HTTP Range so the launcher can resume);
- the mission server (base http://127.0.0.1:<port>): POST /api/auth/login, GET /api/me,
  PUT /api/me/display-name, POST /api/auth/login-code.
It knows only what it is started with: the tester keys it accepts (none by default, so every key is
unknown), revoked keys, the game build's version, the playtest's state and an optional launcher
update. It zips the game build from stubs/game/Project Hopscotch.app with that version written in,
and gives sizes and SHA-256 computed from the files it serves. Mission profiles and sessions are kept
in <work>/mission-state.json so a restart keeps them.
"""
import argparse
import hashlib
import json
import os
import plistlib
import random
import re
import secrets
import shutil
import stat
import sys
import tempfile
import threading
import zipfile
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
GAME_APP = os.path.join(HERE, "game", "Project Hopscotch.app")

DENIAL_MESSAGES = {
    "missing_key": "A tester key is required.",
    "unknown_key": "This tester key is not recognised.",
    "revoked": "This tester key has been revoked.",
    "playtest_disabled": "The playtest is closed.",
}


def zip_app(app_dir, zip_path, version=None, filler_bytes=0):
    """Zips a .app folder as '<name>.app/...', keeping unix modes (executables under Contents/MacOS get 0755).
    With a version, Info.plist's version keys and Contents/Resources/version.txt carry it, and Contents/MacOS/
    game-process, a copy of the system's sleep, is added for the executable to exec: a real game's process image
    lies inside its bundle, and so the launcher sees the stand-in running."""
    top = os.path.basename(os.path.normpath(app_dir))
    with zipfile.ZipFile(zip_path, "w", zipfile.ZIP_DEFLATED) as archive:
        for root, dirs, files in os.walk(app_dir):
            dirs.sort()
            for name in sorted(files):
                path = os.path.join(root, name)
                rel = os.path.relpath(path, app_dir).replace(os.sep, "/")
                info = zipfile.ZipInfo.from_file(path, f"{top}/{rel}")
                info.compress_type = zipfile.ZIP_DEFLATED
                if os.path.islink(path):
                    info.external_attr = (stat.S_IFLNK | 0o777) << 16
                    archive.writestr(info, os.readlink(path))
                    continue
                mode = stat.S_IMODE(os.stat(path).st_mode) | (0o755 if rel.startswith("Contents/MacOS/") else 0o644)
                info.external_attr = (stat.S_IFREG | mode) << 16
                with open(path, "rb") as f:
                    data = f.read()
                if version and rel == "Contents/Info.plist":
                    plist = plistlib.loads(data)
                    plist["CFBundleShortVersionString"] = plist["CFBundleVersion"] = version
                    data = plistlib.dumps(plist)
                archive.writestr(info, data)
        if version:
            with open(shutil.which("sleep"), "rb") as f:
                extra = [("Contents/Resources/version.txt", (version + "\n").encode()), ("Contents/MacOS/game-process", f.read())]
            if filler_bytes:
                # Stands for the game's data, so downloads and verification have some weight.
                # Made in 16 MB pieces: randbytes takes at most 256 MB at once.
                rng = random.Random(version)
                filler = b"".join(rng.randbytes(min(1 << 24, filler_bytes - i)) for i in range(0, filler_bytes, 1 << 24))
                extra.append(("Contents/Resources/Data/level0.bin", filler))
            for rel, data in extra:
                info = zipfile.ZipInfo(f"{top}/{rel}", datetime.now().timetuple()[:6])
                info.external_attr = (stat.S_IFREG | (0o755 if rel.startswith("Contents/MacOS/") else 0o644)) << 16
                archive.writestr(info, data, zipfile.ZIP_STORED if rel.endswith(".bin") else zipfile.ZIP_DEFLATED)


def describe_file(path):
    digest = hashlib.sha256()
    with open(path, "rb") as f:
        for chunk in iter(lambda: f.read(1 << 20), b""):
            digest.update(chunk)
    return {"path": path, "size": os.path.getsize(path), "sha256": digest.hexdigest()}


class State:
    def __init__(self, args, work):
        self.args = args
        self.keys = set(args.key)
        self.revoked = set(args.revoked)
        self.released_at = datetime.now(timezone.utc).replace(microsecond=0).isoformat().replace("+00:00", "Z")
        self.base = f"http://127.0.0.1:{args.port}"
        self.downloads = {}
        build_zip = os.path.join(work, f"Hopscotch-{args.platform}-{args.version}.zip")
        zip_app(args.game_app, build_zip, args.version, int(args.filler_mb * 1024 * 1024))
        self.build = self.publish(build_zip)
        self.launcher = None
        if args.launcher_version:
            bundle = args.launcher_bundle
            if os.path.isdir(bundle):
                launcher_zip = os.path.join(work, f"HopscotchLauncher-{args.platform}-{args.launcher_version}.zip")
                zip_app(bundle, launcher_zip)
                bundle = launcher_zip
            self.launcher = self.publish(bundle)
        self.mission_path = os.path.join(work, "mission-state.json")
        self.lock = threading.Lock()
        try:
            with open(self.mission_path) as f:
                self.mission = json.load(f)
        except (OSError, ValueError):
            self.mission = {"profiles": {}, "sessions": {}}

    def publish(self, path):
        info = describe_file(path)
        name = os.path.basename(path)
        self.downloads[name] = path
        info["url"] = f"{self.base}/downloads/{quote(name)}"
        return info

    def key_denial(self, key, missing="missing_key"):
        if not key:
            return missing
        if key in self.revoked:
            return "revoked"
        if key not in self.keys:
            return "unknown_key"
        return "playtest_disabled" if self.args.closed else None

    def save_mission(self):
        tmp = self.mission_path + ".tmp"
        with open(tmp, "w") as f:
            json.dump(self.mission, f, indent=2)
        os.replace(tmp, self.mission_path)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    state: State

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PUT(self):
        self.route("PUT")

    def send_json(self, status, body, extra_headers=()):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        for name, value in extra_headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)

    def bearer(self):
        header = self.headers.get("Authorization", "")
        return header[7:].strip() if header[:7].lower() == "bearer " else None

    def read_json(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            # .NET's JsonContent sends its body in chunks, without a Content-Length.
            raw = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    self.rfile.readline()
                    break
                raw += self.rfile.read(size)
                self.rfile.readline()
        else:
            length = int(self.headers.get("Content-Length") or 0)
            raw = self.rfile.read(length) if length else b""
        try:
            body = json.loads(raw) if raw else {}
        except ValueError:
            body = None
        return body if isinstance(body, dict) else {}

    def route(self, method):
        url = urlsplit(self.path)
        path = url.path.rstrip("/")
        query = parse_qs(url.query)
        body = self.read_json() if method in ("POST", "PUT") else {}
        s = self.state
        platform = query.get("platform", [""])[0]
        routes = {
            ("GET", "/api/v1/build"): self.build,
            ("GET", "/api/v1/playtest/status"): self.playtest_status,
            ("GET", "/api/v1/playtest/access"): self.playtest_access,
            ("GET", "/api/launcher/manifest"): self.launcher_manifest,
            ("POST", "/api/auth/login"): self.login,
            ("GET", "/api/me"): self.me,
            ("PUT", "/api/me/display-name"): self.set_name,
            ("POST", "/api/auth/login-code"): self.login_code,
        }
        if (method, path) in routes:
            return routes[(method, path)](platform, body)
        if method == "GET" and path.startswith("/downloads/") and unquote(path[11:]) in s.downloads:
            return self.download(s.downloads[unquote(path[11:])])
        self.send_json(404, {"message": f"No such endpoint: {method} {url.path}"})

    # Build API

    def build(self, platform, _):
        s = self.state
        reason = s.key_denial(self.bearer())
        if reason:
            return self.send_json(403, {"available": False, "reason": reason, "message": DENIAL_MESSAGES[reason]})
        if platform != s.args.platform:
            return self.send_json(404, {"available": False, "reason": "no_build",
                                        "message": f"No build is published for platform '{platform}'."})
        self.send_json(200, {
            "version": s.args.version,
            "sha256": s.build["sha256"],
            "size_bytes": s.build["size"],
            "download_url": s.build["url"],
            "notes": f"Stand-in build {s.args.version}.",
            "released_at": s.released_at,
        })

    def playtest_status(self, *_):
        s = self.state
        self.send_json(200, {
            "playtest_enabled": not s.args.closed,
            "download_enabled": not s.args.closed,
            "min_launcher_version": s.args.min_launcher_version,
            "message": s.args.message,
        })

    def playtest_access(self, *_):
        reason = self.state.key_denial(self.bearer(), missing="unknown_key")
        if reason:
            return self.send_json(403, {"allowed": False, "reason": reason})
        self.send_json(200, {"allowed": True, "reason": "ok"})

    def launcher_manifest(self, platform, _):
        s = self.state
        if s.launcher is None or platform != s.args.platform:
            return self.send_json(200, {"available": False, "platform": platform})
        self.send_json(200, {
            "available": True,
            "platform": platform,
            "version": s.args.launcher_version,
            "size_bytes": s.launcher["size"],
            "sha256": s.launcher["sha256"],
            "released_at": s.released_at,
            "notes": f"Stand-in launcher {s.args.launcher_version}.",
            "min_launcher_version": s.args.min_launcher_version,
            "download_enabled": not s.args.closed,
            "download_url": s.launcher["url"],
        })

    def download(self, path):
        size = os.path.getsize(path)
        start, end, status = 0, size - 1, 200
        match = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", "").strip())
        if match:
            start = int(match.group(1))
            if start >= size:
                return self.send_json(416, {"message": "Range not satisfiable."}, [("Content-Range", f"bytes */{size}")])
            end = min(int(match.group(2)), size - 1) if match.group(2) else size - 1
            status = 206
        self.send_response(status)
        self.send_header("Content-Type", "application/zip")
        self.send_header("Accept-Ranges", "bytes")
        self.send_header("Content-Length", str(end - start + 1))
        if status == 206:
            self.send_header("Content-Range", f"bytes {start}-{end}/{size}")
        self.end_headers()
        with open(path, "rb") as f:
            f.seek(start)
            left = end - start + 1
            while left > 0:
                chunk = f.read(min(left, 1 << 16))
                if not chunk:
                    break
                self.wfile.write(chunk)
                left -= len(chunk)

    # Mission server

    def session_profile(self):
        s = self.state
        token = self.bearer()
        key = s.mission["sessions"].get(token) if token else None
        if key is None or s.key_denial(key) not in (None, "playtest_disabled"):
            self.send_json(401, {"message": "The session is not valid. Sign in again."})
            return None
        return s.mission["profiles"][key]

    def login(self, _, body):
        s = self.state
        key = body.get("tester_key")
        reason = s.key_denial(key if isinstance(key, str) else None)
        if reason not in (None, "playtest_disabled"):
            return self.send_json(401, {"message": DENIAL_MESSAGES[reason]})
        with s.lock:
            platform_name = body.get("platform_name") or ""
            profile = s.mission["profiles"].setdefault(
                key, {"display_name": platform_name or "Tester", "use_platform_name": bool(platform_name)})
            token = secrets.token_urlsafe(24)
            s.mission["sessions"][token] = key
            s.save_mission()
        self.send_json(200, {"session_token": token, **profile})

    def me(self, *_):
        profile = self.session_profile()
        if profile is not None:
            self.send_json(200, profile)

    def set_name(self, _, body):
        profile = self.session_profile()
        if profile is None:
            return
        name = body.get("display_name")
        if not isinstance(name, str) or not name.strip():
            return self.send_json(400, {"message": "A display name is required."})
        with self.state.lock:
            profile["display_name"] = name.strip()
            profile["use_platform_name"] = bool(body.get("use_platform_name"))
            self.state.save_mission()
        self.send_json(200, profile)

    def login_code(self, *_):
        if self.session_profile() is not None:
            self.send_json(200, {"login_code": secrets.token_hex(4).upper()})


def main():
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--port", type=int, default=8765)
    p.add_argument("--key", action="append", default=[], help="a tester key to accept (repeatable)")
    p.add_argument("--revoked", action="append", default=[], help="a revoked tester key (repeatable)")
    p.add_argument("--version", default="1.0.0", help="the game build's version")
    p.add_argument("--platform", default="applsisgay", help="the platform id the build is served for")
    p.add_argument("--min-launcher-version")
    p.add_argument("--message", help="the playtest status message")
    p.add_argument("--closed", action="store_true", help="the playtest is closed")
    p.add_argument("--launcher-version", help="version of a launcher update to offer")
    p.add_argument("--launcher-bundle", help="the launcher update: a .app folder (zipped here) or a .zip")
    p.add_argument("--game-app", default=GAME_APP, help="the game's .app folder to zip")
    p.add_argument("--filler-mb", type=float, default=2, help="size of the filler data file in the build")
    p.add_argument("--work", help="folder for the served zips and mission state (default: a new temp folder)")
    args = p.parse_args()
    if bool(args.launcher_version) != bool(args.launcher_bundle):
        p.error("--launcher-version and --launcher-bundle go together")
    work = args.work or tempfile.mkdtemp(prefix="hopscotch-stand-in-")
    os.makedirs(work, exist_ok=True)

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    args.port = server.server_address[1]
    Handler.state = state = State(args, work)
    print(f"Build API:      {state.base}/api/v1/", flush=True)
    print(f"Mission server: {state.base}", flush=True)
    print(f"Game build {args.version} for '{args.platform}': {state.build['size']} bytes, sha256 {state.build['sha256']}", flush=True)
    if state.launcher:
        print(f"Launcher update {args.launcher_version}: {state.launcher['size']} bytes, sha256 {state.launcher['sha256']}", flush=True)
    print(f"Accepted keys: {len(state.keys)}, revoked: {len(state.revoked)}, playtest {'closed' if args.closed else 'open'}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
