#!/usr/bin/env bash
# Builds every project and runs all tests under Mono; starts a virtual display when there is none.
set -euo pipefail
cd "$(dirname "$0")"
if [ -z "${DISPLAY:-}" ] && command -v xvfb-run >/dev/null; then
  exec xvfb-run -a -s "-screen 0 1600x900x24" bash "$0" "$@"
fi
# The test project references the library, the app and the stand-ins, so this builds them all.
dotnet build tests/LiteShot.Tests.csproj -nologo -v q -clp:ErrorsOnly
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
bin="${LS_OBJ:+$LS_OBJ/bin/LiteShot.Tests/}"
bin="${bin:-tests/bin/}Debug/net48"
status=0
mono "$runner" "$bin/LiteShot.Tests.dll" -noshadow -parallel none -xml "$bin/results.xml" "$@" || status=$?
python3 - "$bin/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print(f"{a.get('passed')} passed, {a.get('failed')} failed, {a.get('skipped')} skipped")
PY
exit $status
