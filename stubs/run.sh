#!/usr/bin/env bash
# Stand-in harness: no SG board and no serial port are here. Starts the stand-in line (a socat
# pseudo-terminal pair), the stand-in modem lines (ptyioctl.c, through LD_PRELOAD) and the
# stand-in board (SGBoard), runs the given command under xvfb-run, stops what it started and exits
# with the command's code. Usage: stubs/run.sh COMMAND [ARG ...]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
line=/tmp/utsg-line          # the driver side is $line/driver, the COMPort of example/UTSG.xml
fan_speeds="1200 1350 1500 1650"
build=$(mktemp -d)
mkdir -p "$line"
rm -f "$line/driver" "$line/board"
gcc -shared -fPIC -o "$build/ptyioctl.so" "$here/ptyioctl.c" -ldl
dotnet build -nologo -v q "$here/SGBoard/SGBoard.csproj" -o "$build/board" >/dev/null

socat pty,raw,echo=0,link="$line/driver" pty,raw,echo=0,link="$line/board" &
socat_pid=$!
for _ in $(seq 50); do [ -e "$line/board" ] && [ -e "$line/driver" ] && break; sleep 0.1; done
# shellcheck disable=SC2086
mono "$build/board/SGBoard.exe" "$line/board" $fan_speeds &
board_pid=$!

set +e
LD_PRELOAD="$build/ptyioctl.so" xvfb-run -a "$@"
rc=$?
kill "$board_pid" "$socat_pid" 2>/dev/null
wait "$board_pid" "$socat_pid" 2>/dev/null
rm -rf "$build"
exit $rc
