#!/usr/bin/env python3
# Stand-in for the game's site (https://game-site.example/ and https://game-mirror.example/), which can't be
# had here. Run as root. On each start it points both hosts at 127.0.0.1 in /etc/hosts, makes and trusts a
# self-signed certificate for them once (update-ca-certificates, which also syncs Mono's store), builds the
# site in <temp>/oblevex-site/www from real files (the stand-in game built from game.cs, three versions of
# the pck, the base package ZIP, an MCPATCH1 patch chain and updates/manifest.json with every hash and size
# computed), then serves it over HTTPS on 127.0.0.1:443 in the background and returns once it listens.
import hashlib, http.server, io, json, os, random, shutil, ssl, struct, subprocess, tempfile, time, zipfile
from functools import partial

HOSTS = ("game-site.example", "game-mirror.example")
HERE = os.path.dirname(os.path.abspath(__file__))
ROOT = os.path.join(tempfile.gettempdir(), "oblevex-site")
WWW = os.path.join(ROOT, "www")
GAME_EXE, GAME_PCK, PACKAGE = "O Resgate dos Oblevex.exe", "O Resgate dos Oblevex.pck", "Oblevex-Assault-Beta-PC.zip"


def setup_hosts():
    with open("/etc/hosts") as f:
        if any(line.split()[1:] == list(HOSTS) for line in f if not line.startswith("#")): return
    with open("/etc/hosts", "a") as f: f.write("127.0.0.1 %s\n" % " ".join(HOSTS))


def setup_certificate():
    # Kept beside the machine's trust store, so a stand-in still serving from an earlier start has the trusted one.
    cert, key = "/usr/local/share/ca-certificates/oblevex-site-stand-in.crt", "/etc/ssl/private/oblevex-site-stand-in.key"
    if not os.path.exists(cert) or not os.path.exists(key):
        # Mono's store files certificates by subject, so each new one gets a subject of its own.
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", "/CN=%s/O=site stand-in %d" % (HOSTS[0], time.time()),
                        "-addext", "subjectAltName=" + ",".join("DNS:" + h for h in HOSTS), "-keyout", key, "-out", cert], check=True, capture_output=True)
        subprocess.run(["update-ca-certificates"], check=True, capture_output=True)
    return cert, key


def write_patch(old, new, block=4096):
    """MCPATCH1: magic, Int64 target size, then ops until 255: 0 pos len copies from old, 1 len bytes is literal."""
    where = {old[i:i + block]: i for i in range(0, len(old) - block + 1, block)}
    out, literal = [b"MCPATCH1", struct.pack("<q", len(new))], b""
    for i in range(0, len(new), block):
        chunk = new[i:i + block]
        if chunk in where:
            if literal: out += [b"\x01", struct.pack("<q", len(literal)), literal]; literal = b""
            out += [b"\x00", struct.pack("<qq", where[chunk], len(chunk))]
        else: literal += chunk
    if literal: out += [b"\x01", struct.pack("<q", len(literal)), literal]
    return b"".join(out + [b"\xff"])


def write(path, data):
    path = os.path.join(WWW, path)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f: f.write(data)
    return hashlib.sha256(data).hexdigest(), len(data)


def build_site():
    shutil.rmtree(WWW, ignore_errors=True)
    os.makedirs(os.path.join(WWW, "files"))
    exe_path = os.path.join(WWW, "files", GAME_EXE)
    subprocess.run(["mcs", "-out:" + exe_path, os.path.join(HERE, "game.cs")], check=True, capture_output=True)
    exe = open(exe_path, "rb").read()
    rng = random.Random(13)
    dll = rng.randbytes(4096)
    base = rng.randbytes(192 * 1024)
    middle = base[:65536] + rng.randbytes(4096) + base[69632:]
    target = middle[:131072] + rng.randbytes(4096) + middle[135168:] + rng.randbytes(8192)
    write("files/libik.dll", dll)
    package = io.BytesIO()
    with zipfile.ZipFile(package, "w", zipfile.ZIP_DEFLATED) as z:
        z.writestr(GAME_EXE, exe); z.writestr(GAME_PCK, base); z.writestr("libik.dll", dll)
    zip_sha, zip_size = write("downloads/" + PACKAGE, package.getvalue())
    chain = [("0.1.1", base, "0.1.2", middle, HOSTS[0]), ("0.1.2", middle, "0.1.3", target, HOSTS[1])]
    patches = []
    for old_version, old, new_version, new, host in chain:
        name = "updates/%s-%s.patch" % (old_version, new_version)
        sha, size = write(name, write_patch(old, new))
        patches.append({"from": hashlib.sha256(old).hexdigest(), "to": hashlib.sha256(new).hexdigest(), "url": "https://%s/%s" % (host, name), "sha": sha, "size": size})
    manifest = {"version": "0.1.3", "baseUrl": "https://%s/downloads/" % HOSTS[0], "baseDirect": "https://%s/downloads/%s" % (HOSTS[1], PACKAGE),
                "baseZipSha": zip_sha, "baseZipSize": zip_size, "basePckSha": hashlib.sha256(base).hexdigest(),
                "targetPckSha": hashlib.sha256(target).hexdigest(), "targetPckSize": len(target),
                "exeSha": hashlib.sha256(exe).hexdigest(), "dllSha": hashlib.sha256(dll).hexdigest(),
                "exeUrl": "https://%s/files/%s" % (HOSTS[0], GAME_EXE), "dllUrl": "https://%s/files/libik.dll" % HOSTS[0], "patches": patches}
    write("updates/manifest.json", json.dumps(manifest, indent=2).encode())


def main():
    os.makedirs(ROOT, exist_ok=True)
    setup_hosts()
    cert, key = setup_certificate()
    build_site()
    try:
        server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), partial(http.server.SimpleHTTPRequestHandler, directory=WWW))
    except OSError:
        print("site stand-in already listening on 127.0.0.1:443; its files in %s are rebuilt" % WWW)
        return
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    if os.fork(): print("site stand-in serving %s on https://%s/ and https://%s/" % ((WWW,) + HOSTS)); return
    os.setsid()
    log = os.open(os.path.join(ROOT, "site.log"), os.O_WRONLY | os.O_CREAT | os.O_APPEND, 0o644)
    for fd in (0, 1, 2): os.dup2(log, fd)
    server.serve_forever()


if __name__ == "__main__":
    main()
