# Sourced (". stubs/env.sh") before the tests or a command-line run under Mono on Linux.
# Points the program at the stand-ins in this folder: the kernel32, psapi and shell32 libraries
# (through a Mono config that maps each DLL to one of them) and the Windows folder whose System32
# holds the tool scripts. It also copies the Defender scanner stand-in to where the program looks
# for it: Mono's CommonApplicationData is /usr/share, and "Microsoft\Windows Defender\Platform" is
# one folder name there. A copy, since the program refuses links; Mono starts a program with its
# backslashes turned into slashes, so a second copy lies at that path. Writing there needs root.
_stubs_dir="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
if [ -f "$_stubs_dir/kernel32/build.sh" ]; then
    bash "$_stubs_dir/kernel32/build.sh" || return 1
    export MONO_CONFIG="$_stubs_dir/kernel32/mono.config"
fi
export SystemRoot="$_stubs_dir/windows"
for _mpcmdrun in "/usr/share/Microsoft\\Windows Defender\\Platform" "/usr/share/Microsoft/Windows Defender/Platform"; do
    _mpcmdrun="$_mpcmdrun/4.18.1.0/MpCmdRun.exe"
    cmp -s "$_stubs_dir/defender/MpCmdRun.exe" "$_mpcmdrun" \
        || install -D -m 755 "$_stubs_dir/defender/MpCmdRun.exe" "$_mpcmdrun" \
        || echo "stubs/env.sh: could not copy MpCmdRun.exe to $_mpcmdrun" >&2
done
unset _stubs_dir _mpcmdrun
