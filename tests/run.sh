#!/usr/bin/env bash
# Builds and tests the whole solution. The serial tests talk through a socat pseudo-terminal pair:
# the compressor stand-in on /dev/ttyS-compressor, the program on /dev/ttyS-panel. MasterRTU opens
# only a port that SerialPort.GetPortNames() lists, and on Linux .NET lists /dev/ttyS* only where
# /sys/class is absent, so the tests run in a mount namespace with /sys/class hidden.
# Needs root (port 502, unshare, mount, apt-get).
set -e
cd "$(dirname "$0")/.."
if ! command -v socat >/dev/null; then
    apt-get update -qq
    apt-get install -y -qq socat
fi
socat pty,raw,echo=0,link=/dev/ttyS-compressor pty,raw,echo=0,link=/dev/ttyS-panel &
socat_pid=$!
trap 'kill $socat_pid 2>/dev/null' EXIT
for i in $(seq 50); do [ -e /dev/ttyS-panel ] && break; sleep 0.1; done
dotnet build
status=0
unshare -m sh -c 'mount -t tmpfs none /sys/class && dotnet test --no-build' || status=$?
exit $status
