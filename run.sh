#!/usr/bin/env bash
# Starts svvnsrv with the stand-ins of stubs/ in a work folder (default ./run):
#   ./run.sh standalone [folder]   standalone debug mode (-iam), menu on the console
#   ./run.sh service [folder]      service mode against the CN server stand-in; UPSTREAM=<file> serves upstream records
set -euo pipefail
mode=${1:-service}; here=$(cd "$(dirname "$0")" && pwd); work=$(mkdir -p "${2:-$here/run}" && cd "${2:-$here/run}" && pwd)
bin=$here/src/BraraTo.VNServer.Application/bin/Debug/net10.0
dotnet build "$here/src/BraraTo.VNServer.Application/svvnsrv.csproj" -nologo -v q >/dev/null
gcc -shared -fPIC -o "$bin/WNStack.dll" "$here/stubs/WNStack/WNStack.c"
sql() { python3 -c 'import sqlite3,sys; c=sqlite3.connect(sys.argv[1]); [c.executescript(open(f).read()) for f in sys.argv[2:]]; c.commit()' "$@"; }
# The device database, with the device stack beside it (Application.ResolveAssembly loads it from there).
[ -f "$work/Devices.svd" ] || sql "$work/Devices.svd" "$here/stubs/Devices.sql"
cp "$here/src/BraraTo.DeviceStack/bin/Debug/net10.0/AXWDrv.dll" "$work/"
# The blank cache database, which the program copies to VNSrv.svd on its first start.
[ -f "$work/VNSrv.001" ] || sql "$work/VNSrv.001" "$here/src/BraraTo.VNServer.VNCacheConnector/VNSrv.sql"
args=(-fo "$work/VNSrv.log" -dbn "$work/Devices.svd" -dbnvn "$work/VNSrv.svd")
if [ "$mode" = standalone ]; then exec dotnet "$bin/svvnsrv.dll" -iam "${args[@]}"; fi
# The LSM database stand-in with an example locking system and a pending command.
[ -f "$work/lsm.db" ] || sql "$work/lsm.db" "$here/stubs/lsm/lsm.sql" "$here/stubs/lsm/example.sql"
port=$(python3 -c 'import random,socket
while True:
    p=random.randint(20000,32000); s=socket.socket()
    try: s.bind(("127.0.0.1",p)); print(p); break
    except OSError: pass')
python3 "$here/stubs/cnserver/cnserver.py" "$port" ${UPSTREAM:+"$UPSTREAM"} &
# The stand-in retries until the program connects; end it whenever the program exits.
cnserver=$!; trap 'kill $cnserver 2>/dev/null || true' EXIT
dotnet "$bin/svvnsrv.dll" "${args[@]}" -cnp "$port" -dbifn "$work/lsm.db"
