#!/usr/bin/env bash
# Starts the local SFTP server that both parts' settings files name: Debian's OpenSSH listening on
# 127.0.0.1:2299 with password login for the user syncsides, and an Inbox and Outbox per part in its home.
# Its host key is sftp-host-key, whose fingerprint both settings files name. Does nothing where the server already runs.
set -e
PORT=2299
SFTP_USER=syncsides
if (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null; then exit 0; fi
if [ ! -x /usr/sbin/sshd ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssh-server
fi
id "$SFTP_USER" >/dev/null 2>&1 || useradd -m -s /bin/bash "$SFTP_USER"
echo "$SFTP_USER:$SFTP_USER" | chpasswd
for part in quabebex cyrebex; do
  mkdir -p "/home/$SFTP_USER/$part/Inbox" "/home/$SFTP_USER/$part/Outbox"
done
chown -R "$SFTP_USER:" "/home/$SFTP_USER"
install -m 600 "$(dirname "$0")/sftp-host-key" /etc/ssh/ssh_host_syncsides_ed25519_key
mkdir -p /run/sshd
cat > /etc/ssh/sshd_config_syncsides <<CONF
Port $PORT
HostKey /etc/ssh/ssh_host_syncsides_ed25519_key
ListenAddress 127.0.0.1
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
AllowUsers $SFTP_USER
Subsystem sftp internal-sftp
PidFile /run/sshd_syncsides.pid
CONF
/usr/sbin/sshd -f /etc/ssh/sshd_config_syncsides
