#!/usr/bin/python3
# Stand-in for the mail provider's SMTP server (Debian's python3-aiosmtpd).
# Usage: smtp-server.py MAILDIR USER PASSWORD
# Listens on 127.0.0.1:25, offers STARTTLS with a certificate for 127.0.0.1 that Mono is made to
# trust (made once, kept in ~/.cache/smtp-stand-in), accepts AUTH only after STARTTLS and only for USER/PASSWORD (535 otherwise) and stores each message in MAILDIR.
import os, ssl, subprocess, sys, time, warnings
from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult, LoginPassword

warnings.simplefilter("ignore")
maildir, user, password = sys.argv[1:4]
os.makedirs(os.path.dirname(os.path.abspath(maildir)), exist_ok=True)
certdir = os.path.expanduser("~/.cache/smtp-stand-in")
cert, key = os.path.join(certdir, "cert.pem"), os.path.join(certdir, "key.pem")
if not os.path.exists(cert):
    os.makedirs(certdir, exist_ok=True)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365", "-subj", "/CN=127.0.0.1",
                    "-addext", "subjectAltName=DNS:127.0.0.1", "-keyout", key, "-out", cert],
                   check=True, capture_output=True)
subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)

context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.minimum_version = ssl.TLSVersion.TLSv1  # Mono's SmtpClient speaks TLS 1.0 only
context.set_ciphers("DEFAULT:@SECLEVEL=0")
context.load_cert_chain(cert, key)


def authenticator(server, session, envelope, mechanism, auth_data):
    ok = isinstance(auth_data, LoginPassword) and auth_data.login.decode() == user and auth_data.password.decode() == password
    return AuthResult(success=ok, handled=False)


controller = Controller(Mailbox(maildir), hostname="127.0.0.1", port=25, tls_context=context,
                        authenticator=authenticator, auth_required=True)
controller.start()
print("SMTP stand-in on 127.0.0.1:25, mail to", maildir, flush=True)
try:
    while True:
        time.sleep(3600)
except KeyboardInterrupt:
    controller.stop()
