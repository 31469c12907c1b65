#!/usr/bin/env bash
# Starts the program. The app server stand-in is started first unless something already answers
# on its port, and the program reaches it through the proxy setting. Build first (see README).
set -e
cd "$(dirname "$0")"
port=${MELVOLIO_SERVER_PORT:-18080}
if ! (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null; then
    mono stubs/server/bin/Debug/net48/StandInServer.exe "$port" >"${TMPDIR:-/tmp}/melvolio-server-$port.log" 2>&1 &
    for i in 1 2 3 4 5 6 7 8 9 10; do
        (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null && break
        sleep 0.5
    done
fi
export http_proxy="http://127.0.0.1:$port" MONO_IOMAP=all
exec mono src/bin/Debug/net48/Melvolio.exe "$@"
