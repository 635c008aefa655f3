#!/usr/bin/env bash
# Builds the agent, the stand-ins and the tests, and runs the tests under Mono in a fresh HOME
# (settings, logs and the registry live there). Needs a display: DISPLAY, e.g. Xvfb's.
set -euo pipefail
cd "$(dirname "$0")"
. stubs/env.sh
dotnet build tests -c Release -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
home=$(mktemp -d)
env -u XDG_CONFIG_HOME HOME="$home" "${STUB_ENV[@]}" \
  mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Release/net48/ERPLed.Tests.dll -noshadow -appdomains denied -parallel none "$@"
