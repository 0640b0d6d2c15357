#!/usr/bin/env bash
# Registers the GOST stand-ins (Gost.cs, XmlDsigSmevTransform.cs, assembly Stubs) under the
# algorithm names of the GOST provider's .NET SDK in Mono's machine.config, as the SDK's
# installation does; CryptoConfig then finds them in the program's folder. Idempotent; needs root.
set -euo pipefail
config=${MONO_MACHINE_CONFIG:-/etc/mono/4.5/machine.config}
grep -q 'xmldsig-more#gostr3411' "$config" && exit 0
assembly="Stubs, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null"
sed -i \
  -e "s|</cryptoClasses>|<cryptoClass standinGost3411=\"CryptoPro.Sharpei.Gost3411, $assembly\" />\n\
<cryptoClass standinGostSignature=\"CryptoPro.Sharpei.GostSignatureDescription, $assembly\" />\n\
<cryptoClass standinSmevTransform=\"CryptoPro.Sharpei.Xml.XmlDsigSmevTransform, $assembly\" />\n\
</cryptoClasses>\n\
<nameEntry name=\"http://www.w3.org/2001/04/xmldsig-more#gostr3411\" class=\"standinGost3411\" />\n\
<nameEntry name=\"http://www.w3.org/2001/04/xmldsig-more#gostr34102001-gostr3411\" class=\"standinGostSignature\" />\n\
<nameEntry name=\"urn://smev-gov-ru/xmldsig/transform\" class=\"standinSmevTransform\" />|" \
  "$config"
echo "GOST stand-ins registered in $config"
