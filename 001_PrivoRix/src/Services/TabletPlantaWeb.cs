/*
 * Holds, as string constants, everything a plant-floor tablet's browser needs: an SVG icon, a web
 * app manifest, a fallback page for a device with no key, and the main single-page app, whose
 * pages refer to the first two as /icono.svg and /manifest.json. The main page takes the device
 * key from the query string or browser storage and sends it in a header on every call. It asks a
 * version endpoint every 3 seconds and redraws only when the version changed. Taps made while
 * offline are queued in storage with an id and the local time, then replayed in order once a
 * request gets through again.
 */
namespace PrivoRix.Services {
/// <summary>
/// La pantalla de cada tablet de la planta: una sola página HTML, grande y con botones de toque, que responde en vivo.
///
/// La clave del dispositivo enlazado llega en la dirección (?k=…); la página la guarda en el navegador del dispositivo
/// y la manda en cada llamada (cabecera X-Gescom-Clave). Si el API responde que el dispositivo no está enlazado, la
/// página lo muestra en vez del trabajo.
/// </summary>
public static class TabletPlantaWeb {
    /// <summary>
    /// Square 96-unit SVG drawn in a rounded rectangle. The manifest declares /icono.svg as
    /// image/svg+xml with sizes "any", and the main page uses the same path as its favicon.
    /// Whatever answers that path has to send these bytes with that content type, or the browser
    /// will not take it as an icon.
    /// </summary>
    public const string Icono = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 96 96\">"
        + "<rect width=\"96\" height=\"96\" rx=\"22\" fill=\"#E67E22\"/>"
        + "<path d=\"M20 70V38l16 10V38l16 10V30l24 14v26z\" fill=\"#fff\"/></svg>";

    /// <summary>
    /// Install manifest with start_url "/". An installed app therefore opens with no ?k= in the
    /// address, and both pages then depend on the key kept in browser storage to find the device
    /// again. The "\n" inside the string is whitespace between JSON tokens, so it does not change
    /// the parsed object. The single SVG icon with sizes "any" covers every icon size, because it
    /// scales.
    /// </summary>
    public const string Manifiesto =
        "{\"name\":\"Gescom · Planta\",\"short_name\":\"Planta\",\"start_url\":\"/\",\"display\":\"fullscreen\","
        + "\"orientation\":\"any\",\"background_color\":\"#1F2328\",\"theme_color\":\"#E67E22\",\n"
        + " \"icons\":[{\"src\":\"/icono.svg\",\"sizes\":\"any\",\"type\":\"image/svg+xml\",\"purpose\":\"any\"}]}";

    /// <summary>
    /// Page for a device whose key is missing. Its script reads the key kept in storage and, if one
    /// exists, reloads "/" with that key URL-encoded in ?k=. It skips the reload when the address
    /// already holds "k=". Without that check, a stored key that still lands on this page would
    /// reload it again and again. The try/catch keeps the page readable when storage access throws,
    /// as it can in private or locked-down browsers. The dark colour scheme follows the system
    /// setting through prefers-color-scheme.
    /// </summary>
    public const string SinClave =
        "<!doctype html><html lang=\"es\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n"
        + "<title>Gescom · Planta</title><link rel=\"manifest\" href=\"/manifest.json\"><style>\n"
        + "body{font-family:system-ui,-apple-system,Segoe UI,Roboto,sans-serif;background:#F4F5F7;color:#1F2328;display:grid;place-items:center;min-height:100vh;margin:0;padding:24px}\n"
        + "@media (prefers-color-scheme:dark){body{background:#16181C;color:#E8EAED}}.c{max-width:520px;text-align:center}h1{font-size:26px}p{font-size:18px;line-height:1.5;opacity:.8}</style></head>\n"
        + "<body><div class=\"c\"><h1>Este dispositivo no está enlazado</h1><p>En el computador de la planta abre <b>Industria → Dispositivos de la planta</b> y escanea el código con la cámara de este dispositivo.</p></div>\n"
        + "<script>try{var k=localStorage.getItem('gescom_k');if(k&&location.search.indexOf('k=')<0)location.replace('/?k='+encodeURIComponent(k));}catch(e){}</script></body></html>";

    /// <summary>
    /// Main app; every screen is an HTML string with server text passed through esc(). api() aborts
    /// after 8 s. A fetch failure marks the device offline and throws 'red'. A 403 replaces the
    /// screen and throws 'clave'. A reply carrying ahora resets the clock offset. accion() adds an
    /// id and the local time, and posts directly only while online with an empty queue, so queued
    /// taps keep their order. Otherwise it queues the tap and patches the cached view. mandarCola()
    /// stops at a network failure and lists the taps the server rejected. With numero(), '1.234,5'
    /// gives 1234.5, '1.234' gives 1.234 and '1.234.567' gives 1234567.
    /// </summary>
    public const string Pagina = @"<!doctype html>
<html lang=""es""><head><meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width,initial-scale=1,maximum-scale=1,user-scalable=no"">
<meta name=""theme-color"" content=""#E67E22""><meta name=""mobile-web-app-capable"" content=""yes""><meta name=""apple-mobile-web-app-capable"" content=""yes"">
<title>Gescom · Planta</title><link rel=""manifest"" href=""/manifest.json""><link rel=""icon"" href=""/icono.svg"">
<style>
:root{--fondo:#F4F5F7;--tarjeta:#FFFFFF;--texto:#1F2328;--tenue:#5D6570;--linea:#E1E4E8;--acento:#E67E22;--verde:#107C10;--rojo:#C42B1C;--ambar:#9A6700;--azul:#0063B1;--suave:#EEF0F3}
@media (prefers-color-scheme:dark){:root{--fondo:#16181C;--tarjeta:#22252B;--texto:#E8EAED;--tenue:#A3AAB3;--linea:#363A42;--suave:#2B2F36;--verde:#4CC24C;--rojo:#FF6B5E;--ambar:#E8B339;--azul:#5AA7F0}}
*{box-sizing:border-box;-webkit-tap-highlight-color:transparent}
html,body{margin:0;background:var(--fondo);color:var(--texto);font-family:system-ui,-apple-system,""Segoe UI"",Roboto,sans-serif;font-size:18px}
header{display:flex;align-items:center;gap:12px;padding:12px 18px;background:var(--tarjeta);border-bottom:1px solid var(--linea);position:sticky;top:0;z-index:5}
header h1{font-size:20px;margin:0;flex:1}header .reloj{font-variant-numeric:tabular-nums;color:var(--tenue);font-size:18px}
main{padding:18px;max-width:1200px;margin:0 auto}
button{font:inherit;border:0;border-radius:14px;min-height:56px;padding:12px 20px;cursor:pointer;background:var(--suave);color:var(--texto);font-weight:600}
button:active{transform:scale(.98)}button.ok{background:var(--verde);color:#fff}button.malo{background:var(--rojo);color:#fff}button.acento{background:var(--acento);color:#fff}
button.chico{min-height:44px;padding:8px 14px;font-size:16px}
.rejilla{display:grid;grid-template-columns:repeat(auto-fill,minmax(180px,1fr));gap:14px}
.persona{background:var(--tarjeta);border-radius:18px;padding:18px;text-align:center;border:2px solid transparent;min-height:170px;display:flex;flex-direction:column;align-items:center;justify-content:center;gap:8px}
.persona .av{width:72px;height:72px;border-radius:50%;display:grid;place-items:center;font-size:28px;font-weight:700;color:#fff;background:#8A8F98;overflow:hidden}
.persona .av img{width:100%;height:100%;object-fit:cover;display:block}
#pend{display:none}
.persona .n{font-weight:700;font-size:19px}.persona .e{color:var(--tenue);font-size:15px}
.tarjeta{background:var(--tarjeta);border-radius:18px;padding:18px;margin-bottom:14px}
.fila{display:flex;align-items:center;gap:12px;flex-wrap:wrap}.crece{flex:1}
.etq{display:inline-block;border-radius:10px;padding:4px 10px;font-size:14px;font-weight:700;color:#fff}
.tenue{color:var(--tenue)}.grande{font-size:28px;font-weight:800}.medio{font-size:21px;font-weight:700}
.tarea{display:flex;align-items:center;gap:14px;padding:14px;border-radius:14px;background:var(--suave);margin-top:10px;min-height:56px}
.tarea.hecha{background:color-mix(in srgb,var(--verde) 18%,var(--tarjeta))}.tarea.sub{margin-left:36px}.tarea .caja{width:34px;height:34px;border-radius:9px;border:2px solid var(--tenue);display:grid;place-items:center;font-size:22px;font-weight:800;color:var(--verde)}
.tarea.grupo{background:transparent;font-weight:700}
.control{padding:14px;border-radius:14px;background:var(--suave);margin-top:10px}
.control input{font:inherit;font-size:22px;width:140px;min-height:52px;border-radius:12px;border:2px solid var(--linea);padding:6px 12px;background:var(--tarjeta);color:var(--texto)}
.aviso{border-radius:14px;padding:14px 16px;margin-bottom:14px;font-weight:600}.aviso.rojo{background:color-mix(in srgb,var(--rojo) 18%,var(--tarjeta));color:var(--rojo)}
.aviso.verde{background:color-mix(in srgb,var(--verde) 16%,var(--tarjeta));color:var(--verde)}.aviso.ambar{background:color-mix(in srgb,var(--ambar) 18%,var(--tarjeta));color:var(--ambar)}
.botones{display:flex;gap:12px;flex-wrap:wrap;margin-top:16px}.botones button{flex:1;min-width:180px}
.velo{position:fixed;inset:0;background:#0009;display:none;align-items:center;justify-content:center;z-index:20;padding:18px}.velo.ver{display:flex}
.modal{background:var(--tarjeta);border-radius:20px;padding:22px;max-width:640px;width:100%;max-height:90vh;overflow:auto}
.opciones{display:grid;grid-template-columns:repeat(auto-fill,minmax(200px,1fr));gap:10px;margin:12px 0}
textarea{font:inherit;width:100%;min-height:90px;border-radius:12px;border:2px solid var(--linea);padding:10px;background:var(--fondo);color:var(--texto)}
.cola .tarjeta{display:flex;gap:14px;align-items:center;flex-wrap:wrap}.barra{width:8px;align-self:stretch;border-radius:6px}
#sinred{display:none;width:10px;height:10px;border-radius:50%;background:var(--ambar);opacity:.85}body.sinred #sinred{display:inline-block}
body.sinred .solo-red{pointer-events:none;opacity:.45}
#toast{position:fixed;left:50%;bottom:24px;transform:translateX(-50%);background:var(--texto);color:var(--fondo);padding:14px 20px;border-radius:14px;font-weight:600;display:none;z-index:30;max-width:90vw}
</style></head>
<body>
<header><h1 id=""titulo"">Gescom · Planta</h1><span id=""sinred"" role=""status"" aria-label=""Sin conexión"" title=""Sin conexión con el computador de la planta: lo que marques queda guardado con la hora real y se manda solo al volver. No cierres esta página.""></span><span id=""pend""></span><button class=""chico"" id=""bPuesto"">Puesto</button><span class=""reloj"" id=""reloj""></span></header>
<main id=""app""><p class=""tenue"">Cargando…</p></main>
<div class=""velo"" id=""velo""><div class=""modal"" id=""modal""></div></div>
<div id=""toast""></div>
<script>
'use strict';
const qs=new URLSearchParams(location.search);let K=qs.get('k')||'';
try{if(K)localStorage.setItem('gescom_k',K);else K=localStorage.getItem('gescom_k')||'';}catch(e){}
let desfase=0,inicio=null,persona=null,ultimoToque=Date.now(),vista='personas';
let puesto=null;try{puesto=JSON.parse(localStorage.getItem('gescom_puesto')||'null');}catch(e){}
const $=s=>document.querySelector(s);
const esc=s=>String(s??'').replace(/[&<>""']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','""':'&quot;',""'"":'&#39;'}[c]));
const ahora=()=>new Date(Date.now()+desfase);
// Un número como lo escribe cualquiera (12-10-2026): «12,5», «12.5», «1.234,5», «-3», con espacios; el teclado de la tablet
// muestra coma o punto según su idioma y los dos sirven. Devuelve null si no es un número.
function numero(t){
  t=String(t??'').trim().replace(/\s/g,'').replace(/[−–]/g,'-');
  if(!t)return null;
  if(t.includes(','))t=t.replace(/\./g,'').replace(',','.');
  else if((t.match(/\./g)||[]).length>1)t=t.replace(/\./g,'');   // un solo punto es la coma decimal del teclado («1.234» = 1,234)
  if(!/^-?(\d+\.?\d*|\.\d+)$/.test(t))return null;
  const v=parseFloat(t);return isFinite(v)?v:null;
}
function dur(min){min=Math.max(0,Math.floor(min));if(min<60)return min+' min';const h=Math.floor(min/60),m=min%60;return h+' h'+(m?' '+m+' min':'');}
// La conexión con el computador: si una consulta no llega (wifi caído, computador apagado o Gescom cerrado) se muestra
// el aviso rojo, los botones se apagan y se sigue reintentando; un toque que no llegó se dice en voz alta (nunca en silencio).
let enLinea=true,pendiente=false,version=null,revisando=false;
function conexion(ok){
  if(ok===enLinea)return;enLinea=ok;document.body.classList.toggle('sinred',!ok);
  if(ok){if(cola.length)mandarCola();else refrescar(true);}
}
// ── Sin conexión, la tablet sigue (12-10-2026) ──
// Lo que se ve se guarda en la tablet; lo que el operario marca sin conexión (tareas, controles, pausa, terminar, parada,
// problema) va a una cola con su hora real y un id, y se manda en orden cuando vuelve la conexión. El computador no aplica
// dos veces un mismo toque.
let cola=[];try{cola=JSON.parse(localStorage.getItem('gescom_cola')||'[]');}catch(e){}
let cache={};try{cache=JSON.parse(localStorage.getItem('gescom_cache')||'{}');}catch(e){}
function guardarCola(){try{localStorage.setItem('gescom_cola',JSON.stringify(cola));}catch(e){}pintarPendientes();}
function guardarCache(k,v){cache[k]=v;try{localStorage.setItem('gescom_cache',JSON.stringify(cache));}catch(e){}}
function pintarPendientes(){const e=$('#pend');if(e)e.textContent=String(cola.length);const d=$('#sinred');if(d)d.title='Sin conexión con el computador de la planta'+(cola.length?' · '+cola.length+' por mandar':'')+': lo que marques queda guardado con la hora real y se manda solo al volver. No cierres esta página.';}
function tsLocal(d){const p=n=>String(n).padStart(2,'0');return d.getFullYear()+'-'+p(d.getMonth()+1)+'-'+p(d.getDate())+'T'+p(d.getHours())+':'+p(d.getMinutes())+':'+p(d.getSeconds());}
function nuevoId(){return Date.now().toString(36)+'-'+Math.random().toString(36).slice(2,10);}
async function accion(ruta,cuerpo,texto,local){
  cuerpo=Object.assign({},cuerpo,{id:nuevoId(),cuando:tsLocal(ahora())});
  if(enLinea&&!cola.length){
    try{return await api(ruta,cuerpo,true);}catch(e){if(e.message!=='red')throw e;}
  }
  cola.push({ruta:ruta,cuerpo:cuerpo,texto:texto});guardarCola();
  if(local)try{local();}catch(e){}
  toast('Guardado ✓',1500);
  return {ok:true,guardado:true};
}
// Mientras hay conexión, la tablet guarda el trabajo de todos los que están trabajando (una sola consulta), y deja «sin
// trabajo» a los libres: así cualquiera puede seguir sin conexión aunque nunca se haya tocado su nombre aquí.
let guardando=false;
async function guardarTrabajos(personas){
  if(guardando||!enLinea)return;guardando=true;
  try{
    const j=await api('/api/trabajos');
    const hay={};(j.trabajos||[]).forEach(t=>{hay[t.operario]=1;guardarCache('t'+t.operario,{ahora:j.ahora,trabajo:t.trabajo});});
    ((personas&&personas.personas)||[]).forEach(p=>{if(!hay[p.id])guardarCache('t'+p.id,{ahora:j.ahora,trabajo:null});});
  }catch(e){}finally{guardando=false;}
}
let mandando=false;
async function mandarCola(){
  if(mandando||!cola.length)return;mandando=true;const malos=[];let n=0;
  try{
    while(cola.length){
      const a=cola[0];let r;
      try{r=await api(a.ruta,a.cuerpo,true);}catch(e){if(e.message==='red')break;r={ok:false,error:'no se pudo leer la respuesta'};}
      cola.shift();guardarCola();n++;
      if(r&&r.ok===false)malos.push(esc(a.texto||a.ruta)+': '+esc(r.error||''));
    }
  }finally{mandando=false;}
  if(!n)return;
  if(malos.length)abrirModal('<div class=""medio"">Se mandó lo marcado sin conexión</div><p>'+(n-malos.length)+' quedaron bien. Estos no se pudieron aplicar (avisa al supervisor):</p><div class=""aviso ambar"">'+malos.join('<br>')+'</div><div class=""botones""><button class=""ok"" id=""bEntendido"">Entendido</button></div>'),$('#bEntendido').onclick=cerrarModal;
  refrescar(true);
}
async function api(ruta,cuerpo,sinAviso){
  let r;
  try{
    const ctl=new AbortController();const t=setTimeout(()=>ctl.abort(),8000);
    r=await fetch(ruta,{method:cuerpo?'POST':'GET',headers:{'X-Gescom-Clave':K,'Content-Type':'application/json'},body:cuerpo?JSON.stringify(cuerpo):undefined,signal:ctl.signal,cache:'no-store'});
    clearTimeout(t);
  }catch(e){
    conexion(false);
    if(cuerpo&&!sinAviso)avisoNoLlego();
    throw new Error('red');
  }
  conexion(true);
  const j=await r.json().catch(()=>({error:'Respuesta inválida'}));
  if(j.ahora){desfase=new Date(j.ahora)-Date.now();}
  if(r.status===403){$('#app').innerHTML='<div class=""aviso rojo"">'+esc(j.error||'Este dispositivo no está enlazado.')+'</div>';throw new Error('clave');}
  return j;
}
function toast(t,ms){const e=$('#toast');e.textContent=t;e.style.display='block';clearTimeout(e._t);e._t=setTimeout(()=>e.style.display='none',ms||3500);}
function cerrarModal(){$('#velo').classList.remove('ver');if(pendiente)setTimeout(()=>refrescar(true),50);}
function avisoNoLlego(){cerrarModalSinRefresco();abrirModal('<div class=""medio"">No llegó al computador</div><div class=""aviso rojo"" style=""margin-top:12px"">Se cortó la conexión justo al tocar: eso NO quedó marcado.</div><p>Cuando desaparezca el aviso rojo de arriba, vuelve a tocarlo.</p><div class=""botones""><button class=""acento"" id=""bEntendido"">Entendido</button></div>');$('#bEntendido').onclick=cerrarModal;$('#bEntendido').style.pointerEvents='auto';$('#bEntendido').style.opacity='1';}
function cerrarModalSinRefresco(){$('#velo').classList.remove('ver');}
function abrirModal(html){$('#modal').innerHTML=html;$('#velo').classList.add('ver');}
$('#velo').addEventListener('click',e=>{if(e.target.id==='velo')cerrarModal();});
document.addEventListener('pointerdown',()=>ultimoToque=Date.now(),true);
setInterval(()=>{
  const t=ahora();$('#reloj').textContent=t.toLocaleTimeString('es-CL',{hour:'2-digit',minute:'2-digit'});
  document.querySelectorAll('[data-desde]').forEach(el=>{const d=new Date(el.dataset.desde);el.textContent=dur((t-d)/60000);});
  if(vista==='persona'&&!$('#velo').classList.contains('ver')&&Date.now()-ultimoToque>180000){persona=null;mostrarPersonas();}
},1000);
// Casi en vivo: cada 3 segundos se pregunta la «versión» de la planta (una consulta mínima); solo si cambió se recarga lo
// que se ve. Con un modal abierto o escribiendo una medida, queda pendiente y entra al terminar.
function ocupado(){const a=document.activeElement;return $('#velo').classList.contains('ver')||(a&&(a.tagName==='INPUT'||a.tagName==='TEXTAREA'));}
function refrescar(forzar){
  if(!inicio){arrancar();return;}
  if(enLinea&&cola.length){mandarCola();return;}
  if(ocupado()){pendiente=true;return;}
  pendiente=false;
  if(vista==='personas')mostrarPersonas(true);else if(persona)mostrarPersona(true);
}
async function revisar(forzar){
  if(revisando||document.hidden)return;revisando=true;
  try{const j=await api('/api/version');const cambio=version!==null&&j.v!==version;version=j.v;if(cola.length)mandarCola();else{if(cambio||forzar||pendiente)refrescar();if(cambio&&vista!=='personas')guardarTrabajos(cache.personas);}}
  catch(e){}finally{revisando=false;}
}
setInterval(()=>revisar(false),3000);
document.addEventListener('visibilitychange',()=>{if(!document.hidden)revisar(true);});
window.addEventListener('pageshow',()=>revisar(true));window.addEventListener('focus',()=>revisar(true));
window.addEventListener('online',()=>revisar(true));window.addEventListener('offline',()=>conexion(false));
document.addEventListener('focusout',()=>{if(pendiente)setTimeout(()=>{if(!ocupado())refrescar();},300);});

async function arrancar(){
  pintarPendientes();
  try{inicio=await api('/api/inicio');guardarCache('inicio',inicio);}catch(e){
    if(e.message!=='red')return;
    if(cache.inicio&&!inicio){inicio=cache.inicio;}else{setTimeout(arrancar,3000);return;}
  }
  if(cola.length&&enLinea)mandarCola();
  $('#titulo').textContent=(inicio.empresa||'Gescom')+' · Planta';
  pintarPuesto();
  if(!puesto)elegirPuesto();else mostrarPersonas();
}
function pintarPuesto(){$('#bPuesto').textContent=puesto?('Puesto: '+puesto.nombre):'Todas las etapas';}
$('#bPuesto').onclick=()=>elegirPuesto();
function elegirPuesto(){
  const ops=[{id:0,nombre:'Todas las etapas'}].concat(inicio.puestos);
  abrirModal('<div class=""medio"">¿En qué puesto está este dispositivo?</div><p class=""tenue"">Así muestra primero el trabajo de esa etapa. Se puede cambiar cuando quieras.</p><div class=""opciones"">'+
    ops.map(p=>'<button data-p=""'+p.id+'"">'+esc(p.nombre)+'</button>').join('')+'</div>');
  $('#modal').querySelectorAll('[data-p]').forEach(b=>b.onclick=()=>{const id=+b.dataset.p;puesto=id?ops.find(o=>o.id===id):null;
    try{localStorage.setItem('gescom_puesto',JSON.stringify(puesto));}catch(e){} pintarPuesto();cerrarModal();mostrarPersonas();});
}
async function mostrarPersonas(silencio){
  vista='personas';persona=null;
  let j;
  if(!enLinea&&cache.personas)j=cache.personas;
  else{try{j=await api('/api/personas');guardarCache('personas',j);guardarTrabajos(j);}catch(e){if(e.message!=='red'||!cache.personas)return;j=cache.personas;}}
  if(vista!=='personas')return;
  $('#app').innerHTML='<div class=""medio"" style=""margin-bottom:12px"">¿Quién eres?</div>'+
    (j.personas.length?'':'<div class=""aviso ambar"">No hay operarios activos. Agrégalos en Gescom (Industria → Habilidades y turnos).</div>')+
    '<div class=""rejilla"">'+j.personas.map(p=>'<div class=""persona"" data-id=""'+p.id+'""><div class=""av"" style=""background:'+(p.trabajando?esc(p.color||'#E67E22'):'#8A8F98')+'"">'+
      (p.foto?'<img alt="""" src=""/api/foto?o='+p.id+'&v='+p.foto+'&k='+encodeURIComponent(K)+'"" onerror=""this.remove()"">':esc(p.iniciales))+'</div>'+
      '<div class=""n"">'+esc(p.nombre)+'</div><div class=""e"">'+(p.trabajando?'N° '+p.numero+' · '+esc(p.etapa)+' · <span data-desde=""'+p.desde+'""></span>':'Libre')+'</div></div>').join('')+'</div>'+
    (j.ausentes.length?'<p class=""tenue"" style=""margin-top:16px"">Hoy no vienen: '+j.ausentes.map(esc).join(', ')+'</p>':'');
  document.querySelectorAll('.persona').forEach(el=>el.onclick=()=>{persona=j.personas.find(p=>p.id===+el.dataset.id);ultimoToque=Date.now();mostrarPersona();});
}
async function mostrarPersona(silencio){
  vista='persona';
  const ck='t'+persona.id;let j;
  if(!enLinea&&cache[ck])j=cache[ck];
  else{try{j=await api('/api/trabajo?operario='+persona.id);guardarCache(ck,j);}catch(e){if(e.message!=='red')return;j=cache[ck]||(persona.trabajando?null:{trabajo:null});}}
  if(!j){$('#app').innerHTML='<div class=""fila"" style=""margin-bottom:12px""><button class=""chico"" id=""bSalir"">← Salir</button><div class=""medio crece"">Hola, '+esc(persona.nombre.split(' ')[0])+'</div></div><div class=""aviso ambar"">Tu trabajo todavía no está aquí. Espera un momento y vuelve a tocar tu nombre.</div>';$('#bSalir').onclick=()=>mostrarPersonas();return;}
  const w=j.trabajo;
  // Cambios a lo guardado en la tablet (lo que se marca sin conexión se ve al tiro)
  const tocar=f=>{f(w);guardarCache(ck,j);};
  const libre=ids=>{(cache.personas?.personas||[]).forEach(p=>{if(ids.includes(p.id)){p.trabajando=false;p.numero=null;p.etapa='';}});guardarCache('personas',cache.personas);ids.forEach(i=>guardarCache('t'+i,{trabajo:null}));};
  if(!w)return mostrarCola();
  const parada=w.parada?'<div class=""aviso rojo"">La máquina está detenida desde las '+esc(w.parada.desde.substr(11,5))+': '+esc(w.parada.motivo)+'<div class=""botones""><button class=""ok"" id=""bVolvio"">Volvió la máquina</button></div></div>':'';
  $('#app').innerHTML='<div class=""fila"" style=""margin-bottom:12px""><button class=""chico"" id=""bSalir"">← Salir</button><div class=""medio crece"">Hola, '+esc(persona.nombre.split(' ')[0])+'</div></div>'+parada+
    '<div class=""tarjeta""><div class=""fila""><span class=""etq"" style=""background:'+esc(w.color||'#E67E22')+'"">'+esc(w.etapa)+'</span><span class=""tenue"">'+esc(w.centro)+'</span></div>'+
    '<div class=""grande"" style=""margin-top:8px"">Orden N° '+w.numero+' · '+esc(w.cliente)+'</div><div class=""tenue"" style=""margin-top:4px"">'+esc(w.resumen)+'</div>'+
    (w.observaciones?'<div class=""aviso ambar"" style=""margin-top:12px"">'+esc(w.observaciones)+'</div>':'')+
    '<div class=""fila"" style=""margin-top:12px""><div class=""crece"">Llevas <b data-desde=""'+w.desde+'""></b>'+(w.minEstandar>0?' <span class=""tenue"">· el estándar es '+dur(w.minEstandar)+'</span>':'')+'</div>'+
    (w.companeros.length?'<div class=""tenue"">Contigo: '+w.companeros.map(esc).join(', ')+'</div>':'')+'</div></div>'+
    (w.tareas.length?'<div class=""tarjeta""><div class=""medio"">Paso a paso</div>'+w.tareas.map(t=>'<div class=""tarea '+(t.hecha?'hecha ':'')+(t.sub?'sub ':'')+(t.grupo?'grupo':'')+'"" data-t=""'+t.id+'"" data-h=""'+(t.hecha?1:0)+'"" data-g=""'+(t.grupo?1:0)+'"">'+
      (t.grupo?'':'<div class=""caja"">'+(t.hecha?'✓':'')+'</div>')+'<div class=""crece"">'+esc(t.nombre)+'</div><div class=""tenue"">'+esc(t.detalle)+'</div></div>').join('')+'</div>':'')+
    (w.controles.length?'<div class=""tarjeta""><div class=""medio"">Control de calidad</div>'+w.controles.map(c=>'<div class=""control""><div class=""fila""><div class=""crece""><b>'+esc(c.nombre)+'</b>'+(c.pcc?' <span class=""etq"" style=""background:var(--rojo)"">PUNTO CRÍTICO</span>':'')+
      '<div class=""tenue"">'+esc(c.rango)+(c.piezas>1?' · revisar '+c.piezas+' piezas':'')+'</div>'+(c.aviso?'<div class=""tenue"" style=""color:var(--ambar)"">'+esc(c.aviso)+'</div>':'')+'</div>'+
      '<div style=""font-weight:700;color:'+(c.pend||c.aprobado===null?'var(--ambar)':c.aprobado?'var(--verde)':'var(--rojo)')+'"">'+(c.pend?'Guardado · '+esc(c.ultimo):c.aprobado===null?'Falta':(c.aprobado?'Aprobado · ':'Rechazado · ')+esc(c.ultimo))+'</div></div>'+
      '<div class=""botones"">'+(c.medida?'<input type=""text"" inputmode=""decimal"" autocomplete=""off"" autocorrect=""off"" spellcheck=""false"" placeholder=""'+esc(c.unidad)+'"" id=""v'+c.id+'""><button class=""acento"" data-c=""'+c.id+'"" data-m=""1"">Guardar medida</button>'
        :'<button class=""ok"" data-c=""'+c.id+'"" data-s=""1"">Sí, está bien</button><button class=""malo"" data-c=""'+c.id+'"" data-s=""0"">No</button>')+'</div></div>').join('')+'</div>':'')+
    '<div class=""botones""><button id=""bPausar"">Pausar</button><button id=""bParada""'+(w.centroId?'':' disabled')+'>La máquina se detuvo</button><button id=""bProblema"">Problema con la pieza</button><button class=""ok"" id=""bTerminar"">Terminar «'+esc(w.etapa)+'»</button></div>';
  $('#bSalir').onclick=()=>mostrarPersonas();
  document.querySelectorAll('.tarea[data-t]').forEach(el=>{if(el.dataset.g==='1')return;el.onclick=async()=>{const id=+el.dataset.t,hecha=el.dataset.h!=='1';
    const t0=w.tareas.find(x=>x.id===id);
    const r=await accion('/api/tarea',{operario:persona.id,orden:w.orden,tarea:id,hecha:hecha},'Tarea «'+(t0?t0.nombre:id)+'»',()=>tocar(x=>{const t=x.tareas.find(y=>y.id===id);if(t){t.hecha=hecha;t.detalle=hecha?tsLocal(ahora()).substr(11,5)+' · sin mandar':'';}}));
    if(!r.ok)toast(r.error);mostrarPersona();};});
  document.querySelectorAll('[data-c]').forEach(b=>b.onclick=async()=>{const id=+b.dataset.c;const cuerpo={operario:persona.id,orden:w.orden,punto:id};
    if(b.dataset.m){const v=numero($('#v'+id).value);if(v===null){toast('Escribe la medida con números (por ejemplo 12,5)');return;}cuerpo.valor=v;}else cuerpo.sino=b.dataset.s==='1';
    const c0=w.controles.find(x=>x.id===id);
    const r=await accion('/api/control',cuerpo,'Control «'+(c0?c0.nombre:id)+'»',()=>tocar(x=>{const c=x.controles.find(y=>y.id===id);if(c){c.pend=true;c.ultimo=cuerpo.valor!==undefined?String(cuerpo.valor)+' '+(c.unidad||''):(cuerpo.sino?'Sí':'No');}}));
    if(!r.ok)toast(r.error);else if(!r.guardado)toast(r.mas.aprobado?'Aprobado':'Rechazado: avisa al supervisor',r.mas.aprobado?2500:5000);mostrarPersona();});
  $('#bPausar').onclick=async()=>{const r=await accion('/api/pausar',{operario:persona.id},'Pausa de '+persona.nombre,()=>libre([persona.id]));
    if(!r.ok)toast(r.error);else if(!r.guardado)toast('En pausa. Tus compañeros siguen.');mostrarPersonas();};
  if(w.parada)$('#bVolvio').onclick=async()=>{const r=await accion('/api/volvio',{parada:w.parada.id,centro:w.centroId},'Volvió '+(w.centro||'la máquina'),()=>tocar(x=>{x.parada=null;}));if(!r.ok)toast(r.error);mostrarPersona();};
  $('#bParada').onclick=()=>{abrirModal('<div class=""medio"">¿Por qué se detuvo '+esc(w.centro)+'?</div><div class=""opciones"">'+inicio.motivosParada.map(m=>'<button data-m=""'+esc(m)+'"">'+esc(m)+'</button>').join('')+'</div><button id=""bCancelar"">Cancelar</button>');
    $('#bCancelar').onclick=cerrarModal;$('#modal').querySelectorAll('[data-m]').forEach(b=>b.onclick=async()=>{const m=b.dataset.m;
      const r=await accion('/api/parada',{centro:w.centroId,motivo:m},'Parada de '+(w.centro||'la máquina'),()=>tocar(x=>{x.parada={id:0,motivo:m,desde:tsLocal(ahora())};}));cerrarModal();if(!r.ok)toast(r.error);mostrarPersona();});};
  $('#bProblema').onclick=()=>{abrirModal('<div class=""medio"">¿Qué pasó con la pieza?</div><div class=""opciones"">'+inicio.motivosProblema.map(m=>'<button data-m=""'+esc(m)+'"">'+esc(m)+'</button>').join('')+
    '</div><textarea id=""tDesc"" placeholder=""Cuéntalo en pocas palabras (opcional)""></textarea><div class=""fila"" style=""margin-top:10px""><span>Cantidad</span><input id=""tCant"" type=""text"" inputmode=""decimal"" autocomplete=""off"" inputmode=""decimal"" value=""1"" style=""font:inherit;width:110px;min-height:48px;border-radius:12px;border:2px solid var(--linea);padding:6px;background:var(--fondo);color:var(--texto)""></div><div class=""botones""><button id=""bCancelar"">Cancelar</button></div>');
    $('#bCancelar').onclick=cerrarModal;$('#modal').querySelectorAll('[data-m]').forEach(b=>b.onclick=async()=>{const r=await accion('/api/problema',{operario:persona.id,motivo:b.dataset.m,descripcion:$('#tDesc').value,cantidad:numero($('#tCant').value)||1},'Problema con la pieza');
      cerrarModal();if(!r.guardado)toast(r.ok?'Avisado: el supervisor lo verá en Calidad.':r.error,4000);mostrarPersona();});};
  $('#bTerminar').onclick=()=>{const fin=async()=>{cerrarModal();
      const juntos=(cache.personas?.personas||[]).filter(p=>p.trabajando&&p.numero===w.numero&&p.etapa===w.etapa).map(p=>p.id).concat([persona.id]);
      const r=await accion('/api/terminar',{operario:persona.id,orden:w.orden,etapa:w.etapaId},'Terminar «'+w.etapa+'» de la orden N° '+w.numero,()=>libre(juntos));
      if(!r.ok){toast(r.error,5000);return;}if(!r.guardado)toast('¡Listo! '+(r.mas||''),5000);mostrarPersonas();};
    if(!w.falta.length)return fin();
    abrirModal('<div class=""medio"">Antes de terminar</div><div class=""aviso ambar"" style=""margin-top:12px"">Falta: '+w.falta.map(esc).join(', ')+'.</div><div class=""botones""><button id=""bVolver"">Volver y completar</button><button class=""ok"" id=""bIgual"">Terminar igual</button></div>');
    $('#bVolver').onclick=cerrarModal;$('#bIgual').onclick=fin;};
}
async function mostrarCola(){
  vista='persona';
  let j;
  if(!enLinea){$('#app').innerHTML='<div class=""fila"" style=""margin-bottom:12px""><button class=""chico"" id=""bSalir"">← Salir</button><div class=""medio crece"">Hola, '+esc(persona.nombre.split(' ')[0])+'</div></div><div class=""aviso ambar"">No tienes nada en curso. Para empezar una orden nueva, espera un momento y vuelve a tocar tu nombre.</div>';$('#bSalir').onclick=()=>mostrarPersonas();return;}
  try{j=await api('/api/cola'+(puesto?'?etapa='+puesto.id:''));}catch(e){return;}
  $('#app').innerHTML='<div class=""fila"" style=""margin-bottom:12px""><button class=""chico"" id=""bSalir"">← Salir</button><div class=""medio crece"">Hola, '+esc(persona.nombre.split(' ')[0])+' · ¿qué vas a hacer?</div></div>'+
    (j.cola.length?'':'<div class=""aviso verde"">No hay órdenes esperando en '+esc(puesto?puesto.nombre:'la planta')+'.</div>')+
    '<div class=""cola"">'+j.cola.map(c=>'<div class=""tarjeta""><div class=""barra"" style=""background:'+esc(c.color||'#E67E22')+'""></div><div class=""crece""><div class=""medio"">N° '+c.numero+' · '+esc(c.cliente)+'</div>'+
      '<div class=""tenue"">'+esc(c.resumen)+'</div><div class=""tenue"">'+esc(c.etapa)+' · '+esc(c.avance)+' · <span style=""color:'+(c.atrasada?'var(--rojo)':'inherit')+'"">'+esc(c.cuando)+'</span>'+
      (c.trabajando.length?' · Trabajando: '+c.trabajando.map(esc).join(', '):'')+'</div></div>'+
      (c.afuera?'<span class=""tenue"">En el proveedor</span>':'<button class=""acento solo-red"" data-o=""'+c.orden+'"" data-e=""'+c.etapaId+'"">'+esc(c.boton)+'</button>')+'</div>').join('')+'</div>';
  $('#bSalir').onclick=()=>mostrarPersonas();
  document.querySelectorAll('[data-o]').forEach(b=>b.onclick=async()=>{const r=await api('/api/empezar',{operario:persona.id,orden:+b.dataset.o,etapa:+b.dataset.e});
    if(!r.ok){toast(r.error,5000);return;}if(r.mas&&r.mas.length)toast(r.mas.join(' · '),5000);mostrarPersona();});
}
arrancar();
</script>
</body></html>";
}
}
