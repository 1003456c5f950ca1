#!/bin/bash
# Starts the mail servers the service reads and sends through, on 127.0.0.1 (run as root):
# dovecot with POP3 on port 1110 and IMAP on 143, serving DIR/mail/<user>/Maildir, and an SMTP server
# (aiosmtpd) on port 8025 that writes each mail it accepts into the Maildir DIR/sent and refuses mail over 1 MB.
# Users (password "secret"): pop@census.test and imap@census.test.
# Usage: mail-servers.sh DIR        (a previous start on the same DIR is stopped first)
set -euo pipefail
DIR=$(realpath -m "$1")
mkdir -p "$DIR/run" "$DIR"/sent/{new,cur,tmp} "$DIR"/mail/{pop,imap}@census.test/Maildir/{new,cur,tmp}
chown -R mail:mail "$DIR/mail"
stop() {
    local pid
    pid=$(cat "$1" 2>/dev/null) && kill "$pid" 2>/dev/null || return 0
    while kill -0 "$pid" 2>/dev/null; do sleep 0.1; done
}
stop "$DIR/run/master.pid"
stop "$DIR/smtpd.pid"
printf '%s:{PLAIN}secret\n' pop@census.test imap@census.test > "$DIR/users"
[ -f "$DIR/smtpd.key" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
    -keyout "$DIR/smtpd.key" -out "$DIR/smtpd.crt" 2>/dev/null
cat > "$DIR/dovecot.conf" <<CONF
protocols = imap pop3
listen = 127.0.0.1
base_dir = $DIR/run
log_path = $DIR/dovecot.log
ssl = no
disable_plaintext_auth = no
first_valid_uid = 1
mail_location = maildir:~/Maildir
pop3_uidl_format = %08Xu%08Xv
passdb {
  driver = passwd-file
  args = scheme=PLAIN $DIR/users
}
userdb {
  driver = static
  args = uid=mail gid=mail home=$DIR/mail/%u
}
service imap-login {
  inet_listener imaps {
    port = 0
  }
}
service pop3-login {
  inet_listener pop3 {
    port = 1110
  }
  inet_listener pop3s {
    port = 0
  }
}
CONF
dovecot -c "$DIR/dovecot.conf"
nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:8025 -s 1048576 -c aiosmtpd.handlers.Mailbox "$DIR/sent" \
    --tlscert "$DIR/smtpd.crt" --tlskey "$DIR/smtpd.key" --no-requiretls > "$DIR/smtpd.log" 2>&1 &
echo $! > "$DIR/smtpd.pid"
for port in 1110 143 8025; do
    timeout 10 bash -c "until (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null; do sleep 0.2; done"
done
echo "mail servers on 127.0.0.1: POP3 1110, IMAP 143, SMTP 8025 ($DIR)"
