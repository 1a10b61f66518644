#!/usr/bin/env bash
# Builds the tool-host stand-ins in stubs/ (AdvancedInstaller, hhc, DotNetReactor, MSBuild) and
# installs them where X.CommLib looks for the real programs:
#   - Advanced Installer: <prefix>/AdvancedInstaller/bin/x86/AdvancedInstaller.com, the folder
#     written to Mono's registry (LocalMachine, kept under /etc/mono/registry) as
#     SOFTWARE\[Wow6432Node\]Caphyon\Advanced Installer\ "Advanced Installer Path"
#   - .NET Reactor: <prefix>/NETReactor/dotNET_Reactor.Console.exe, named through
#     HKEY_CLASSES_ROOT\NETReactorproj\Shell\Load .NET Reactor Project File\Command
#   - MSBuild: <prefix>/windows/Microsoft.NET/Framework64/v4.0.30319/MSBuild.exe; export
#     windir=<prefix>/windows before running a program that builds
#   - hhc.exe: copied into each program folder given as an argument (the tests get it through
#     their project reference)
# Usage: bash stubs/install-hosts.sh [program folder ...]   (prefix: $XCOMMLIB_HOSTS, default /opt/xcommlib-hosts)
set -euo pipefail
cd "$(dirname "$0")"
PREFIX="${XCOMMLIB_HOSTS:-/opt/xcommlib-hosts}"
SUDO=""; [ "$(id -u)" = 0 ] || SUDO=sudo

for p in AdvancedInstaller hhc DotNetReactor MSBuild; do
    dotnet build -c Release -nologo -v q "$p/$p.csproj"
done
out() { echo "$1/bin/Release/net48/$2"; }

$SUDO install -D -m 755 "$(out AdvancedInstaller AdvancedInstaller.exe)" "$PREFIX/AdvancedInstaller/bin/x86/AdvancedInstaller.com"
$SUDO install -D -m 755 "$(out DotNetReactor dotNET_Reactor.Console.exe)" "$PREFIX/NETReactor/dotNET_Reactor.Console.exe"
$SUDO install -D -m 755 "$(out MSBuild MSBuild.exe)" "$PREFIX/windows/Microsoft.NET/Framework64/v4.0.30319/MSBuild.exe"
for dir in "$@"; do
    mkdir -p "$dir" && install -m 755 "$(out hhc hhc.exe)" "$dir/hhc.exe"
done

# Mono's registry is written through Microsoft.Win32.Registry itself, so its files are in Mono's format.
script="$(mktemp --suffix=.cs)"
cat > "$script" <<EOF
using Microsoft.Win32;
var adv = Environment.Is64BitOperatingSystem && Environment.Is64BitProcess ? @"SOFTWARE\\Wow6432Node\\Caphyon\\Advanced Installer" : @"SOFTWARE\\Caphyon\\Advanced Installer";
using (var key = Registry.LocalMachine.CreateSubKey(adv)) { key.SetValue("Advanced Installer Path", "$PREFIX/AdvancedInstaller"); }
using (var key = Registry.ClassesRoot.CreateSubKey(@"NETReactorproj\\Shell\\Load .NET Reactor Project File\\Command")) { key.SetValue("", "\"$PREFIX/NETReactor/dotNET_Reactor.exe\" \"%1\""); }
EOF
$SUDO csharp "$script"
rm -f "$script"
echo "installed under $PREFIX; export windir=$PREFIX/windows"
