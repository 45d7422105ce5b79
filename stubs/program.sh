#!/bin/bash
# Stand-in for the programs that the custom actions start (bzdoinstall.exe, explorer.exe), copied into
# place under that name: prints its arguments as one line, appends it to "<its own path>.args" and
# exits with EXIT_CODE (0 when unset).
echo "$*"
echo "$*" >> "$0.args"
exit "${EXIT_CODE:-0}"
