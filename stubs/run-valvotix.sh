#!/usr/bin/env bash
# Builds ValvoTix, starts the stand-ins, points the EzCloudLoginUrl setting of the built copy at the
# EZCloud stand-in and runs ValvoTix under Mono with the given options; without a display it runs in
# Xvfb with a window manager. The stand-ins stop when ValvoTix exits.
set -e
cd "$(dirname "$0")/.."
dotnet build ValvoTix -v q -nologo
bash stubs/start.sh
trap "bash $PWD/stubs/stop.sh" EXIT
cd ValvoTix/bin/Debug/net48
sed -i 's#key="EzCloudLoginUrl" value="[^"]*"#key="EzCloudLoginUrl" value="https://127.0.0.1/v2/s"#' ValvoTix.exe.config
export MONO_IOMAP=all
if [ -n "$DISPLAY" ]; then mono ValvoTix.exe "$@"; else xvfb-run -a sh -c 'openbox & sleep 1; mono ValvoTix.exe "$@"' sh "$@"; fi
