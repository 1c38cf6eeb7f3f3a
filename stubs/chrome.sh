#!/bin/sh
# Stand-in for a per-user Google Chrome install: this machine has none, so it starts Debian's
# Chromium with every argument the launcher gives. The README's start command installs it where
# the launcher looks for chrome.exe. Chromium refuses its sandbox as root, and this machine has no
# network for background updates.
set -- --disable-background-networking --disable-component-update "$@"
if [ "$(id -u)" = 0 ]; then set -- --no-sandbox "$@"; fi
exec chromium "$@"
