#!/bin/sh
# Stand-in for the mail server (SMTP) that ralrifen_Systeme.IMail.MetierMsg.SystemSend sends system mail to; the start's
# setting RALRIFEN_SMTP ("host:port", default 127.0.0.1:25) points at it. It is Debian's python3-aiosmtpd (apt-get install
# python3-aiosmtpd) with its Maildir handler: it listens on 127.0.0.1 and keeps every message it receives as one file in
# <folder>/new (Maildir: new/, cur/, tmp/), where it can be read back.
#   SmtpServeur.sh <folder> [host:port]      (default 127.0.0.1:2525)
set -e
if [ $# -lt 1 ]; then
    echo "usage: $0 <folder> [host:port]" >&2
    exit 2
fi
mkdir -p "$1/cur" "$1/new" "$1/tmp"
exec /usr/bin/python3 -m aiosmtpd -n -l "${2:-127.0.0.1:2525}" -c aiosmtpd.handlers.Mailbox "$1"
