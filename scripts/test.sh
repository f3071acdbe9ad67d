#!/usr/bin/env bash
# Builds every project and runs all tests.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build EldaDex.slnx -nologo -v q
dotnet test tests/EldaDex.Tests.csproj --no-build -nologo
