#!/usr/bin/env bash
# Starts the agent on this machine with the stand-ins from stubs/ (see README.md), at
# http://127.0.0.1:8000; extra arguments are settings, e.g. --Agent:ReceiptMode=gdi.
set -e
cd "$(dirname "$0")/.."
source scripts/standins.sh
dotnet build src/PrintAgent.csproj -f net10.0 -v q -nologo
dotnet src/bin/Debug/net10.0/PrintAgent.dll "$@"
