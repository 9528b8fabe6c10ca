#!/usr/bin/env python3
"""Stand-in de los SERVIDORES DE LICENCIAS (hosts.md §1 y §2). SIEMPRE REHÚSA: nunca emite una licencia.

- POST /puntodeventas/pdv_win_api.php  (Licencia.UrlApi y SuscripcionService; variable GESCOM_URL_LICENCIA)
  acciones: activar, instalar, estado, login_foto, casilla_*, suscripcion (op ver/cancelar/reanudar/baja).
- POST /puntodeventas/pdv_label_api.php (LicenciaLabel; variable GESCOM_URL_LICENCIA_LABEL)
  acciones: politica (entrega el aviso de privacidad de este servidor), activar, estado, licencia.

Cada solicitud se revisa como lo haría el servidor (acción conocida, campos que exige) y la respuesta
es siempre {"ok": false, "error": "<motivo>"}: la forma que leen Licencia, SuscripcionService y
LicenciaLabel. Lo recibido se anota en <datos>/licencia.log sin claves ni contraseñas.
Puerto por omisión 37121 (--puerto).
"""
from comun import Manejador, Respuesta, anotar, servir

NO_EMITE = ("Este servidor de licencias es de pruebas y no emite licencias: "
            "la activación queda rechazada.")

ACCIONES_GESCOM = {"activar", "instalar", "estado", "login_foto", "casilla_tomar", "casilla_ver",
                   "casilla_guardar", "casilla_quitar", "casilla_listo", "suscripcion"}
ACCIONES_LABEL = {"politica", "activar", "estado", "licencia"}
OPS_SUSCRIPCION = {"ver", "cancelar", "reanudar", "baja"}
SECRETOS = {"clave", "claveSii", "serial", "licencia", "firma"}

POLITICA = {
    "version": "stub-1",
    "titulo": "Aviso de privacidad del servidor de pruebas",
    "texto": ("Este servidor de licencias es un reemplazo local para pruebas. Solo anota el nombre de "
              "cada acción recibida y los campos que trajo (sin claves ni seriales) en su carpeta de "
              "datos de este computador; no envía nada a terceros. No emite licencias: toda activación "
              "se rechaza."),
    "url": "",
}


def _codigo_instalacion(c):
    limpio = "".join(ch for ch in str(c or "").upper() if ch.isalnum())
    return limpio if len(limpio) == 8 else ""


def motivo_gescom(d):
    accion = d.get("accion")
    if accion not in ACCIONES_GESCOM:
        return "Acción desconocida: %s." % (accion or "(ninguna)")
    if accion == "instalar":
        if not _codigo_instalacion(d.get("codigo")):
            return "El código de instalación tiene 8 letras y números (ej. K7PQ-M3XR)."
        if not d.get("huella"):
            return "Falta la huella del equipo."
        return "El código de instalación %s no está habilitado en este servidor. %s" % (
            _codigo_instalacion(d.get("codigo")), NO_EMITE)
    if accion == "activar":
        if len(str(d.get("codigo") or "")) < 2 or len(str(d.get("serial") or "")) < 10:
            return "Faltan el código de empresa o el serial."
        return "El serial no corresponde a una licencia vigente. " + NO_EMITE
    # Todo lo demás necesita una licencia emitida por este servidor, y no hay ninguna.
    if not d.get("codigo") or not d.get("huella"):
        return "Faltan el código y la huella del equipo."
    if accion == "suscripcion" and d.get("op") not in OPS_SUSCRIPCION:
        return "Operación de suscripción desconocida: %s." % (d.get("op") or "(ninguna)")
    return "La instalación %s no tiene una licencia emitida por este servidor." % d.get("codigo")


def motivo_label(d):
    accion = d.get("accion")
    if accion not in ACCIONES_LABEL:
        return "Acción desconocida: %s." % (accion or "(ninguna)")
    serial = "".join(ch for ch in str(d.get("serial") or "").upper() if ch.isalnum())
    if len(serial) != 24 or not serial.startswith("GLBL"):
        return "El serial no tiene la forma GLBL-XXXXX-XXXXX-XXXXX-XXXXX."
    if not d.get("huella"):
        return "Falta la huella del equipo."
    if accion == "activar":
        if not d.get("acepta_termino"):
            return "Para activar hay que aceptar el aviso de privacidad."
        if d.get("termino_version") != POLITICA["version"]:
            return "El aviso de privacidad aceptado no es el vigente; vuelve a cargarlo."
        return "El serial no corresponde a una licencia vigente. " + NO_EMITE
    return "El serial %s no tiene una licencia emitida por este servidor." % "-".join(
        [serial[:4]] + [serial[i:i + 5] for i in range(4, 24, 5)])


class Licencias(Manejador):
    nombre = "licencia"

    def atender(self, metodo):
        if metodo != "POST":
            raise Respuesta(405, {"ok": False, "error": "Solo POST."})
        d = self.cuerpo()
        if self.ruta.endswith("/pdv_win_api.php"):
            servidor, motivo = "gescom", motivo_gescom(d)
        elif self.ruta.endswith("/pdv_label_api.php"):
            servidor = "label"
            if d.get("accion") == "politica":
                anotar("licencia", {"servidor": servidor, "accion": "politica"})
                raise Respuesta(200, dict(POLITICA, ok=True))
            motivo = motivo_label(d)
        else:
            raise Respuesta(404, {"ok": False, "error": "No existe " + self.ruta})
        anotar("licencia", {"servidor": servidor, "accion": d.get("accion"), "op": d.get("op"),
                            "campos": sorted(k for k in d if k not in SECRETOS), "respuesta": motivo})
        raise Respuesta(200, {"ok": False, "error": motivo})


if __name__ == "__main__":
    servir(Licencias, 37121, "Stand-in de los servidores de licencias (siempre rehúsa).")
