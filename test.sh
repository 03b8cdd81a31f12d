#!/bin/bash
# Builds Shield, its setup and the tests, then runs the tests; Shield's window needs a display,
# so they run under xvfb-run.
set -e
cd "$(dirname "$0")"
dotnet build -c Release tests/Scudo.Tests
cd tests/Scudo.Tests/bin/Release/net48
xvfb-run -a mono "$(cat runner.txt)" Scudo.Tests.dll -noshadow
