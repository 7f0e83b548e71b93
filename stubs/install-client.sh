#!/usr/bin/env bash
# Stand-in for the client installer: lays out a RalveRia client folder on this machine.
#
#   stubs/install-client.sh DIR                  the bootstrapper (LauncherCore/Contoso Updater.exe with
#                                                bootstrapper.json and the user32 stand-in), the launcher
#                                                (RalveRia Launcher.exe with that bootstrapper's SHA-256
#                                                built in, launcher.json, guard-policy.json), the game
#                                                stand-in Main.exe and its main.premium
#   stubs/install-client.sh DIR --version V FILE  only publishes a launcher of version V to FILE, built
#                                                for DIR's bootstrapper (for the update server stand-in)
#
# Each program is published framework-dependent, as one file, for this machine's runtime.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
[[ $# -eq 1 || ( $# -eq 4 && $2 == --version ) ]] || { sed -n '4,11p' "$0" >&2; exit 2; }
client=$(mkdir -p "$1" && cd "$1" && pwd)
case $(uname -m) in
  aarch64 | arm64) rid=linux-arm64 ;;
  *) rid=linux-x64 ;;
esac
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT

publish() { # project output-dir extra-msbuild-args...
  dotnet publish "$root/$1" -c Release -r "$rid" --self-contained false -p:PublishSingleFile=true \
    -p:DebugType=none -o "$2" "${@:3}" >"$work/publish.log" || { cat "$work/publish.log" >&2; exit 1; }
}

publish_launcher() { # version output-file
  local bootstrapper="$client/LauncherCore/Contoso Updater.exe"
  [[ -f $bootstrapper ]] || { echo "install-client.sh: no bootstrapper in $client" >&2; exit 1; }
  rm -rf "$work/launcher"
  publish RalveRia.Launcher "$work/launcher" -p:Version="$1" -p:BundledBootstrapperPath="$bootstrapper"
  cp "$work/launcher/RalveRia Launcher" "$2"
}

if [[ $# -eq 4 ]]; then
  publish_launcher "$3" "$4"
  echo "Published launcher $3 to $4"
  exit 0
fi

mkdir -p "$client/LauncherCore"
publish RalveRia.Bootstrapper "$work/bootstrapper"
cp "$work/bootstrapper/Contoso Updater" "$client/LauncherCore/Contoso Updater.exe"
cp "$work/bootstrapper/libuser32.dll.so" "$client/LauncherCore/"
cp -n "$work/bootstrapper/bootstrapper.json" "$client/LauncherCore/" || true

publish_launcher 1.0.0 "$client/RalveRia Launcher.exe"
cp "$work/launcher/launcher.json" "$work/launcher/guard-policy.json" "$client/"

cp "$root/stubs/game/Main.exe" "$client/Main.exe"
python3 "$root/stubs/game/write-premium.py" "$client/main.premium" "RalveRia Launcher"
echo "Client laid out in $client; start it with: cd \"$client\" && \"./RalveRia Launcher.exe\""
