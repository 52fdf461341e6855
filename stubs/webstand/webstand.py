#!/usr/bin/env python3
"""
STAND-IN for the web services the program talks to: MusicBrainz, Spotify (token and Web API),
OpenAI, Anthropic (Claude), Wikidata, Discogs, Last.fm and the update manifest on
downloads.example. None of these hosts can be reached here, so this one small server plays all of
them, answering from the dozen tracks in catalog.json next to this file. It is not any of those
services and knows nothing beyond that catalog.

It is an HTTPS proxy: it answers `CONNECT host:443`, then speaks TLS to the client with the
self-signed certificate cert.pem (key.pem), whose subjectAltName lists the hosts above, and routes
each request inside the tunnel by host and path. A .NET process uses it when it runs with
    HTTPS_PROXY=http://127.0.0.1:PORT  SSL_CERT_FILE=<repo>/stubs/webstand/cert.pem

Usage: python3 webstand.py PORT [VERSION_FILE]
Listens on 127.0.0.1:PORT; PORT 0 picks a free port. The chosen port is printed as the first line
on stdout. VERSION_FILE (default: version-windows.json next to this file) is read on every request
for https://downloads.example/downloads/version-windows.json, so a test can change the served
version by rewriting it. Python 3 standard library only.
"""
import base64
import hashlib
import json
import os
import re
import secrets
import ssl
import sys
import time
import unicodedata
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(HERE, "catalog.json"), encoding="utf-8") as f:
    CATALOG = json.load(f)["tracks"]
VERSION_FILE = os.path.join(HERE, "version-windows.json")
MODELS = ["gpt-4o", "gpt-4o-mini", "o1-mini", "o3-mini", "text-embedding-3-small", "whisper-1"]
UUID = re.compile(r"^[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}$")
# Access tokens handed out by the Spotify token endpoint; only these open the Web API.
SPOTIFY_TOKENS = set()


# ---------------------------------------------------------------- matching on the catalog

def words(text):
    """Lowercase words without accents or punctuation: "Robin S." -> ["robin", "s"]."""
    text = unicodedata.normalize("NFKD", text or "")
    text = "".join(c for c in text if not unicodedata.combining(c)).lower()
    return re.findall(r"[a-z0-9]+", text)


def phrase_in(phrase, text):
    """True when the words of phrase occur in a row in text, as a Lucene phrase query matches."""
    p, t = words(phrase), words(text)
    return bool(p) and any(t[i:i + len(p)] == p for i in range(len(t) - len(p) + 1))


def tracks_of(service):
    """Catalog tracks that this service knows (a track may list services it is missing from)."""
    return [t for t in CATALOG if service not in t.get("missing_from", [])]


def find(service, title=None, artist=None, album=None, text=None):
    """Tracks matching every criterion given; text matches title, artist or album."""
    return [t for t in tracks_of(service)
            if (title is None or phrase_in(title, t["title"]))
            and (artist is None or phrase_in(artist, t["artist"]))
            and (album is None or phrase_in(album, t["album"]))
            and (text is None or any(phrase_in(text, t[k]) for k in ("title", "artist", "album"))
                 or phrase_in(text, t["artist"] + " " + t["title"]))]


def in_prompt(prompt, service):
    """The catalog track whose title and artist both occur in a free-text prompt, or None."""
    for t in sorted(tracks_of(service), key=lambda t: -len(t["title"])):
        if phrase_in(t["title"], prompt) and phrase_in(t["artist"], prompt):
            return t
    return None


def short_id(*parts):
    """A stable 22-character id in the style of Spotify ids."""
    return hashlib.sha1("/".join(parts).encode()).hexdigest()[:22]


def artist_mbid(name):
    h = hashlib.md5(("artist/" + name).encode()).hexdigest()
    return f"{h[:8]}-{h[8:12]}-{h[12:16]}-{h[16:20]}-{h[20:32]}"


# ---------------------------------------------------------------- MusicBrainz

def mb_recording(t):
    return {
        "id": t["mbid"], "score": 100, "title": t["title"], "length": 240000,
        "first-release-date": str(t["original_year"]),
        "artist-credit": [{"name": t["artist"],
                           "artist": {"id": artist_mbid(t["artist"]), "name": t["artist"]}}],
        "releases": [{
            "id": short_id("release", t["mbid"]), "title": t["album"], "status": "Official",
            "date": f"{t['release_year']}-01-01",
            "release-group": {"id": t["release_group_mbid"], "title": t["album"],
                              "primary-type": "Album"},
        }],
        "tags": [{"count": 5, "name": t["genre"].lower()}],
    }


def lucene_field(query, field):
    m = re.search(field + r':"((?:[^"\\]|\\.)*)"', query)
    return re.sub(r"\\(.)", r"\1", m.group(1)) if m else None


def musicbrainz(req, path, params):
    if params.get("fmt", "json") != "json":
        return 406, {"error": "This stand-in answers JSON only (fmt=json)."}
    if path == "/ws/2/recording":
        query = params.get("query", "").strip()
        try:
            limit = int(params.get("limit", "25"))
        except ValueError:
            limit = 0
        if not query or not 1 <= limit <= 100:
            return 400, {"error": "Invalid query or limit.", "help": "recording:\"...\" AND artist:\"...\""}
        title, artist = lucene_field(query, "recording"), lucene_field(query, "artist")
        if title is not None:
            hits = find("musicbrainz", title=title, artist=artist)
        else:
            free = re.match(r'^"((?:[^"\\]|\\.)*)"', query)
            text = free.group(1) if free else query
            hits = find("musicbrainz", text=text, artist=artist)
        hits = hits[:limit]
        return 200, {"created": time.strftime("%Y-%m-%dT%H:%M:%S.000Z", time.gmtime()),
                     "count": len(hits), "offset": 0, "recordings": [mb_recording(t) for t in hits]}
    m = re.fullmatch(r"/ws/2/release-group/([^/]+)", path)
    if m:
        mbid = m.group(1)
        if not UUID.match(mbid):
            return 400, {"error": "Invalid mbid."}
        group = [t for t in tracks_of("musicbrainz") if t["release_group_mbid"] == mbid]
        if not group:
            return 404, {"error": "Not Found"}
        first = min(group, key=lambda t: t["original_year"])
        return 200, {"id": mbid, "title": first["album"], "primary-type": "Album",
                     "first-release-date": str(min(t["release_year"] for t in group))}
    return 404, {"error": "Not Found"}


# ---------------------------------------------------------------- Spotify

def spotify_token(req, path, params):
    if path != "/api/token" or req.command != "POST":
        return 404, {"error": "not_found"}
    form = parse_qs(req.body.decode("utf-8", "replace"))
    if form.get("grant_type", [""])[0] != "client_credentials":
        return 400, {"error": "unsupported_grant_type",
                     "error_description": "grant_type parameter is missing"}
    auth = req.headers.get("Authorization", "")
    try:
        client_id, _, secret = base64.b64decode(auth[6:]).decode().partition(":") \
            if auth.startswith("Basic ") else ("", "", "")
    except ValueError:
        client_id = secret = ""
    # Client ids and secrets are 32 hex characters; anything else is no registered client.
    if not all(re.fullmatch(r"[0-9a-f]{32}", v) for v in (client_id, secret)):
        return 400, {"error": "invalid_client", "error_description": "Invalid client"}
    token = "BQ" + secrets.token_urlsafe(40)
    SPOTIFY_TOKENS.add(token)
    return 200, {"access_token": token, "token_type": "Bearer", "expires_in": 3600}


def spotify_error(status, message):
    return status, {"error": {"status": status, "message": message}}


def spotify_artist(name):
    return {"id": short_id("artist", name), "name": name, "type": "artist",
            "uri": "spotify:artist:" + short_id("artist", name)}


def spotify_api(req, path, params):
    auth = req.headers.get("Authorization", "")
    if not auth.startswith("Bearer "):
        return spotify_error(401, "No token provided")
    if auth[7:] not in SPOTIFY_TOKENS:
        return spotify_error(401, "Invalid access token")
    if path == "/v1/search":
        q = params.get("q", "").strip()
        if not q:
            return spotify_error(400, "No search query")
        if "track" not in params.get("type", "").split(","):
            return spotify_error(400, "Missing parameter type")
        try:
            limit = int(params.get("limit", "20"))
        except ValueError:
            limit = 0
        if not 1 <= limit <= 50:
            return spotify_error(400, "Invalid limit")
        m = re.fullmatch(r"track:(.*?)(?:\s+artist:(.*))?", q)
        hits = find("spotify", title=m.group(1), artist=m.group(2)) if m else find("spotify", text=q)
        items = [{
            "id": short_id("track", t["mbid"]), "name": t["title"], "type": "track",
            "album": {"id": short_id("album", t["release_group_mbid"]), "name": t["album"],
                      "release_date": str(t["release_year"]), "release_date_precision": "year"},
            "artists": [spotify_artist(t["artist"])],
        } for t in hits[:limit]]
        return 200, {"tracks": {"href": req.path, "items": items, "limit": limit, "offset": 0,
                                "total": len(hits), "next": None, "previous": None}}
    m = re.fullmatch(r"/v1/artists/([0-9A-Za-z]+)", path)
    if m:
        songs = [t for t in tracks_of("spotify") if short_id("artist", t["artist"]) == m.group(1)]
        if not songs:
            return spotify_error(404, "Resource not found")
        genres = list(dict.fromkeys(t["genre"].lower() for t in songs))
        return 200, dict(spotify_artist(songs[0]["artist"]), genres=genres)
    return spotify_error(404, "Service not found")


# ---------------------------------------------------------------- AI chat (OpenAI, Claude)

def ai_answer(prompt, service):
    """What a model would say: the catalog genre when asked for a genre, else the original year."""
    low = prompt.lower()
    t = in_prompt(prompt, service)
    asks_genre = "genre" in low and not re.search(r"\byear\b|\bjahr\b", low)
    if t is None:
        return "Unknown"
    return t["genre"] if asks_genre else str(t["original_year"])


def message_text(content):
    if isinstance(content, str):
        return content
    if isinstance(content, list):
        return " ".join(p.get("text", "") for p in content if isinstance(p, dict))
    return ""


def read_chat(req):
    try:
        body = json.loads(req.body or b"null")
        messages = body["messages"]
        prompt = " ".join(message_text(m["content"]) for m in messages if m.get("role") == "user")
        return body, prompt if body.get("model") and prompt else None
    except (ValueError, KeyError, TypeError, AttributeError):
        return None, None


def openai(req, path, params):
    auth = req.headers.get("Authorization", "")
    if not auth.startswith("Bearer ") or not auth[7:].strip():
        return 401, {"error": {"message": "Incorrect API key provided.",
                               "type": "invalid_request_error", "code": "invalid_api_key"}}
    if path == "/v1/models" and req.command == "GET":
        return 200, {"object": "list", "data": [
            {"id": m, "object": "model", "created": 1700000000, "owned_by": "openai"} for m in MODELS]}
    if path == "/v1/chat/completions" and req.command == "POST":
        body, prompt = read_chat(req)
        if prompt is None:
            return 400, {"error": {"message": "'model' and 'messages' are required.",
                                   "type": "invalid_request_error", "code": None}}
        answer = ai_answer(prompt, "openai")
        return 200, {
            "id": "chatcmpl-" + secrets.token_hex(12), "object": "chat.completion",
            "created": int(time.time()), "model": body["model"],
            "choices": [{"index": 0, "message": {"role": "assistant", "content": answer},
                         "finish_reason": "stop"}],
            "usage": {"prompt_tokens": len(prompt.split()), "completion_tokens": 1,
                      "total_tokens": len(prompt.split()) + 1},
        }
    return 404, {"error": {"message": "Unknown request URL.", "type": "invalid_request_error"}}


def anthropic(req, path, params):
    if not req.headers.get("x-api-key", "").strip():
        return 401, {"type": "error", "error": {"type": "authentication_error",
                                                "message": "invalid x-api-key"}}
    if path != "/v1/messages" or req.command != "POST":
        return 404, {"type": "error", "error": {"type": "not_found_error", "message": "Not found"}}
    body, prompt = read_chat(req)
    if prompt is None or "max_tokens" not in body:
        return 400, {"type": "error", "error": {"type": "invalid_request_error",
                                                "message": "model, max_tokens and messages are required"}}
    return 200, {
        "id": "msg_" + secrets.token_hex(12), "type": "message", "role": "assistant",
        "model": body["model"], "content": [{"type": "text", "text": ai_answer(prompt, "claude")}],
        "stop_reason": "end_turn", "stop_sequence": None,
        "usage": {"input_tokens": len(prompt.split()), "output_tokens": 1},
    }


# ---------------------------------------------------------------- Wikidata, Discogs, Last.fm

def wikidata(req, path, params):
    """SPARQL: the track is the one whose title occurs as a string literal in the query; each
    SELECT variable is bound by its name (…date/…year → original release date, …genre… → genre,
    others → the item)."""
    if path not in ("/sparql", "/bigdata/namespace/wdq/sparql"):
        return 404, {"error": "Not Found"}
    query = params.get("query", "")
    if req.command == "POST" and not query:
        query = parse_qs(req.body.decode("utf-8", "replace")).get("query", [""])[0]
    head = re.search(r"\bSELECT\s+(?:DISTINCT\s+)?(.*?)\s*(?:WHERE\s*)?\{", query, re.I | re.S)
    if not head:
        return 400, {"error": "MalformedQueryException: no SELECT ... WHERE { }"}
    names = re.findall(r"\?(\w+)(?![^()]*\))|\bAS\s+\?(\w+)", head.group(1))
    names = list(dict.fromkeys(a or b for a, b in names))
    literals = re.findall(r'"((?:[^"\\]|\\.)*)"', query)
    hits = [t for t in tracks_of("wikidata") if any(words(lit) == words(t["title"]) for lit in literals)]
    artists = [lit for lit in literals if any(words(lit) == words(t["artist"]) for t in CATALOG)]
    if artists:
        hits = [t for t in hits if any(words(a) == words(t["artist"]) for a in artists)]

    def value(name, t):
        low = name.lower()
        if "date" in low or "year" in low or "publication" in low:
            return {"datatype": "http://www.w3.org/2001/XMLSchema#dateTime", "type": "literal",
                    "value": f"{t['original_year']}-01-01T00:00:00Z"}
        if "genre" in low:
            return {"xml:lang": "en", "type": "literal", "value": t["genre"].lower()}
        if "label" in low or "title" in low:
            return {"xml:lang": "en", "type": "literal", "value": t["title"]}
        return {"type": "uri",
                "value": "http://www.wikidata.org/entity/Q" + str(int(t["mbid"][:6], 16))}
    return 200, {"head": {"vars": names},
                 "results": {"bindings": [{n: value(n, t) for n in names} for t in hits]}}


def discogs(req, path, params):
    auth = req.headers.get("Authorization", "")
    if not (auth.startswith("Discogs ") or params.get("token") or
            (params.get("key") and params.get("secret"))):
        return 401, {"message": "You must authenticate to access this resource."}
    if path != "/database/search":
        return 404, {"message": "The requested resource was not found."}
    hits = find("discogs", title=params.get("track"), artist=params.get("artist"),
                album=params.get("release_title"), text=params.get("q"))
    results = [{
        "id": int(t["release_group_mbid"][:6], 16), "type": "release",
        "title": f"{t['artist']} - {t['album']}", "year": str(t["release_year"]),
        "genre": ["Electronic"], "style": [t["genre"]], "format": ["Vinyl"],
        "master_id": int(t["release_group_mbid"][:5], 16),
    } for t in hits if params.get("type", "release") in ("release", "master", "all")]
    return 200, {"pagination": {"page": 1, "pages": 1, "per_page": 50, "items": len(results),
                                "urls": {}}, "results": results}


def lastfm(req, path, params):
    if path.rstrip("/") != "/2.0":
        return 404, {"error": 3, "message": "Invalid Method - No method with that name in this package"}
    if not params.get("api_key"):
        return 403, {"error": 10, "message": "Invalid API key - You must be granted a valid key by last.fm"}
    method = params.get("method", "").lower()
    if method == "track.getinfo":
        if not params.get("track") or not params.get("artist"):
            return 400, {"error": 6, "message": "You must supply either a track & artist name or a track mbid."}
        hits = find("lastfm", title=params["track"], artist=params["artist"])
        if not hits:
            return 200, {"error": 6, "message": "Track not found"}
        t = hits[0]
        return 200, {"track": {
            "name": t["title"], "mbid": t["mbid"], "duration": "240000",
            "artist": {"name": t["artist"], "mbid": artist_mbid(t["artist"])},
            "album": {"artist": t["artist"], "title": t["album"]},
            "toptags": {"tag": [{"name": t["genre"].lower(), "url": ""}]}}}
    if method == "artist.gettoptags":
        songs = find("lastfm", artist=params.get("artist") or None) if params.get("artist") else []
        if not songs:
            return 200, {"error": 6, "message": "The artist you supplied could not be found"}
        genres = list(dict.fromkeys(t["genre"].lower() for t in songs))
        return 200, {"toptags": {"tag": [{"count": 100 - 10 * i, "name": g, "url": ""}
                                         for i, g in enumerate(genres)],
                                 "@attr": {"artist": songs[0]["artist"]}}}
    return 400, {"error": 3, "message": "Invalid Method - No method with that name in this package"}


# ---------------------------------------------------------------- update manifest

def downloads(req, path, params):
    if path != "/downloads/version-windows.json":
        return 404, {"error": "Not Found"}
    try:
        with open(VERSION_FILE, "rb") as f:
            return 200, f.read()
    except OSError:
        return 404, {"error": "Not Found"}


ROUTES = {
    "musicbrainz.org": musicbrainz,
    "accounts.spotify.com": spotify_token,
    "api.spotify.com": spotify_api,
    "api.openai.com": openai,
    "api.anthropic.com": anthropic,
    "query.wikidata.org": wikidata,
    "api.discogs.com": discogs,
    "ws.audioscrobbler.com": lastfm,
    "downloads.example": downloads,
}


# ---------------------------------------------------------------- proxy and TLS

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tls_context = None
    tunnel_host = None

    def do_CONNECT(self):
        host, _, port = self.path.rpartition(":")
        if host not in ROUTES or port != "443":
            self.reply(502, {"error": f"webstand stand-in does not play {self.path}"})
            self.close_connection = True
            return
        self.send_response(200, "Connection Established")
        self.end_headers()
        self.wfile.flush()
        self.connection = self.tls_context.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb", self.rbufsize)
        self.wfile = self.connection.makefile("wb", 0)
        self.tunnel_host = host
        self.close_connection = False

    def dispatch(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.body = self.rfile.read(length) if length else b""
        if self.tunnel_host is None:
            return self.reply(400, {"error": "webstand is an HTTPS proxy: send CONNECT host:443 first"})
        url = urlsplit(self.path)
        params = {k: v[-1] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        status, payload = ROUTES[self.tunnel_host](self, unquote(url.path), params)
        self.reply(status, payload)

    do_GET = do_POST = do_PUT = do_DELETE = dispatch

    def reply(self, status, payload):
        body = payload if isinstance(payload, bytes) else json.dumps(payload).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def log_message(self, format, *args):
        sys.stderr.write(f"webstand [{self.tunnel_host or '-'}]: " + (format % args) + "\n")


def main():
    global VERSION_FILE
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 0
    if len(sys.argv) > 2:
        VERSION_FILE = os.path.abspath(sys.argv[2])
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(HERE, "cert.pem"), os.path.join(HERE, "key.pem"))
    Handler.tls_context = context
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.daemon_threads = True
    print(server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
