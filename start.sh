#!/usr/bin/env bash
# Starts Live Tuner under Mono with the stand-ins in stubs/: EcuFlash's installation (its path written to Mono's registry)
# and the OpenPort 2.0 cable with an ECU flashed with ROM (default: the sample ROM, made when missing).
# Usage: ./start.sh [ROM]
set -e
here=$(cd "$(dirname "$0")" && pwd)
exe="$here/bin/Debug/net48/Live_Tuner.exe"
[ -f "$exe" ] || dotnet build "$here/Live_Tuner.csproj"
[ -f "$here/sample_rom/90550001.bin" ] || { mkdir -p "$here/sample_rom"; python3 "$here/stubs/make_sample_rom.py" "$here/sample_rom/90550001.bin"; }
reg="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/ecuflash"
mkdir -p "$reg"
printf '<values><value name="Path" type="string">%s</value></values>\n' "$here/stubs/EcuFlash" > "$reg/values.xml"
export OP20_ECU_ROM="$(realpath "${1:-$here/sample_rom/90550001.bin}")"
cd "$(dirname "$exe")"
exec mono "$exe"
