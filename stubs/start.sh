#!/usr/bin/env bash
# Starts the ship server stand-in and the device stand-in, which launches the app.
# The device reads commands from standard input: type them, or pipe a file in.
# Its data folder (preferences, secure storage, downloads, log) is kept between runs;
# DEVICE_DATA chooses another one. The beacon is pointed at 127.0.0.1 through the app's setting.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -v q -nologo stubs/Device/Device.csproj >/dev/null
dotnet build -v q -nologo stubs/Server/Server.csproj >/dev/null
dotnet stubs/Server/bin/Debug/net10.0/Server.dll > "${SERVER_LOG:-/tmp/crewconnection-server.log}" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 1
dotnet stubs/Device/bin/Debug/net10.0/Device.dll --data "${DEVICE_DATA:-/tmp/crewconnection-device}" --pref BeaconAddressSetting=127.0.0.1 "$@"
