#!/usr/bin/env bash
# Starts ModbusMonitorACDC against the stand-ins: a socat pty pair as the serial cable, stubs/ptyline.so so that
# Mono can open a pty, and stubs/AcDcDevice as the AC/DC module at address 1 on the far end.
# With arguments, runs that command in place of the program, with the same stand-ins (tests/run.sh does so).
set -e
cd "$(dirname "$0")/.."
[ -f stubs/ptyline.so ] || gcc -shared -fPIC -o stubs/ptyline.so stubs/ptyline.c -ldl
[ -f stubs/AcDcDevice/bin/Debug/net48/AcDcDevice.exe ] || dotnet build stubs/AcDcDevice
[ -f src/ModbusMonitorACDC/bin/Debug/net48/ModbusMonitorACDC.exe ] || dotnet build src/ModbusMonitorACDC
export LD_PRELOAD=$PWD/stubs/ptyline.so
socat pty,raw,echo=0,link=/tmp/ttyACDC pty,raw,echo=0,link=/tmp/ttyACDC-device &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
while [ ! -e /tmp/ttyACDC ] || [ ! -e /tmp/ttyACDC-device ]; do sleep 0.1; done
mono stubs/AcDcDevice/bin/Debug/net48/AcDcDevice.exe /tmp/ttyACDC-device 1 &
echo "Type /tmp/ttyACDC as the port in the window and press Open; the module answers at address 1."
if [ $# -gt 0 ]; then
    "$@"
elif [ -n "$DISPLAY" ]; then
    mono src/ModbusMonitorACDC/bin/Debug/net48/ModbusMonitorACDC.exe
else
    xvfb-run -a mono src/ModbusMonitorACDC/bin/Debug/net48/ModbusMonitorACDC.exe
fi
