#!/usr/bin/env bash
# Builds if needed, starts the stub update server with the sample data on the port that
# src/App.config names, runs the bootstrapper under Mono with the given switches (e.g. /uninstall),
# stops the server and exits with the program's exit code.
set -u
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"
dotnet build -nologo -v q DaltaDor.Bootstrapper.slnx > .build.log 2>&1 || { cat .build.log; exit 1; }
rm -f .build.log
bin=src/bin/Debug/net48
address=$(sed -n 's#.*key="SoftwareApiUrl" value="https\?://\([^/]*\)/.*#\1#p' "$bin/DaltaDor.Bootstrapper.exe.config")
if ! command -v powershell.exe > /dev/null; then
    mkdir -p .tools && ln -sf "$(command -v pwsh || echo "$HOME/.dotnet/tools/pwsh")" .tools/powershell.exe
    export PATH="$root/.tools:$PATH"
fi
mono stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe "$address" stubs/sample-data > /tmp/update-server.log 2>&1 &
server=$!
trap 'kill $server 2> /dev/null' EXIT
for _ in $(seq 50); do grep -q Listening /tmp/update-server.log && break; sleep 0.1; done
grep -q Listening /tmp/update-server.log || { cat /tmp/update-server.log; exit 1; }
# Mono has no Start menu folder: the shortcuts go to ./Programs, so run from the home folder.
cd "$HOME" && MONO_IOMAP=all mono "$root/$bin/DaltaDor.Bootstrapper.exe" "$@"
