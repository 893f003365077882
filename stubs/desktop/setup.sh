#!/usr/bin/env bash
# Sets up the stand-in for the Windows desktop: builds libuser32.so beside this file, and makes the
# key HKEY_CURRENT_USER\Control Panel\Desktop, which Windows always has, in Mono's registry store.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -O2 -o "$here/libuser32.so" "$here/user32.c"
mkdir -p "$HOME/.mono/registry/CurrentUser/control panel/desktop"
