#!/usr/bin/env bash
# Builds and runs all tests: the window against the module stand-in that stubs/run.sh starts on /tmp/ttyACDC,
# and the engine against a second pty pair whose far end, /tmp/ttyTest-peer, the tests play.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/ModbusMonitorACDC.Tests
socat pty,raw,echo=0,link=/tmp/ttyTest pty,raw,echo=0,link=/tmp/ttyTest-peer &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
while [ ! -e /tmp/ttyTest ] || [ ! -e /tmp/ttyTest-peer ]; do sleep 0.1; done
bash stubs/run.sh xvfb-run -a mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
    tests/ModbusMonitorACDC.Tests/bin/Debug/net48/ModbusMonitorACDC.Tests.dll -parallel none
