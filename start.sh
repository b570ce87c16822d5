#!/bin/bash
# Builds, then starts the CCA server stand-in (127.0.0.1:7000) and the host (host/App.config); Ctrl+C stops both.
set -e
cd "$(dirname "$0")"
dotnet build CcaAPI.sln -nologo -v q
bash tests/db.sh
mono stubs/CcaServer/bin/Debug/net48/CcaServer.exe 7000 &
trap "kill $! 2>/dev/null" EXIT
cd host/bin/Debug/net48
mono CcaAPI.Host.exe
