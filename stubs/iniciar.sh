#!/usr/bin/env bash
# Arranca en segundo plano, solo en 127.0.0.1, los stand-ins de los servidores de afuera (ver README.md, «Stand-ins (stubs/)»):
#   licencia.py   37121  servidores de licencias (Gescom y GescomLabel): siempre rehúsan
#   descargas.py  37122  servidor de actualizaciones (version.json + instalador con su SHA-256)
#   nube.py       37123  nube de la empresa (nube.php, solicitudes.php, prefacturacion.php)
#   puente_sii.py 37124  puente SII local (puerto y token fijos en el código)
# y deja a mano stubs/bin (lp, lpstat, xdg-open, powershell, reg, ie4uinit.exe, explorer.exe).
# Uso:  bash stubs/iniciar.sh     arranca y muestra los «export» que apuntan el programa a esta máquina
#       source stubs/iniciar.sh   arranca y además los exporta en esta shell (y pone stubs/bin en el PATH)
#       bash stubs/detener.sh     los detiene
# Datos y registros: GESCOM_STUBS_DATOS (por omisión stubs/datos). Otros ajustes: ver README.md, «Stand-ins (stubs/)».

_stubs_dir="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
export GESCOM_STUBS_DATOS="${GESCOM_STUBS_DATOS:-$_stubs_dir/datos}"
export GESCOM_STUB_NUBE_EMPRESAS="${GESCOM_STUB_NUBE_EMPRESAS:-K7PQM3XR=Empresa de prueba}"
mkdir -p "$GESCOM_STUBS_DATOS/logs" "$GESCOM_STUBS_DATOS/pids"

_stub_arrancar() {  # nombre script puerto
    local pidf="$GESCOM_STUBS_DATOS/pids/$1.pid"
    if [ -f "$pidf" ] && kill -0 "$(cat "$pidf")" 2>/dev/null; then
        echo "· $1 ya corre (pid $(cat "$pidf"), puerto $3)" >&2
        return 0
    fi
    if (exec 3<>"/dev/tcp/127.0.0.1/$3") 2>/dev/null; then
        echo "✗ $1: el puerto 127.0.0.1:$3 ya lo ocupa otro programa (¿otra copia con otra carpeta de datos?)" >&2
        return 1
    fi
    nohup python3 "$_stubs_dir/$2" --puerto "$3" >>"$GESCOM_STUBS_DATOS/logs/$1.log" 2>&1 &
    echo $! >"$pidf"
    local i
    for i in $(seq 1 50); do
        if (exec 3<>"/dev/tcp/127.0.0.1/$3") 2>/dev/null && kill -0 "$(cat "$pidf")" 2>/dev/null; then
            echo "· $1 escuchando en 127.0.0.1:$3 (pid $(cat "$pidf"))" >&2
            return 0
        fi
        kill -0 "$(cat "$pidf")" 2>/dev/null || break
        sleep 0.1
    done
    echo "✗ $1 no arrancó: revisa $GESCOM_STUBS_DATOS/logs/$1.log" >&2
    return 1
}

_stub_arrancar licencia licencia.py 37121
_stub_arrancar descargas descargas.py 37122
_stub_arrancar nube nube.py 37123
_stub_arrancar puente-sii puente_sii.py 37124

_stub_vars="GESCOM_URL_LICENCIA=http://127.0.0.1:37121/puntodeventas/pdv_win_api.php
GESCOM_URL_LICENCIA_LABEL=http://127.0.0.1:37121/puntodeventas/pdv_label_api.php
GESCOM_URL_ACTUALIZACION=http://127.0.0.1:37122/privorix/version.json
GESCOMLABEL_VERSION_URL=http://127.0.0.1:37122/gescomlabel/version.json
GESCOM_URL_NUBE=http://127.0.0.1:37123/privorix/nube.php
GESCOM_URL_INTERNET=http://127.0.0.1:37123/generate_204
GESCOM_STUBS_DATOS=$GESCOM_STUBS_DATOS"

if (return 0 2>/dev/null); then
    while IFS= read -r _l; do export "$_l"; done <<<"$_stub_vars"
    case ":$PATH:" in *":$_stubs_dir/bin:"*) ;; *) export PATH="$_stubs_dir/bin:$PATH" ;; esac
    echo "Variables exportadas; stubs/bin va primero en el PATH." >&2
else
    while IFS= read -r _l; do echo "export ${_l%%=*}='${_l#*=}'"; done <<<"$_stub_vars"
    echo "export PATH='$_stubs_dir/bin':\"\$PATH\""
fi
unset _l _stub_vars
