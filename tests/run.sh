#!/bin/bash
# Builds the launcher with the stand-in package and runs each job through the real Launcher.exe under Xvfb, as root.
[ -n "$DISPLAY" ] || exec xvfb-run -a -s "-screen 0 1280x1024x24" bash "$0" "$@"
cd "$(dirname "$0")/.." && dotnet build -nologo -v q >/dev/null || { echo "0 passed, 1 failed"; exit 1; }
L=$PWD/bin/Debug/net48/Launcher.exe CONFIG="rustdesk-host=203.0.113.10,key=SERVER_PUBLIC_KEY_PLACEHOLDER,relay=203.0.113.10,.exe"
PASSED=0 FAILED=0
fresh() { T=$(mktemp -d); mkdir -p "$T/home" "$T/pf"; export HOME=$T/home ProgramFiles=$T/pf; cd "$T/pf"; D=$T/v; PORTABLE=$HOME/.local/share/MELSAVIA/rustdesk-1.4.9; }
windows() { xdotool search --name MELSAVIA 2>/dev/null | wc -l; }
launch() { timeout 60 mono "$L" "$@" & LP=$!; W=$(xdotool search --sync --name MELSAVIA | head -1); sleep 1; }
click() { xdotool mousemove --window "$W" 275 "$1" click 1; }
ask() { local n=$(windows); click 264; for i in $(seq 40); do [ "$(windows)" -gt "$n" ] && break; sleep 0.5; done; sleep 1; }
stop() { kill $LP; wait $LP; }
wait_for() { for i in $(seq 60); do [ -e "$1" ] && return 0; sleep 0.5; done; return 1; }
verify() { timeout 60 mono "$L" --verify-package "$1" 2>/dev/null; }

t_verify_package() {
    verify "$D" || return 1
    local v=$(tr -d '\r' < "$D/verification.txt")
    grep -q "payload_sha256=$(sha256sum < "$D/rustdesk.exe" | cut -c1-64)$" <<<"$v" && grep -qx "host=203.0.113.10" <<<"$v" && grep -qx "public_key=SERVER_PUBLIC_KEY_PLACEHOLDER" <<<"$v" \
        && grep -qx "relay=.*:21117" <<<"$v" && grep -qx "password_embedded=false" <<<"$v" && [ -f "$D/$CONFIG" ] && [ -f "$D/RustDesk-LICENSE.txt" ] && verify "$D"
}
t_changed_or_redirected_folder_exits_2() {
    verify "$D" && echo x >> "$D/librustdesk.dll" && verify "$D"; [ $? = 2 ] || return 1
    verify "$T/c" && echo x >> "$T/c/$CONFIG" && verify "$T/c"; [ $? = 2 ] || return 1
    mkdir "$T/real" && ln -s "$T/real" "$T/link" && verify "$T/link"; [ $? = 2 ]
}
t_render_preview() { timeout 60 mono "$L" --render-preview "$T/p.png" && [ "$(head -c 4 "$T/p.png" | tail -c 3)" = PNG ]; }
t_unknown_argument_shows_error() { launch --unknown; xdotool key Return; wait $LP; [ $? = 1 ]; }
t_window_runs_without_install() {
    launch; click 212; wait_for "$PORTABLE/rustdesk.log"; stop
    grep -qx "started with $CONFIG" "$PORTABLE/rustdesk.log"
}
t_install_elevated() {
    timeout 60 mono "$L" --install-elevated && [ -f RustDesk/rustdesk.exe ] && [ -f RustDesk/librustdesk.dll ] && [ "$(cat RustDesk/config.txt)" = "$CONFIG" ]
}
t_window_installs_on_yes() {
    launch; ask; xdotool key Return; wait_for RustDesk/rustdesk.log; stop
    grep -qx "started with $CONFIG" RustDesk/rustdesk.log
}
t_window_installs_nothing_on_no() {
    launch; ask; xdotool key Tab Return; sleep 1; click 212; wait_for "$PORTABLE/rustdesk.log"; stop
    [ -f "$PORTABLE/rustdesk.log" ] && [ ! -e RustDesk ]
}

for t in ${@:-$(declare -F | awk '$3 ~ /^t_/ {print $3}')}; do
    fresh
    if $t >/dev/null 2>&1; then PASSED=$((PASSED + 1)); echo "ok   $t"; else FAILED=$((FAILED + 1)); echo "FAIL $t"; fi
done
echo "$PASSED passed, $FAILED failed"
[ $FAILED = 0 ]
