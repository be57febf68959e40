#!/usr/bin/env bash
# Stand-in for the game and its in-game plugin: the game cannot run here. This script only lays out
# the game's folder under a home folder and writes the files that the game and its plugin would write
# there, so that the program can be started and fed as it would be beside the real game.
#
# The home folder is $GAME_HOME (default $HOME); start the program with HOME set to the same folder.
# The account is $ACCOUNT (default: the only folder in PluginData, else "account").
#   game.sh setup [NAME [CLASS]]  lay out the folder with one character, the skills table and an empty log
#   game.sh log LINE...           append lines to the newest combat log
#   game.sh newlog                start a new combat log with the next number
#   game.sh combat true|false     set the combat state
#   game.sh reset                 set the reset flag (the totals start again)
#   game.sh player NAME CLASS     change the character's name and class
set -eu
game="${GAME_HOME:-$HOME}/The Lord of the Rings Online"
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
if [ -z "${ACCOUNT:-}" ]; then
  ACCOUNT=account
  [ -d "$game/PluginData" ] && [ "$(ls "$game/PluginData" | wc -l)" = 1 ] && ACCOUNT="$(ls "$game/PluginData")"
fi
data="$game/PluginData/$ACCOUNT/AllServers"

plugindata() { # file, then the lines between the braces
  local file="$data/$1"; shift
  { echo "return"; echo "{"; printf '\t%s\n' "$@"; echo "}"; } > "$file"
}
newest_log() { ls "$game" | grep -E '^Combat_[0-9]{8}_[0-9]+\.txt$' | sort -t_ -k2,2n -k3,3n | tail -n 1; }

case "${1:-}" in
  setup)
    mkdir -p "$data" "$game/Plugins/CombatAnalysis"
    cp "$here/../src/Skills.csv" "$game/Plugins/CombatAnalysis/Skills.csv"
    plugindata CombatAnalysisPlayerDetails.plugindata "[\"N\"] = \"${2:-Hero}\"," "[\"C\"] = \"${3:-Champion}\","
    plugindata CombatAnalysisCombatState.plugindata '["InCombat"] = false'
    plugindata CombatAnalysisSettings.plugindata '["Reset"] = false'
    [ -n "$(newest_log)" ] || : > "$game/Combat_$(date +%Y%m%d)_1.txt" ;;
  log)
    shift; log="$(newest_log)"
    printf '%s\n' "$@" >> "$game/$log" ;;
  newlog)
    n="$(newest_log | sed -E 's/.*_([0-9]+)\.txt$/\1/')"
    : > "$game/Combat_$(date +%Y%m%d)_$(( ${n:-0} + 1 )).txt" ;;
  combat)
    plugindata CombatAnalysisCombatState.plugindata "[\"InCombat\"] = $2" ;;
  reset)
    plugindata CombatAnalysisSettings.plugindata '["Reset"] = true' ;;
  player)
    plugindata CombatAnalysisPlayerDetails.plugindata "[\"N\"] = \"$2\"," "[\"C\"] = \"$3\"," ;;
  *)
    sed -n '7,14p' "$0"; exit 2 ;;
esac
