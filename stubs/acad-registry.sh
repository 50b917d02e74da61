#!/bin/bash
# Stand-in for installed AutoCAD R17.x products: lays down the keys they keep under
# HKLM\Software\Autodesk\AutoCAD in the Mono registry folder ($MONO_REGISTRY_PATH).
# Usage: acad-registry.sh RELEASE PRODUCT-LOCALE PRODUCTNAME APPLICATIONS [RELEASE ...]
#   e.g. acad-registry.sh R17.1 ACAD-6001:409 "AutoCAD 2008" yes R17.1 ACAD-6001:407 "" no
# An empty PRODUCTNAME leaves that value out; APPLICATIONS is yes or no.
# Mono keeps each key as a lower-case folder; a link with the Windows name next to it lets the
# installer's SubKeyExists find the key, as Windows lists it.
set -e
: "${MONO_REGISTRY_PATH:?set MONO_REGISTRY_PATH to the Mono registry folder}"
acad="$MONO_REGISTRY_PATH/LocalMachine/software/autodesk/autocad"
while [ $# -ge 4 ]; do
    release=$1 locale=$2 name=$3 apps=$4
    shift 4
    key="$acad/${release,,}/${locale,,}"
    mkdir -p "$key"
    ln -sfn "${release,,}" "$acad/$release"
    ln -sfn "${locale,,}" "$acad/${release,,}/$locale"
    if [ -n "$name" ]; then
        printf '<values><value name="ProductName" type="string">%s</value></values>\n' "$name" > "$key/values.xml"
    fi
    if [ "$apps" = yes ]; then
        mkdir -p "$key/applications"
        ln -sfn applications "$key/Applications"
        # The add-in key that Install creates (ACADApplicationsRegistryKey), under its Windows name.
        ln -sfn plexearth "$key/applications/PlexEarth"
    fi
done
