#!/usr/bin/env bash
# Makes this machine answer for the fixed EWS host name: a hosts-file entry pointing it at
# 127.0.0.1 and a self-signed certificate for it. Clients trust the certificate through
# SSL_CERT_FILE=<folder>/ews.pem; the server reads ews.pem and ews.key beside it.
# Usage: setup.sh [folder, default /tmp/ews-stand-in]   (run as root)
set -euo pipefail
dir=${1:-/tmp/ews-stand-in}
mkdir -p "$dir"
[ -f "$dir/ews.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=outlook.office365.com" \
  -addext "subjectAltName=DNS:outlook.office365.com" -keyout "$dir/ews.key" -out "$dir/ews.pem" 2>/dev/null
grep -q " outlook.office365.com" /etc/hosts || echo "127.0.0.1 outlook.office365.com" >> /etc/hosts
