#!/bin/bash
# Installs what a new Debian machine lacks, builds everything (the C camera stand-in too) and
# runs the tests.
set -e
cd "$(dirname "$0")"
need=""
for p in mono-devel libmono-system-windows-forms4.0-cil libgdiplus libcfitsio10 gcc xvfb xauth; do
	dpkg -s $p >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
	SUDO=$([ "$(id -u)" = 0 ] || echo sudo)
	$SUDO apt-get update -qq
	DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -qq $need
fi
mkdir -p bin
gcc -shared -fPIC -O2 -Wall -o bin/libcmosImagerMFC.so stubs/cmosImager/cmosImagerMFC.c -lm
dotnet build -m:1 -nologo -v:q tests/Tests.csproj
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# The tests keep their settings and images under a home of their own.
unset XDG_CONFIG_HOME
export HOME=$(mktemp -d) MONO_IOMAP=all
xvfb-run -a mono "$runner" bin/Tests.dll -noappdomain
