#!/bin/bash
# Stand-in for the installed game and mod loader (not the real thing): places the version profiles
# in RUNTIME_DIR with placeholder files for their libraries and the game jar, and marks it ready.
set -e
R=${1:?usage: place.sh RUNTIME_DIR}; cd "$(dirname "$0")"
mkdir -p "$R" && cp -r versions "$R/"
for p in $(grep -ho '"path": "[^"]*"' versions/*/*.json | cut -d'"' -f4); do
  mkdir -p "$R/libraries/$(dirname "$p")" && printf %s "$p" > "$R/libraries/$p"
done
printf 'placeholder game jar' > "$R/versions/1.20.1/1.20.1.jar"
printf 1.20.1-forge-47.4.28 > "$R/.ready"
