#!/usr/bin/env python3
"""Stand-in del SERVIDOR DE ACTUALIZACIONES (hosts.md §3; Actualizador y GescomLabel).

- GET /privorix/version.json          (Actualizador.UrlVersion; variable GESCOM_URL_ACTUALIZACION)
- GET /privorix/version-piloto.json   (Actualizador.UrlVersionPiloto, la misma carpeta; 404 sin versión piloto)
- GET /gescomlabel/version.json       (LabelApp.UrlVersionVigente; variable GESCOMLABEL_VERSION_URL)
- GET /descargas/<archivo>            el instalador publicado; su SHA-256 es el de version.json
- POST /stub/version {"programa": "gescom"|"piloto"|"gescomlabel", "version": "x.y.z", "notas": "…"}
  cambia la versión ofrecida sin reiniciar (para probar "hay actualización" y "no hay").

La versión ofrecida sale de la línea de órdenes o del entorno: --version / GESCOM_STUB_VERSION
(por omisión 1.0.0, la de un Gescom sin versión propia: "sin actualización"), --version-piloto /
GESCOM_STUB_VERSION_PILOTO, --version-label / GESCOMLABEL_STUB_VERSION (por omisión 1.0.3, la del
GescomLabel: "sin actualización"). Cada instalador se arma en <datos>/descargas/ (o se sirve el archivo
de --instalador) y el version.json lleva url/sha256, url_mac/sha256_mac y url_mac_intel/sha256_mac_intel
calculados sobre esos mismos bytes. --sha-erroneo publica un SHA-256 que no calza (prueba de integridad).
Puerto por omisión 37122 (--puerto).
"""
import hashlib
import os
import re
import threading

from comun import Manejador, Respuesta, ahora, carpeta_datos, servir

PROGRAMAS = {"gescom": "Gescom", "piloto": "Gescom", "gescomlabel": "GescomLabel"}


class Descargas(Manejador):
    nombre = "descargas"
    versiones = {}
    notas = ""
    instalador = None
    sha_erroneo = False
    cerrojo = threading.Lock()

    @classmethod
    def configurar(cls, a):
        cls.versiones = {"gescom": a.version, "piloto": a.version_piloto, "gescomlabel": a.version_label}
        cls.notas = a.notas
        cls.instalador = a.instalador
        cls.sha_erroneo = a.sha_erroneo
        cls.puerto = a.puerto

    # -- instaladores -------------------------------------------------------------------------

    @classmethod
    def archivo(cls, programa, version, plataforma):
        """Ruta del instalador de ese programa, versión y plataforma; lo arma si falta."""
        nombre_prog = PROGRAMAS[programa]
        ext = ".exe" if plataforma == "win" else ".dmg"
        sufijo = {"win": "", "mac": "-mac", "mac-intel": "-mac-intel"}[plataforma]
        nombre = ("Setup-" if plataforma == "win" else "") + "%s-%s%s%s" % (nombre_prog, version, sufijo, ext)
        carpeta = os.path.join(carpeta_datos(), "descargas")
        os.makedirs(carpeta, exist_ok=True)
        ruta = os.path.join(carpeta, nombre)
        with cls.cerrojo:
            if cls.instalador:
                with open(cls.instalador, "rb") as f:
                    datos = f.read()
            else:
                cabecera = ("Instalador de prueba de %s %s para %s, publicado por stubs/descargas.py.\n"
                            "No instala nada: sirve para probar la descarga y su verificación SHA-256.\n"
                            % (nombre_prog, version, plataforma)).encode("utf-8")
                # Relleno determinista (256 KiB) para que la descarga tenga avance visible.
                relleno = hashlib.sha256(cabecera).digest() * (256 * 1024 // 32)
                datos = cabecera + relleno
            if not os.path.exists(ruta) or open(ruta, "rb").read() != datos:
                with open(ruta + ".tmp", "wb") as f:
                    f.write(datos)
                os.replace(ruta + ".tmp", ruta)
        return nombre, ruta

    @classmethod
    def sha256(cls, ruta):
        with open(ruta, "rb") as f:
            h = hashlib.sha256(f.read()).hexdigest()
        return h[::-1] if cls.sha_erroneo else h

    def version_json(self, programa):
        version = (self.versiones.get(programa) or "").strip()
        if not version:
            raise Respuesta(404, {"error": "No hay versión publicada para " + programa})
        base = "http://127.0.0.1:%d/descargas/" % self.puerto
        doc = {"version": version, "notas": self.notas or "Versión %s publicada en el servidor de pruebas." % version,
               "publicada": ahora()}
        for plataforma, sfx in (("win", ""), ("mac", "_mac"), ("mac-intel", "_mac_intel")):
            nombre, ruta = self.archivo(programa, version, plataforma)
            doc["url" + sfx] = base + nombre
            doc["sha256" + sfx] = self.sha256(ruta)
        raise Respuesta(200, doc)

    # -- rutas --------------------------------------------------------------------------------

    def atender(self, metodo):
        r = self.ruta
        if metodo == "GET" and r == "/privorix/version.json":
            self.version_json("gescom")
        if metodo == "GET" and r == "/privorix/version-piloto.json":
            self.version_json("piloto")
        if metodo == "GET" and r == "/gescomlabel/version.json":
            self.version_json("gescomlabel")
        if metodo == "GET" and r.startswith("/descargas/"):
            nombre = os.path.basename(r)
            ruta = os.path.join(carpeta_datos(), "descargas", nombre)
            if not re.fullmatch(r"[\w.\-]+", nombre) or not os.path.isfile(ruta):
                raise Respuesta(404, {"error": "No existe " + nombre})
            with open(ruta, "rb") as f:
                datos = f.read()
            self.bytes(200, datos, "application/octet-stream",
                       {"Content-Disposition": 'attachment; filename="%s"' % nombre})
            return
        if metodo == "POST" and r == "/stub/version":
            d = self.cuerpo()
            programa = d.get("programa", "gescom")
            if programa not in PROGRAMAS:
                raise Respuesta(400, {"error": "programa: gescom, piloto o gescomlabel"})
            version = str(d.get("version") or "").strip()
            if version and not re.fullmatch(r"\d+(\.\d+){1,3}", version):
                raise Respuesta(400, {"error": "La versión va como 1.2.3"})
            self.versiones[programa] = version
            if "notas" in d:
                Descargas.notas = str(d["notas"])
            raise Respuesta(200, {"ok": True, "versiones": self.versiones})
        raise Respuesta(404, {"error": "No existe " + r})


def _opciones(p):
    p.add_argument("--version", default=os.environ.get("GESCOM_STUB_VERSION", "1.0.0"))
    p.add_argument("--version-piloto", default=os.environ.get("GESCOM_STUB_VERSION_PILOTO", ""))
    p.add_argument("--version-label", default=os.environ.get("GESCOMLABEL_STUB_VERSION", "1.0.3"))
    p.add_argument("--notas", default=os.environ.get("GESCOM_STUB_NOTAS", ""))
    p.add_argument("--instalador", default=os.environ.get("GESCOM_STUB_INSTALADOR") or None)
    p.add_argument("--sha-erroneo", action="store_true",
                   default=os.environ.get("GESCOM_STUB_SHA_ERRONEO", "") == "1")


if __name__ == "__main__":
    servir(Descargas, 37122, "Stand-in del servidor de actualizaciones.", _opciones)
