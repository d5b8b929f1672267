#!/usr/bin/env bash
# Builds every project of DaltaLio.sln into bin/ and runs the xunit tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build DaltaLio.sln -nologo -v q -clp:ErrorsOnly
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export MONO_IOMAP=all
rm -f bin/TestResults.xml
status=0
xvfb-run -a mono "$runner" bin/DaltaLio.Tests.dll -noshadow -parallel none -xml bin/TestResults.xml "$@" || status=$?
python3 - <<'PY'
import re
a = re.search(r'<assembly [^>]*', open("bin/TestResults.xml").read()).group(0)
get = lambda k: int(re.search(k + r'="(\d+)"', a).group(1))
print(f"{get('passed')} passed, {get('failed') + get('errors')} failed, {get('skipped')} skipped")
PY
exit $status
