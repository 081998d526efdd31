#!/usr/bin/env bash
# Runs the built launcher under Mono as a user starts it: one case a job, then the
# branches they rest on. The message boxes need a display: run it under xvfb-run.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
tmp=$(mktemp -d); trap 'rm -rf "$tmp"' EXIT
passed=0 failed=0
edgepath=Microsoft/Edge/Application/msedge.exe   # where the fallback looks under a root

# A fresh install in a folder with a space in it, with a registry of its own:
# HOME holds Mono's HKEY_CURRENT_USER, MONO_REGISTRY_PATH its HKEY_LOCAL_MACHINE.
fresh() {
  t=$(mktemp -d -p "$tmp"); dir="$t/Spatial Brief"; mkdir "$dir"
  cp -r "$root/bin/Debug/net48/." "$dir"
  export HOME=$t/home MONO_REGISTRY_PATH=$t/registry
  cu=$HOME/.mono/registry/CurrentUser lm=$MONO_REGISTRY_PATH/LocalMachine
  uri="file://${dir// /%20}/app/index.html"
}
# reg KEYDIR NAME VALUE: one string value in a key of Mono's registry.
reg() { mkdir -p "$1"; printf '<values><value name="%s" type="string">%s</value></values>\n' "$2" "$3" > "$1/values.xml"; }
apppath() { reg "$1/software/microsoft/windows/currentversion/app paths/msedge.exe" "" "$2"; }
# edge ROOT BODY: a fake Edge where the fallback looks under ROOT.
edge() { e=$1/$edgepath; mkdir -p "${e%/*}"; printf '#!/bin/sh\n%s\n' "$2" > "$e"; chmod +x "$e"; }
launch() { env MONO_IOMAP=all "$@" timeout 20 mono "$dir/SpatialBrief.exe"; }
# Starts the launcher, closes the message box it must show, and prints "box"
# followed by whatever Edge printed.
boxed() {
  launch "$@" > "$t/out" & pid=$!
  w=$(timeout 30 xdotool search --sync --name '^Spatial Brief Studio$' | head -1)
  [ -n "$w" ] && xdotool windowfocus --sync "$w" key Return
  wait $pid; echo "${w:+box}$(cat "$t/out")"
}
check() {
  if [ "$2" = "$3" ]; then passed=$((passed + 1)); echo "ok   $1"
  else failed=$((failed + 1)); printf 'FAIL %s\n  want: %s\n  got:  %s\n' "$1" "$3" "$2"; fi
}

fresh
check "open the presentation through the Edge stand-in" "$(launch LOCALAPPDATA="$root/stubs")" "--app=$uri
--start-maximized
--user-data-dir=$dir/profile
--no-first-run
--no-default-browser-check
--disable-sync
--hide-crash-restore-bubble
--disable-features=Translate,msEdgeSidebarV2,EdgeCollections,msUndersideButton
--allow-file-access-from-files
--autoplay-policy=no-user-gesture-required
--force_high_performance_gpu"

fresh; edge "$t/slow" 'sleep 20'; start=$SECONDS
launch LOCALAPPDATA="$t/slow" > /dev/null
check "the launcher exits without waiting for Edge" $((SECONDS - start < 10)) 1

# Find Edge: App Paths, the current user's before the machine's, before the folders.
fresh; edge "$t/lm" 'echo lm'; edge "$t/x86" 'echo x86'
apppath "$cu" "$root/stubs/$edgepath"; apppath "$lm" "$t/lm/$edgepath"
check "find Edge by the current user's App Paths" "$(launch 'ProgramFiles(x86)'="$t/x86" | head -1)" "--app=$uri"
apppath "$cu" "$t/gone/msedge.exe"
check "a registration whose file is gone is passed over" "$(launch 'ProgramFiles(x86)'="$t/x86")" lm
fresh; edge "$t/x86" 'echo x86'; edge "$t/pf" 'echo pf'; edge "$t/local" 'echo local'
check "find Edge under ProgramFiles(x86) first" "$(launch 'ProgramFiles(x86)'="$t/x86" ProgramFiles="$t/pf" LOCALAPPDATA="$t/local")" x86
check "then under ProgramFiles" "$(launch ProgramFiles="$t/pf" LOCALAPPDATA="$t/local")" pf

# Machine fingerprint.
fresh; reg "$lm/software/microsoft/cryptography" MachineGuid " ABC-Def "
hash=$(printf 'sb-machine-v1:abc-def' | sha256sum | cut -d' ' -f1)
check "the address carries the machine fingerprint" "$(launch LOCALAPPDATA="$root/stubs" | head -1)" "--app=$uri#m=$hash"
reg "$lm/software/microsoft/cryptography" MachineGuid ""
check "an empty MachineGuid adds no fingerprint" "$(launch LOCALAPPDATA="$root/stubs" | head -1)" "--app=$uri"

# Say what went wrong, and start no Edge.
fresh; rm -r "$dir/app"
check "presentation files missing" "$(boxed LOCALAPPDATA="$root/stubs")" box
fresh
check "Edge not found" "$(boxed)" box
fresh; edge "$t/noexec" 'echo started'; chmod -x "$t/noexec/$edgepath"
check "Edge found but it can't be started" "$(boxed LOCALAPPDATA="$t/noexec")" box

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
