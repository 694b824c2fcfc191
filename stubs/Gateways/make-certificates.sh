#!/bin/sh
# Makes the certificates of the Apple push gateway stand-in with openssl, in the folder given
# (default .): apns-server.p12 for Gateways.exe, apns-client.p12 for the notification service.
# Both have an empty password; the PKCS#12 algorithms are ones Mono can read.
set -e
cd "${1:-.}"
for name in server client; do
    openssl req -x509 -newkey rsa:2048 -nodes -keyout apns-$name.key -out apns-$name.pem -subj /CN=127.0.0.1 -days 365 2>/dev/null
    openssl pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -in apns-$name.pem -inkey apns-$name.key -out apns-$name.p12 -passout pass:
    rm apns-$name.key apns-$name.pem
done
