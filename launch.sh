#!/usr/bin/env bash
# Builds the launcher and the stand-ins of stubs/, lays out an installed copy as Velopack's installer
# would (root/Update.exe, root/current/...) in .run/root, or in $LAUNCHER_ROOT, and starts the
# launcher there as users do, with the arguments given, on $DISPLAY or else a new Xvfb display.
# LAYOUT_ONLY=1 lays out without starting.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=${LAUNCHER_ROOT:-$here/.run/root}
current=$root/current
dotnet build "$here/src" -c Release -nologo -v q -o "$here/.run/build" >&2
mkdir -p "$current/player/app"
cp -r "$here/.run/build/." "$current/"
# A copy, not a link: Velopack finds its install from the process's path, which is mono's.
cp "$(readlink -f "$(command -v mono)")" "$current/mono"
for library in user32 dwmapi shell32; do
  gcc -shared -fPIC -o "$current/lib$library.so" "$here/stubs/win32.c" -lX11 -lXRes
done
mcs -out:"$current/player/WR Vision Player.exe" -r:System.Windows.Forms.dll "$here/stubs/player.cs" >&2
cp "$here/stubs/Update.exe" "$root/Update.exe"
echo '<package><metadata><id>MelteRa.Player</id><version>3.0.9</version><channel>win</channel><mainExe>MelteRa.Player.Launcher.exe</mainExe></metadata></package>' > "$current/sq.version"
[ "${LAYOUT_ONLY:-}" = 1 ] && exit 0
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" "$current/mono" "$current/MelteRa.Player.Launcher.exe" "$@"
exec "$current/mono" "$current/MelteRa.Player.Launcher.exe" "$@"
