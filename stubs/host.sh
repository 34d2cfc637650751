# Sets up the stand-ins for the Windows host that the installer runs on: builds libkernel32.so and
# libwinspool.drv.so from win32/win32.c, and exports windir (stubs/windir), MONO_IOMAP and the
# library path. Source it: . stubs/host.sh
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
gcc -shared -fPIC -o "$stubs/win32/libkernel32.so" "$stubs/win32/win32.c" -liniparser
cp "$stubs/win32/libkernel32.so" "$stubs/win32/libwinspool.drv.so"
export windir=$stubs/windir MONO_IOMAP=all LD_LIBRARY_PATH=$stubs/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
