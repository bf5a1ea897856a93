#!/bin/sh
# Starts BribeVio against a fresh copy of the seed organization (stubs/seed): that copy is the
# working directory, PATH reaches eseutil.exe and ResetSearchIndex.ps1, PSModulePath the Exchange
# and Active Directory stand-in modules, and PATHEXT is set as Windows has it.
set -e
here=$(cd "$(dirname "$0")/.." && pwd)
org=$(mktemp -d)
cp -r "$here/stubs/seed/." "$org"
echo "organization folder: $org" >&2
dotnet build "$here/src/BribeVio.csproj" -nologo -v q >&2
export PATHEXT=".COM;.EXE;.BAT;.CMD;.PS1"
export PATH="$here/stubs/bin:$PATH"
export PSModulePath="$here/stubs/modules"
cd "$org"
exec dotnet "$here/src/bin/Debug/net10.0/BribeVio.dll" "$@"
