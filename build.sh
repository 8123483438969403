#!/bin/bash
# Builds the program and the tests, then runs the tests under Mono.
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build tests/ImportService.Tests/ImportService.Tests.csproj -c Release -nologo -v q
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
	tests/ImportService.Tests/bin/Release/net48/ImportService.Tests.dll -parallel none "$@"
