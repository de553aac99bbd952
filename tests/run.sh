#!/usr/bin/env bash
# Builds the plug-in and runs its tests inside a network namespace of their own: the test side 10.77.0.1/24,
# with the host name mapped to it, and over a veth the board side 10.77.0.2/24 with an NCD board's MAC.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v mono >/dev/null || ! command -v gcc >/dev/null || ! command -v ip >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel gcc iproute2
fi

dotnet build tests

tests=eth16-tests
board=eth16-board
ip netns del "$tests" 2>/dev/null || true
ip netns del "$board" 2>/dev/null || true
ip netns add "$tests"
ip netns add "$board"
ip -n "$tests" link add veth0 type veth peer name veth0 netns "$board"
ip -n "$board" link set veth0 address 00:80:a3:00:00:02
ip -n "$tests" addr add 10.77.0.1/24 dev veth0
ip -n "$board" addr add 10.77.0.2/24 dev veth0
for ns in "$tests" "$board"; do
    ip -n "$ns" link set lo up
    ip -n "$ns" link set veth0 up
done
mkdir -p "/etc/netns/$tests"
printf '127.0.0.1 localhost\n10.77.0.1 %s\n' "$(hostname)" > "/etc/netns/$tests/hosts"

ip netns exec "$tests" dotnet test tests --no-build
