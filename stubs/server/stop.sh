#!/bin/sh
# Stops the stand-in update and licence server that start.sh started.
pid_file=/var/lib/evrilio-stub-server/server.pid
[ -f "$pid_file" ] && kill "$(cat "$pid_file")" 2>/dev/null
rm -f "$pid_file"
exit 0
