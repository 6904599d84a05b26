#!/usr/bin/env bash
# Stand-in for the HIS platform web service, used only here: builds stubs/HisPlatform if needed and starts it in the
# background on http://127.0.0.1:PORT/HisApplay (PORT = first argument, default 18080), then waits until it answers.
# Log: /tmp/his-standin-PORT.log; pid: /tmp/his-standin-PORT.pid (stop with: kill "$(cat /tmp/his-standin-PORT.pid)").
set -euo pipefail
port="${1:-18080}"
dir="$(cd "$(dirname "$0")/HisPlatform" && pwd)"
exe="$dir/bin/Release/net48/HisPlatform.exe"
log="/tmp/his-standin-$port.log"; pidfile="/tmp/his-standin-$port.pid"

answers() {
  curl -s -m 5 -H 'Content-Type: text/xml; charset=utf-8' -H 'SOAPAction: "http://tempuri.org/IHisApplay/RunService"' \
    --data '<s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/"><s:Body><RunService xmlns="http://tempuri.org/"><TradeType>STANDIN.PING</TradeType><TradeMsg/><TradeOut/></RunService></s:Body></s:Envelope>' \
    "http://127.0.0.1:$port/HisApplay" 2>/dev/null | grep -q RunServiceResult
}

if answers; then echo "HIS stand-in already answers on port $port"; exit 0; fi
if [ ! -f "$exe" ] || [ -n "$(find "$dir" -maxdepth 1 \( -name '*.cs' -o -name '*.csproj' \) -newer "$exe")" ]; then
  dotnet build "$dir/HisPlatform.csproj" -c Release -nologo -v q >&2
fi
nohup mono "$exe" "$port" >"$log" 2>&1 &
echo $! >"$pidfile"
for _ in $(seq 1 60); do
  if answers; then echo "HIS stand-in listening on http://127.0.0.1:$port/HisApplay (pid $(cat "$pidfile"))"; exit 0; fi
  if ! kill -0 "$(cat "$pidfile")" 2>/dev/null; then cat "$log" >&2; echo "HIS stand-in exited" >&2; exit 1; fi
  sleep 0.5
done
cat "$log" >&2; echo "HIS stand-in did not answer on port $port" >&2; exit 1
