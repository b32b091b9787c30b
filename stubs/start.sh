#!/usr/bin/env bash
# Starts the built Program.exe under Mono in the current folder, with the stand-ins for Windows:
# Mono's file event log in ./eventlog for the Security log, and cmd.sh for C:\Windows\System32\cmd.exe.
stubs=$(cd "$(dirname "$0")" && pwd)
bin=$stubs/../src/bin/Debug/net48
[ -f config.txt ] || cp "$bin/config.txt" .
# Mono looks the literal name up in the working folder, then runs it with the backslashes as slashes.
mkdir -p eventlog C:/Windows/System32
ln -sf "$stubs/cmd.sh" 'C:\Windows\System32\cmd.exe'
ln -sf "$stubs/cmd.sh" C:/Windows/System32/cmd.exe
export MONO_EVENTLOG_TYPE=local:$PWD/eventlog
exec mono "$bin/Program.exe"
