#!/usr/bin/env bash
# stubs/hosts.sh -- stand-in host setup for running/testing LansaLin on a headless Linux machine
# (Debian 12, root, no systemd, no GPU); not part of the program. Used by .ci/run and the README.
# It starts, each in the background with its pid in DIR/pids (default DIR /tmp/lansalin-hosts, mode 700):
#   sound:        PulseAudio with a null sink (its monitor is the default source) and Xvfb :99
#   screen share: private session bus, pipewire, wireplumber, headless sway (uid 65534, with Xwayland),
#                 xdg-desktop-portal-wlr (with stubs/xdpw-shm-shim.c preloaded) and xdg-desktop-portal
# and writes DIR/env, the variables clients need. A failed screen-share step only warns.
#   source stubs/hosts.sh start [DIR]   start, then export DIR/env into this shell
#   bash stubs/hosts.sh start [DIR]     start; clients then `source DIR/env`
#   bash stubs/hosts.sh stop [DIR]      kill what DIR/pids lists (by pid, never by name)
#   HOSTS=sound bash stubs/hosts.sh start [DIR]   PulseAudio + Xvfb only
if [[ ${BASH_SOURCE[0]} != "$0" ]]; then # sourced: do the work in a child bash, then take its env
  bash "${BASH_SOURCE[0]}" "$@" || return
  if [[ ${1:-} == start ]]; then . "$(cd "${2:-/tmp/lansalin-hosts}" && pwd)/env"; fi
  return
fi
set -u
cmd=${1:-} D=${2:-/tmp/lansalin-hosts} here=$(cd "$(dirname "$0")" && pwd)
[[ $D == /* ]] || D=$PWD/$D

log() { echo "hosts.sh: $*" >&2; }
alive() { # PID runs and is not a zombie (PID 1 here does not reap)
  local s; [[ -n $1 ]] && read -r s <"/proc/$1/stat" 2>/dev/null || return 1; s=${s##*) }; [[ ${s:0:1} != Z ]]
}
spawn() { # NAME CMD...: run CMD in the background, output to DIR/log/NAME.log; sets pid, records it
  "${@:2}" </dev/null >"$D/log/$1.log" 2>&1 &
  pid=$!; echo "$pid" >>"$D/pids"
}
wait_for() { # WHAT PID TEST...: poll TEST for up to 20 s while PID lives
  local i
  for ((i = 0; i < 200; i++)); do
    "${@:3}" >/dev/null 2>&1 && alive "$2" && return 0
    alive "$2" || { log "$1 exited at start (see $D/log)"; return 1; }
    sleep 0.1
  done
  log "$1 not ready after 20 s (see $D/log)"; return 1
}
has_name() { # bus NAME has an owner on the private session bus
  gdbus call --session -d org.freedesktop.DBus -o /org/freedesktop/DBus \
    -m org.freedesktop.DBus.NameHasOwner "$1" | grep -q true
}

stop() {
  [[ -f $D/pids ]] || return 0
  local p i all left=()
  all=$(tac "$D/pids")
  # and their direct children, by parent pid (the portal's bus-started helpers, sway's Xwayland and swaybg
  # are reparented to PID 1, but end by themselves once the bus or sway is gone)
  for p in $all; do all+=" $(pgrep -P "$p" | tr '\n' ' ')"; done
  for p in $all; do alive "$p" && kill "$p" 2>/dev/null; done
  for ((i = 0; i < 30; i++)); do # up to 3 s, then SIGKILL what is left
    left=(); for p in $all; do alive "$p" && left+=("$p"); done
    ((${#left[@]})) || break; sleep 0.1
  done
  ((${#left[@]})) && kill -9 "${left[@]}" 2>/dev/null
  [[ -f $D/swaydir ]] && rm -rf "$(cat "$D/swaydir")"
  rm -f "$D/pids" "$D/swaydir"
}

start_share() { # the XDG desktop portal ScreenCast stack, in this order
  export DBUS_SESSION_BUS_ADDRESS=unix:path=$D/run/bus WAYLAND_DISPLAY=wayland-1 XDG_CURRENT_DESKTOP=sway
  spawn dbus dbus-daemon --session --address="$DBUS_SESSION_BUS_ADDRESS" --nofork --nopidfile
  wait_for dbus-daemon "$pid" has_name org.freedesktop.DBus || return
  spawn pipewire pipewire
  wait_for pipewire "$pid" test -S "$D/run/pipewire-0" || return
  spawn wireplumber wireplumber # (no pipewire-pulse: PulseAudio gives the sound)
  # sway 1.7 refuses to run as root: run it as uid 65534 with its own runtime dir (outside the 700 DIR)
  local sd; sd=$(mktemp -d /tmp/lansalin-sway.XXXXXX) && echo "$sd" >"$D/swaydir" || return
  cat >"$sd/config" <<EOF
output HEADLESS-1 resolution 1280x720 position 0 0 bg #3366cc solid_color
xwayland enable
default_border none
for_window [class=".*"] floating enable
exec sh $sd/xready.sh
EOF
  # let root's X11 clients use sway's Xwayland (this also starts it at once); note its display
  echo 'xhost +si:localuser:root && echo "$DISPLAY" >"$XDG_RUNTIME_DIR/x11-display"' >"$sd/xready.sh"
  chown -R 65534:65534 "$sd" && chmod 700 "$sd" || return
  spawn sway setpriv --reuid=65534 --regid=65534 --clear-groups env -i PATH=/usr/bin:/bin HOME="$sd" \
    XDG_RUNTIME_DIR="$sd" WLR_BACKENDS=headless WLR_LIBINPUT_NO_DEVICES=1 WLR_RENDERER=pixman \
    XDG_CURRENT_DESKTOP=sway sway -c "$sd/config"
  wait_for sway "$pid" test -S "$sd/wayland-1" || return
  ln -sf "$sd/wayland-1" "$D/run/wayland-1"
  wait_for "sway's Xwayland" "$pid" test -s "$sd/x11-display" && xdisplay=$(cat "$sd/x11-display") ||
    log "warning: sway's Xwayland is not up; going on"
  # xdg-desktop-portal-wlr 0.7.0 fails Start without a GPU unless this shim is preloaded
  gcc -shared -fPIC -O2 -o "$D/shim.so" "$here/xdpw-shm-shim.c" -ldl || return
  mkdir -p "$D/config/xdg-desktop-portal-wlr"
  printf '[screencast]\nchooser_type=none\noutput_name=HEADLESS-1\nmax_fps=30\n' \
    >"$D/config/xdg-desktop-portal-wlr/config"
  # the backend must own its name before xdg-desktop-portal asks, or the bus starts it without the shim
  spawn xdpw env LD_PRELOAD="$D/shim.so" /usr/libexec/xdg-desktop-portal-wlr
  wait_for xdg-desktop-portal-wlr "$pid" has_name org.freedesktop.impl.portal.desktop.wlr || return
  spawn portal /usr/libexec/xdg-desktop-portal
  wait_for xdg-desktop-portal "$pid" has_name org.freedesktop.portal.Desktop
}

start() {
  stop # whatever DIR/pids still lists
  mkdir -p "$D" && chmod 700 "$D" && rm -rf "$D/run" "$D/log" "$D/env" &&
    mkdir -p -m 700 "$D/run" && mkdir -p "$D/home" "$D/log" "$D/state" "$D/config" && : >"$D/pids" || return
  # the hosts' own environment: everything under DIR, nothing in the caller's HOME
  export HOME=$D/home XDG_RUNTIME_DIR=$D/run XDG_CONFIG_HOME=$D/config XDG_STATE_HOME=$D/state
  unset DISPLAY WAYLAND_DISPLAY PULSE_SERVER DBUS_SESSION_BUS_ADDRESS
  spawn pulseaudio pulseaudio --daemonize=no -n --exit-idle-time=-1 --disallow-exit --use-pid-file=no \
    --load=module-native-protocol-unix --load="module-null-sink sink_name=nullsink"
  wait_for PulseAudio "$pid" test -S "$D/run/pulse/native" || return
  if xset -display :99 q >/dev/null 2>&1; then log "display :99 is already in use"; return 1; fi
  spawn xvfb Xvfb :99 -screen 0 1920x1080x24 -nolisten tcp
  wait_for "Xvfb :99" "$pid" xset -display :99 q || return
  local share=off xdisplay=none
  case ${HOSTS:-all} in
    sound) ;;
    all) if start_share; then share=up; else share=failed; log "warning: screen share is not available"; fi ;;
    *) log "HOSTS must be all or sound"; return 1 ;;
  esac
  { echo "# written by stubs/hosts.sh start: the hosts' addresses for clients (source this file)"
    # (PULSE_COOKIE: else every libpulse client writes ~/.config/pulse/cookie into the caller's HOME)
    printf 'export %s=%q\n' XDG_RUNTIME_DIR "$D/run" PULSE_SERVER "unix:$D/run/pulse/native" \
      PULSE_COOKIE "$D/run/pulse/cookie" \
      DBUS_SESSION_BUS_ADDRESS "unix:path=$D/run/bus" WAYLAND_DISPLAY wayland-1 XDG_CURRENT_DESKTOP sway \
      DISPLAY :99 XDG_STATE_HOME "$D/state"
    echo "# screen share: $share; sway's Xwayland (what the screen share shows): DISPLAY=$xdisplay"
  } >"$D/env"
  log "hosts up in $D (screen share: $share); clients: source $D/env"
}

case $cmd in
  start) start || { log "start failed; stopping"; stop; exit 1; } ;;
  stop) stop ;;
  *) echo "usage: [HOSTS=sound] source|bash $0 start|stop [DIR]" >&2; exit 2 ;;
esac
