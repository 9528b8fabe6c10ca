#!/usr/bin/env bash
# Detiene los stand-ins que arrancó stubs/iniciar.sh (cada uno por su pid guardado en <datos>/pids).
_stubs_dir="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
datos="${GESCOM_STUBS_DATOS:-$_stubs_dir/datos}"
for pidf in "$datos"/pids/*.pid; do
    [ -f "$pidf" ] || continue
    pid="$(cat "$pidf")"
    # Solo si ese pid sigue siendo uno de nuestros scripts.
    if kill -0 "$pid" 2>/dev/null && grep -q "$_stubs_dir" "/proc/$pid/cmdline" 2>/dev/null; then
        kill "$pid" && echo "· $(basename "$pidf" .pid) detenido (pid $pid)"
    fi
    rm -f "$pidf"
done
