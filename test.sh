#!/usr/bin/env bash
# Installs what is missing, builds and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
bash deps.sh mono-devel libmono-system-web-services4.0-cil libmono-oracle4.0-cil
bash stubs/setup.sh
MONO_IOMAP=all dotnet test tests
