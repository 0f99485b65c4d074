#!/usr/bin/env bash
# Builds SafeLib and its tests, then runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/SafeLib.Tests -c Release -nologo -v quiet -clp:ErrorsOnly
export MONO_IOMAP=all XDG_CONFIG_HOME="$(mktemp -d)"
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/SafeLib.Tests/bin/Release/net48/SafeLib.Tests.dll -noshadow "$@"
