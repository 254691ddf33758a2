#!/usr/bin/env bash
# STAND-IN launcher for the belt stand-in (not product code): starts stubs/belt/belt.py on a
# pseudo-terminal, then runs the given command in a private mount namespace where
# /sys/class/tty lists only the stand-in's ports, with the pty shim preloaded so .NET's
# SerialPort can set DTR on a pty. Everything it made is removed on exit.
#
# Usage: stubs/belt/run-with-belt.sh [belt options --] <command...>
#   e.g. stubs/belt/run-with-belt.sh --fw 1.0.0 -- xvfb-run -a dotnet run --project 007_GaldaVanApp
# The belt's log goes to $BELT_LOG (default: ./belt.log).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"

belt_args=()
if [[ " $* " == *" -- "* ]]; then
  while [[ $# -gt 0 && "$1" != "--" ]]; do belt_args+=("$1"); shift; done
  shift
fi
[[ $# -gt 0 ]] || { echo "usage: $0 [belt options --] <command...>" >&2; exit 2; }

work="$(mktemp -d /tmp/galdavan-belt.XXXXXX)"
sysdir="$work/sys-class-tty"
mkdir -p "$sysdir"
gcc -shared -fPIC -O2 -o "$work/ptyshim.so" "$here/ptyshim.c" -ldl
log="${BELT_LOG:-$PWD/belt.log}"

python3 -u "$here/belt.py" --sysdir "$sysdir" "${belt_args[@]}" >"$log" 2>&1 &
belt_pid=$!
cleanup() {
  kill "$belt_pid" 2>/dev/null || true
  wait "$belt_pid" 2>/dev/null || true
  for entry in "$sysdir"/*; do [[ -e "$entry" ]] && rm -f "/dev/$(basename "$entry")"; done
  rm -rf "$work"
}
trap cleanup EXIT

for _ in $(seq 50); do [[ -n "$(ls -A "$sysdir")" ]] && break; sleep 0.1; done
echo "belt stand-in on: $(ls "$sysdir" | sed 's|^|/dev/|' | tr '\n' ' ')(log: $log)" >&2

unshare -m --propagation private -- env SYSDIR="$sysdir" SHIM="$work/ptyshim.so" bash -c '
  mount --bind "$SYSDIR" /sys/class/tty
  export LD_PRELOAD="$SHIM${LD_PRELOAD:+:$LD_PRELOAD}"
  exec "$@"' bash "$@"
