#!/usr/bin/env bash
# Stand-in for "cmd.exe /c net session": prints the table net session prints, a row for each line
# "computer user" of ./sessions.txt in the working folder.
[ "$*" = "/c net session" ] || { echo "This stand-in runs only: /c net session" >&2; exit 1; }
rows=$(awk 'NF >= 2 { printf "\\\\%-21s %-20s %-17s %5d %s\n", $1, $2, "", 0, "00:00:05" }' sessions.txt 2>/dev/null)
if [ -z "$rows" ]; then
    printf '\nThere are no entries in the list.\n\n'
    exit 0
fi
printf '%-23s %-20s %-17s %5s %s\n\n' Computer "User name" "Client Type" Opens "Idle time"
printf -- '-%.0s' {1..79}; echo
echo "$rows"
echo "The command completed successfully."
