#!/usr/bin/env bash
# Builds everything and runs the xunit tests under Mono (Xvfb for WinForms); ends with "tests: N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build CdrSpotOutline.sln -nologo -v q || exit 1
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
result="$(mktemp -d)/results.xml"
trap 'rm -rf "$(dirname "$result")"' EXIT
export MONO_IOMAP=all
xvfb-run -a mono "$runner" "tests/CdrSpotOutline.Tests/bin/${CDR_BUILD_SLOT:+$CDR_BUILD_SLOT/}CdrSpotOutline.Tests/CdrSpotOutline.Tests.dll" -noshadow -parallel none -xml "$result" "$@"
code=$?
python3 - "$result" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().findall("assembly")
passed = sum(int(x.get("passed", 0)) for x in a); failed = sum(int(x.get("failed", 0)) + int(x.get("errors", 0)) for x in a)
print(f"tests: {passed} passed, {failed} failed")
PY
exit $code
