#!/usr/bin/env bash
# Builds everything, starts the two stand-in servers on loopback and runs the tests under Xvfb.
set -e
cd "$(dirname "$0")"
dotnet build PDFDokumente.slnx
dotnet stubs/LizenzServer/bin/Debug/net10.0/LizenzServer.dll --urls http://127.0.0.1:5101 >/dev/null & lizenz=$!
dotnet stubs/ChatGptServer/bin/Debug/net10.0/ChatGptServer.dll --urls http://127.0.0.1:5102 >/dev/null & chat=$!
trap 'kill $lizenz $chat' EXIT
sleep 3
XDG_CONFIG_HOME=$(mktemp -d) xvfb-run -a dotnet test PDFDokumente.slnx --no-build
