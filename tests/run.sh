#!/usr/bin/env bash
# The test command: starts redis-server and the device stand-ins on loopback, builds and runs the
# tests, then stops what it started. Needs the README's install step first.
set -u
cd "$(dirname "$0")/.."
pids=()
trap 'kill "${pids[@]}" 2>/dev/null' EXIT
redis-server --port 6379 --bind 127.0.0.1 --save "" --appendonly no > /dev/null &
pids+=($!)
for device in modbus s7 mc; do
    node "stubs/devices/$device.js" > /dev/null &
    pids+=($!)
done
for port in 6379 1502 1102 5002; do
    for _ in $(seq 50); do
        (exec 3<> "/dev/tcp/127.0.0.1/$port") 2> /dev/null && break
        sleep 0.2
    done
done
dotnet test tests/PRIRATIX.Device.PLC.Tests.csproj
