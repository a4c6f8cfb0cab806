#!/usr/bin/env bash
# The test command: installs Mono and OpenSSH where missing, starts the local SFTP server, runs every test.
set -e
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || [ ! -x /usr/sbin/sshd ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete openssh-server
fi
bash sftp-server.sh
dotnet test SyncSides.sln
