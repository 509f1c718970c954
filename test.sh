#!/bin/sh
# Builds the whole solution and runs the tests. Installs what is missing (Debian packages), gives the tests
# an X display (Xvfb when DISPLAY is unset) and runs them in a PID namespace of their own: this product
# closes processes, so only the tests' own processes may be reached.
set -e
cd "$(dirname "$0")"

if ! dpkg -s mono-complete libgdiplus xvfb osslsigncode openssl >/dev/null 2>&1; then
    apt-get update -qq
    apt-get install -y -qq mono-complete libgdiplus xvfb osslsigncode openssl
fi

dotnet build Security.sln

# cmd.exe stand-in for CommandExecutionHelper
PATH="$PWD/stubs/bin:$PATH"
export PATH

if [ -z "$DISPLAY" ]; then
    exec xvfb-run -a unshare --pid --fork --mount-proc dotnet test tests/Security.Tests.csproj --no-build "$@"
fi
exec unshare --pid --fork --mount-proc dotnet test tests/Security.Tests.csproj --no-build "$@"
