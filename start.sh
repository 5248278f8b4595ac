#!/usr/bin/env bash
# Builds and starts the stand-in cloud (stubs/CloudStandIn) on http://127.0.0.1:5100 and the exam
# server on http://127.0.0.1:5000, from the server's own folder (its content root).
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
server="$root/src/ExamServer"
dotnet build "$server" -v q -nologo
dotnet build "$root/stubs/CloudStandIn" -v q -nologo

data="$root/.run/cloud"
mkdir -p "$data"
dotnet "$root/stubs/CloudStandIn/bin/Debug/net10.0/CloudStandIn.dll" --urls http://127.0.0.1:5100 --DataPath="$data" &
cloud=$!
trap 'kill $cloud' EXIT

# The stand-in recognizer's model files go into the workspace that config.json names (on a first
# start: two levels above the server folder).
config="${XDG_DATA_HOME:-$HOME/.local/share}/ExamServer/config.json"
workspace="$root/exam-data"
if [ -f "$config" ]; then
  workspace="$(grep -o '"workspacePath":"[^"]*"' "$config" | cut -d'"' -f4)"
fi
mkdir -p "$workspace/models/SenseVoice"
cp -n "$root/stubs/ManySpeech.AliParaformerAsr/models/"* "$workspace/models/SenseVoice/"

cd "$server"
dotnet bin/Debug/net10.0/ExamServer.dll --urls http://127.0.0.1:5000
