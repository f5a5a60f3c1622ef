#!/bin/bash
# Starts the launcher on this machine: the site's stand-in on 127.0.0.1:8088, the tracker's on
# 127.0.0.1:8443 (TLS), ProgramFiles at stubs/ so that the Chromium stand-in is found, then
# MILAVEX.exe under mono. Its own arguments (--port N, --no-window) follow.
cd "$(dirname "$0")/.."
python3 stubs/serve.py stubs/site 8088 & site=$!
python3 stubs/serve.py stubs/tracker 8443 --tls & tracker=$!
trap 'kill $site $tracker' EXIT
ProgramFiles="$PWD/stubs" MONO_IOMAP=all mono src/bin/Release/net48/MILAVEX.exe --site http://127.0.0.1:8088 "$@"
