#!/bin/bash
# Runs the built launcher with mono, as a user starts it; run under `xvfb-run -a` for the MessageBox.
cd "$(dirname "$0")/.."
exe=src/ATEM-Supersource-Editor/bin/Release/net48/ATEM-Supersource-Editor.exe
export PATH="$PWD/stubs:$PATH"
trap 'fuser -k 5177/tcp >/dev/null 2>&1' EXIT
passed=0
failed=0

new_logs() {
    export XDG_DATA_HOME=$(mktemp -d)
    logs="$XDG_DATA_HOME/Zenvenix/ATEM Supersource Editor/logs"
}

# Runs the launcher, presses OK on its box and gives its exit code; 2 when no box shows.
run_to_box() {
    mono "$1" --no-browser &
    local pid=$!
    local window=$(timeout 60 xdotool search --sync --name "Zenvenix ATEM Supersource Editor" | head -1)
    if [ -z "$window" ]; then kill $pid; wait $pid; return 2; fi
    sleep 1
    xdotool key --window "$window" Return
    wait $pid
}

test_failure_report() {
    local copy=$(mktemp -d)
    cp -r "$(dirname $exe)/." "$copy"
    rm "$copy/runtime/node.exe"
    new_logs
    run_to_box "$copy/$(basename $exe)"
    [ $? = 1 ] && grep -q "No se encontro el runtime interno de Node." "$logs/launcher-error.log"
}

test_start() {
    new_logs
    timeout 60 mono $exe --no-browser &&
        curl -s http://127.0.0.1:5177/api/state | grep -q '"uiBuild":"pgm-pvw-v2-guides-art"' &&
        grep -q "Arrancando servidor local" "$logs/launch.log" &&
        grep -q "Servidor activo en http://127.0.0.1:5177" "$logs/launch.log" &&
        [ -f "$logs/server.log" ]
}

test_reuse() {
    local before=$(fuser 5177/tcp 2>/dev/null)
    timeout 60 mono $exe --no-browser &&
        [ "$(grep -c "Arrancando servidor local" "$logs/launch.log")" = 1 ] &&
        [ -n "$before" ] && [ "$(fuser 5177/tcp 2>/dev/null)" = "$before" ]
}

test_wrong_build() {
    fuser -k 5177/tcp >/dev/null 2>&1
    sleep 1
    (node -e 'require("http").createServer((q, r) => r.end("{\"uiBuild\":\"otra\"}")).listen(5177, "127.0.0.1")' &)
    timeout 10 sh -c "until curl -s http://127.0.0.1:5177/api/state >/dev/null; do sleep 0.2; done"
    new_logs
    run_to_box $exe
    [ $? = 1 ] && grep -q "version esperada" "$logs/launcher-error.log"
}

for name in test_failure_report test_start test_reuse test_wrong_build; do
    if $name; then
        passed=$((passed + 1))
        echo "ok $name"
    else
        failed=$((failed + 1))
        echo "FAIL $name"
    fi
done
echo "$passed passed, $failed failed"
[ $failed = 0 ]
