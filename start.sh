#!/usr/bin/env bash
# Starts ZalriLor under mono-service with its stand-ins for SQL Server (127.0.0.1:1433) and the shop's
# server (tcp 8085, http 8086), as ZalriLor.Config names them, all working in run/. Ctrl-C or kill
# stops the service through OnStop, then the stand-ins.
# Usage: ./start.sh [SQL-DATA-FILE ...]
root=$(cd "$(dirname "$0")" && pwd)
dotnet build "$root/ZalriLor.sln" -v q -nologo || exit 1
data=()
for file in "$@"; do data+=("$(realpath "$file")"); done
mkdir -p "$root/run" && cd "$root/run" || exit 1
[ -f ZalriLor.Config ] || cp "$root/src/bin/ZalriLor.Config" .
[ -f orders.xml ] || echo '<Orders />' > orders.xml
dotnet "$root/stubs/SqlServer/bin/SqlServer.dll" 1433 ZalriLor.db "$root/src/ZalriLor.sql" "${data[@]}" &
sql=$!
mono "$root/stubs/Facade/bin/Facade.exe" 8085 8086 orders.xml shop &
shop=$!
until (echo > /dev/tcp/127.0.0.1/1433) 2> /dev/null; do sleep 0.2; done
LD_PRELOAD="$root/stubs/win32/bin/libADVAPI32.DLL.so" LD_LIBRARY_PATH="$root/stubs/win32/bin" MONO_EVENTLOG_TYPE="local:$root/run/eventlog" \
	mono-service --no-daemon -l:ZalriLor.lock "$root/src/bin/ZalriLor.exe" &
service=$!
trap 'kill $service' INT TERM
# The first wait ends early when a signal comes; the second waits for OnStop to finish.
wait $service
wait $service
kill $sql $shop
