#!/usr/bin/env bash
# Builds every project and runs all tests with the xunit console runner under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Melmebex.sln -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed -E 's/^global-packages: //')
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/Melmebex.Tests/bin/Debug/net48/Melmebex.Tests.dll -parallel none
