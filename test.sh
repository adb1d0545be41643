#!/usr/bin/env bash
# Builds everything and runs all the tests: the library's on .NET 10, the two Mono programs' under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Security.sln
dotnet test Security.sln --no-build
cd tests/Solralia.Mono.Tests/bin/Debug/net48
mono xunit.console.exe Solralia.Mono.Tests.dll -noappdomain
