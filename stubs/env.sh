# Sourced (". stubs/env.sh") before the tests or a command-line run under Mono on Linux.
# Points the program at the stand-ins in this folder: the kernel32 library (through a Mono
# config that maps kernel32.dll to it) and the Windows folder whose System32 holds the tool
# scripts.
_stubs_dir="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
if [ -f "$_stubs_dir/kernel32/build.sh" ]; then
    bash "$_stubs_dir/kernel32/build.sh" || return 1
    export MONO_CONFIG="$_stubs_dir/kernel32/mono.config"
fi
export SystemRoot="$_stubs_dir/windows"
unset _stubs_dir
