#!/usr/bin/env bash
# Builds the agent and the stand-ins and starts the agent under Mono with the stand-ins in place.
set -euo pipefail
cd "$(dirname "$0")"
. stubs/env.sh
dotnet build src -c Release -nologo -v q
exec env "${STUB_ENV[@]}" mono src/bin/Release/net48/ERPLed.exe
