#!/usr/bin/env bash
# Builds every project of DaltaLio.sln into bin/ and runs the xunit tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build DaltaLio.sln -nologo -v q -clp:ErrorsOnly
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export MONO_IOMAP=all
xvfb-run -a mono "$runner" bin/DaltaLio.Tests.dll -noshadow -parallel none "$@"
