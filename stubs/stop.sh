#!/usr/bin/env bash
# Ends the stand-in servers that stubs/start.sh started.
cd "$(dirname "$0")/.."
[ -f .stand-in.pid ] && kill "$(cat .stand-in.pid)" 2>/dev/null; rm -f .stand-in.pid
