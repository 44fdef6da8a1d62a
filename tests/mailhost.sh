#!/bin/bash
# Mail test host for the tests: DNS (dnsmasq), SMTP on 25 and 587 (postfix) and IMAP on 143 and
# POP3 on 110 (dovecot), all on 127.0.0.1 inside the network namespace "emtest", so only programs
# run through `ip netns exec emtest` reach them and nothing reaches outside.
#   example.test   MX mail.example.test (127.0.0.1); mailboxes alice, bob, carol (password <name>pass)
#   googlemx.test  MX alt1.aspmx.l.google.com (127.0.0.1)
#   nomx.test      A 127.0.0.1, no MX: mail to it loops back to this host and bounces at once
#   any other name NXDOMAIN
# Usage: tests/mailhost.sh start|stop   (as root; all state under $EMTEST_DIR, default /tmp/emtest)
set -euo pipefail
NS=emtest
DIR=${EMTEST_DIR:-/tmp/emtest}

stop() {
    for pid in "$DIR/dovecot/master.pid" "$DIR/queue/pid/master.pid" "$DIR/dnsmasq.pid"; do
        [ -s "$pid" ] && kill $(cat "$pid") 2>/dev/null || true
        rm -f "$pid"
    done
    sleep 1
    ip netns del $NS 2>/dev/null || true
    rm -rf /etc/netns/$NS
}

install() {
    dpkg -s dnsmasq-base postfix dovecot-imapd dovecot-pop3d >/dev/null 2>&1 && return
    # The installs must not start system services: refuse starts unless the machine has its own policy.
    local policy=
    if [ ! -e /usr/sbin/policy-rc.d ]; then
        policy=/usr/sbin/policy-rc.d
        printf '#!/bin/sh\nexit 101\n' >$policy && chmod +x $policy
    fi
    echo "postfix postfix/main_mailer_type select No configuration" | debconf-set-selections
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dnsmasq-base postfix dovecot-imapd dovecot-pop3d >/dev/null
    [ -n "$policy" ] && rm -f $policy
    for s in postfix dovecot; do service $s stop >/dev/null 2>&1 || true; done
}

start() {
    stop
    install
    id emtest >/dev/null 2>&1 || useradd --system --no-create-home --shell /usr/sbin/nologin emtest
    local uid gid
    uid=$(id -u emtest) gid=$(id -g emtest)
    rm -rf "$DIR"
    mkdir -p "$DIR/postfix" "$DIR/queue" "$DIR/data" "$DIR/mail" "$DIR/dovecot"
    chown postfix "$DIR/data"
    chown emtest:emtest "$DIR/mail"

    # Namespace with only loopback plus an address-less veth pair (both ends inside, up), so resolvers
    # that take name servers from non-loopback interfaces (DnsClient) find /etc/netns/emtest/resolv.conf.
    ip netns add $NS
    ip -n $NS link set lo up
    ip -n $NS link add emtest0 type veth peer name emtest1
    ip -n $NS link set emtest0 up
    ip -n $NS link set emtest1 up
    mkdir -p /etc/netns/$NS
    echo "nameserver 127.0.0.1" >/etc/netns/$NS/resolv.conf
    local run="ip netns exec $NS"

    $run dnsmasq --conf-file=/dev/null --no-resolv --no-hosts --local=/#/ --bind-interfaces \
        --listen-address=127.0.0.1 --pid-file="$DIR/dnsmasq.pid" \
        --mx-host=example.test,mail.example.test --host-record=mail.example.test,127.0.0.1 \
        --mx-host=googlemx.test,alt1.aspmx.l.google.com --host-record=alt1.aspmx.l.google.com,127.0.0.1 \
        --host-record=nomx.test,127.0.0.1

    # Postfix as its own instance. Mail for nomx.test loops back here and bounces at once (5.4.6);
    # maximal_queue_lifetime = 0 makes any temporary failure bounce on the first try too.
    cp /usr/share/postfix/master.cf.dist "$DIR/postfix/master.cf"
    cat >"$DIR/postfix/main.cf" <<EOF
compatibility_level = 3.6
queue_directory = $DIR/queue
data_directory = $DIR/data
maillog_file_prefixes = $DIR
maillog_file = $DIR/postfix.log
myhostname = mail.example.test
mydestination =
inet_interfaces = 127.0.0.1
inet_protocols = ipv4
virtual_mailbox_domains = example.test
virtual_mailbox_base = $DIR/mail
virtual_mailbox_maps = inline:{alice@example.test=example.test/alice/, bob@example.test=example.test/bob/, carol@example.test=example.test/carol/}
virtual_minimum_uid = $uid
virtual_uid_maps = static:$uid
virtual_gid_maps = static:$gid
smtpd_sasl_auth_enable = yes
smtpd_sasl_type = dovecot
smtpd_sasl_path = private/auth
smtpd_relay_restrictions = permit_sasl_authenticated, reject_unauth_destination
maximal_queue_lifetime = 0
bounce_queue_lifetime = 0
EOF
    postconf -c "$DIR/postfix" -F '*/*/chroot = n'
    postconf -c "$DIR/postfix" -M submission/inet='submission inet n - n - - smtpd'
    $run postfix -c "$DIR/postfix" start

    # Dovecot after postfix: its SASL socket goes into the queue's private/ that postfix start made.
    printf '%s:{PLAIN}%s\n' alice@example.test alicepass bob@example.test bobpass \
        carol@example.test carolpass >"$DIR/passwd"
    cat >"$DIR/dovecot.conf" <<EOF
protocols = imap pop3
listen = 127.0.0.1
base_dir = $DIR/dovecot
log_path = $DIR/dovecot.log
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
first_valid_uid = $uid
mail_location = maildir:$DIR/mail/%d/%n
passdb {
  driver = passwd-file
  args = $DIR/passwd
}
userdb {
  driver = static
  args = uid=$uid gid=$gid home=$DIR/mail/%d/%n
}
service auth {
  unix_listener $DIR/queue/private/auth {
    mode = 0660
    user = postfix
    group = postfix
  }
}
EOF
    # Its stderr goes to its log, so a caller reading our output is not held open by the daemon.
    $run dovecot -c "$DIR/dovecot.conf" 2>>"$DIR/dovecot.log"
}

case "${1:-}" in
    start) start ;;
    stop) stop ;;
    *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
