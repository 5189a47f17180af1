#!/usr/bin/env bash
# Packs a folder into a portable launcher exe:
#   pack.sh LAUNCHER_EXE APP_FOLDER OUT_EXE [VERSION]
# OUT_EXE is the launcher exe, then the folder as a 7z archive, then the gzipped manifest, then
# the 56-byte trailer that Payload.Open reads: "HYTBPL01" and six little-endian Int64 values
# (launcher length, manifest offset, archive offset, archive length, manifest offset, manifest length).
set -euo pipefail
exe=$1 src=$2 out=$3 version=${4:-1.0.0}
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
(cd "$src" && 7za a -t7z -bd -bso0 "$tmp/app.7z" .)
{
  printf 'version=%s\nexe=Symebex.exe\n---\n' "$version"
  (cd "$src" && find . -type f | sed 's|^\./||' | LC_ALL=C sort | while IFS= read -r f; do
    printf '%s\t%s\n' "$(stat -c %s "$f")" "$f"
  done)
} | gzip -9 -n > "$tmp/manifest.gz"
exeLen=$(stat -c %s "$exe") szLen=$(stat -c %s "$tmp/app.7z") mzLen=$(stat -c %s "$tmp/manifest.gz")
mzOff=$((exeLen + szLen))
cat "$exe" "$tmp/app.7z" "$tmp/manifest.gz" > "$out"
perl -e 'print pack("a8 q<6", "HYTBPL01", @ARGV)' "$exeLen" "$mzOff" "$exeLen" "$szLen" "$mzOff" "$mzLen" >> "$out"
chmod +x "$out"
