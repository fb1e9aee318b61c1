#!/usr/bin/env bash
# Starts MercyMathService under Mono with the host stand-ins of stubs/ (see README.md).
# No arguments: the service on 127.0.0.1:43888. Otherwise the command line: FILE.docx, --certs, --sign.
here=$(cd "$(dirname "$0")" && pwd)
exe="$here/src/bin/Debug/net48/MercyMathService.exe"
[ -f "$exe" ] || dotnet build "$here/src/MercyMathService.csproj" -nologo -v q >&2 || exit 1
export MONO_IOMAP=all XDG_DATA_HOME="$here/stubs" PATH="$here/stubs:$PATH"
mkdir -p "$HOME/Desktop" "$HOME/Downloads"
pgrep -x editors >/dev/null || "$here/stubs/ONLYOFFICE/DesktopEditors/DesktopEditors.exe" &
if [ -z "$DISPLAY" ]; then exec xvfb-run -a mono "$exe" "$@"; fi
exec mono "$exe" "$@"
