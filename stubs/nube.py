#!/usr/bin/env python3
"""Stand-in de la NUBE DE LA EMPRESA (hosts.md §4, §5, §6 y §9): nube.php, solicitudes.php y
prefacturacion.php en una misma carpeta, como los ve NubeService.Api (variable GESCOM_URL_NUBE).

nube.php?a=<acción>  (POST JSON {token, esquema, app, …}; NubeService.Llamar)
  enrolar        {codigo, clave_empresa, nombre_equipo, rut} -> token (64 hex), empresa, codigo, filas, tiene_datos
  saludo         -> empresa, equipo, version, version_vista, filas
  subir          {paquetes[]} -> aceptados[uuid], fusiones[], rechazados[{uuid, motivo}]   (guarda cada fila)
  bajar          {cursor} -> filas[], cursor, quedan, rebobinar   (entrega a cada equipo lo que subieron los otros)
  traer          {uuids[]} -> filas[]
  inventario     -> vivos{tabla:[uuid]}, vivos_act{tabla:[act]}, bajas{tabla:[uuid]}
  fotos          -> fotos[{uuid, act, peso, op}]   (tabla productos_imagenes)
  diagnostico    -> se guarda (los últimos 50 por empresa)
  vista_previa_tienda {contenido} -> vista_previa (32 hex; se ve en GET /nuevatienda/?vista_previa=…)
  ia_emparejar / ia_conciliar -> r{…} por coincidencia de códigos y palabras (no hay IA aquí), costo_usd 0
  ia_leer_factura -> doc{…} leído de un DTE en XML que venga en «texto»; una imagen se rechaza
  buzon_ver / buzon_guardar / buzon_quitar / buzon_tomar / buzon_listo: la casilla de la empresa; los
      archivos que se dejen en <datos>/nube-buzon/<CODIGO>/ llegan como correo
  La cola SII a distancia viaja como filas de sii_encargos / sii_puentes: la nube arbitra la toma de un
  encargo (solo uno de los equipos que lo marcan «tomado» queda aceptado; al otro se le rechaza).
  Errores: 401 token desconocido o desvinculado; 426 {error:"app_antigua", minima} si la app es más vieja
  que GESCOM_STUB_NUBE_VERSION_MINIMA; 413 «demasiado grande» sobre 7,5 MB.
solicitudes.php?a=<acción>  (POST {token, usuario, …}; SolicitudesWebService)
  estado, contador, lista, detalle, guardar, aprobar, enviar, responder, borrar, buscar_producto, html,
  adjunto, pdf. Las solicitudes llegan por la acción pública «nueva» {empresa:<código>, …} (el formulario
  web) y las respuestas de los clientes por «respuesta_cliente». Los correos que «salen» quedan en
  <datos>/nube-correo/ como .eml.
prefacturacion.php?a=<acción>  (POST {token, …}; PrefacturacionServicios)
  consola {desde, hasta} -> [cobros por contrato y período], marcar, pago, impago, guardar_pago, quitar_pago;
  «contrato» (para el que prueba) da de alta un contrato de servicio de la empresa.
Control para quien prueba (sin token): POST /stub/empresa {codigo, nombre, rut}, POST /stub/desvincular
{token}, GET /stub/estado. GET /generate_204 responde 204 (prueba de internet de Red, GESCOM_URL_INTERNET).
Empresas iniciales: GESCOM_STUB_NUBE_EMPRESAS="K7PQM3XR=Empresa de prueba;…". Puerto 37123 (--puerto).
"""
import base64
import email.message
import email.utils
import html
import mimetypes
import os
import re
import secrets
import time
import urllib.parse
import xml.etree.ElementTree as ET

from comun import (Estado, Manejador, Respuesta, ahora, carpeta_datos, hoy, pdf_documento, rut_limpio,
                   rut_valido, servir)

TOPE_BYTES = 7500000
POR_BAJADA = 500


def normalizar_codigo(c):
    return "".join(ch for ch in str(c or "") if ch.isalnum()).upper()


def _snake(k):
    return re.sub(r"(?<=[a-z0-9])([A-Z])", r"_\1", k).lower()


def normalizar_paquete(p):
    """Acepta el paquete con nombres PascalCase o snake_case y lo guarda en snake_case
    (tabla, uuid, operacion, actualizado_en, datos, enlaces, detalles)."""
    q = {_snake(k): v for k, v in p.items()}
    det = q.get("detalles")
    if isinstance(det, dict):
        q["detalles"] = {t: [{_snake(k): v for k, v in f.items()} if isinstance(f, dict) else f for f in filas]
                         if isinstance(filas, list) else filas for t, filas in det.items()}
    q["operacion"] = q.get("operacion") or "cambio"
    q["actualizado_en"] = q.get("actualizado_en") or ""
    return q


def version_tupla(v):
    try:
        return tuple(int(x) for x in str(v).strip().split("."))
    except ValueError:
        return None


def palabras(t):
    return {w for w in re.findall(r"[a-z0-9ñ]+", (t or "").lower()) if len(w) >= 3}


def _inicial():
    return {"empresas": {}, "equipos": {}, "filas": {}, "seq": {}, "diagnosticos": {}, "vistas": {},
            "buzon": {}, "solicitudes": {}, "prefacturacion": {}}


class Nube(Manejador):
    nombre = "nube"
    estado = None

    @classmethod
    def configurar(cls, args):
        cls.estado = Estado("nube", _inicial)
        with cls.estado.cerrojo:
            for par in (os.environ.get("GESCOM_STUB_NUBE_EMPRESAS") or "").split(";"):
                if "=" in par:
                    codigo, nombre = par.split("=", 1)
                    cls.alta_empresa(normalizar_codigo(codigo), nombre.strip(), "")
            cls.estado.guardar()

    @classmethod
    def alta_empresa(cls, codigo, nombre, rut):
        if len(codigo) != 8:
            raise Respuesta(400, {"error": "El código de instalación tiene 8 letras y números."})
        e = cls.estado["empresas"].setdefault(codigo, {"codigo": codigo, "nombre": nombre or codigo,
                                                        "rut": "", "creada": ahora(), "habilitada_solicitudes": True})
        if nombre:
            e["nombre"] = nombre
        if rut:
            e["rut"] = rut_limpio(rut)
        cls.estado["filas"].setdefault(codigo, {})
        cls.estado["seq"].setdefault(codigo, 0)
        return e

    # -- ayuda ----------------------------------------------------------------------------------

    def equipo(self, d):
        token = str(d.get("token") or "")
        eq = self.estado["equipos"].get(token)
        if eq is None or eq.get("revocado"):
            raise Respuesta(401, {"error": "Este equipo no está autorizado en la empresa."})
        minima = os.environ.get("GESCOM_STUB_NUBE_VERSION_MINIMA", "")
        if minima and d.get("app") is not None:
            app, mini = version_tupla(d.get("app")), version_tupla(minima)
            if app is not None and mini is not None and app < mini:
                raise Respuesta(426, {"error": "app_antigua", "minima": minima})
        eq["visto"] = ahora()
        return token, eq, eq["empresa"]

    def vivas(self, empresa, tabla=None):
        for u, f in self.estado["filas"][empresa].items():
            if f["paquete"].get("operacion") != "baja" and (tabla is None or f["paquete"].get("tabla") == tabla):
                yield u, f["paquete"]

    def siguiente(self, empresa):
        self.estado["seq"][empresa] += 1
        return self.estado["seq"][empresa]

    # -- rutas ----------------------------------------------------------------------------------

    def atender(self, metodo):
        r = self.ruta
        if r == "/generate_204":
            self.bytes(204, b"", "text/plain")
            return
        if r.startswith("/stub/"):
            return self.control(metodo, r)
        if r.rstrip("/").endswith("/nuevatienda") and "vista_previa" in self.consulta:
            return self.vista_previa_html(self.consulta["vista_previa"])
        if metodo != "POST":
            raise Respuesta(405, {"error": "Solo POST."})
        accion = self.consulta.get("a", "")
        d = self.cuerpo()
        with self.estado.cerrojo:
            if r.endswith("/nube.php"):
                resultado = self.nube(accion, d)
            elif r.endswith("/solicitudes.php"):
                resultado = self.solicitudes(accion, d)
            elif r.endswith("/prefacturacion.php"):
                resultado = self.prefacturacion(accion, d)
            else:
                raise Respuesta(404, {"error": "No existe " + r})
            self.estado.guardar()
        if isinstance(resultado, tuple):  # binario: (datos, tipo, nombre)
            datos, tipo, nombre = resultado
            self.bytes(200, datos, tipo, {"X-Nombre-Archivo": urllib.parse.quote(nombre)})
            return
        raise Respuesta(200, resultado)

    # ================================================================ nube.php

    def nube(self, accion, d):
        if accion == "enrolar":
            return self.enrolar(d)
        token, eq, empresa = self.equipo(d)
        if accion == "saludo":
            emp = self.estado["empresas"][empresa]
            return {"empresa": emp["nombre"], "equipo": eq["nombre"], "version": self.estado["seq"][empresa],
                    "version_vista": eq.get("cursor", 0), "filas": sum(1 for _ in self.vivas(empresa))}
        if accion == "subir":
            return self.subir(token, empresa, d)
        if accion == "bajar":
            return self.bajar(token, eq, empresa, d)
        if accion == "traer":
            filas = self.estado["filas"][empresa]
            return {"filas": [filas[u]["paquete"] for u in d.get("uuids") or [] if u in filas]}
        if accion == "inventario":
            vivos, act, bajas = {}, {}, {}
            for u, f in self.estado["filas"][empresa].items():
                p = f["paquete"]
                if p.get("operacion") == "baja":
                    bajas.setdefault(p["tabla"], []).append(u)
                else:
                    vivos.setdefault(p["tabla"], []).append(u)
                    act.setdefault(p["tabla"], []).append(p.get("actualizado_en") or "")
            return {"vivos": vivos, "vivos_act": act, "bajas": bajas}
        if accion == "fotos":
            fotos = []
            for u, f in self.estado["filas"][empresa].items():
                p = f["paquete"]
                if p.get("tabla") != "productos_imagenes":
                    continue
                datos = p.get("datos") or {}
                fotos.append({"uuid": u, "act": p.get("actualizado_en") or "",
                              "peso": len(str(datos.get("imagen_base64") or "")),
                              "op": "borrado" if p.get("operacion") == "baja" else "vigente"})
            return {"fotos": fotos}
        if accion == "diagnostico":
            lista = self.estado["diagnosticos"].setdefault(empresa, [])
            lista.append({"equipo": eq["nombre"], "en": ahora(), "diagnostico": d.get("diagnostico")})
            del lista[:-50]
            return {"ok": True}
        if accion == "vista_previa_tienda":
            if not isinstance(d.get("contenido"), dict):
                raise Respuesta(400, {"error": "Falta el contenido de la tienda."})
            clave = secrets.token_hex(16)
            self.estado["vistas"][clave] = {"empresa": empresa, "contenido": d["contenido"], "en": ahora()}
            return {"vista_previa": clave}
        if accion in ("ia_emparejar", "ia_conciliar"):
            return self.emparejar(empresa, d, accion == "ia_conciliar")
        if accion == "ia_leer_factura":
            return self.leer_factura(d)
        if accion.startswith("buzon_"):
            return self.buzon(accion, empresa, d)
        raise Respuesta(404, {"error": "Acción desconocida: " + accion})

    def enrolar(self, d):
        codigo = normalizar_codigo(d.get("codigo") or d.get("clave_empresa"))
        emp = self.estado["empresas"].get(codigo)
        if emp is None:
            raise Respuesta(404, {"error": "El código de instalación %s no corresponde a ninguna empresa de la nube."
                                           % (codigo or "(vacío)")})
        rut = rut_limpio(d.get("rut"))
        if rut and emp.get("rut") and rut != emp["rut"]:
            raise Respuesta(409, {"error": "Esta instalación es del RUT %s y el código es de otra empresa (%s): "
                                           "no se conecta." % (rut, emp["rut"])})
        if rut and not emp.get("rut"):
            emp["rut"] = rut
        token = secrets.token_hex(32)
        self.estado["equipos"][token] = {"empresa": codigo, "nombre": str(d.get("nombre_equipo") or "Equipo"),
                                         "creado": ahora(), "visto": ahora(), "cursor": 0}
        filas = sum(1 for _ in self.vivas(codigo))
        return {"token": token, "empresa": emp["nombre"], "codigo": codigo, "filas": filas, "tiene_datos": filas > 0}

    def subir(self, token, empresa, d):
        if len(self.crudo) > TOPE_BYTES:
            raise Respuesta(413, {"error": "Envío demasiado grande para la nube (máximo 7,5 MB)."})
        filas = self.estado["filas"][empresa]
        aceptados, rechazados = [], []
        for crudo in d.get("paquetes") or []:
            if not isinstance(crudo, dict):
                continue
            p = normalizar_paquete(crudo)
            uuid, tabla = str(p.get("uuid") or ""), str(p.get("tabla") or "")
            if not uuid or not tabla:
                rechazados.append({"uuid": uuid, "motivo": "Un cambio llegó sin tabla o sin uuid."})
                continue
            if p["operacion"] not in ("alta", "cambio", "baja"):
                rechazados.append({"uuid": uuid, "motivo": "Operación desconocida: " + str(p["operacion"])})
                continue
            antes = filas.get(uuid)
            if antes and antes["paquete"].get("tabla") != tabla:
                rechazados.append({"uuid": uuid, "motivo": "Ese uuid ya es de la tabla " + antes["paquete"]["tabla"]})
                continue
            if tabla == "sii_encargos" and antes:
                motivo = self.arbitrar_toma(antes["paquete"], p)
                if motivo:
                    rechazados.append({"uuid": uuid, "motivo": motivo})
                    # El que perdió vuelve a recibir la fila vigente.
                    antes["seq"] = self.siguiente(empresa)
                    antes["origen"] = "nube"
                    continue
            if antes and p["actualizado_en"] and antes["paquete"].get("actualizado_en", "") > p["actualizado_en"]:
                # La nube ya tiene un cambio más nuevo: gana el más nuevo y vuelve a todos.
                antes["seq"] = self.siguiente(empresa)
                antes["origen"] = "nube"
                aceptados.append(uuid)
                continue
            filas[uuid] = {"paquete": p, "seq": self.siguiente(empresa), "origen": token, "en": ahora()}
            aceptados.append(uuid)
        return {"aceptados": aceptados, "fusiones": [], "rechazados": rechazados}

    @staticmethod
    def arbitrar_toma(antes, nuevo):
        """Un encargo SII lo toma un solo equipo: el 'tomado' que llega sobre un encargo que ya no
        está pendiente, con otro sello de toma, se rechaza."""
        nd, ad = nuevo.get("datos") or {}, antes.get("datos") or {}
        if nuevo.get("operacion") == "baja" or nd.get("estado") != "tomado":
            return None
        if ad.get("estado") == "pendiente":
            return None
        if ad.get("estado") in ("tomado", "en_curso") and ad.get("toma") == nd.get("toma"):
            return None
        return "Otro equipo ya tomó este encargo del SII."

    def bajar(self, token, eq, empresa, d):
        try:
            cursor = int(d.get("cursor") or 0)
        except (TypeError, ValueError):
            raise Respuesta(400, {"error": "cursor inválido"})
        ultimo = self.estado["seq"][empresa]
        if cursor > ultimo:
            return {"filas": [], "cursor": 0, "quedan": 0, "rebobinar": True}
        pendientes = sorted((f for f in self.estado["filas"][empresa].values() if f["seq"] > cursor),
                            key=lambda f: f["seq"])
        entregar, nuevo = [], cursor
        for f in pendientes:
            if len(entregar) >= POR_BAJADA:
                break
            nuevo = f["seq"]
            if f["origen"] != token:
                entregar.append(f["paquete"])
        quedan = sum(1 for f in pendientes if f["seq"] > nuevo and f["origen"] != token)
        eq["cursor"] = nuevo
        return {"filas": entregar, "cursor": nuevo, "quedan": quedan, "rebobinar": False}

    # -- «IA» sin IA: coincidencias ------------------------------------------------------------

    def emparejar(self, empresa, d, conciliar):
        por_codigo = {}
        for _, p in self.vivas(empresa, "productos"):
            datos = p.get("datos") or {}
            if datos.get("codigo"):
                por_codigo[str(datos["codigo"]).strip().lower()] = str(datos.get("nombre") or "")
        categorias = [str(c) for c in d.get("categorias") or []]
        r = {}
        for l in d.get("lineas") or []:
            desc = str(l.get("desc") or "")
            pd = palabras(desc)
            mejor, puntaje = None, 0.0
            for cand in l.get("candidatos") or []:
                if not isinstance(cand, list) or len(cand) < 2:
                    continue
                prod, cod = cand[0], str(cand[1] or "").strip().lower()
                p = 1.0 if cod and re.search(r"(?<![a-z0-9])" + re.escape(cod) + r"(?![a-z0-9])", desc.lower()) else 0.0
                nombre = por_codigo.get(cod, "")
                if nombre and pd:
                    pn = palabras(nombre)
                    p = max(p, len(pd & pn) / max(1, len(pd | pn)))
                if p > puntaje:
                    mejor, puntaje = prod, p
            elegido = mejor if puntaje >= 0.34 else None
            if not conciliar:
                r[str(l.get("id"))] = elegido
                continue
            def afinidad(c):
                return sum(1 for a in palabras(c) for b in pd if a.startswith(b) or b.startswith(a))
            cat = max(categorias, key=afinidad, default=None)
            if cat is not None and afinidad(cat) == 0:
                cat = None
            m = re.search(r"(?:x|por|pack|caja\s*de)\s*(\d{1,3})\b", desc.lower())
            r[str(l.get("id"))] = {"p": elegido, "c": cat, "s": None, "n": int(m.group(1)) if m else 1}
        return {"r": r, "costo_usd": 0, "modelo": "coincidencia (stand-in sin IA)"}

    def leer_factura(self, d):
        texto = str(d.get("texto") or "")
        i = texto.find("<")
        if i < 0 or "DTE" not in texto:
            raise Respuesta(422, {"error": "Este servidor de pruebas no tiene IA: solo lee facturas que "
                                           "vengan como DTE en XML."})
        try:
            raiz = ET.fromstring(texto[i:].encode("utf-8"))
        except ET.ParseError as e:
            raise Respuesta(422, {"error": "El XML del documento no se puede leer: %s" % e})

        def buscar(nombre, nodo=raiz):
            for el in nodo.iter():
                if el.tag.split("}")[-1] == nombre:
                    return (el.text or "").strip()
            return ""

        def num(nombre, nodo=raiz):
            try:
                return float(buscar(nombre, nodo) or 0)
            except ValueError:
                return 0.0

        tipos = {"33": "Factura", "34": "Factura exenta", "39": "Boleta", "41": "Boleta exenta",
                 "56": "Nota de débito", "61": "Nota de crédito", "52": "Guía de despacho"}
        lineas = []
        for det in (el for el in raiz.iter() if el.tag.split("}")[-1] == "Detalle"):
            lineas.append({"codigo": buscar("VlrCodigo", det), "descripcion": buscar("NmbItem", det),
                           "cantidad": num("QtyItem", det), "unitario": num("PrcItem", det),
                           "total": num("MontoItem", det)})
        return {"doc": {"tipo_doc": tipos.get(buscar("TipoDTE"), "Factura"), "folio": buscar("Folio"),
                        "fecha": buscar("FchEmis"), "rut_emisor": buscar("RUTEmisor"),
                        "razon_social": buscar("RznSoc"), "giro": buscar("GiroEmis"),
                        "rut_receptor": buscar("RUTRecep"), "neto": num("MntNeto"), "exento": num("MntExe"),
                        "iva": num("IVA"), "total": num("MntTotal"), "lineas": lineas, "confianza": 1.0},
                "costo_usd": 0, "modelo": "lector XML (stand-in sin IA)"}

    # -- casilla ---------------------------------------------------------------------------------

    def buzon(self, accion, empresa, d):
        b = self.estado["buzon"].setdefault(empresa, {"config": None, "items": {}, "proximo": 1,
                                                       "ultima_lectura": ""})
        carpeta = os.path.join(carpeta_datos(), "nube-buzon", empresa)
        os.makedirs(os.path.join(carpeta, "procesados"), exist_ok=True)
        # Lo que se dejó en la carpeta es correo nuevo.
        conocidos = {i["archivo"] for i in b["items"].values() if i["estado"] in ("pendiente", "entregado")}
        for nombre in sorted(os.listdir(carpeta)):
            ruta = os.path.join(carpeta, nombre)
            if os.path.isfile(ruta) and nombre not in conocidos and not nombre.startswith("."):
                b["items"][str(b["proximo"])] = {"id": b["proximo"], "archivo": nombre, "estado": "pendiente",
                                                 "llego": ahora()}
                b["proximo"] += 1
        b["ultima_lectura"] = ahora()
        cfg = b["config"] or {}
        pendientes = [i for i in b["items"].values() if i["estado"] == "pendiente"]

        def info():
            return {"direccion": cfg.get("direccion") or "%s@buzon.nube.local" % empresa.lower(),
                    "propia": bool(b["config"]), "host": cfg.get("host", ""), "port": cfg.get("port", 0),
                    "usuario": cfg.get("usuario", ""), "ultima_lectura": b["ultima_lectura"], "error": "",
                    "pendientes": sum(1 for i in b["items"].values() if i["estado"] == "pendiente")}

        if accion == "buzon_ver":
            return info()
        if accion == "buzon_guardar":
            direccion, host = str(d.get("direccion") or "").strip(), str(d.get("host") or "").strip()
            try:
                puerto = int(d.get("port") or 0)
            except (TypeError, ValueError):
                puerto = 0
            if "@" not in direccion or not host or not 0 < puerto < 65536 or not d.get("usuario") or not d.get("clave"):
                raise Respuesta(400, {"error": "Faltan datos de la casilla: dirección, servidor, puerto, usuario y clave."})
            b["config"] = cfg = {"direccion": direccion, "host": host, "port": puerto,
                                 "usuario": str(d["usuario"]), "clave_guardada": True}
            return info()
        if accion == "buzon_quitar":
            b["config"], cfg = None, {}
            return info()
        if accion == "buzon_tomar":
            res = info()
            if not d.get("solo_contar") and pendientes:
                it = pendientes[0]
                ruta = os.path.join(carpeta, it["archivo"])
                with open(ruta, "rb") as f:
                    contenido = f.read()
                it["estado"] = "entregado"
                res["item"] = {"id": it["id"], "nombre": it["archivo"],
                               "tipo": mimetypes.guess_type(it["archivo"])[0] or "application/octet-stream",
                               "remitente": "proveedor@correo.local", "asunto": "Documento " + it["archivo"],
                               "contenido": base64.b64encode(contenido).decode()}
                res["pendientes"] = len(pendientes) - 1
            return res
        if accion == "buzon_listo":
            it = b["items"].get(str(d.get("id")))
            if it is None:
                raise Respuesta(404, {"error": "No existe ese archivo en la casilla."})
            it["estado"] = "procesado" if d.get("ok") else "fallido"
            it["nota"] = str(d.get("nota") or "")
            ruta = os.path.join(carpeta, it["archivo"])
            if os.path.exists(ruta):
                os.replace(ruta, os.path.join(carpeta, "procesados", it["archivo"]))
            return {"ok": True}
        raise Respuesta(404, {"error": "Acción desconocida: " + accion})

    def vista_previa_html(self, clave):
        v = self.estado["vistas"].get(clave)
        if v is None:
            raise Respuesta(404, {"error": "Esa vista previa no existe."})
        filas = "".join("<tr><th>%s</th><td>%s</td></tr>" % (html.escape(k), html.escape(str(x)))
                        for k, x in sorted(v["contenido"].items()))
        pagina = ("<!DOCTYPE html><meta charset='utf-8'><title>Vista previa</title>"
                  "<h1>Vista previa de la tienda (%s)</h1><table>%s</table>" % (html.escape(v["empresa"]), filas))
        self.bytes(200, pagina.encode("utf-8"), "text/html; charset=utf-8")

    # ================================================================ solicitudes.php

    def sol_empresa(self, empresa):
        return self.estado["solicitudes"].setdefault(empresa, {"lista": [], "proximo": 1, "cotizacion": 0,
                                                               "proximo_msg": 1})

    def productos_por_codigo(self, empresa):
        ids = self.estado.datos.setdefault("ids_producto", {}).setdefault(empresa, {})
        salida = {}
        for u, p in self.vivas(empresa, "productos"):
            datos = p.get("datos") or {}
            if u not in ids:
                ids[u] = len(ids) + 1
            salida[str(datos.get("codigo") or "").strip().lower()] = (ids[u], u, datos)
        return salida

    def es_cliente(self, empresa, rut):
        rut = rut_limpio(rut)
        return bool(rut) and any(rut_limpio((p.get("datos") or {}).get("rut")) == rut
                                 for _, p in self.vivas(empresa, "clientes"))

    @staticmethod
    def totales(s):
        total, sin_precio = 0.0, 0
        for i in s["items"]:
            if i.get("precio_unitario") in ("", None):
                sin_precio += 1
                continue
            total += float(i.get("cantidad") or 0) * float(i["precio_unitario"]) * (1 - float(i.get("descuento") or 0) / 100)
        return round(total), sin_precio

    def fila_sol(self, empresa, s):
        total, sin_precio = self.totales(s)
        return {"id": s["id"], "tipo": s["tipo"], "estado": s["estado"], "creado_en": s["creado_en"],
                "razon_social": s["razon_social"], "rut": s["rut"], "contacto": s["contacto"], "email": s["email"],
                "telefono": s["telefono"], "comuna": s["comuna"],
                "productos": ", ".join("%s × %s" % (("%g" % float(i.get("cantidad") or 0)), i["nombre"]) for i in s["items"]),
                "total": total, "sin_precio": sin_precio, "cliente_existente": 1 if self.es_cliente(empresa, s["rut"]) else 0,
                "no_leidos": sum(1 for m in s["mensajes"] if m["entrante"] and not m["leido"]),
                "venta_id": s.get("venta_id", 0)}

    def buscar_sol(self, se, id_):
        for s in se["lista"]:
            if str(s["id"]) == str(id_):
                return s
        raise Respuesta(404, {"error": "No existe la solicitud N° %s." % id_})

    def correo(self, empresa, para, asunto, texto, adjunto=None):
        carpeta = os.path.join(carpeta_datos(), "nube-correo")
        os.makedirs(carpeta, exist_ok=True)
        m = email.message.EmailMessage()
        m["From"] = "ventas@evrera.example"
        m["To"] = para
        m["Subject"] = asunto
        m["Date"] = email.utils.formatdate(localtime=True)
        m.set_content(texto)
        if adjunto:
            m.add_attachment(adjunto[0], maintype="application", subtype="pdf", filename=adjunto[1])
        ruta = os.path.join(carpeta, "%s-%s-%s.eml" % (time.strftime("%Y%m%d%H%M%S"), empresa, secrets.token_hex(3)))
        with open(ruta, "wb") as f:
            f.write(bytes(m))
        return ruta

    def pdf_cotizacion(self, empresa, s):
        emp = self.estado["empresas"][empresa]
        total, _ = self.totales(s)
        neto = round(total / 1.19)
        lineas = ["%s  RUT %s" % (emp["nombre"], emp.get("rut") or "-"), "",
                  "Cliente: %s  RUT %s" % (s["razon_social"] or s["contacto"], s["rut"] or "-"),
                  "Contacto: %s  %s" % (s["contacto"], s["email"]), "Fecha: " + hoy(), ""]
        if s.get("intro"):
            lineas += [s["intro"], ""]
        for i in s["items"]:
            precio = float(i.get("precio_unitario") or 0)
            lineas.append("%-10s %-36s %6g x %10s  -%g%%" % (str(i.get("codigo") or "")[:10], str(i["nombre"])[:36],
                                                           float(i.get("cantidad") or 0), "{:,.0f}".format(precio).replace(",", "."),
                                                           float(i.get("descuento") or 0)))
        lineas += ["", "Neto:  $ " + "{:,.0f}".format(neto).replace(",", "."),
                   "IVA:   $ " + "{:,.0f}".format(total - neto).replace(",", "."),
                   "Total: $ " + "{:,.0f}".format(total).replace(",", "."), "",
                   "Validez: %s días. Plazo de entrega: %s" % (s.get("validez_dias") or "15", s.get("plazo_entrega") or "-")]
        if s.get("condiciones"):
            lineas += ["", s["condiciones"]]
        return pdf_documento("Cotización N° %s" % s.get("venta_id"), lineas)

    def aprobar(self, empresa, se, s, usuario):
        if s["estado"] == "APROBADA":
            return None
        if s["estado"] not in ("NUEVA", "COTIZADA"):
            return "Está %s: no se puede aprobar." % s["estado"]
        if not s["items"]:
            return "No tiene productos."
        if self.totales(s)[1]:
            return "Tiene productos sin precio."
        se["cotizacion"] += 1
        s["venta_id"] = se["cotizacion"]
        s["estado"] = "APROBADA"
        s["bitacora"].append({"en": ahora(), "usuario": usuario, "texto": "Aprobada como cotización N° %d" % s["venta_id"]})
        return None

    def solicitudes(self, accion, d):
        if accion == "nueva":
            return self.sol_nueva(d)
        if accion == "respuesta_cliente":
            return self.sol_respuesta_cliente(d)
        token, eq, empresa = self.equipo(d)
        emp = self.estado["empresas"][empresa]
        se = self.sol_empresa(empresa)
        usuario = str(d.get("usuario") or "")
        if not emp.get("habilitada_solicitudes", True):
            raise Respuesta(403, {"error": "La bandeja de solicitudes no está habilitada para esta empresa."})
        if accion == "estado":
            if "ids" not in d:
                return {"habilitado": True}
            nuevo = str(d.get("estado") or "")
            if nuevo not in ("NUEVA", "COTIZADA", "APROBADA", "ENVIADA", "ACEPTADA", "RECHAZADA", "DESCARTADA", "REVISAR"):
                raise Respuesta(400, {"error": "Estado desconocido: " + nuevo})
            n = 0
            for id_ in d.get("ids") or []:
                s = self.buscar_sol(se, id_)
                if s["estado"] != nuevo:
                    s["bitacora"].append({"en": ahora(), "usuario": usuario, "texto": "%s → %s" % (s["estado"], nuevo)})
                    s["estado"] = nuevo
                    n += 1
            return {"cambiadas": n}
        if accion == "contador":
            return {"pendientes": sum(1 for s in se["lista"] if s["estado"] == "NUEVA"),
                    "mensajes": sum(1 for s in se["lista"] for m in s["mensajes"] if m["entrante"] and not m["leido"])}
        if accion == "lista":
            return {"solicitudes": [self.fila_sol(empresa, s) for s in se["lista"] if self.pasa_filtro(empresa, s, d)],
                    "correo_listo": True, "imap_error": ""}
        if accion == "detalle":
            s = self.buscar_sol(se, d.get("id"))
            for m in s["mensajes"]:
                m["leido"] = True
            det = dict(self.fila_sol(empresa, s))
            total, _ = self.totales(s)
            det.update({"mensaje": s["mensaje"], "consentimiento": s.get("consentimiento", ""), "items": s["items"],
                        "validez_dias": s.get("validez_dias", "15"), "plazo_entrega": s.get("plazo_entrega", ""),
                        "condiciones": s.get("condiciones", ""), "intro": s.get("intro", ""),
                        "neto": round(total / 1.19), "iva": total - round(total / 1.19),
                        "mensajes": [{k: v for k, v in m.items() if k not in ("adjuntos",) and not (k == "html" and d.get("sin_html"))}
                                     | {"adjuntos": [{"id": a["id"], "nombre": a["nombre"], "tipo": a["tipo"]} for a in m["adjuntos"]]}
                                     for m in s["mensajes"]],
                        "bitacora": s["bitacora"]})
            return det
        if accion == "guardar":
            s = self.buscar_sol(se, d.get("id"))
            if s["estado"] not in ("NUEVA", "COTIZADA", "REVISAR") or s.get("venta_id"):
                raise Respuesta(409, {"error": "Esta solicitud ya no se puede editar (%s)." % s["estado"]})
            items = d.get("items")
            if not isinstance(items, list) or not items:
                raise Respuesta(400, {"error": "La cotización debe tener al menos un producto."})
            nuevos = []
            for n, i in enumerate(items, start=1):
                precio = i.get("precio_unitario")
                nuevos.append({"id": n, "producto_id": i.get("producto_id") or 0, "codigo": str(i.get("codigo") or ""),
                               "nombre": str(i.get("nombre") or ""), "cantidad": float(i.get("cantidad") or 0),
                               "precio_unitario": "" if precio in ("", None) else float(precio),
                               "precio_lista": float(i.get("precio_lista") or 0) if i.get("precio_lista") else 0,
                               "descuento": float(i.get("descuento") or 0)})
            s["items"] = nuevos
            for k in ("validez_dias", "plazo_entrega", "condiciones", "intro"):
                if k in d:
                    s[k] = str(d[k] or "")
            if s["estado"] == "NUEVA" and not self.totales(s)[1]:
                s["estado"] = "COTIZADA"
            s["bitacora"].append({"en": ahora(), "usuario": usuario, "texto": "Borrador guardado"})
            return {"ok": True, "total": self.totales(s)[0]}
        if accion in ("aprobar", "enviar"):
            resultados = []
            for id_ in d.get("ids") or []:
                try:
                    s = self.buscar_sol(se, id_)
                except Respuesta:
                    resultados.append({"id": id_, "ok": False, "msg": "No existe."})
                    continue
                msg = self.aprobar(empresa, se, s, usuario) if s["estado"] != "ENVIADA" or accion == "aprobar" else None
                if msg is None and accion == "enviar":
                    if s["estado"] not in ("APROBADA", "ENVIADA"):
                        msg = "Está %s: no se puede enviar." % s["estado"]
                    elif "@" not in s["email"]:
                        msg = "No tiene un correo al que enviar."
                    else:
                        nombre = "Cotizacion-%s.pdf" % s["venta_id"]
                        self.correo(empresa, s["email"], "Cotización N° %s" % s["venta_id"],
                                    "Adjuntamos la cotización solicitada.", (self.pdf_cotizacion(empresa, s), nombre))
                        s["estado"] = "ENVIADA"
                        s["bitacora"].append({"en": ahora(), "usuario": usuario, "texto": "Enviada a " + s["email"]})
                resultados.append({"id": s["id"], "ok": msg is None, "msg": msg or ""})
            return {"resultados": resultados}
        if accion == "responder":
            s = self.buscar_sol(se, d.get("id"))
            texto = str(d.get("texto") or "").strip()
            if not texto:
                raise Respuesta(400, {"error": "El mensaje está vacío."})
            if "@" not in s["email"]:
                raise Respuesta(409, {"error": "La solicitud no tiene correo al que responder."})
            self.correo(empresa, s["email"], "Re: solicitud N° %s" % s["id"], texto)
            s["mensajes"].append({"id": se["proximo_msg"], "entrante": False, "de": "ventas@evrera.example",
                                  "texto": texto, "html": "<p>%s</p>" % html.escape(texto), "en": ahora(),
                                  "leido": True, "usuario": usuario, "adjuntos": []})
            se["proximo_msg"] += 1
            return {"ok": True}
        if accion == "borrar":
            borradas, no = 0, []
            for id_ in d.get("ids") or []:
                s = next((x for x in se["lista"] if str(x["id"]) == str(id_)), None)
                if s is None:
                    no.append({"id": id_, "msg": "No existe."})
                elif s.get("venta_id") or self.es_cliente(empresa, s["rut"]):
                    no.append({"id": s["id"], "msg": "Ya tiene cliente o cotización en Gescom: descártala."})
                else:
                    se["lista"].remove(s)
                    borradas += 1
            return {"borradas": borradas, "no_borradas": no}
        if accion == "buscar_producto":
            q = str(d.get("q") or "").strip().lower()
            res = []
            for cod, (pid, u, datos) in self.productos_por_codigo(empresa).items():
                if q and (q in cod or q in str(datos.get("nombre") or "").lower()):
                    res.append({"id": pid, "uuid": u, "codigo": datos.get("codigo") or "",
                                "nombre": datos.get("nombre") or "", "precio_venta": datos.get("precio_venta") or 0})
            return {"productos": sorted(res, key=lambda p: str(p["nombre"]))[:20]}
        if accion == "html":
            for s in se["lista"]:
                for m in s["mensajes"]:
                    if str(m["id"]) == str(d.get("id")):
                        return {"html": m.get("html") or "<pre>%s</pre>" % html.escape(m["texto"])}
            raise Respuesta(404, {"error": "No existe ese mensaje."})
        if accion == "adjunto":
            for s in se["lista"]:
                for m in s["mensajes"]:
                    for a in m["adjuntos"]:
                        if str(a["id"]) == str(d.get("id")):
                            return base64.b64decode(a["contenido"]), a["tipo"], a["nombre"]
            raise Respuesta(404, {"error": "No existe ese adjunto."})
        if accion == "pdf":
            s = self.buscar_sol(se, d.get("id"))
            if not s.get("venta_id"):
                raise Respuesta(409, {"error": "La solicitud todavía no tiene cotización aprobada."})
            return self.pdf_cotizacion(empresa, s), "application/pdf", "Cotizacion-%s.pdf" % s["venta_id"]
        raise Respuesta(404, {"error": "Acción desconocida: " + accion})

    def pasa_filtro(self, empresa, s, d):
        fecha = s["creado_en"][:10]
        if d.get("desde") and fecha < d["desde"] or d.get("hasta") and fecha > d["hasta"]:
            return False
        estado = d.get("estado") or ""
        if estado == "" and s["estado"] == "DESCARTADA":
            return False
        if estado == "abiertas" and s["estado"] not in ("NUEVA", "COTIZADA", "APROBADA", "ENVIADA"):
            return False
        if estado not in ("", "abiertas") and s["estado"] != estado:
            return False
        if d.get("tipo") and s["tipo"] != d["tipo"]:
            return False
        if d.get("cliente") in ("nuevo", "existente") and self.es_cliente(empresa, s["rut"]) != (d["cliente"] == "existente"):
            return False
        q = str(d.get("q") or "").lower()
        if q and q not in " ".join(str(s[k]) for k in ("id", "razon_social", "rut", "contacto", "email")).lower():
            return False
        prod = str(d.get("producto") or "").lower()
        if prod and not any(prod in (str(i["nombre"]) + " " + str(i["codigo"])).lower() for i in s["items"]):
            return False
        if d.get("comuna") and str(d["comuna"]).lower() not in s["comuna"].lower():
            return False
        if d.get("sin_leer") == "1" and not any(m["entrante"] and not m["leido"] for m in s["mensajes"]):
            return False
        return True

    def sol_nueva(self, d):
        """El formulario público de la tienda: {empresa, tipo, razon_social, rut, contacto, email, telefono,
        comuna, mensaje, productos:[{codigo, cantidad}]}. El borrador sale con los precios de la nube."""
        empresa = normalizar_codigo(d.get("empresa"))
        if empresa not in self.estado["empresas"]:
            raise Respuesta(404, {"error": "Empresa desconocida."})
        if "@" not in str(d.get("email") or ""):
            raise Respuesta(400, {"error": "Falta un correo válido."})
        if d.get("rut") and not rut_valido(d["rut"]):
            raise Respuesta(400, {"error": "El RUT no es válido."})
        se = self.sol_empresa(empresa)
        catalogo = self.productos_por_codigo(empresa)
        items = []
        for n, p in enumerate(d.get("productos") or [], start=1):
            cod = str(p.get("codigo") or "").strip()
            pid, u, datos = catalogo.get(cod.lower(), (0, "", {}))
            precio = datos.get("precio_venta")
            items.append({"id": n, "producto_id": pid, "uuid": u, "codigo": cod,
                          "nombre": str(datos.get("nombre") or p.get("nombre") or cod),
                          "cantidad": float(p.get("cantidad") or 1),
                          "precio_unitario": float(precio) if precio not in (None, "") else "",
                          "precio_lista": float(precio) if precio not in (None, "") else 0, "descuento": 0})
        texto = str(d.get("mensaje") or "")
        spam = bool(re.search(r"https?://", texto)) and not items
        s = {"id": se["proximo"], "tipo": str(d.get("tipo") or "equipos"), "estado": "REVISAR" if spam else "NUEVA",
             "creado_en": ahora(), "razon_social": str(d.get("razon_social") or ""),
             "rut": rut_limpio(d.get("rut")) if d.get("rut") else "", "contacto": str(d.get("contacto") or ""),
             "email": str(d["email"]), "telefono": str(d.get("telefono") or ""), "comuna": str(d.get("comuna") or ""),
             "mensaje": texto, "consentimiento": str(d.get("consentimiento") or ""), "items": items,
             "venta_id": 0, "mensajes": [], "bitacora": [{"en": ahora(), "usuario": "", "texto":
                                                          "Llegó desde la web" + (" (con enlaces: por revisar)" if spam else "")}]}
        if texto:
            s["mensajes"].append({"id": se["proximo_msg"], "entrante": True, "de": s["email"], "texto": texto,
                                  "html": "<p>%s</p>" % html.escape(texto), "en": ahora(), "leido": False, "adjuntos": []})
            se["proximo_msg"] += 1
        se["proximo"] += 1
        se["lista"].append(s)
        return {"ok": True, "id": s["id"]}

    def sol_respuesta_cliente(self, d):
        """Un correo del cliente que llega a una solicitud: {empresa, id, email, texto, adjuntos[{nombre, tipo, contenido}]}."""
        empresa = normalizar_codigo(d.get("empresa"))
        if empresa not in self.estado["empresas"]:
            raise Respuesta(404, {"error": "Empresa desconocida."})
        se = self.sol_empresa(empresa)
        s = self.buscar_sol(se, d.get("id"))
        if str(d.get("email") or "").lower() != s["email"].lower():
            raise Respuesta(403, {"error": "Ese correo no es el de la solicitud."})
        adjuntos = []
        for a in d.get("adjuntos") or []:
            base64.b64decode(a.get("contenido") or "", validate=True)
            adjuntos.append({"id": "%d%02d" % (se["proximo_msg"], len(adjuntos) + 1), "nombre": str(a.get("nombre") or "adjunto"),
                             "tipo": str(a.get("tipo") or "application/octet-stream"), "contenido": a.get("contenido") or ""})
        texto = str(d.get("texto") or "")
        s["mensajes"].append({"id": se["proximo_msg"], "entrante": True, "de": s["email"], "texto": texto,
                              "html": "<p>%s</p>" % html.escape(texto), "en": ahora(), "leido": False, "adjuntos": adjuntos})
        se["proximo_msg"] += 1
        return {"ok": True}

    # ================================================================ prefacturacion.php

    def prefacturacion(self, accion, d):
        token, eq, empresa = self.equipo(d)
        pf = self.estado["prefacturacion"].setdefault(empresa, {"contratos": {}, "marcas": {}})
        if accion == "contrato":
            codigo = str(d.get("codigo") or "").strip()
            if not codigo or not re.fullmatch(r"\d{4}-\d{2}", str(d.get("inicio") or "")):
                raise Respuesta(400, {"error": "Faltan codigo e inicio (AAAA-MM)."})
            pf["contratos"][codigo] = {k: d.get(k) for k in ("codigo", "nombre", "rut", "servicio", "etiqueta",
                                                              "contacto", "telefono", "email", "plan", "inicio")}
            pf["contratos"][codigo]["meses"] = max(1, int(d.get("meses") or 1))
            pf["contratos"][codigo]["precio"] = float(d.get("precio") or 0)
            return {"ok": True}
        if accion == "consola":
            return self.consola(pf, str(d.get("desde") or "0000-00-00")[:7], str(d.get("hasta") or "9999-12-31")[:7])
        codigo, periodo = str(d.get("codigo") or ""), str(d.get("periodo") or "")
        if codigo not in pf["contratos"]:
            raise Respuesta(404, {"error": "No hay un contrato con el código %s." % codigo})
        if not re.fullmatch(r"\d{4}-\d{2}", periodo):
            raise Respuesta(400, {"error": "El período va como AAAA-MM."})
        m = pf["marcas"].setdefault(codigo + "|" + periodo, {"estado": "pendiente", "documento": "", "pagado": False})
        if accion == "marcar":
            neto, iva, total = float(d.get("neto") or 0), float(d.get("iva") or 0), float(d.get("total") or 0)
            if abs(neto + iva - total) > 1:
                raise Respuesta(400, {"error": "Neto más IVA no cuadra con el total."})
            m.update({"estado": str(d.get("estado") or "pendiente"), "documento": str(d.get("documento") or ""),
                      "neto": neto, "iva": iva, "total_documento": total, "marcado_en": ahora()})
            return {"ok": True}
        if accion in ("pago", "guardar_pago"):
            m.update({"pagado": True, "pago_monto": float(d.get("monto") or 0), "pago_metodo": str(d.get("metodo") or ""),
                      "pago_fecha": str(d.get("fecha") or hoy()), "pago_nota": str(d.get("nota") or "")})
            if d.get("documento"):
                m["documento"] = str(d["documento"])
            return {"ok": True}
        if accion in ("impago", "quitar_pago"):
            for k in ("pago_monto", "pago_metodo", "pago_fecha", "pago_nota"):
                m.pop(k, None)
            m["pagado"] = False
            return {"ok": True}
        raise Respuesta(404, {"error": "Acción desconocida: " + accion})

    @staticmethod
    def consola(pf, desde, hasta):
        filas = []
        for c in pf["contratos"].values():
            anio, mes = (int(x) for x in c["inicio"].split("-"))
            while True:
                periodo = "%04d-%02d" % (anio, mes)
                if periodo > hasta:
                    break
                if periodo >= desde:
                    m = pf["marcas"].get(c["codigo"] + "|" + periodo, {})
                    filas.append({"codigo": c["codigo"], "nombre": c.get("nombre") or "", "rut": c.get("rut") or "",
                                  "servicio": c.get("servicio") or "", "etiqueta": c.get("etiqueta") or "",
                                  "meses": c["meses"], "periodo": periodo, "total": c["precio"] * c["meses"],
                                  "estado": m.get("estado", "pendiente"), "documento": m.get("documento", ""),
                                  "pagado": bool(m.get("pagado")), "contacto": c.get("contacto") or "",
                                  "telefono": c.get("telefono") or "", "email": c.get("email") or "",
                                  "pago_monto": m.get("pago_monto"), "pago_metodo": m.get("pago_metodo"),
                                  "pago_fecha": m.get("pago_fecha"), "pago_nota": m.get("pago_nota"),
                                  "plan": c.get("plan") or ""})
                mes += c["meses"]
                while mes > 12:
                    anio, mes = anio + 1, mes - 12
        return sorted(filas, key=lambda f: (f["periodo"], f["codigo"]))

    # ================================================================ control

    def control(self, metodo, r):
        with self.estado.cerrojo:
            if metodo == "POST" and r == "/stub/empresa":
                d = self.cuerpo()
                e = self.alta_empresa(normalizar_codigo(d.get("codigo")), str(d.get("nombre") or ""), str(d.get("rut") or ""))
                if "solicitudes" in d:
                    e["habilitada_solicitudes"] = bool(d["solicitudes"])
                self.estado.guardar()
                raise Respuesta(200, {"ok": True, "empresa": e})
            if metodo == "POST" and r == "/stub/desvincular":
                d = self.cuerpo()
                eq = self.estado["equipos"].get(str(d.get("token") or ""))
                if eq is None:
                    raise Respuesta(404, {"error": "No existe ese equipo."})
                eq["revocado"] = True
                self.estado.guardar()
                raise Respuesta(200, {"ok": True})
            if metodo == "GET" and r == "/stub/estado":
                raise Respuesta(200, {
                    "empresas": self.estado["empresas"],
                    "equipos": [{"empresa": e["empresa"], "nombre": e["nombre"], "cursor": e.get("cursor", 0),
                                 "revocado": bool(e.get("revocado")), "token": t[:8] + "…"}
                                for t, e in self.estado["equipos"].items()],
                    "filas": {emp: {"total": len(f), "por_tabla": _contar(f)} for emp, f in self.estado["filas"].items()},
                    "seq": self.estado["seq"]})
        raise Respuesta(404, {"error": "No existe " + r})


def _contar(filas):
    cuenta = {}
    for f in filas.values():
        t = f["paquete"].get("tabla")
        cuenta[t] = cuenta.get(t, 0) + 1
    return cuenta


if __name__ == "__main__":
    servir(Nube, 37123, "Stand-in de la nube de la empresa (nube.php, solicitudes.php, prefacturacion.php).")
