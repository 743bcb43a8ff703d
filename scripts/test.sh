#!/usr/bin/env bash
# Installs what the build and tests need, prepares the stand-ins, builds both targets and runs
# all tests.
set -e
cd "$(dirname "$0")/.."
source scripts/standins.sh
dotnet build src/PrintAgent.csproj -nologo -v q
dotnet test tests/PrintAgent.Tests -nologo
