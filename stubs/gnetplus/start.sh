#!/bin/bash
# Starts and stops the GnetPlus reader stand-in (gnetplus-standin): socat makes a pseudo-terminal
# pair whose near end is linked as /dev/ttyUSB<n> (the first free n, so that Mono's
# SerialPort.GetPortNames lists it), and the stand-in answers on the far end.
#
#   eval "$(stubs/gnetplus/start.sh start)"   # prints the exports the program needs
#   LD_PRELOAD=$SIR_GNET_PRELOAD mono ...      # Mono needs the preload library to open a pty
#   stubs/gnetplus/start.sh stop
#
# The card file is SIR_STUB_CARD (default /tmp/sir-card.card), read by the stand-in. Needs root
# (for /dev) and socat; build first with make -C stubs/gnetplus.
set -e
here=$(cd "$(dirname "$0")" && pwd)
state=${SIR_GNET_STATE:-/tmp/sir-gnet.state}

stop()
{
    [ -f "$state" ] || return 0
    . "$state"
    kill "$standin_pid" "$socat_pid" 2>/dev/null || true
    rm -f "$near" "$far" "$state"
}

case "$1" in
start)
    stop
    n=0
    while [ -e "/dev/ttyUSB$n" ] || [ -L "/dev/ttyUSB$n" ]; do n=$((n + 1)); done
    near=/dev/ttyUSB$n
    far=/tmp/sir-gnet-far$n
    log=/tmp/sir-gnet.log
    socat pty,raw,echo=0,link="$near" pty,raw,echo=0,link="$far" >"$log" 2>&1 &
    socat_pid=$!
    for i in $(seq 50); do [ -e "$near" ] && [ -e "$far" ] && break; sleep 0.1; done
    "$here/gnetplus-standin" "$far" >>"$log" 2>&1 &
    standin_pid=$!
    printf 'near=%s\nfar=%s\nsocat_pid=%s\nstandin_pid=%s\n' "$near" "$far" "$socat_pid" "$standin_pid" >"$state"
    echo "export SIR_GNET_PORT=$near SIR_GNET_PRELOAD=$here/libptymodem.so"
    echo "GnetPlus stand-in on $near (log $log)" >&2
    ;;
stop)
    stop
    ;;
*)
    echo "usage: $0 start|stop" >&2
    exit 2
    ;;
esac
