#!/usr/bin/env bash
# Builds ToolboxProxy.exe (with the discovery library's stand-in) and its tests, then runs the
# tests under Mono, in a registry of their own, and in Xvfb where there is no display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/ToolboxProxy.Tests
export MONO_REGISTRY_PATH="$(mktemp -d)"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb=()
[ -n "${DISPLAY:-}" ] || xvfb=(xvfb-run -a)
"${xvfb[@]}" mono "$runner" tests/ToolboxProxy.Tests/bin/Debug/net48/ToolboxProxy.Tests.dll -noshadow
