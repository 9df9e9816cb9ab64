#!/usr/bin/env bash
# Builds everything, then runs the tests under Mono with the xunit console runner, in a home folder
# of their own (the program writes under the home folder and into the folder it runs from).
set -eu
root=$(cd "$(dirname "$0")" && pwd)
dotnet build -nologo -v q "$root/DaltaDor.Bootstrapper.slnx"
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
cd "$home"
status=0
# No app domain: Mono may hang unloading one whose threads still run.
HOME="$home" MONO_IOMAP=all timeout -k 10 1200 mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    "$root/tests/DaltaDor.Bootstrapper.Tests/bin/Debug/net48/DaltaDor.Bootstrapper.Tests.dll" -noappdomain -xml results.xml || status=$?
python3 - <<'PY' || status=1
import xml.etree.ElementTree as ET
a = ET.parse("results.xml").getroot().find("assembly")
print(f"{a.get('passed')} passed, {a.get('failed')} failed, {a.get('skipped')} skipped")
raise SystemExit(int(a.get("total")) == 0)
PY
exit $status
