#!/usr/bin/env bash
# Starts the stand-ins (stubs/: Tally on 127.0.0.1:9000, Elvolia on 127.0.0.1:9100) and the
# connector beside them, pointed at the Elvolia stand-in. The connector folder is .connector-home
# at the top of the checkout unless ELVOLIA_CONNECTOR_HOME says otherwise. Arguments go to the
# connector (for example --url http://127.0.0.1:9100 --pair CODE); STUB_ARGS go to the stand-ins.
set -euo pipefail
cd "$(dirname "$0")/.."
export ELVOLIA_CONNECTOR_HOME="${ELVOLIA_CONNECTOR_HOME:-$PWD/.connector-home}"
export ELVOLIA_API_BASE_URL="${ELVOLIA_API_BASE_URL:-http://127.0.0.1:9100}"
dotnet build stubs -v quiet -nologo -clp:ErrorsOnly
dotnet build src -v quiet -nologo -clp:ErrorsOnly
# shellcheck disable=SC2086
dotnet stubs/bin/Debug/net10.0/GarleRia.Stubs.dll ${STUB_ARGS:-} &
stubs=$!
trap 'kill $stubs 2>/dev/null' EXIT
sleep 1
dotnet src/bin/Debug/net10.0/GarleRia.dll "$@"
