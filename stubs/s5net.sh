#!/bin/bash
# Makes the network namespaces s5pc (10.99.0.1) and s5inst (10.99.0.2), joined by a veth pair,
# starts the instrument stand-in in s5inst and runs the given command in s5pc, then tears it all
# down. No broadcast or instrument traffic leaves the namespaces. Needs root.
# The stand-in's output goes to $S5_INSTRUMENT_LOG, the firmware it reads to $S5_FIRMWARE_OUT.
here=$(cd "$(dirname "$0")" && pwd)
export S5_INSTRUMENT_LOG=${S5_INSTRUMENT_LOG:-/tmp/s5instrument.log}
export S5_FIRMWARE_OUT=${S5_FIRMWARE_OUT:-/tmp/s5firmware.bin}

teardown() {
    [ -n "$inst" ] && kill "$inst" 2>/dev/null
    ip netns del s5pc 2>/dev/null
    ip netns del s5inst 2>/dev/null
    rm -rf /etc/netns/s5pc
}
teardown
trap teardown EXIT
set -e
ip netns add s5pc
ip netns add s5inst
ip link add s5veth0 netns s5pc type veth peer name s5veth1 netns s5inst
ip -n s5pc addr add 10.99.0.1/24 dev s5veth0
ip -n s5inst addr add 10.99.0.2/24 dev s5veth1
ip -n s5pc link set lo up
ip -n s5inst link set lo up
ip -n s5pc link set s5veth0 up
ip -n s5inst link set s5veth1 up
ip -n s5pc route add default dev s5veth0
mkdir -p /etc/netns/s5pc
printf '127.0.0.1 localhost\n10.99.0.1 %s\n' "$(hostname)" > /etc/netns/s5pc/hosts
rm -f "$S5_FIRMWARE_OUT"
ip netns exec s5inst python3 -u "$here/instrument.py" "$S5_FIRMWARE_OUT" > "$S5_INSTRUMENT_LOG" 2>&1 &
inst=$!
sleep 1
set +e
ip netns exec s5pc "$@"
