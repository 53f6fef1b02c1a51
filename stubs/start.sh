#!/bin/bash
# Starts the stand-ins for BrataZa's outside hosts on 127.0.0.1 (run as root; safe to run again):
#  - the vendor server stand-in (anbieter_server.py),
#  - mail: Postfix (SMTP 587 STARTTLS, 465 TLS, login) and Dovecot (IMAP 993 TLS), with a
#    certificate from a local CA that this machine trusts. Every mail is delivered to the user
#    brataza, readable in /home/brataza/Maildir (new/ = inbox, .Gesendet/ = sent folder),
#  - the label printer: Debian's CUPS with one raw queue, Zebra_Etiketten, whose device writes
#    each job to a file of its own in $DIR/etiketten.
set -euo pipefail
HIER=$(cd "$(dirname "$0")" && pwd)
PORT=${BRATAZA_STUB_PORT:-8471}
DIR=${BRATAZA_STUB_DIR:-/tmp/brataza-stubs}
TOKEN=${BRATAZA_STUB_TOKEN:-brataza-stand-in-token}
BENUTZER=brataza
PASSWORT=brataza-stub-passwort
KONF=/etc/brataza-stubs
mkdir -p "$DIR" "$KONF"

# 1. Packages (Debian).
if ! command -v postfix >/dev/null || ! command -v dovecot >/dev/null || [ ! -e /usr/lib/dovecot/imap ]; then
  echo "postfix postfix/main_mailer_type select Local only" | debconf-set-selections
  echo "postfix postfix/mailname string localhost" | debconf-set-selections
  apt-get update -q >/dev/null
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends \
    postfix dovecot-core dovecot-imapd ca-certificates openssl python3 >/dev/null
fi
if ! command -v cupsd >/dev/null || ! command -v lp >/dev/null; then
  apt-get update -q >/dev/null
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends cups cups-client >/dev/null
fi

# 2. Local CA (trusted by the machine) and the server certificate for localhost / 127.0.0.1.
# MailKit checks revocation: the server certificate names the CA's CRL, served on 127.0.0.1:8472.
if [ ! -s "$KONF/crl/ca.crl" ]; then
  cd "$KONF"
  rm -rf crl index.txt* crlnumber*; mkdir crl; touch index.txt; echo 01 > crlnumber
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=BrataZa Stand-in CA $(date +%s)" \
    -addext "basicConstraints=critical,CA:true" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout ca.key -out ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout server.key -out server.csr 2>/dev/null
  printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\nbasicConstraints=CA:false\nkeyUsage=critical,digitalSignature,keyEncipherment\ncrlDistributionPoints=URI:http://127.0.0.1:8472/ca.crl\n' > server.ext
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 \
    -extfile server.ext -out server.crt 2>/dev/null
  printf '[ca]\ndefault_ca=stub\n[stub]\ndatabase=%s/index.txt\ncrlnumber=%s/crlnumber\ndefault_md=sha256\ndefault_crl_days=3650\n' "$KONF" "$KONF" > ca.cnf
  openssl ca -config ca.cnf -gencrl -keyfile ca.key -cert ca.crt -out crl.pem 2>/dev/null
  openssl crl -in crl.pem -outform DER -out crl/ca.crl
  chmod 600 ca.key server.key
  cd - >/dev/null
fi
if ! cmp -s "$KONF/ca.crt" /usr/local/share/ca-certificates/brataza-stand-in-ca.crt; then
  cp "$KONF/ca.crt" /usr/local/share/ca-certificates/brataza-stand-in-ca.crt
  update-ca-certificates >/dev/null 2>&1
fi

# 3. The mail user.
id "$BENUTZER" >/dev/null 2>&1 || useradd -m -s /usr/sbin/nologin "$BENUTZER"
echo "$BENUTZER:$PASSWORT" | chpasswd
UIDN=$(id -u "$BENUTZER"); GIDN=$(id -g "$BENUTZER"); HEIM=$(getent passwd "$BENUTZER" | cut -d: -f6)
echo "$BENUTZER:{PLAIN}$PASSWORT:$UIDN:$GIDN::$HEIM::" > "$KONF/dovecot-users"
chown root:dovecot "$KONF/dovecot-users"; chmod 640 "$KONF/dovecot-users"

# 4. Dovecot: IMAP on 993 with TLS only; also the login check for Postfix.
cat > "$KONF/dovecot.conf" <<EOF
protocols = imap
listen = 127.0.0.1
ssl = required
ssl_cert = <$KONF/server.crt
ssl_key = <$KONF/server.key
auth_mechanisms = plain login
mail_location = maildir:~/Maildir
log_path = $DIR/dovecot.log
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%n $KONF/dovecot-users
}
userdb {
  driver = passwd-file
  args = username_format=%n $KONF/dovecot-users
}
namespace inbox {
  inbox = yes
  mailbox Gesendet {
    special_use = \\Sent
    auto = subscribe
  }
  mailbox Entwürfe {
    special_use = \\Drafts
    auto = subscribe
  }
  mailbox Papierkorb {
    special_use = \\Trash
    auto = subscribe
  }
}
service imap-login {
  inet_listener imap {
    port = 0
  }
  inet_listener imaps {
    port = 993
    ssl = yes
  }
}
service auth {
  unix_listener /var/spool/postfix/private/auth {
    mode = 0660
    user = postfix
    group = postfix
  }
}
EOF

# 5. Postfix: local only, every recipient goes to the mail user; 587 STARTTLS and 465 TLS with login.
echo "/.*/ $BENUTZER@localhost" > /etc/postfix/brataza-alle
postconf -e "myhostname = localhost" "mydestination = localhost" "inet_interfaces = loopback-only" \
  "inet_protocols = ipv4" "home_mailbox = Maildir/" "virtual_alias_maps = regexp:/etc/postfix/brataza-alle" \
  "default_transport = error:nur lokale Zustellung" "relay_transport = error:nur lokale Zustellung" \
  "smtpd_tls_cert_file = $KONF/server.crt" "smtpd_tls_key_file = $KONF/server.key" \
  "smtpd_sasl_type = dovecot" "smtpd_sasl_path = private/auth" "maillog_file = /var/log/postfix.log" \
  "alias_maps = hash:/etc/aliases" "alias_database = hash:/etc/aliases"
postconf -M "submission/inet=submission inet n - n - - smtpd" "smtps/inet=smtps inet n - n - - smtpd"
for s in submission smtps; do
  postconf -P "$s/inet/smtpd_sasl_auth_enable=yes" "$s/inet/smtpd_tls_auth_only=yes" \
    "$s/inet/smtpd_recipient_restrictions=permit_sasl_authenticated,reject"
done
postconf -P "submission/inet/smtpd_tls_security_level=encrypt" "smtps/inet/smtpd_tls_wrappermode=yes"
postconf -F "*/*/chroot = n"
newaliases

# 6. (Re)start everything.
mkdir -p /var/spool/postfix/private
dovecot -c "$KONF/dovecot.conf" stop >/dev/null 2>&1 || true
dovecot -c "$KONF/dovecot.conf" 2>>"$DIR/dovecot.log"
if postfix status >/dev/null 2>&1; then postfix reload >/dev/null 2>&1; else postfix start >/dev/null 2>&1; fi
for p in anbieter crl; do
  if [ -s "$DIR/$p.pid" ] && kill -0 "$(cat "$DIR/$p.pid")" 2>/dev/null; then kill "$(cat "$DIR/$p.pid")"; sleep 0.5; fi
done
setsid nohup python3 -m http.server 8472 --bind 127.0.0.1 --directory "$KONF/crl" > "$DIR/crl.log" 2>&1 < /dev/null &
echo $! > "$DIR/crl.pid"
BRATAZA_STUB_PORT=$PORT BRATAZA_STUB_DIR=$DIR/anbieter BRATAZA_STUB_TOKEN=$TOKEN \
  setsid nohup python3 "$HIER/anbieter_server.py" > "$DIR/anbieter.log" 2>&1 < /dev/null &
echo $! > "$DIR/anbieter.pid"
# 7. The label printer: a CUPS backend that writes each job, unfiltered, to its own file.
cat > /usr/lib/cups/backend/brataza-datei <<'BACKEND'
#!/bin/sh
# CUPS backend of BrataZa's stand-in label printer: each job into a file of its own in the
# folder that the device URI names (brataza-datei:/folder).
[ $# -eq 0 ] && { echo 'direct brataza-datei "Unknown" "BrataZa Etiketten-Datei"'; exit 0; }
umask 022
if [ $# -ge 6 ]; then cat "$6"; else cat; fi > "${DEVICE_URI#brataza-datei:}/auftrag-$1.zpl"
BACKEND
chmod 755 /usr/lib/cups/backend/brataza-datei
mkdir -p "$DIR/etiketten"; chown lp "$DIR/etiketten"
LC_ALL=C lpstat -r 2>/dev/null | grep -qx "scheduler is running" || cupsd
lpadmin -p Zebra_Etiketten -E -v "brataza-datei:$DIR/etiketten" -m raw 2>/dev/null

python3 -c "import time,urllib.request as u
for _ in range(50):
    try: u.urlopen('http://127.0.0.1:$PORT/version.json'); break
    except OSError: time.sleep(0.1)"

cat <<EOF
Stand-ins laufen auf 127.0.0.1.
  Anbieter-Server:  export BRATAZA_SERVER=http://127.0.0.1:$PORT/   (Anbieter-Token: $TOKEN, Daten: $DIR/anbieter)
  E-Mail (Einstellungen → E-Mail): SMTP-Server 127.0.0.1, Port 587 (STARTTLS) oder 465 (TLS),
                    IMAP-Server 127.0.0.1 (Port 993, TLS), Benutzer $BENUTZER, Passwort $PASSWORT
  Post lesen:       $HEIM/Maildir/new/ + cur/ (Posteingang), $HEIM/Maildir/.Gesendet/cur/ (Gesendet)
  Etikettendrucker: Zebra_Etiketten (CUPS), jeder Auftrag als Datei in $DIR/etiketten/
  CA-Zertifikat:    /usr/local/share/ca-certificates/brataza-stand-in-ca.crt (Sperrliste: http://127.0.0.1:8472/ca.crl)
EOF
