#!/usr/bin/env bash
# Installs the device stand-ins' npm packages and builds node-snap7 from source (npm does not run
# its install script).
set -eu
cd "$(dirname "$0")"
npm install --omit=optional --no-audit --no-fund
cd node_modules/node-snap7
[ -f build/Release/node_snap7.node ] || npm_config_nodedir=/usr node /usr/lib/node_modules/npm/node_modules/node-gyp/bin/node-gyp.js rebuild > /dev/null
