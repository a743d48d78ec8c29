#!/usr/bin/env bash
# Stand-in for the game's installer: puts a data file of its own into DIR/data and records DIR
# as "Install Dir" in Mono's registry (a folder tree, moved with MONO_REGISTRY_PATH).
# Usage: stubs/install-game.sh DIR
set -e
mkdir -p "$1/data"
dir=$(cd "$1" && pwd)
[ -e "$dir/data/eaglrm.big" ] || echo "stand-in game data" > "$dir/data/eaglrm.big"
key="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/ea sports/2006 tormetro world cup"
mkdir -p "$key"
printf '<values><value name="Install Dir" type="string">%s</value></values>\n' "$dir" > "$key/values.xml"
