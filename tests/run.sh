#!/bin/bash
# Jedno polecenie testów z README: buduje rozwiązanie, uruchamia zaślepki serwerów ze stubs/,
# których testy potrzebują, uruchamia testy (pod Mono) i zatrzymuje zaślepki.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
trap 'kill $(jobs -p) 2>/dev/null || true' EXIT

dotnet build Dravodor.slnx

# --- zaślepki (stubs/) ---
# SQL Server: TDS -> SQLite na 127.0.0.1:14333, baza od nowa ze skryptów sql/*.sql
dotnet build stubs/SqlServer/SqlServer.csproj
dotnet stubs/SqlServer/bin/Debug/net10.0/ZaslepkaSqlServer.dll 14333 sql/*.sql &
until (exec 3<>/dev/tcp/127.0.0.1/14333) 2>/dev/null; do kill -0 $! || exit 1; sleep 0.2; done
# POP3: dovecot-pop3d na 127.0.0.1:10110, skrzynki w /tmp/dravodor_pop3
rm -rf /tmp/dravodor_pop3 && install -d -m 1777 /tmp/dravodor_pop3
dovecot -F -c "$PWD/stubs/Pop3/dovecot.conf" &
until (exec 3<>/dev/tcp/127.0.0.1/10110) 2>/dev/null; do sleep 0.2; done
/usr/bin/python3 stubs/Ksef/ksef_stub.py 18080 &
until (exec 3<>/dev/tcp/127.0.0.1/18080) 2>/dev/null; do kill -0 $! || exit 1; sleep 0.2; done
# SMTP: aiosmtpd na 127.0.0.1:10025, login faktury / haslo-smtp, wiadomości jako .eml w /tmp/dravodor_smtp
rm -rf /tmp/dravodor_smtp
/usr/bin/python3 stubs/Smtp/serwer.py 10025 /tmp/dravodor_smtp faktury haslo-smtp &
until (exec 3<>/dev/tcp/127.0.0.1/10025) 2>/dev/null; do kill -0 $! || exit 1; sleep 0.2; done

dotnet test tests/Dravodor.Testy.csproj --no-build "$@"
