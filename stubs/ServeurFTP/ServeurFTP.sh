#!/bin/sh
# Stand-in for the FTP servers the file exchanges talk to (the Ralvemex drop of 003, the suppliers' and photo folders of 009's
# importations): Debian's python3-pyftpdlib (apt-get install python3-pyftpdlib), a real FTP server, listening on 127.0.0.1 and
# serving <folder> with write access to the user given (anonymous read-only without user). The tasks are pointed at it by the URL of
# their arguments: ftp://<user>:<password>@127.0.0.1:<port>/<sub-folder>.
#   ServeurFTP.sh <folder> [port] [user] [password]      (default port 2121)
set -e
if [ $# -lt 1 ]; then
    echo "usage: $0 <folder> [port] [user] [password]" >&2
    exit 2
fi
mkdir -p "$1"
if [ -n "$3" ]; then
    exec /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p "${2:-2121}" -d "$1" -w -u "$3" -P "${4:-}"
fi
exec /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p "${2:-2121}" -d "$1"
