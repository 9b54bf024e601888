#!/bin/sh
# Stand-in for the Privalix update host: (re)signs a manifest with the stand-in key, writing <manifest>.sig
# (Base64 DER ECDSA P-256/SHA-256, what Privalix.Core.Update.ManifestSignature checks).
# Usage: stubs/UpdateHost/sign.sh [manifest]   (default: site/updates/latest.json)
set -e
here=$(dirname "$0")
manifest=${1:-$here/site/updates/latest.json}
openssl dgst -sha256 -sign "$here/signing-key.pem" "$manifest" | base64 -w0 > "$manifest.sig"
echo "signed $manifest"
