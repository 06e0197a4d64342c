#!/usr/bin/env bash
# Starts the SQL Server stand-in (stubs/) on 127.0.0.1:14330 with fresh Paygate and PgBacs databases
# made from sql/ and stubs/sample.sql, then the program in the folder run/, which holds
# stubs/pgconf.xml under the configuration file's name. The stand-in stops with the program.
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q PayGateGDPR.csproj
dotnet build -nologo -v q stubs/SqlServerStandIn.csproj
rm -rf run && mkdir run
cp stubs/pgconf.xml 'run/C:\Program Files\Obbero Transact\Cfg\pgconf.xml'
mono stubs/bin/Debug/net48/SqlServerStandIn.exe 14330 run/data sql/Paygate.sql sql/PgBacs.sql stubs/sample.sql &
trap 'kill $!' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null; do sleep 0.2; done
cd run && mono ../bin/Debug/net48/PayGateGDPR.exe
