# Sourced by start.sh and test.sh: builds the HID stand-in (hid.c) and sets STUB_ENV to the
# variables under which mono loads it for hid.dll, setupapi.dll and kernel32.dll's CreateFile and
# WriteFile, and finds the Explorer stand-in (explorer.exe) on PATH.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
mkdir -p "$stubs/bin"
gcc -shared -fPIC -O2 -Wall -o "$stubs/bin/libhid.so" "$stubs/hid.c"
ln -sf libhid.so "$stubs/bin/libsetupapi.so"
STUB_ENV=(LD_LIBRARY_PATH="$stubs/bin" LD_PRELOAD="$stubs/bin/libhid.so" PATH="$stubs:$PATH")
