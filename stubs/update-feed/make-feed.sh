#!/usr/bin/env bash
# STAND-IN for the vendor's release server (not product code): publishes the program at two or
# more versions, packs each with Velopack's `vpk` into one local release folder (Linux AppImage +
# release feed), keeps each version's AppImage beside it to install/run, and serves the folder
# over http on 127.0.0.1 (loopback http is what VelopackUpdateService accepts besides https).
#
# Usage: stubs/update-feed/make-feed.sh [--out DIR] [--versions "1.0.0 1.1.0"] [--port N]
#                                       [--settings FILE] [--no-pack] [--no-serve]
#   --out       work folder (default ./update-feed-out): releases/ is the feed, apps/ the AppImages
#   --settings  a GaldaVan settings.json whose updates.feedUrl is set to the served feed
#   --no-pack   serve what --out already holds;  --no-serve  pack only
# Then run the older version as Velopack's Linux package runs:  <out>/apps/GaldaVan-1.0.0.AppImage
# (copy it first: an update replaces the AppImage file in place). Without FUSE, set
# APPIMAGE_EXTRACT_AND_RUN=1.  Needs dotnet, python3, and squashfs-tools (installed when missing).
set -euo pipefail
repo="$(cd "$(dirname "$0")/../.." && pwd)"

out="$PWD/update-feed-out"; versions="1.0.0 1.1.0"; port=""; settings=""; pack=1; serve=1
while [[ $# -gt 0 ]]; do
  case "$1" in
    --out) out="$2"; shift 2 ;;
    --versions) versions="$2"; shift 2 ;;
    --port) port="$2"; shift 2 ;;
    --settings) settings="$2"; shift 2 ;;
    --no-pack) pack=0; shift ;;
    --no-serve) serve=0; shift ;;
    *) echo "unknown option: $1" >&2; exit 2 ;;
  esac
done
mkdir -p "$out/releases" "$out/apps"
out="$(cd "$out" && pwd)"

case "$(uname -m)" in
  aarch64|arm64) rid=linux-arm64 ;;
  x86_64|amd64) rid=linux-x64 ;;
  *) echo "unsupported machine: $(uname -m)" >&2; exit 1 ;;
esac

if [[ $pack == 1 ]]; then
  vpk="$out/tools/vpk"
  [[ -x "$vpk" ]] || dotnet tool install --tool-path "$out/tools" vpk --version 1.2.161
  # vpk builds the AppImage's squashfs with the system's mksquashfs.
  command -v mksquashfs >/dev/null || apt-get install -y squashfs-tools \
    || { apt-get update && apt-get install -y squashfs-tools; }
  for v in $versions; do
    dotnet publish "$repo/007_GaldaVanApp" -c Release -r "$rid" --self-contained \
      -p:Version="$v" -o "$out/publish/$v"
    "$vpk" pack --packId GaldaVan --packVersion "$v" --packTitle GaldaVan --mainExe GaldaVan \
      --runtime "$rid" --packDir "$out/publish/$v" --outputDir "$out/releases"
    cp "$out/releases/GaldaVan.AppImage" "$out/apps/GaldaVan-$v.AppImage"
  done
fi

if [[ -z "$port" ]]; then
  port="$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')"
fi
feed="http://127.0.0.1:$port/"
if [[ -n "$settings" ]]; then
  python3 - "$settings" "$feed" <<'EOF'
import json, os, sys
path, feed = sys.argv[1], sys.argv[2]
data = json.load(open(path)) if os.path.exists(path) else {}
data.setdefault("updates", {})["feedUrl"] = feed
os.makedirs(os.path.dirname(os.path.abspath(path)), exist_ok=True)
json.dump(data, open(path, "w"), indent=2)
EOF
  echo "set updates.feedUrl = $feed in $settings" >&2
fi
echo "feed: $out/releases  ->  $feed ; AppImages: $(ls "$out/apps" | tr '\n' ' ')" >&2
[[ $serve == 1 ]] && exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$out/releases"
exit 0
