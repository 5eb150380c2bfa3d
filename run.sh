#!/bin/sh
# Start command: ./run.sh [PACKAGE.zip] lays out the program folder app/ and runs the updater there.
set -e
pkg=${1:+$(realpath "$1")}
cd "$(dirname "$0")"
dotnet build src/Upgrade.csproj -o app -v q --nologo
cp stubs/app/* app/
mkdir -p app/Update
[ -z "$pkg" ] || cp "$pkg" app/Update/
cd app && MONO_IOMAP=all mono Upgrade.exe
