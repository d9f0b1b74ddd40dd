#!/usr/bin/env bash
# Starts MelroVio here with the stand-ins of stubs/ (as root, under a display): builds the program
# into INSTALL, starts servers.py over PUBLISHED, writes the client's stand-in MelroVioClient.exe into
# INSTALL when it is missing, builds client.c and registers it with binfmt_misc for files that begin
# with "MZ", then runs the program named as the argument (MelroVio.exe by default, or
# Actualizeaza-MelroVio.exe).
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
install=${INSTALL:-$top/run/install}
published=${PUBLISHED:-$top/run/published}
mkdir -p "$install" "$published" "$top/run/bin"
dotnet build "$top/src" -o "$install" >/dev/null
if [ ! -e "$install/MelroVioClient.exe" ]; then
  # A native PE shape: MZ, e_lfanew 0x40, PE signature, PE32 optional header, CLR entry zero.
  python3 -c 'import sys; b = bytearray(512); b[0:2] = b"MZ"; b[0x3C] = 0x40; b[0x40:0x44] = b"PE\0\0"; b[0x58:0x5A] = b"\x0b\x01"; sys.stdout.buffer.write(b)' > "$install/MelroVioClient.exe"
  chmod +x "$install/MelroVioClient.exe"
fi
gcc -O2 -o "$top/run/bin/MelroVioClient" "$top/stubs/client.c"
binfmt=/proc/sys/fs/binfmt_misc
mountpoint -q "$binfmt" || mount -t binfmt_misc binfmt_misc "$binfmt"
[ ! -e "$binfmt/MelroVioClient" ] || echo -1 > "$binfmt/MelroVioClient"
echo ":MelroVioClient:M::MZ::$top/run/bin/MelroVioClient:" > "$binfmt/register"
python3 "$top/stubs/servers.py" "$published" &
servers=$!
trap 'kill $servers' EXIT
sleep 1
mono "$install/${1:-MelroVio.exe}"
