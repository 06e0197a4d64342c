#!/usr/bin/env bash
# Builds the program, the SQL Server stand-in and the tests, then runs the tests under Mono.
# The forms need an X display: run it under xvfb-run -a.
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q PayGateGDPR.Tests.csproj
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    bin/Debug/net48/PayGateGDPR.Tests.dll -noshadow -parallel none
