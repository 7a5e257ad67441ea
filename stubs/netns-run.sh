#!/usr/bin/env bash
# Runs a command inside a network namespace of its own ("cnc-h<pid>"), joined by a veth pair to a
# second one ("cnc-d<pid>") where the device stand-ins run, so broadcasts never leave this machine.
# The host side is 10.77.0.1/24; the devices side holds 10.77.0.2 to 10.77.0.9. Exports
# CNC_DEV_NS for the tests and, when built, LD_PRELOAD of the pty shim (stubs/ptyshim).
# Usage (as root): stubs/netns-run.sh COMMAND [ARGS...]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
host=cnc-h$$; dev=cnc-d$$
cleanup() { ip netns del $host 2>/dev/null || true; ip netns del $dev 2>/dev/null || true; }
cleanup; trap cleanup EXIT
ip netns add $host; ip netns add $dev
ip link add cnc0 netns $host type veth peer name cnc1 netns $dev
ip -n $host addr add 10.77.0.1/24 brd + dev cnc0
for n in 2 3 4 5 6 7 8 9; do ip -n $dev addr add 10.77.0.$n/24 brd + dev cnc1; done
for ns in $host $dev; do ip -n $ns link set lo up; done
ip -n $host link set cnc0 up; ip -n $dev link set cnc1 up
ip -n $host route add default dev cnc0
ip -n $dev route add default dev cnc1
export CNC_DEV_NS=$dev MONO_IOMAP=all
[ -f "$here/ptyshim/libptyshim.so" ] && export LD_PRELOAD="$here/ptyshim/libptyshim.so${LD_PRELOAD:+:$LD_PRELOAD}"
[ -d "$here/FTD2XX" ] && export LD_LIBRARY_PATH="$here/FTD2XX${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
ip netns exec $host "$@"
