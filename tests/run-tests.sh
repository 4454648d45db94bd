#!/bin/sh
# Builds the add-in, the Revit stand-in and the tests, then runs the tests under Mono inside Xvfb.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/RevitAIPlugin.Tests/RevitAIPlugin.Tests.csproj -c Release -nologo -v q
RUNNER="$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe | head -n 1)"
MONO_IOMAP=all xvfb-run -a mono "$RUNNER" tests/RevitAIPlugin.Tests/bin/Release/net48/RevitAIPlugin.Tests.dll -noshadow -parallel none -xml tests/RevitAIPlugin.Tests/bin/results.xml "$@"
