#!/usr/bin/env bash
# Lays out what a finished install leaves, for trying the launch, apply and uninstall jobs without
# the vendor's signed update server: DIR/TortaBex.ini (channel and hosts, as LauncherPaths.SaveIni
# writes it) and DIR/app/VERSION with the stand-in app (stubs/App.cs, built by build.sh) under both
# names and a .tortabex-manifest.xml listing them with their real hashes and sizes. It writes no
# current.txt: the launcher's own Stager.ApplyNewest picks the newest version at start.
# Usage: stubs/lay-out-install.sh DIR VERSION [HOSTS]   (HOSTS defaults to a local port)
set -euo pipefail
[ $# -ge 2 ] || { echo "usage: $0 DIR VERSION [HOSTS]" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
dir=$1 version=$2 hosts=${3:-http://127.0.0.1:18080}
ver="$dir/app/$version"
mkdir -p "$ver/TortabexRetail"
printf '; TortaBex - kenh cap nhat cua ban cai nay\r\nchannel=senposapi64\r\nhosts=%s\r\n' "$hosts" > "$dir/TortaBex.ini"
cp "$here/bin/TORTABEX_MANAGE.exe" "$ver/TORTABEX_MANAGE.exe"
cp "$here/bin/TORTABEX_RETAIL.exe" "$ver/TortabexRetail/TORTABEX_RETAIL.exe"
entry() { # manifest path, file
    printf '  <file p="%s" h="%s" s="%s" z="%s" />\n' "$1" "$(sha256sum < "$2" | cut -d' ' -f1)" \
        "$(stat -c %s "$2")" "$(gzip -cn "$2" | wc -c)"
}
{
    printf '<?xml version="1.0" encoding="utf-8"?>\n<tortabex version="%s" channel="senposapi64">\n' "$version"
    entry 'TORTABEX_MANAGE.exe' "$ver/TORTABEX_MANAGE.exe"
    entry 'TortabexRetail\TORTABEX_RETAIL.exe' "$ver/TortabexRetail/TORTABEX_RETAIL.exe"
    printf '</tortabex>\n'
} > "$ver/.tortabex-manifest.xml"
echo "laid out $ver"
