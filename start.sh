#!/usr/bin/env bash
# Starts TaldeTec here: builds it (DEMO=1 for the demo build), starts the stand-in site from stubs/
# on 127.0.0.1:${TALDETEC_PORT:-8765} if it isn't running, puts the Windows-program stand-ins on PATH
# and runs the app under mono, on $DISPLAY or a new Xvfb display. Arguments go to the app
# (--remind, or a taldetec:// link).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
port="${TALDETEC_PORT:-8765}"
out="$here/build/$([ -n "${DEMO:-}" ] && echo demo || echo app)"
dotnet build "$here/src/TaldeTec.csproj" -nologo -v q -o "$out" ${DEMO:+-p:Demo=true} >/dev/null
export TALDETEC_SITE="http://127.0.0.1:$port"
export TALDETEC_DATA="${TALDETEC_DATA:-$HOME/.taldetec-data}"
export PATH="$here/stubs:$PATH:$HOME/.dotnet/tools"
export MONO_IOMAP=all
mkdir -p "$TALDETEC_DATA"
if ! (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
  python3 "$here/stubs/site.py" --port "$port" ${SITE_ARGS:-} >>"$TALDETEC_DATA/site.log" 2>&1 &
  sleep 1
fi
if [ -n "${DISPLAY:-}" ]; then exec mono "$out/TaldeTec.exe" "$@"; fi
exec xvfb-run -a -s "-screen 0 1400x900x24" mono "$out/TaldeTec.exe" "$@"
