#!/usr/bin/env python3
"""Stand-in del PUENTE SII LOCAL (hosts.md §7; SiiBridge*, PuenteSiiLocal): http://127.0.0.1:37124/,
el puerto y la cabecera X-GESCOM-TOKEN que el código ya trae fijos (SiiBridge.Puerto, TokenLocal;
el token se puede cambiar con SII_BRIDGE_TOKEN, como el puente de verdad).

Hace el trabajo del puente contra un SII propio guardado en <datos>/puente_sii.json: folios correlativos
por empresa y tipo, documentos emitidos, receptores conocidos, llavero y sesión. Rutas (respuestas {data:…}
o {message, code} como las lee SiiBridge):
  GET  health                      version, ocupado, navegador{instalando, pct, pieza, tamano}
  GET  auth/status, auth/whoami    sesión (authenticated, rut); 401 NOT_AUTHENTICATED sin sesión
  POST auth/guardar-llavero {emisor, claveSii}, auth/login-llavero {emisor?}  (SIN_LLAVERO si no hay clave)
  POST boleta/preparar, GET boleta/estado, boleta/progreso, boleta/emitida?referencia=, boleta/cuidado,
  POST boleta/revisar, POST boleta/emitir {referencia, empresa, monto, tipoDte 39/41, medioPago 1–5,
       sucursal, detalle, ensayo, …} -> folio siguiente; la misma referencia devuelve la misma boleta (repetida)
  POST imprimir/render {html, anchoMm, soloPng} -> pdfBase64, pngBase64, anchoMm, altoMm (se guardan en
       <datos>/puente-impresiones/)
  GET  dte/empresas, dte/sucursales, dte/receptor; POST dte/receptor/calentar
  POST dte/llenar-factura -> emisionId; GET/DELETE dte/emision/{id} (esperando → emitida con folio, o cancelada)
  POST dte/nota-desde-documento, dte/nota-boleta, dte/nota-de-boleta, dte/documento-emitido
  GET  dte/representacion, rcv/todo?periodo=&venta=&rut=, recibidos/documentos, recibidos/documento
La firma de una factura o nota la hace la persona en el SII: con SII_STUB_FIRMA=auto (por omisión) queda
firmada en la primera consulta (o al tiro si el pedido trae cerrar/autoFirmar); con SII_STUB_FIRMA=manual
espera un POST /stub/firmar {emisionId}.
Configuración: SII_STUB_EMPRESAS="76123456-0=Mi Empresa SpA@Casa Matriz,Local 2;…" (empresas que la persona
puede facturar; sin ninguna, toda empresa con RUT válido), SII_STUB_CLAVES="rut=clave;…" (si se da, la clave
se compara), SII_STUB_VERSION (0.9.1), SII_STUB_FOLIO_INICIAL (1), SII_STUB_SESION_MINUTOS (240).
Control sin token: POST /stub/empresas, /stub/recibido (factura de proveedor), /stub/firmar, /stub/cerrar-sesion;
GET /stub/estado. Puerto 37124 (--puerto).
"""
import base64
import hashlib
import os
import re
import secrets
import threading
import time

from comun import (Estado, Manejador, Respuesta, ahora, anotar, carpeta_datos, dibujar_para_imprimir, hoy,
                   pdf_documento, pdf_texto, rut_limpio, rut_valido, servir)

NOMBRES = {33: "Factura Electrónica", 34: "Factura Exenta Electrónica", 39: "Boleta Electrónica",
           41: "Boleta Exenta Electrónica", 56: "Nota de Débito Electrónica", 61: "Nota de Crédito Electrónica"}
MEDIOS = {1: "Efectivo", 2: "Tarjeta de débito o crédito", 3: "Transferencia", 4: "Cheque", 5: "Otro"}
SIN_DATOS = "66666666-6"


def _inicial():
    return {"llavero": {}, "ultimo_llavero": "", "sesion": None, "eboleta": {"abierta": False, "empresa": ""},
            "empresas": {}, "contribuyentes": {}, "folios": {}, "documentos": [], "emisiones": {},
            "recibidos": [], "progreso": {}, "cuidado": {"estado": "sin_revisar", "detalle": "", "cuando": ""}}


def _pesos(n):
    return "{:,.0f}".format(n).replace(",", ".")


def _dmy(iso):
    a, m, d = iso.split("-")
    return "%s-%s-%s" % (d, m, a)


class Puente(Manejador):
    nombre = "puente-sii"
    estado = None
    token = "gescom-sii-bridge-token"
    ocupado = 0
    cerrojo_ocupado = threading.Lock()

    @classmethod
    def configurar(cls, args):
        cls.token = os.environ.get("SII_BRIDGE_TOKEN") or cls.token
        cls.version = os.environ.get("SII_STUB_VERSION") or "0.9.1"
        cls.firma = (os.environ.get("SII_STUB_FIRMA") or "auto").lower()
        cls.folio_inicial = int(os.environ.get("SII_STUB_FOLIO_INICIAL") or 1)
        cls.minutos_sesion = float(os.environ.get("SII_STUB_SESION_MINUTOS") or 240)
        cls.claves = {}
        for par in (os.environ.get("SII_STUB_CLAVES") or "").split(";"):
            if "=" in par:
                rut, clave = par.split("=", 1)
                cls.claves[rut_limpio(rut)] = clave
        cls.estado = Estado("puente_sii", _inicial)
        with cls.estado.cerrojo:
            for par in (os.environ.get("SII_STUB_EMPRESAS") or "").split(";"):
                if "=" in par:
                    rut, resto = par.split("=", 1)
                    razon, _, sucs = resto.partition("@")
                    cls.alta_empresa(rut, razon.strip(), [s.strip() for s in sucs.split(",") if s.strip()])
            cls.estado.guardar()

    @classmethod
    def alta_empresa(cls, rut, razon, sucursales):
        r = rut_limpio(rut)
        if not rut_valido(r):
            raise Respuesta(400, {"message": "RUT de empresa inválido: %s" % rut})
        cls.estado["empresas"][r] = {"rut": r, "razonSocial": razon or ("Empresa " + r),
                                     "sucursales": sucursales or ["Casa Matriz"]}
        cls.estado["contribuyentes"].setdefault(r, {"rut": r, "razonSocial": razon or ("Empresa " + r),
                                                    "giros": [], "direcciones": []})
        return cls.estado["empresas"][r]

    # -- ayuda ---------------------------------------------------------------------------------

    def sesion(self):
        s = self.estado["sesion"]
        if s and s["hasta"] > time.time():
            return s
        return None

    def exigir_sesion(self, code="NOT_AUTHENTICATED"):
        s = self.sesion()
        if s is None:
            raise Respuesta(401, {"message": "No hay una sesión del SII abierta en el puente (NOT_AUTHENTICATED).",
                                  "code": code})
        return s

    def empresa(self, rut):
        """La empresa, si la persona de la sesión puede emitir por ella."""
        r = rut_limpio(rut)
        if r in self.estado["empresas"]:
            return self.estado["empresas"][r]
        if not self.estado["empresas"] and rut_valido(r):
            # Sin empresas configuradas: toda empresa con RUT válido, y queda en la lista de dte/empresas.
            c = self.estado["contribuyentes"].setdefault(r, {"rut": r, "razonSocial": "Empresa " + r, "giros": [],
                                                             "direcciones": []})
            c["propia"] = True
            return {"rut": r, "razonSocial": c["razonSocial"], "sucursales": ["Casa Matriz"]}
        if not rut_valido(r):
            raise Respuesta(400, {"message": "El RUT de empresa %s no es válido." % (rut or "(vacío)"), "code": "RUT_INVALIDO"})
        disponibles = ", ".join(sorted(self.estado["empresas"]))
        raise Respuesta(403, {"message": "%s no está en tus empresas del Portal MIPYME. Empresas disponibles: %s"
                                         % (r or rut, disponibles or "ninguna"), "code": "NO_AUTORIZADA"})

    @staticmethod
    def sucursal(emp, pedida):
        p = (pedida or "").strip().upper()
        for s in emp["sucursales"]:
            if p and (p in s.upper() or s.upper() in p):
                return s, True
        return emp["sucursales"][0], not p

    def folio(self, empresa, tipo):
        clave = "%s|%d" % (empresa, tipo)
        n = self.estado["folios"].get(clave, self.folio_inicial - 1) + 1
        self.estado["folios"][clave] = n
        return n

    def doc(self, empresa, tipo, folio):
        for d in self.estado["documentos"]:
            if d["empresa"] == empresa and (tipo is None or d["tipo"] == tipo) and str(d["folio"]) == str(folio):
                return d
        return None

    def razon(self, rut):
        c = self.estado["contribuyentes"].get(rut_limpio(rut))
        return c["razonSocial"] if c else ""

    def pdf_doc(self, d):
        if d["tipo"] in (39, 41):
            lineas = [self.razon(d["empresa"]) or d["empresa"], "RUT " + d["empresa"], NOMBRES[d["tipo"]],
                      "N° %s" % d["folio"], "Fecha " + d["fecha"], "Sucursal " + d.get("sucursal", ""), "-" * 32]
            if d.get("detalle"):
                lineas.append(d["detalle"])
            lineas += ["Total $ " + _pesos(d["total"]), "Pago: " + d.get("medioPago", ""), "-" * 32,
                       "Timbre del puente de pruebas", "(sin valor tributario)"]
            return pdf_texto(lineas, 80.0, None, 4.0, 34)
        lineas = ["Emisor: %s  RUT %s" % (self.razon(d["empresa"]), d["empresa"]),
                  "Receptor: %s  RUT %s" % (d["receptor"].get("razonSocial", ""), d["receptor"].get("rut", "")),
                  "Fecha: " + d["fecha"], ""]
        for i in d.get("items") or []:
            lineas.append("%-10s %-34s %8g x %12s" % (str(i.get("codigo") or "")[:10], str(i.get("nombre") or "")[:34],
                                                     float(i.get("cantidad") or 0), _pesos(float(i.get("precioUnitario") or 0))))
        for r in d.get("referencias") or []:
            lineas.append("Referencia: %s N° %s %s %s" % (r.get("tipo", ""), r.get("folio", ""), r.get("fecha", ""),
                                                           r.get("razon", "")))
        lineas += ["", "Neto $ " + _pesos(d["neto"]), "Exento $ " + _pesos(d["exento"]), "IVA $ " + _pesos(d["iva"]),
                   "Total $ " + _pesos(d["total"]), "", "Timbre del puente de pruebas (sin valor tributario)"]
        return pdf_documento("%s N° %s" % (NOMBRES.get(d["tipo"], "Documento"), d["folio"]), lineas)

    def representacion(self, d):
        return {"documento": {"tipo": NOMBRES.get(d["tipo"], str(d["tipo"])).upper(), "folio": str(d["folio"]),
                              "fecha": d["fecha"]},
                "receptor": d.get("receptor") or {},
                "totales": {"neto": d["neto"], "iva": d["iva"], "exento": d["exento"], "total": d["total"]},
                "referencias": d.get("referencias") or []}

    def registrar(self, empresa, tipo, fecha, receptor, neto, iva, exento, items, referencias, **extra):
        d = {"empresa": empresa, "tipo": tipo, "folio": self.folio(empresa, tipo), "fecha": fecha,
             "receptor": receptor, "neto": neto, "iva": iva, "exento": exento, "total": neto + iva + exento,
             "items": items, "referencias": referencias, "creado": ahora()}
        d.update(extra)
        self.estado["documentos"].append(d)
        return d

    # -- emisiones de facturas y notas ---------------------------------------------------------

    def nueva_emision(self, datos, cerrar):
        eid = secrets.token_hex(8)
        datos.update({"id": eid, "estado": "esperando", "creada": time.time(), "folio": "", "ultimoError": ""})
        self.estado["emisiones"][eid] = datos
        if cerrar:
            self.firmar(datos)
        return datos

    def firmar(self, e):
        if e["estado"] != "esperando":
            return
        d = self.registrar(e["empresa"], e["tipoDte"], e["fecha"], e["receptor"], e["neto"], e["iva"], e["exento"],
                           e["items"], e["referencias"], sucursal=e.get("sucursal", ""))
        e["estado"], e["folio"], e["firmada"] = "emitida", str(d["folio"]), ahora()

    def ver_emision(self, e):
        if e["estado"] == "esperando":
            if time.time() - e["creada"] > 45 * 60:
                e["estado"], e["ultimoError"] = "vencida", "Nadie firmó el documento en 45 minutos."
            elif self.firma == "auto":
                self.firmar(e)
        data = {"estado": e["estado"], "folio": e["folio"], "monto": e["neto"] + e["iva"] + e["exento"],
                "ultimoError": e["ultimoError"], "avisoSii": ""}
        if e["estado"] == "emitida":
            d = self.doc(e["empresa"], e["tipoDte"], e["folio"])
            data["pdfBase64"] = base64.b64encode(self.pdf_doc(d)).decode()
            data["representacion"] = self.representacion(d)
        return data

    # -- rutas ---------------------------------------------------------------------------------

    def atender(self, metodo):
        r = self.ruta.strip("/")
        if r.startswith("stub/"):
            with self.estado.cerrojo:
                res = self.control(metodo, r)
                self.estado.guardar()
            raise Respuesta(200, res)
        if self.headers.get("X-GESCOM-TOKEN") != self.token:
            raise Respuesta(403, {"message": "Token del puente inválido.", "code": "TOKEN_INVALIDO"})
        if r == "health":
            raise Respuesta(200, {"version": self.version, "ocupado": self.ocupado > 0, "sesion": self.sesion() is not None,
                                  "navegador": {"instalando": False, "pct": 100, "pieza": "", "tamano": ""}})
        d = self.cuerpo() if metodo in ("POST", "PUT") else {}
        with self.cerrojo_ocupado:
            Puente.ocupado += 1
        try:
            with self.estado.cerrojo:
                data = self.ruta_sii(metodo, r, d)
                self.estado.guardar()
        finally:
            with self.cerrojo_ocupado:
                Puente.ocupado -= 1
        raise Respuesta(200, {"data": data})

    def ruta_sii(self, metodo, r, d):
        q = self.consulta
        # ---- sesión
        if r == "auth/status":
            s = self.sesion()
            return {"authenticated": s is not None, "rut": s["rut"] if s else ""}
        if r == "auth/whoami":
            return {"rut": self.exigir_sesion()["rut"]}
        if r == "auth/guardar-llavero" and metodo == "POST":
            rut, clave = rut_limpio(d.get("emisor")), str(d.get("claveSii") or "")
            if not rut_valido(rut):
                raise Respuesta(400, {"message": "El RUT de la persona autorizada no es válido."})
            if len(clave) < 4:
                raise Respuesta(400, {"message": "La Clave Tributaria es muy corta."})
            sal = secrets.token_hex(8)
            self.estado["llavero"][rut] = {"sal": sal, "hash": hashlib.sha256((sal + clave).encode()).hexdigest(),
                                           "guardada": ahora()}
            self.estado["ultimo_llavero"] = rut
            return {"guardado": True, "emisor": rut}
        if r == "auth/login-llavero" and metodo == "POST":
            rut = rut_limpio(d.get("emisor")) or self.estado["ultimo_llavero"]
            guardada = self.estado["llavero"].get(rut)
            if not guardada:
                raise Respuesta(400, {"message": "SIN_LLAVERO: la Clave Tributaria no está guardada en este equipo.",
                                      "code": "SIN_LLAVERO"})
            if rut in self.claves and hashlib.sha256((guardada["sal"] + self.claves[rut]).encode()).hexdigest() != guardada["hash"]:
                raise Respuesta(400, {"message": "El SII rechazó la Clave Tributaria de %s." % rut, "code": "CLAVE_INVALIDA"})
            self.estado["sesion"] = {"rut": rut, "desde": time.time(), "hasta": time.time() + self.minutos_sesion * 60}
            return {"authenticated": True, "rut": rut}
        # ---- e-Boleta
        if r == "boleta/preparar" and metodo == "POST":
            self.exigir_sesion("EBOLETA_SIN_SESION")
            e = self.estado["eboleta"]
            if len(self.estado["empresas"]) == 1:
                e["empresa"] = next(iter(self.estado["empresas"]))
            e["abierta"] = True
            return self.estado_boleta()
        if r == "boleta/estado":
            return self.estado_boleta()
        if r == "boleta/progreso":
            return self.estado["progreso"]
        if r == "boleta/emitida":
            for doc in self.estado["documentos"]:
                if doc.get("referencia") and doc["referencia"] == q.get("referencia"):
                    return {"estado": "emitida", "folio": str(doc["folio"]), "tipoDte": doc["tipo"], "monto": doc["total"],
                            "pdfUrl": "", "sucursal": doc.get("sucursal", ""), "medioPago": doc.get("medioPago", "")}
            return {"estado": "no_emitida", "folio": ""}
        if r in ("boleta/cuidado", "boleta/revisar"):
            if r == "boleta/revisar":
                s = self.sesion()
                self.estado["cuidado"] = {"estado": "ok" if s else "sin_sesion", "cuando": ahora(),
                                          "detalle": "Sesión de %s abierta; e-Boleta %s." % (
                                              s["rut"], "abierta" if self.estado["eboleta"]["abierta"] else "por abrir")
                                          if s else "No hay sesión del SII en este equipo."}
            return self.estado["cuidado"]
        if r == "boleta/emitir" and metodo == "POST":
            return self.emitir_boleta(d)
        # ---- impresión
        if r == "imprimir/render" and metodo == "POST":
            pdf, png, ancho, alto = dibujar_para_imprimir(str(d.get("html") or ""), d.get("anchoMm") or 80)
            carpeta = os.path.join(carpeta_datos(), "puente-impresiones")
            os.makedirs(carpeta, exist_ok=True)
            base = os.path.join(carpeta, time.strftime("%Y%m%d-%H%M%S-") + secrets.token_hex(2))
            for ext, datos in ((".html", str(d.get("html") or "").encode("utf-8")), (".pdf", pdf), (".png", png)):
                with open(base + ext, "wb") as f:
                    f.write(datos)
            return {"pdfBase64": "" if d.get("soloPng") else base64.b64encode(pdf).decode(),
                    "pngBase64": base64.b64encode(png).decode(), "anchoMm": ancho, "altoMm": alto}
        # ---- DTE
        if r == "dte/empresas":
            self.exigir_sesion()
            if self.estado["empresas"]:
                return [{"rut": e["rut"], "razonSocial": e["razonSocial"]} for e in self.estado["empresas"].values()]
            return [{"rut": c["rut"], "razonSocial": c["razonSocial"]} for c in self.estado["contribuyentes"].values()
                    if c.get("propia")]
        if r == "dte/sucursales":
            self.exigir_sesion()
            return self.empresa(q.get("empresa"))["sucursales"]
        if r == "dte/receptor":
            self.exigir_sesion()
            self.empresa(q.get("empresa"))
            rut = rut_limpio(q.get("rut"))
            if not rut_valido(rut):
                raise Respuesta(400, {"message": "El RUT %s no es válido." % q.get("rut")})
            c = self.estado["contribuyentes"].get(rut)
            if not c:
                raise Respuesta(404, {"message": "El SII no tiene datos del RUT %s." % rut})
            return c
        if r == "dte/receptor/calentar" and metodo == "POST":
            self.exigir_sesion()
            return {"listo": True}
        if r == "dte/llenar-factura" and metodo == "POST":
            return self.llenar_factura(d)
        if r.startswith("dte/emision/"):
            e = self.estado["emisiones"].get(r.split("/", 2)[2])
            if e is None:
                raise Respuesta(404, {"message": "No existe esa emisión."})
            if metodo == "DELETE":
                if e["estado"] == "emitida":
                    raise Respuesta(409, {"message": "Ese documento ya se emitió con folio %s." % e["folio"]})
                e["estado"] = "cancelada"
                return {"estado": "cancelada"}
            return self.ver_emision(e)
        if r == "dte/nota-desde-documento" and metodo == "POST":
            return self.nota_desde_documento(d)
        if r == "dte/nota-boleta" and metodo == "POST":
            return self.nota_boleta(d)
        if r == "dte/nota-de-boleta" and metodo == "POST":
            self.exigir_sesion()
            emp = self.empresa(d.get("empresa"))["rut"]
            excluir = {str(x).lstrip("0") for x in d.get("excluir") or []}
            for doc in self.estado["documentos"]:
                if (doc["empresa"] == emp and doc["tipo"] == 61 and str(doc["folio"]) not in excluir
                        and any(str(x.get("folio")).lstrip("0") == str(d.get("boleta") or "").lstrip("0")
                                and str(x.get("tipo")) in ("39", "41") for x in doc["referencias"])):
                    return {"encontrada": True, "folio": str(doc["folio"]), "monto": doc["total"],
                            "pdfBase64": base64.b64encode(self.pdf_doc(doc)).decode(),
                            "representacion": self.representacion(doc)}
            return {"encontrada": False}
        if r == "dte/documento-emitido" and metodo == "POST":
            self.exigir_sesion()
            emp = self.empresa(d.get("empresa"))["rut"]
            if not self.doc(emp, int(d.get("tipoDte") or 0), d.get("folio")):
                raise Respuesta(404, {"message": "El SII no encuentra ese documento."})
            return {"abierto": True}
        if r == "dte/representacion":
            self.exigir_sesion()
            emp = self.empresa(q.get("empresa"))["rut"]
            tipo = int(q["tipoDte"]) if q.get("tipoDte") else None
            doc = self.doc(emp, tipo, q.get("folio")) if tipo else (
                self.doc(emp, 33, q.get("folio")) or self.doc(emp, None, q.get("folio")))
            if not doc:
                raise Respuesta(404, {"message": "El SII no tiene el documento N° %s de %s." % (q.get("folio"), emp)})
            return dict(self.representacion(doc), pdfBase64=base64.b64encode(self.pdf_doc(doc)).decode())
        # ---- registros
        if r == "rcv/todo":
            return self.rcv(q)
        if r == "recibidos/documentos":
            self.exigir_sesion()
            emp = self.empresa(q.get("empresa"))["rut"]
            pagina = max(1, int(q.get("pagina") or 1))
            lista = self.recibidos(emp)[(pagina - 1) * 20:pagina * 20]
            return [{"codigo": x["codigo"], "rutEmisor": x["rutEmisor"], "razonSocial": x["razonSocial"],
                     "tipo": NOMBRES.get(x["tipo"], str(x["tipo"])), "folio": str(x["folio"]), "fecha": _dmy(x["fecha"]),
                     "monto": x["total"]} for x in lista]
        if r == "recibidos/documento":
            self.exigir_sesion()
            emp = self.empresa(q.get("empresa"))["rut"]
            x = next((x for x in self.recibidos(emp) if x["codigo"] == q.get("codigo")), None)
            if x is None:
                raise Respuesta(404, {"message": "No existe ese documento recibido."})
            return {"codigo": x["codigo"], "razonSocialEmisor": x["razonSocial"], "giroEmisor": x.get("giro", ""),
                    "neto": x["neto"], "exento": x["exento"], "iva": x["iva"], "total": x["total"],
                    "detalle": [{"codigo": str(i.get("codigo") or ""), "descripcion": str(i.get("nombre") or ""),
                                 "cantidad": "%g" % float(i.get("cantidad") or 0),
                                 "precio": "%g" % float(i.get("precioUnitario") or 0),
                                 "valor": "%g" % round(float(i.get("cantidad") or 0) * float(i.get("precioUnitario") or 0))}
                                for i in x.get("items") or []],
                    "referencias": [{"tipo": str(r_.get("tipo", "")), "folio": str(r_.get("folio", "")),
                                     "fecha": r_.get("fecha", ""), "motivo": r_.get("razon", "")}
                                    for r_ in x.get("referencias") or []]}
        raise Respuesta(404, {"message": "El puente no conoce la ruta %s %s." % (metodo, r), "code": "RUTA"})

    def estado_boleta(self):
        e = self.estado["eboleta"]
        s = self.sesion()
        abierta = bool(e["abierta"] and s)
        emp = self.estado["empresas"].get(e["empresa"]) or {"rut": e["empresa"], "razonSocial": self.razon(e["empresa"])}
        return {"abierta": abierta, "estado": "lista" if abierta else "cerrada",
                "emisor": {"rut": emp["rut"], "razonSocial": emp["razonSocial"]},
                "mensaje": "e-Boleta lista para emitir." if abierta else
                "e-Boleta cerrada: falta abrirla." if s else "No hay sesión del SII en este equipo."}

    def emitir_boleta(self, d):
        referencia = str(d.get("referencia") or "")
        self.estado["progreso"] = {"referencia": referencia, "paso": 1, "texto": "Revisando la sesión", "fin": False}
        s = self.sesion()
        if s is None:
            raise Respuesta(401, {"message": "La sesión de e-Boleta no está abierta en este equipo (NOT_AUTHENTICATED).",
                                  "code": "EBOLETA_SIN_SESION"})

        def rechazo(m):
            self.estado["progreso"] = {"referencia": referencia, "paso": 9, "texto": m, "fin": True}
            return Respuesta(422, {"message": m, "code": "EBOLETA_RECHAZADA"})

        emp = self.empresa(d.get("empresa"))
        try:
            tipo, monto, medio = int(d.get("tipoDte") or 0), int(round(float(d.get("monto") or 0))), int(d.get("medioPago") or 0)
        except (TypeError, ValueError):
            raise rechazo("Tipo, monto o medio de pago no son números.")
        if not referencia:
            raise rechazo("Falta la referencia de la venta.")
        if tipo not in (39, 41):
            raise rechazo("e-Boleta solo emite boletas 39 y 41.")
        if monto <= 0:
            raise rechazo("El monto de la boleta debe ser mayor que cero.")
        if medio not in MEDIOS:
            raise rechazo("Medio de pago desconocido: %s." % medio)
        sucursal, _ = self.sucursal(emp, d.get("sucursal"))
        self.estado["eboleta"].update({"abierta": True, "empresa": emp["rut"]})
        if d.get("ensayo"):
            self.estado["progreso"] = {"referencia": referencia, "paso": 3, "texto": "Ensayo: no se emitió nada", "fin": True}
            return {"estado": "ensayo", "folio": "", "tipoDte": tipo, "monto": monto, "sucursal": sucursal,
                    "medioPago": MEDIOS[medio], "repetida": False, "tiempos": "ensayo"}
        inicio = time.time()
        for doc in self.estado["documentos"]:
            if doc.get("referencia") == referencia and doc["empresa"] == emp["rut"]:
                return {"estado": "emitida", "folio": str(doc["folio"]), "tipoDte": doc["tipo"], "monto": doc["total"],
                        "pdfBase64": base64.b64encode(self.pdf_doc(doc)).decode(), "pdfUrl": "",
                        "sucursal": doc.get("sucursal", ""), "medioPago": doc.get("medioPago", ""), "repetida": True,
                        "tiempos": "ya emitida"}
        neto = monto if tipo == 41 else round(monto / 1.19)
        doc = self.registrar(emp["rut"], tipo, hoy(), {"rut": SIN_DATOS, "razonSocial": ""},
                             0 if tipo == 41 else neto, 0 if tipo == 41 else monto - neto, monto if tipo == 41 else 0,
                             [], [], referencia=referencia, sucursal=sucursal, medioPago=MEDIOS[medio],
                             detalle=str(d.get("detalle") or ""), latitud=d.get("latitud"), longitud=d.get("longitud"),
                             desdeCola=bool(d.get("desdeCola")))
        anotar("puente_sii", {"boleta": doc["folio"], "empresa": emp["rut"], "tipo": tipo, "monto": monto,
                              "referencia": referencia})
        self.estado["progreso"] = {"referencia": referencia, "paso": 5, "texto": "Boleta N° %s emitida" % doc["folio"],
                                   "fin": True}
        return {"estado": "emitida", "folio": str(doc["folio"]), "tipoDte": tipo, "monto": monto,
                "pdfBase64": base64.b64encode(self.pdf_doc(doc)).decode(), "pdfUrl": "", "sucursal": sucursal,
                "medioPago": MEDIOS[medio], "repetida": False,
                "tiempos": "emitida en %.1f s" % (time.time() - inicio)}

    def llenar_factura(self, d):
        self.exigir_sesion()
        emp = self.empresa(d.get("emisor"))
        if int(d.get("tipoDte") or 33) != 33:
            raise Respuesta(422, {"message": "Este formulario solo llena facturas 33."})
        receptor = rut_limpio(d.get("receptor"))
        if not rut_valido(receptor):
            raise Respuesta(422, {"message": "El RUT del receptor (%s) no es válido." % d.get("receptor")})
        nuevo = d.get("receptorNuevo")
        if isinstance(nuevo, dict) and nuevo.get("razonSocial"):
            c = self.estado["contribuyentes"].setdefault(receptor, {"rut": receptor, "giros": [], "direcciones": []})
            c["razonSocial"] = nuevo["razonSocial"]
            if nuevo.get("giro") and nuevo["giro"] not in c["giros"]:
                c["giros"].append(nuevo["giro"])
            if nuevo.get("direccion"):
                dire = {"direccion": nuevo["direccion"], "comuna": nuevo.get("comuna") or "", "ciudad": nuevo.get("ciudad") or ""}
                if dire not in c["direcciones"]:
                    c["direcciones"].append(dire)
        if receptor not in self.estado["contribuyentes"]:
            raise Respuesta(422, {"message": "El SII no tiene datos del receptor %s: ingresa su razón social, giro y "
                                             "dirección." % receptor})
        items = d.get("items") or []
        if not items:
            raise Respuesta(422, {"message": "La factura no tiene líneas."})
        neto = 0
        for i in items:
            if float(i.get("cantidad") or 0) <= 0 or float(i.get("precioUnitario") or 0) < 0:
                raise Respuesta(422, {"message": "La línea «%s» tiene cantidad o precio inválidos." % i.get("nombre")})
            neto += round(float(i["cantidad"]) * float(i["precioUnitario"]) * (1 - float(i.get("descuentoPct") or 0) / 100))
        sucursal, encontrada = self.sucursal(emp, d.get("sucursal"))
        cerrar = bool(d.get("cerrar"))
        e = self.nueva_emision({"tipo": "factura", "tipoDte": 33, "empresa": emp["rut"], "fecha": d.get("fecha") or hoy(),
                                "receptor": {"rut": receptor, "razonSocial": self.razon(receptor)},
                                "neto": neto, "iva": round(neto * 0.19), "exento": 0, "items": items,
                                "referencias": d.get("referencias") or [], "sucursal": sucursal,
                                "formaPago": d.get("formaPago")}, cerrar)
        res = {"emisionId": e["id"], "receptor": {"razonSocial": self.razon(receptor)}, "lineas": len(items),
               "sucursal": {"elegida": sucursal, "encontrada": encontrada}}
        if cerrar:
            res["firma"] = {"firmada": e["estado"] == "emitida", "captcha": False,
                            "mensaje": "Firmada con folio %s." % e["folio"]}
        return res

    def nota_desde_documento(self, d):
        self.exigir_sesion()
        emp = self.empresa(d.get("empresa"))["rut"]
        tipo_nota = int(d.get("tipoNota") or 0)
        if tipo_nota not in (56, 61):
            raise Respuesta(422, {"message": "Tipo de nota inválido."})
        orig = self.doc(emp, int(d.get("tipoOriginal") or 33), d.get("folio"))
        if not orig:
            raise Respuesta(404, {"message": "El SII no encuentra la factura N° %s." % d.get("folio")})
        e = self.nueva_emision({"tipo": "nota", "tipoDte": tipo_nota, "empresa": emp, "fecha": hoy(),
                                "receptor": orig["receptor"], "neto": orig["neto"], "iva": orig["iva"],
                                "exento": orig["exento"], "items": orig["items"],
                                "referencias": [{"tipo": str(orig["tipo"]), "folio": str(orig["folio"]),
                                                 "fecha": orig["fecha"],
                                                 "razon": "Anula documento" if d.get("anularTodo") else "Corrige"}]},
                               False)
        return {"emisionId": e["id"], "folio": str(orig["folio"]), "receptor": orig["receptor"].get("razonSocial", "")}

    def nota_boleta(self, d):
        self.exigir_sesion()
        emp = self.empresa(d.get("empresa"))
        tipo_boleta = 41 if int(d.get("tipoBoleta") or 39) == 41 else 39
        boleta = self.doc(emp["rut"], tipo_boleta, d.get("boleta"))
        if not boleta:
            raise Respuesta(404, {"message": "El SII no encuentra la boleta N° %s." % d.get("boleta")})
        monto = int(round(float(d.get("monto") or 0)))
        if monto <= 0 or monto > boleta["total"]:
            raise Respuesta(422, {"message": "El monto de la nota debe ser mayor que cero y no pasar el de la boleta."})
        rut = rut_limpio(d.get("receptorRut"))
        sin_datos = not rut or rut == SIN_DATOS
        es_empresa = not sin_datos and rut in self.estado["contribuyentes"]
        exento = monto if tipo_boleta == 41 else 0
        neto = 0 if exento else round(monto / 1.19)
        sucursal, _ = self.sucursal(emp, d.get("sucursal"))
        cerrar = bool(d.get("autoFirmar"))
        e = self.nueva_emision({"tipo": "nota_boleta", "tipoDte": 61, "empresa": emp["rut"], "fecha": hoy(),
                                "receptor": {"rut": SIN_DATOS if sin_datos else rut,
                                             "razonSocial": self.razon(rut) if es_empresa else ""},
                                "neto": neto, "iva": 0 if exento else monto - neto, "exento": exento, "items": [],
                                "referencias": [{"tipo": str(tipo_boleta), "folio": str(boleta["folio"]),
                                                 "fecha": boleta["fecha"], "razon": str(d.get("motivo") or "")}],
                                "sucursal": sucursal}, cerrar)
        res = {"emisionId": e["id"], "receptor": e["receptor"]["razonSocial"], "receptorEsEmpresa": es_empresa,
               "clienteSinDatos": sin_datos, "totalFormulario": monto, "cuadra": monto == e["neto"] + e["iva"] + e["exento"]}
        if cerrar:
            res["firma"] = {"firmada": e["estado"] == "emitida", "captcha": False, "mensaje": "Firmada con folio %s." % e["folio"]}
        return res

    def recibidos(self, emp):
        lista = []
        for doc in self.estado["documentos"]:
            if doc.get("receptor", {}).get("rut") == emp and doc["tipo"] in (33, 34, 56, 61):
                lista.append(dict(doc, rutEmisor=doc["empresa"], razonSocial=self.razon(doc["empresa"]),
                                  codigo="%s-%d-%s" % (doc["empresa"], doc["tipo"], doc["folio"])))
        for x in self.estado["recibidos"]:
            if x["empresa"] == emp:
                lista.append(x)
        return sorted(lista, key=lambda x: (x["fecha"], str(x["folio"])), reverse=True)

    def rcv(self, q):
        self.exigir_sesion()
        periodo = q.get("periodo") or ""
        if not re.fullmatch(r"\d{4}-(0[1-9]|1[0-2])", periodo):
            raise Respuesta(400, {"message": "El período va como AAAA-MM."})
        emp = self.empresa(q.get("rut"))["rut"]
        venta = (q.get("venta") or "").lower() == "true"
        if venta:
            docs = [dict(doc, contraparte=doc["receptor"].get("rut", ""), razon=doc["receptor"].get("razonSocial", ""))
                    for doc in self.estado["documentos"] if doc["empresa"] == emp]
        else:
            docs = [dict(x, contraparte=x["rutEmisor"], razon=x["razonSocial"]) for x in self.recibidos(emp)]
        salida = []
        for x in docs:
            if not x["fecha"].startswith(periodo):
                continue
            ref = (x.get("referencias") or [{}])[0] if x.get("referencias") else {}
            salida.append({"codigoTipoDoc": str(x["tipo"]), "folio": str(x["folio"]), "rutEmisor": x["contraparte"],
                           "razonSocial": x["razon"], "fechaEmision": x["fecha"], "montoNeto": x["neto"],
                           "montoIva": x["iva"], "montoExento": x["exento"], "montoTotal": x["total"],
                           "raw": {"detTipoDocRef": str(ref.get("tipo", "")), "detFolioDocRef": str(ref.get("folio", ""))}})
        return {"rut": emp, "periodo": periodo, "docs": salida, "rejectedTypes": [], "incomplete": False}

    # -- control -------------------------------------------------------------------------------

    def control(self, metodo, r):
        d = self.cuerpo() if metodo == "POST" else {}
        if r == "stub/empresas" and metodo == "POST":
            return {"ok": True, "empresa": self.alta_empresa(d.get("rut"), str(d.get("razonSocial") or ""),
                                                             [str(s) for s in d.get("sucursales") or []])}
        if r == "stub/recibido" and metodo == "POST":
            emp, emisor = rut_limpio(d.get("empresa")), rut_limpio(d.get("rutEmisor"))
            if not rut_valido(emp) or not rut_valido(emisor):
                raise Respuesta(400, {"message": "empresa y rutEmisor deben ser RUT válidos."})
            tipo = int(d.get("tipo") or 33)
            items = [{"codigo": i.get("codigo", ""), "nombre": i.get("descripcion") or i.get("nombre") or "",
                      "cantidad": float(i.get("cantidad") or 1), "precioUnitario": float(i.get("precio") or 0)}
                     for i in d.get("detalle") or []]
            neto = sum(round(i["cantidad"] * i["precioUnitario"]) for i in items) if items else int(d.get("neto") or 0)
            exento = int(d.get("exento") or 0)
            iva = round(neto * 0.19)
            x = {"empresa": emp, "rutEmisor": emisor, "razonSocial": str(d.get("razonSocial") or ""),
                 "giro": str(d.get("giro") or ""), "tipo": tipo, "folio": str(d.get("folio") or ""),
                 "fecha": str(d.get("fecha") or hoy()), "neto": neto, "iva": iva, "exento": exento,
                 "total": neto + iva + exento, "items": items, "referencias": d.get("referencias") or []}
            if not x["folio"]:
                raise Respuesta(400, {"message": "Falta el folio."})
            x["codigo"] = "%s-%d-%s" % (emisor, tipo, x["folio"])
            self.estado["recibidos"] = [y for y in self.estado["recibidos"] if y["codigo"] != x["codigo"] or y["empresa"] != emp]
            self.estado["recibidos"].append(x)
            self.estado["contribuyentes"].setdefault(emisor, {"rut": emisor, "razonSocial": x["razonSocial"],
                                                              "giros": [x["giro"]] if x["giro"] else [], "direcciones": []})
            return {"ok": True, "codigo": x["codigo"], "total": x["total"]}
        if r == "stub/firmar" and metodo == "POST":
            e = self.estado["emisiones"].get(str(d.get("emisionId") or ""))
            if e is None:
                raise Respuesta(404, {"message": "No existe esa emisión."})
            self.firmar(e)
            return {"ok": e["estado"] == "emitida", "estado": e["estado"], "folio": e["folio"]}
        if r == "stub/cerrar-sesion" and metodo == "POST":
            self.estado["sesion"] = None
            self.estado["eboleta"]["abierta"] = False
            return {"ok": True}
        if r == "stub/estado" and metodo == "GET":
            return {"sesion": self.sesion(), "empresas": self.estado["empresas"], "folios": self.estado["folios"],
                    "documentos": [{k: v for k, v in doc.items() if k != "items"} for doc in self.estado["documentos"]],
                    "emisiones": [{k: e[k] for k in ("id", "tipo", "tipoDte", "estado", "folio", "empresa")}
                                  for e in self.estado["emisiones"].values()],
                    "recibidos": len(self.estado["recibidos"])}
        raise Respuesta(404, {"message": "No existe " + r})


if __name__ == "__main__":
    servir(Puente, 37124, "Stand-in del puente SII local.")
