#!/bin/sh
# Stand-in for the server's start script: starts the server stand-in from this folder.
# Mono names another process after its executable, so a copy of the mono runtime named WiRNS
# runs WiRNS.exe, and the monitor finds the process under the name WiRNS.
cd "$(dirname "$0")" || exit 1
[ -x WiRNS ] || cp "$(readlink -f "$(command -v mono)")" WiRNS
exec ./WiRNS WiRNS.exe
