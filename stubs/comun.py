"""Piezas comunes de los stand-ins de stubs/ (solo biblioteca estándar de Python 3).

No es un stand-in por sí mismo: lo usan licencia.py, descargas.py, nube.py y puente_sii.py.
- Servidor HTTP atado a 127.0.0.1 (nunca a otra interfaz).
- Estado guardado en un archivo JSON de la carpeta de datos (GESCOM_STUBS_DATOS, por omisión stubs/datos).
- Dibujo de textos como PDF (Courier) y PNG (letra de mapa de bits 5x7), para boletas y comprobantes.
"""
import argparse
import html.parser
import json
import os
import struct
import sys
import textwrap
import threading
import time
import traceback
import unicodedata
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

CARPETA_STUBS = os.path.dirname(os.path.abspath(__file__))


def carpeta_datos():
    ruta = os.environ.get("GESCOM_STUBS_DATOS") or os.path.join(CARPETA_STUBS, "datos")
    os.makedirs(ruta, exist_ok=True)
    return ruta


def ahora():
    return time.strftime("%Y-%m-%d %H:%M:%S")


def hoy():
    return time.strftime("%Y-%m-%d")


# ---------------------------------------------------------------------------------------------
# Estado persistente
# ---------------------------------------------------------------------------------------------

class Estado:
    """Un diccionario guardado en <datos>/<nombre>.json. Quien lo cambia lo hace dentro de
    `with estado.cerrojo:` y llama a guardar(); se escribe entero y se cambia de un golpe."""

    def __init__(self, nombre, inicial):
        self.ruta = os.path.join(carpeta_datos(), nombre + ".json")
        self.cerrojo = threading.RLock()
        self.datos = inicial()
        if os.path.exists(self.ruta):
            with open(self.ruta, encoding="utf-8") as f:
                guardado = json.load(f)
            for k, v in guardado.items():
                self.datos[k] = v

    def guardar(self):
        with self.cerrojo:
            tmp = self.ruta + ".tmp"
            with open(tmp, "w", encoding="utf-8") as f:
                json.dump(self.datos, f, ensure_ascii=False)
            os.replace(tmp, self.ruta)

    def __getitem__(self, clave):
        return self.datos[clave]

    def __setitem__(self, clave, valor):
        self.datos[clave] = valor


def anotar(nombre, registro):
    """Agrega una línea JSON a <datos>/<nombre>.log (lo que el stand-in recibió)."""
    with open(os.path.join(carpeta_datos(), nombre + ".log"), "a", encoding="utf-8") as f:
        f.write(json.dumps(dict(registro, en=ahora()), ensure_ascii=False) + "\n")


# ---------------------------------------------------------------------------------------------
# HTTP
# ---------------------------------------------------------------------------------------------

class Respuesta(Exception):
    """Se lanza para contestar de inmediato: código HTTP y cuerpo JSON."""

    def __init__(self, codigo, cuerpo):
        super().__init__(str(cuerpo))
        self.codigo = codigo
        self.cuerpo = cuerpo


class Manejador(BaseHTTPRequestHandler):
    """Base de los manejadores: lee ruta, consulta y cuerpo; la subclase define atender(metodo)."""

    protocol_version = "HTTP/1.1"
    nombre = "stub"

    def log_message(self, formato, *args):
        sys.stderr.write("%s [%s] %s\n" % (ahora(), self.nombre, formato % args))

    def do_GET(self):
        self._atender("GET")

    def do_POST(self):
        self._atender("POST")

    def do_PUT(self):
        self._atender("PUT")

    def do_DELETE(self):
        self._atender("DELETE")

    def _atender(self, metodo):
        partes = urlsplit(self.path)
        self.ruta = partes.path
        self.consulta = {k: v[-1] for k, v in parse_qs(partes.query, keep_blank_values=True).items()}
        largo = int(self.headers.get("Content-Length") or 0)
        self.crudo = self.rfile.read(largo) if largo > 0 else b""
        try:
            self.atender(metodo)
        except Respuesta as r:
            self.json(r.codigo, r.cuerpo)
        except Exception as e:  # el stand-in nunca se cae por una petición
            traceback.print_exc()
            self.json(500, {"ok": False, "error": "Error interno del stand-in: %s" % e, "message": str(e)})

    def cuerpo(self):
        """El cuerpo como JSON (objeto); {} si viene vacío. 400 si no es JSON."""
        if not self.crudo.strip():
            return {}
        try:
            valor = json.loads(self.crudo.decode("utf-8"))
        except (ValueError, UnicodeDecodeError):
            raise Respuesta(400, {"ok": False, "error": "La solicitud no trae un JSON válido.",
                                  "message": "La solicitud no trae un JSON válido."})
        if not isinstance(valor, dict):
            raise Respuesta(400, {"ok": False, "error": "Se esperaba un objeto JSON.",
                                  "message": "Se esperaba un objeto JSON."})
        return valor

    def json(self, codigo, obj, cabeceras=None):
        self.bytes(codigo, json.dumps(obj, ensure_ascii=False).encode("utf-8"),
                   "application/json; charset=utf-8", cabeceras)

    def bytes(self, codigo, datos, tipo, cabeceras=None):
        self.send_response(codigo)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(datos)))
        for k, v in (cabeceras or {}).items():
            self.send_header(k, v)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(datos)


def servir(manejador, puerto_por_omision, descripcion, preparar=None):
    """Arranca el servidor en 127.0.0.1 con el puerto de --puerto (o el de omisión)."""
    p = argparse.ArgumentParser(description=descripcion)
    p.add_argument("--puerto", type=int, default=puerto_por_omision)
    if preparar:
        preparar(p)
    args = p.parse_args()
    if hasattr(manejador, "configurar"):
        manejador.configurar(args)
    servidor = ThreadingHTTPServer(("127.0.0.1", args.puerto), manejador)
    servidor.daemon_threads = True
    sys.stderr.write("%s [%s] escuchando en http://127.0.0.1:%d\n" % (ahora(), manejador.nombre, args.puerto))
    sys.stderr.flush()
    try:
        servidor.serve_forever()
    except KeyboardInterrupt:
        pass


# ---------------------------------------------------------------------------------------------
# RUT chileno
# ---------------------------------------------------------------------------------------------

def rut_limpio(rut):
    """'12.345.678-k' -> '12345678-K'; '' si no tiene forma de RUT."""
    s = "".join(c for c in (rut or "").upper() if c.isalnum())
    if len(s) < 2 or not s[:-1].isdigit():
        return ""
    return s[:-1].lstrip("0") + "-" + s[-1]


def rut_valido(rut):
    s = rut_limpio(rut)
    if not s:
        return False
    cuerpo, dv = s.split("-")
    suma, factor = 0, 2
    for d in reversed(cuerpo):
        suma += int(d) * factor
        factor = 2 if factor == 7 else factor + 1
    resto = 11 - suma % 11
    esperado = "0" if resto == 11 else "K" if resto == 10 else str(resto)
    return dv == esperado


# ---------------------------------------------------------------------------------------------
# HTML a líneas de texto
# ---------------------------------------------------------------------------------------------

class _Texto(html.parser.HTMLParser):
    BLOQUES = {"br", "p", "div", "tr", "li", "h1", "h2", "h3", "h4", "h5", "h6", "table", "section",
               "header", "footer", "article", "ul", "ol", "tbody", "thead", "tfoot", "center", "pre"}
    OCULTOS = {"style", "script", "head", "title"}

    def __init__(self):
        super().__init__(convert_charrefs=True)
        self.partes = []
        self.oculto = 0

    def handle_starttag(self, tag, attrs):
        if tag in self.OCULTOS:
            self.oculto += 1
        elif tag in self.BLOQUES:
            self.partes.append("\n")
        elif tag in ("td", "th"):
            self.partes.append("  ")
        elif tag == "hr":
            self.partes.append("\n\x00HR\x00\n")
        elif tag == "img":
            alt = dict(attrs).get("alt") or ""
            if alt:
                self.partes.append("[" + alt + "]")

    def handle_endtag(self, tag):
        if tag in self.OCULTOS:
            self.oculto = max(0, self.oculto - 1)
        elif tag in self.BLOQUES:
            self.partes.append("\n")

    def handle_data(self, data):
        if not self.oculto:
            self.partes.append(data)


def html_a_lineas(html_texto, columnas):
    p = _Texto()
    p.feed(html_texto or "")
    p.close()
    crudo = "".join(p.partes)
    lineas = []
    for linea in crudo.split("\n"):
        if linea == "\x00HR\x00":
            lineas.append("-" * columnas)
            continue
        linea = " ".join(linea.split())
        if not linea:
            if lineas and lineas[-1] != "":
                lineas.append("")
            continue
        lineas.extend(textwrap.wrap(linea, columnas) or [""])
    while lineas and lineas[-1] == "":
        lineas.pop()
    return lineas or [""]


# ---------------------------------------------------------------------------------------------
# PDF (Courier, WinAnsi)
# ---------------------------------------------------------------------------------------------

def _pdf_cadena(texto):
    b = texto.encode("cp1252", "replace")
    return b.replace(b"\\", b"\\\\").replace(b"(", b"\\(").replace(b")", b"\\)")


def pdf_texto(lineas, ancho_mm=210.0, alto_mm=None, margen_mm=5.0, columnas=None, una_pagina=False):
    """PDF con las líneas en Courier. Con alto_mm=None es una sola página del largo justo (rollo
    térmico); con alto_mm se pagina, o con una_pagina=True todo cabe en una página de ese alto.
    El tamaño de letra hace caber `columnas` caracteres."""
    pt = 72 / 25.4
    ancho = ancho_mm * pt
    util = (ancho_mm - 2 * margen_mm) * pt
    columnas = columnas or max(10, max((len(l) for l in lineas), default=10))
    tam = min(11.0, util / (0.6 * columnas))
    interlinea = tam * 1.25
    margen = margen_mm * pt
    if alto_mm is None:
        paginas = [lineas]
        alto = 2 * margen + interlinea * max(1, len(lineas))
    elif una_pagina:
        paginas = [lineas]
        alto = alto_mm * pt
        interlinea = min(interlinea, (alto - 2 * margen) / max(1, len(lineas)))
    else:
        alto = alto_mm * pt
        por_pagina = max(1, int((alto - 2 * margen) // interlinea))
        paginas = [lineas[i:i + por_pagina] for i in range(0, max(1, len(lineas)), por_pagina)] or [[]]

    objetos = []  # cuerpos de los objetos 1..n

    def agregar(cuerpo):
        objetos.append(cuerpo)
        return len(objetos)

    catalogo = agregar(None)
    paginas_obj = agregar(None)
    fuente = agregar(b"<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>")
    hijos = []
    for pag in paginas:
        flujo = [b"BT", b"/F1 %.2f Tf" % tam, b"%.2f TL" % interlinea,
                 b"%.2f %.2f Td" % (margen, alto - margen - tam)]
        for linea in pag:
            flujo.append(b"(" + _pdf_cadena(linea) + b") Tj T*")
        flujo.append(b"ET")
        datos = b"\n".join(flujo)
        contenido = agregar(b"<< /Length %d >>\nstream\n" % len(datos) + datos + b"\nendstream")
        hijos.append(agregar(b"<< /Type /Page /Parent %d 0 R /MediaBox [0 0 %.2f %.2f] "
                             b"/Resources << /Font << /F1 %d 0 R >> >> /Contents %d 0 R >>"
                             % (paginas_obj, ancho, alto, fuente, contenido)))
    objetos[catalogo - 1] = b"<< /Type /Catalog /Pages %d 0 R >>" % paginas_obj
    objetos[paginas_obj - 1] = (b"<< /Type /Pages /Kids [" + b" ".join(b"%d 0 R" % h for h in hijos)
                                + b"] /Count %d >>" % len(hijos))
    salida = bytearray(b"%PDF-1.4\n%\xe2\xe3\xcf\xd3\n")
    posiciones = []
    for i, cuerpo in enumerate(objetos, start=1):
        posiciones.append(len(salida))
        salida += b"%d 0 obj\n" % i + cuerpo + b"\nendobj\n"
    xref = len(salida)
    salida += b"xref\n0 %d\n0000000000 65535 f \n" % (len(objetos) + 1)
    for pos in posiciones:
        salida += b"%010d 00000 n \n" % pos
    salida += b"trailer\n<< /Size %d /Root %d 0 R >>\nstartxref\n%d\n%%%%EOF\n" % (len(objetos) + 1, catalogo, xref)
    return bytes(salida)


def pdf_documento(titulo, lineas):
    """Documento A4 (factura, nota, cotización): título y líneas."""
    return pdf_texto([titulo, "=" * min(80, max(10, len(titulo)))] + list(lineas), 210.0, 297.0, 15.0, 80)


# ---------------------------------------------------------------------------------------------
# PNG con letra 5x7
# ---------------------------------------------------------------------------------------------

_LETRA = {
    "0": "01110 10001 10011 10101 11001 10001 01110", "1": "00100 01100 00100 00100 00100 00100 01110",
    "2": "01110 10001 00001 00010 00100 01000 11111", "3": "11111 00010 00100 00010 00001 10001 01110",
    "4": "00010 00110 01010 10010 11111 00010 00010", "5": "11111 10000 11110 00001 00001 10001 01110",
    "6": "00110 01000 10000 11110 10001 10001 01110", "7": "11111 00001 00010 00100 01000 01000 01000",
    "8": "01110 10001 10001 01110 10001 10001 01110", "9": "01110 10001 10001 01111 00001 00010 01100",
    "A": "01110 10001 10001 11111 10001 10001 10001", "B": "11110 10001 10001 11110 10001 10001 11110",
    "C": "01110 10001 10000 10000 10000 10001 01110", "D": "11100 10010 10001 10001 10001 10010 11100",
    "E": "11111 10000 10000 11110 10000 10000 11111", "F": "11111 10000 10000 11110 10000 10000 10000",
    "G": "01110 10001 10000 10111 10001 10001 01111", "H": "10001 10001 10001 11111 10001 10001 10001",
    "I": "01110 00100 00100 00100 00100 00100 01110", "J": "00111 00010 00010 00010 00010 10010 01100",
    "K": "10001 10010 10100 11000 10100 10010 10001", "L": "10000 10000 10000 10000 10000 10000 11111",
    "M": "10001 11011 10101 10101 10001 10001 10001", "N": "10001 10001 11001 10101 10011 10001 10001",
    "O": "01110 10001 10001 10001 10001 10001 01110", "P": "11110 10001 10001 11110 10000 10000 10000",
    "Q": "01110 10001 10001 10001 10101 10010 01101", "R": "11110 10001 10001 11110 10100 10010 10001",
    "S": "01111 10000 10000 01110 00001 00001 11110", "T": "11111 00100 00100 00100 00100 00100 00100",
    "U": "10001 10001 10001 10001 10001 10001 01110", "V": "10001 10001 10001 10001 10001 01010 00100",
    "W": "10001 10001 10001 10101 10101 10101 01010", "X": "10001 10001 01010 00100 01010 10001 10001",
    "Y": "10001 10001 10001 01010 00100 00100 00100", "Z": "11111 00001 00010 00100 01000 10000 11111",
    "Ñ": "01010 00000 10001 11001 10101 10011 10001", " ": "00000 00000 00000 00000 00000 00000 00000",
    ".": "00000 00000 00000 00000 00000 01100 01100", ",": "00000 00000 00000 00000 01100 00100 01000",
    ":": "00000 01100 01100 00000 01100 01100 00000", ";": "00000 01100 01100 00000 01100 00100 01000",
    "-": "00000 00000 00000 11111 00000 00000 00000", "_": "00000 00000 00000 00000 00000 00000 11111",
    "/": "00000 00001 00010 00100 01000 10000 00000", "$": "00100 01111 10100 01110 00101 11110 00100",
    "#": "01010 01010 11111 01010 11111 01010 01010", "%": "11000 11001 00010 00100 01000 10011 00011",
    "(": "00010 00100 01000 01000 01000 00100 00010", ")": "01000 00100 00010 00010 00010 00100 01000",
    "+": "00000 00100 00100 11111 00100 00100 00000", "*": "00000 00100 10101 01110 10101 00100 00000",
    "=": "00000 00000 11111 00000 11111 00000 00000", "'": "00100 00100 01000 00000 00000 00000 00000",
    '"': "01010 01010 00000 00000 00000 00000 00000", "!": "00100 00100 00100 00100 00100 00000 00100",
    "?": "01110 10001 00001 00010 00100 00000 00100", "°": "01100 10010 10010 01100 00000 00000 00000",
    "&": "01100 10010 10100 01000 10101 10010 01101", "@": "01110 10001 00001 01101 10101 10101 01110",
    "<": "00010 00100 01000 10000 01000 00100 00010", ">": "01000 00100 00010 00001 00010 00100 01000",
    "[": "01110 01000 01000 01000 01000 01000 01110", "]": "01110 00010 00010 00010 00010 00010 01110",
    "|": "00100 00100 00100 00100 00100 00100 00100",
}
_DESCONOCIDA = "11111 10001 10001 10001 10001 10001 11111"


def _glifo(c):
    if c in ("ñ", "Ñ"):
        return _LETRA["Ñ"]
    if c == "º":
        c = "°"
    elif c in "—–‐":
        c = "-"
    base = unicodedata.normalize("NFD", c)[0].upper() if c.strip() else " "
    return _LETRA.get(base) or _LETRA.get(c) or _DESCONOCIDA


def png_texto(lineas, ancho_px, escala=2, margen_px=16):
    """PNG en escala de grises: las líneas en negro sobre blanco con la letra 5x7."""
    celda_x, celda_y = 6 * escala, 9 * escala
    alto_px = 2 * margen_px + celda_y * max(1, len(lineas))
    filas = [bytearray(b"\xff" * ancho_px) for _ in range(alto_px)]
    for n, linea in enumerate(lineas):
        y0 = margen_px + n * celda_y
        for k, c in enumerate(linea):
            x0 = margen_px + k * celda_x
            if x0 + 5 * escala > ancho_px:
                break
            for fy, fila in enumerate(_glifo(c).split()):
                for fx, bit in enumerate(fila):
                    if bit == "1":
                        for dy in range(escala):
                            linea_px = filas[y0 + fy * escala + dy]
                            for dx in range(escala):
                                linea_px[x0 + fx * escala + dx] = 0
    crudo = b"".join(b"\x00" + bytes(f) for f in filas)

    def trozo(tipo, datos):
        return struct.pack(">I", len(datos)) + tipo + datos + struct.pack(">I", zlib.crc32(tipo + datos) & 0xffffffff)

    return (b"\x89PNG\r\n\x1a\n" + trozo(b"IHDR", struct.pack(">IIBBBBB", ancho_px, alto_px, 8, 0, 0, 0, 0))
            + trozo(b"IDAT", zlib.compress(crudo, 9)) + trozo(b"IEND", b"")), alto_px


def dibujar_para_imprimir(html_texto, ancho_mm):
    """Lo que hace imprimir/render: el HTML a texto, en PDF del ancho del papel y PNG de control
    (8 puntos por milímetro, como una térmica de 203 ppp). Devuelve pdf, png, ancho y alto en mm."""
    ancho_mm = float(ancho_mm) if ancho_mm and float(ancho_mm) > 10 else 80.0
    ancho_px = int(round(ancho_mm * 8))
    escala = 2 if ancho_px >= 400 else 1
    margen_px = 16
    columnas = max(8, (ancho_px - 2 * margen_px) // (6 * escala))
    lineas = html_a_lineas(html_texto, columnas)
    png, alto_px = png_texto(lineas, ancho_px, escala, margen_px)
    alto_mm = round(alto_px / 8.0, 1)
    pdf = pdf_texto(lineas, ancho_mm, alto_mm, margen_px / 8.0, columnas, una_pagina=True)
    return pdf, png, ancho_mm, alto_mm
