#!/bin/bash
# Starts the program with what it needs from stubs/ (build first: bash build.sh or bash test.sh).
# Arguments go to the program, e.g. "bash run.sh /hidden".
cd "$(dirname "$0")"

# Card server stand-in on 127.0.0.1, on the port of app.config's WebService0.
port=$(sed -n 's|.*key="WebService0" value="http://127\.0\.0\.1:\([0-9]*\)/.*|\1|p' bin/FensaRix.Selvovan.Reader.exe.config)
mono stubs/cardserver/bin/CardServer.exe "${port:-8085}" > /tmp/sir-cardserver.log 2>&1 &
pids=$!
trap 'kill $pids 2>/dev/null' EXIT

# Card placed on the reader stand-ins: a card file from stubs/cards/.
export SIR_STUB_CARD=${SIR_STUB_CARD:-/tmp/sir-card.card}

# GnetPlus serial reader stand-in on a socat pty linked as /dev/ttyUSB<n>; the preload library
# lets Mono's SerialPort open the pty.
eval "$(stubs/gnetplus/start.sh start)"
trap 'kill $pids 2>/dev/null; stubs/gnetplus/start.sh stop' EXIT
export LD_PRELOAD=$SIR_GNET_PRELOAD

if [ -n "$DISPLAY" ]; then
    mono bin/FensaRix.Selvovan.Reader.exe "$@"
else
    xvfb-run -a mono bin/FensaRix.Selvovan.Reader.exe "$@"
fi
