#!/usr/bin/env bash
# Builds the add-in, the host stand-in and the start program, then runs them under Mono.
#   bash run.sh start   plays the CAD host: loads the add-in and drives a sketch session
#   bash run.sh test    runs the add-in's NUnit tests through its in-host test runner
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SketchHelper.slnx -c Debug -v q -nologo -clp:ErrorsOnly
export MONO_IOMAP=all
# Preemptive suspend: a pass thread waiting for the GIL in native code must not hold up a collection.
export MONO_THREADS_SUSPEND=preemptive
# The Debian libpython of this machine's own architecture (multiarch folder), unless one is given.
export PYTHONNET_PYDLL="${PYTHONNET_PYDLL:-/usr/lib/$(uname -m)-linux-gnu/libpython3.11.so.1.0}"
exe=Start/bin/Debug/net48/Start.exe
mode="${1:-start}"; shift || true
case "$mode" in
  start) exec xvfb-run -a mono --debug "$exe" "$@" ;;
  test)  exec xvfb-run -a mono --debug "$exe" --test "$@" ;;
  *) echo "usage: bash run.sh [start|test] [args]" >&2; exit 2 ;;
esac
