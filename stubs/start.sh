#!/usr/bin/env bash
# Starts the installer against the stand-ins, as a user would:
#   stubs/start.sh user|operations [installer flags]
# It builds the stand-ins, packs the edition's archive (the Setup stand-in as its entry), makes a
# localhost certificate and trusts it for Mono, starts the stand-in release service on
# https://localhost:$PORT (8443), writes release.json for the archive, builds the installer with it
# and runs it with mono on the current display. The service stops when the installer exits.
# VERSION (1.4.2) and TICKET (none) set the release; the work files go to stubs/run/EDITION.
set -euo pipefail
edition=${1:-}; shift || true
case "$edition" in
  user) entry=setup.exe ;;
  operations) entry=工某运维端.exe ;;
  *) echo "usage: stubs/start.sh user|operations [installer flags]" >&2; exit 2 ;;
esac
root=$(cd "$(dirname "$0")/.." && pwd); run=$root/stubs/run; work=$run/$edition
port=${PORT:-8443}; version=${VERSION:-1.4.2}; ticket=${TICKET:-}
rm -rf "$work"; mkdir -p "$work/package"
dotnet build -v q -nologo "$root/stubs/Setup" -o "$work/setup" >/dev/null
dotnet build -v q -nologo "$root/stubs/ReleaseServer" -o "$run/server" >/dev/null
cp "$work/setup/Setup.exe" "$work/package/$entry"
(cd "$work/package" && python3 -m zipfile -c "$work/package.zip" "$entry")
# A self-signed certificate for localhost, trusted by Mono's HttpClient. cert-sync makes the user
# store hold just this certificate; a subject of its own keeps it apart from one made by another copy.
if [ ! -f "$run/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost/O=stand-in $(date +%s%N)" -addext subjectAltName=DNS:localhost \
    -keyout "$run/key.pem" -out "$run/cert.pem" 2>/dev/null
fi
cert-sync --quiet --user "$run/cert.pem"
dotnet "$run/server/ReleaseServer.dll" --zip "$work/package.zip" --product "$edition" --version "$version" \
  ${ticket:+--ticket "$ticket"} --urls "https://localhost:$port" \
  --Kestrel:Certificates:Default:Path="$run/cert.pem" --Kestrel:Certificates:Default:KeyPath="$run/key.pem" > "$work/server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 100); do grep -q '^ready' "$work/server.log" && break; kill -0 $server || { cat "$work/server.log"; exit 1; }; sleep 0.2; done
cat > "$work/release.json" <<JSON
{"product":"$edition","version":"$version","manifestUrl":"https://localhost:$port/manifest","ticket":"$ticket",
 "fileSize":$(stat -c %s "$work/package.zip"),"sha256":"$(sha256sum "$work/package.zip" | cut -d' ' -f1)","entry":"$entry"}
JSON
dotnet build -v q -nologo "$root/src" -p:ReleaseJson="$work/release.json" -o "$work/installer" >/dev/null
code=0; mono "$work/installer/VeldaroInstaller.exe" "$@" || code=$?
echo "installer exit code: $code"
exit $code
