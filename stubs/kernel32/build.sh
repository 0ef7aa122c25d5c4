#!/usr/bin/env bash
# Builds the stand-in for Windows' kernel32.dll used under Mono on Linux: compiles kernel32.c to
# libkernel32.so (only when the source is newer) and writes mono.config, the system's own Mono
# config (/etc/mono/config) with one more line that maps kernel32.dll to that library. Point
# MONO_CONFIG at mono.config (stubs/env.sh does). Both generated files are git-ignored.
set -e
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
src="$here/kernel32.c"
lib="$here/libkernel32.so"
cfg="$here/mono.config"
sys_cfg=/etc/mono/config

if [ ! -f "$lib" ] || [ "$src" -nt "$lib" ]; then
    gcc -shared -fPIC -O2 -Wall -Wextra -o "$lib.tmp.$$" "$src"
    mv -f "$lib.tmp.$$" "$lib"
fi

# The system lines are kept as they are; the map goes in just before </configuration>.
awk -v lib="$lib" '
    /<\/configuration>/ && !done { print "\t<dllmap dll=\"i:kernel32.dll\" target=\"" lib "\" os=\"!windows\"/>"; done = 1 }
    { print }
' "$sys_cfg" > "$cfg.tmp.$$"
grep -q 'libkernel32.so' "$cfg.tmp.$$" || { rm -f "$cfg.tmp.$$"; echo "build.sh: no </configuration> in $sys_cfg" >&2; exit 1; }
mv -f "$cfg.tmp.$$" "$cfg"
