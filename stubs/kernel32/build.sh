#!/usr/bin/env bash
# Builds the stand-ins for Windows DLLs used under Mono on Linux: each NAME.c here (kernel32.c,
# psapi.c, shell32.c) is compiled to libNAME.so (only when the source is newer), and mono.config
# is written: the system's own Mono config (/etc/mono/config) with one more line per library that
# maps NAME.dll to it. Point MONO_CONFIG at mono.config (stubs/env.sh does). The generated files
# are git-ignored.
set -e
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
cfg="$here/mono.config"
sys_cfg=/etc/mono/config
maps=""

for src in "$here"/*.c; do
    name="$(basename "$src" .c)"
    lib="$here/lib$name.so"
    if [ ! -f "$lib" ] || [ "$src" -nt "$lib" ]; then
        gcc -shared -fPIC -O2 -Wall -Wextra -o "$lib.tmp.$$" "$src"
        mv -f "$lib.tmp.$$" "$lib"
    fi
    maps="$maps\t<dllmap dll=\"i:$name.dll\" target=\"$lib\" os=\"!windows\"/>\n"
done

# The system lines are kept as they are; the maps go in just before </configuration>.
awk -v maps="$maps" '
    /<\/configuration>/ && !done { printf "%s", maps; done = 1 }
    { print }
' "$sys_cfg" > "$cfg.tmp.$$"
grep -q 'libkernel32.so' "$cfg.tmp.$$" || { rm -f "$cfg.tmp.$$"; echo "build.sh: no </configuration> in $sys_cfg" >&2; exit 1; }
mv -f "$cfg.tmp.$$" "$cfg"
