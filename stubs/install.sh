#!/bin/sh
# Stand-in for the app's installer, which is another program and not part of this project. It
# lays out an install in the current HOME from a built Uninstall.exe: Root with the uninstaller,
# a placeholder app exe, a data file, the marker, the manifest and the HKCU uninstall key.
# Usage: stubs/install.sh [path to Uninstall.exe]
set -e
exe=${1:-$(dirname "$0")/../src/bin/Debug/net48/Uninstall.exe}
root=${XDG_DATA_HOME:-$HOME/.local/share}/Programs/VGuard
mkdir -p "$root/data"
cp "$exe" "$root/Uninstall.exe"
echo placeholder > "$root/VGuard.exe"
echo '{}' > "$root/data/settings.json"
printf 'VGuard.Windows.UserInstall.v1' > "$root/.vguard-install"
echo '{"Uninstall.exe":"","VGuard.exe":"","data/settings.json":""}' > "$root/.vguard-manifest.json"
csharp -e 'using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\VGuard")) key.SetValue("InstallLocation", System.IO.Path.GetFullPath("'"$root"'"));' >/dev/null
echo "$root"
