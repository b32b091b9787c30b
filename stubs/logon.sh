#!/usr/bin/env bash
# Stand-in for a logon on Windows: "logon.sh USER SOURCE_ADDRESS", run in the folder of start.sh,
# writes a successful logon to ./eventlog, where the running program sees it.
stubs=$(cd "$(dirname "$0")" && pwd)
exe=$stubs/bin/Logon.exe
if [ ! "$exe" -nt "$stubs/Logon.cs" ]; then
    mkdir -p "$stubs/bin" && mcs -nologo -out:"$exe" "$stubs/Logon.cs" || exit 1
fi
MONO_EVENTLOG_TYPE=local:$PWD/eventlog exec mono "$exe" "$@"
