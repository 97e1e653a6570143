#!/bin/bash
# Builds the program, the stand-ins in stubs/ and the tests.
set -e
cd "$(dirname "$0")"
for makefile in stubs/*/Makefile; do
    [ -f "$makefile" ] && make -s -C "$(dirname "$makefile")"
done
dotnet build stubs/cardserver/CardServer.csproj -nologo -v q
dotnet build tests/FensaRix.Selvovan.Reader.Tests.csproj -nologo -v q
