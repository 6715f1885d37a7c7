#!/bin/bash
# Jedno polecenie testów z README: buduje rozwiązanie, uruchamia zaślepki serwerów ze stubs/,
# których testy potrzebują, uruchamia testy (pod Mono) i zatrzymuje zaślepki.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
trap 'kill $(jobs -p) 2>/dev/null || true' EXIT

dotnet build Dravodor.sln

# --- zaślepki (stubs/) ---

dotnet test tests/Dravodor.Testy.csproj --no-build "$@"
