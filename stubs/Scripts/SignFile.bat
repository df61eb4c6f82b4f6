#!/bin/sh
# Stand-in for the installer build's signing script Scripts\SignFile.bat <working dir> <file>,
# run by the cmd.exe stand-in: it signs nothing; it succeeds when the file exists, else fails.
if [ -f "$2" ]; then
    echo "Signed $2"
    exit 0
fi
echo "File to sign not found: $2"
exit 1
