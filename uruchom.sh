#!/bin/bash
# Polecenie startu z README: buduje całość, uruchamia zaślepkę SQL Server (stubs/SqlServer) z bazą ze
# skryptów sql/*.sql i usługę harmonogramu pod mono-service. Zatrzymanie:
#   kill $(cat /tmp/Dravodor.Harmonogram.lock) $(cat /tmp/ZaslepkaSqlServer.pid)
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Dravodor.slnx
dotnet build stubs/SqlServer/SqlServer.csproj
setsid dotnet stubs/SqlServer/bin/Debug/net10.0/ZaslepkaSqlServer.dll 14333 sql/*.sql > /tmp/ZaslepkaSqlServer.log 2>&1 &
echo $! > /tmp/ZaslepkaSqlServer.pid
until (exec 3<>/dev/tcp/127.0.0.1/14333) 2>/dev/null; do kill -0 $! || exit 1; sleep 0.2; done
cd Dravodor.Harmonogram/bin/Debug/net48
MONO_IOMAP=all mono-service -l:/tmp/Dravodor.Harmonogram.lock -d:. Dravodor.Harmonogram.exe
