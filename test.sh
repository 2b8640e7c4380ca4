#!/usr/bin/env bash
# Builds everything and runs the NUnit tests under Mono; exits non-zero when a build or test fails.
set -eu
cd "$(dirname "$0")"
dotnet build SiemensPlc.slnx -nologo -v q
cd bin/Debug
status=0
MONO_IOMAP=all mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/nunit.consolerunner/3.16.3/tools/nunit3-console.exe" \
  SiemensPlc.Configuration.Tests.dll --noheader || status=$?
# The closing line in the plain form: N passed, N failed
sed -n 's/.*<test-run [^>]* passed="\([0-9]*\)" failed="\([0-9]*\)".*/\1 passed, \2 failed/p' TestResult.xml
exit $status
