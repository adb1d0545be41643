#!/usr/bin/env bash
# Builds everything and runs all the tests: the library's on .NET 10, the two Mono programs' under Mono (in a virtual
# X display, since the batch geocoding tool's tests open its window).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Security.sln
dotnet test Security.sln --no-build
cd tests/Solralia.Mono.Tests/bin/Debug/net48
xvfb-run -a -s "-screen 0 1280x1024x24" mono xunit.console.exe Solralia.Mono.Tests.dll -noappdomain
