#!/usr/bin/env python3
"""Stand-in for the launcher update server: publishes one signed launcher release over loopback HTTP.

Usage: serve.py <client folder> <launcher file> <version> [port, default 18080]

It makes, once, an ECDSA P-256 key pair with openssl in its work folder (.work/, never committed),
writes manifest.json (the release, as ManifestVerifier reads it), manifest.json.sig (openssl's DER
signature of the exact manifest bytes, base64, in a signature bundle) and a copy of the launcher file,
points the client's LauncherCore/bootstrapper.json at http://127.0.0.1:<port>/manifest.json with the
public key, then serves the files on 127.0.0.1 until stopped.
"""
import base64
import datetime
import hashlib
import json
import os
import shutil
import subprocess
import sys

if len(sys.argv) not in (4, 5):
    sys.exit(__doc__)
client, launcher, version = sys.argv[1:4]
port = int(sys.argv[4]) if len(sys.argv) == 5 else 18080
work = os.path.join(os.path.dirname(os.path.abspath(__file__)), ".work")
site = os.path.join(work, "site")
private_key = os.path.join(work, "signing-key.pem")
os.makedirs(site, exist_ok=True)

if not os.path.exists(private_key):
    subprocess.run(["openssl", "ecparam", "-name", "prime256v1", "-genkey", "-noout", "-out", private_key], check=True)
public_key = subprocess.run(["openssl", "ec", "-in", private_key, "-pubout"], check=True,
                            capture_output=True, text=True).stdout
key_id = "update-server-stub-" + hashlib.sha256(public_key.encode()).hexdigest()[:12]

payload = open(launcher, "rb").read()
shutil.copyfile(launcher, os.path.join(site, "RalveRia Launcher.exe"))
now = datetime.datetime.now(datetime.timezone.utc).replace(microsecond=0)
manifest = json.dumps({
    "schemaVersion": 1,
    "releaseId": "launcher-" + version,
    "version": version,
    "minimumBootstrapperVersion": "1.0",
    "publishedAtUtc": now.isoformat().replace("+00:00", "Z"),
    "expiresAtUtc": (now + datetime.timedelta(days=30)).isoformat().replace("+00:00", "Z"),
    "file": {
        "name": "RalveRia Launcher.exe",
        "url": "RalveRia%20Launcher.exe",
        "size": len(payload),
        "sha256": hashlib.sha256(payload).hexdigest().upper(),
    },
}, indent=2).encode()
manifest_path = os.path.join(site, "manifest.json")
with open(manifest_path, "wb") as output:
    output.write(manifest)
signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", private_key, manifest_path], check=True,
                           capture_output=True).stdout
with open(manifest_path + ".sig", "w") as output:
    json.dump({"schemaVersion": 1, "signatures": [
        {"keyId": key_id, "algorithm": "ECDSA-P256-SHA256", "value": base64.b64encode(signature).decode()}]}, output)

settings_path = os.path.join(client, "LauncherCore", "bootstrapper.json")
with open(settings_path, "w") as output:
    json.dump({"manifestUrl": f"http://127.0.0.1:{port}/manifest.json", "trustedPublicKeys": {key_id: public_key}},
              output, indent=2)
print(f"Launcher {version} signed with {key_id}; {settings_path} points at http://127.0.0.1:{port}/manifest.json",
      flush=True)
os.execvp(sys.executable, [sys.executable, "-m", "http.server", str(port), "--bind", "127.0.0.1", "--directory", site])
