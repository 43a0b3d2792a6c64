#!/usr/bin/env bash
# Installs and starts the tests' mail servers on 127.0.0.1: Dovecot (IMAP, port 143) and Postfix
# (SMTP, port 25), with two users: the mailbox (cs, password cs-secret) and a customer (customer,
# password customer-secret). Run as root; no systemd is needed.
set -euo pipefail
if ! command -v dovecot >/dev/null || ! command -v postfix >/dev/null; then
  apt-get update -q
  echo "postfix postfix/main_mailer_type select Local only" | debconf-set-selections
  echo "postfix postfix/mailname string localhost" | debconf-set-selections
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q dovecot-imapd postfix
fi
for u in cs customer; do
  id "$u" >/dev/null 2>&1 || useradd -m -s /usr/sbin/nologin "$u"
  echo "$u:$u-secret" | chpasswd
done
cat > /etc/dovecot/local.conf <<'CONF'
listen = 127.0.0.1
disable_plaintext_auth = no
ssl = no
mail_location = maildir:~/Maildir
namespace inbox {
  mailbox Sent {
    special_use = \Sent
    auto = subscribe
  }
}
CONF
postconf -e home_mailbox=Maildir/ inet_interfaces=loopback-only inet_protocols=ipv4 \
  mydestination=localhost myhostname=localhost mynetworks=127.0.0.0/8
# The daemons get no standard streams of ours, so a caller that reads our output is not held open.
doveadm stop >/dev/null 2>&1 || true
dovecot </dev/null >/dev/null 2>&1
postfix stop >/dev/null 2>&1 || true
postfix start </dev/null >/dev/null 2>&1
for port in 143 25; do
  for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done
echo "mail servers: IMAP 127.0.0.1:143, SMTP 127.0.0.1:25"
