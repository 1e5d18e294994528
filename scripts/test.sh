#!/usr/bin/env bash
# Installs what is missing, builds everything and runs all tests.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/install-ffmpeg.sh
export FFMPEG_ROOT="${FFMPEG_ROOT:-/opt/ffmpeg-7.1/lib}"
dotnet build Program.slnx
dotnet test tests/Fenvalix.Tests/Fenvalix.Tests.csproj --no-build
