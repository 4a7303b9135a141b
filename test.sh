#!/usr/bin/env bash
# Builds the C stand-ins and shims under stubs/, every project, and runs all tests with the xunit console
# runner under Mono. The pty modem-line shim is preloaded so that serial drivers can open a pseudo-terminal.
set -euo pipefail
cd "$(dirname "$0")"
for makefile in stubs/*/Makefile; do make -s -C "$(dirname "$makefile")"; done
dotnet build Melmebex.sln -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed -E 's/^global-packages: //')
LD_PRELOAD="$PWD/stubs/PtyModemShim/libptymodem.so" \
    mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/Melmebex.Tests/bin/Debug/net48/Melmebex.Tests.dll -parallel none
