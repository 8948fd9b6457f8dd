# Sourced by test.sh and start.sh: builds the Windows stand-in (stubs/win) and points Mono at it.
# Mono maps kernel32.dll to the runtime itself, so the library is preloaded; shell32.dll is looked up
# as libshell32.so on LD_LIBRARY_PATH; DriveLetter's plain "subst.exe" is found on PATH.
win=$(cd "$(dirname "${BASH_SOURCE[0]}")/win" && pwd)
mkdir -p "$win/out"
gcc -shared -fPIC -O2 -o "$win/out/libshell32.so" "$win/winstub.c"
export LD_LIBRARY_PATH="$win/out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export WINSTUB_PRELOAD="$win/out/libshell32.so"
export PATH="$win:$PATH"
export MONO_IOMAP=all
