#!/bin/sh
# Installs the macOS tool stand-ins at the paths the desktop calls (/usr/bin/security, /usr/bin/osascript,
# /usr/bin/open) on Linux, only where the real tool is absent (Debian's /usr/bin/open is kbd's openvt or
# xdg-utils' xdg-open: replaced), and the frameworks the permission probe loads by path (frameworks.c, built
# with gcc).
# Run by the desktop's start command (README); needs root, or sudo.
set -e
here=$(cd "$(dirname "$0")" && pwd)
[ "$(uname -s)" = Darwin ] && exit 0
sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo
for tool in security osascript open; do
  target=/usr/bin/$tool
  if [ -e "$target" ] && ! { [ "$tool" = open ] && readlink -f "$target" | grep -Eq 'openvt|xdg-open'; } \
     && ! grep -qs "Stand-in for macOS" "$target"; then
    continue
  fi
  $sudo install -m 0755 "$here/$tool" "$target"
  echo "installed $target (stand-in)"
done
lib=$(mktemp)
gcc -shared -fPIC -o "$lib" "$here/frameworks.c"
for framework in CoreGraphics ApplicationServices CoreFoundation; do
  target=/System/Library/Frameworks/$framework.framework/$framework
  cmp -s "$lib" "$target" && continue
  $sudo install -D -m 0755 "$lib" "$target"
  echo "installed $target (stand-in)"
done
rm -f "$lib"
