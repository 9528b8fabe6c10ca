/*
 * Supplies property descriptors that let bindings read and write members of several view models
 * without reflection: the fleet view model, the photo form, single photo entries, the geo-clients
 * map view model and its categories. Each bound member has up to three parts. A private static
 * getter casts the target object and returns the property. An optional static setter casts both
 * the target and the value before assigning. A public static method wraps these in an Avalonia
 * ClrPropertyInfo along with the property name and declared type. That wrapper is built on the
 * first call, kept in a static nullable field and returned from the field on later calls; members
 * that are only read, such as the commands, get a null setter.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Styling;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Controls.Templates;
using Avalonia.Data.Core;
using Avalonia.Data;

namespace CompiledAvaloniaXaml
{
    internal partial class XamlIlHelpers
    {
        /// <summary>
        /// Returns the descriptor for PlanesActivos, declared as a List of ComboItem, wrapping ckox
        /// as the read delegate and ckoy as the write delegate.
        /// </summary>
        public static IPropertyInfo ckoz()
        {
            // The null test is the only cache check: once _ckoz holds a value, no new
            // ClrPropertyInfo is created and that same instance is handed to every later caller.
            if (_ckoz != null)
            {
                return _ckoz;
            }
            // Reached only while the field is still null: builds the descriptor from the name, the
            // two delegates and the declared type.
            _ckoz = new ClrPropertyInfo(
                "PlanesActivos",
                ckox,
                ckoy,
                typeof(global::System.Collections.Generic.List<global::PrivoRix.Models.ComboItem>));
            // Returns the freshly stored field rather than a local, so the first caller gets the
            // same object that later callers will receive from the cache.
            return _ckoz;
        }
        /// <summary>
        /// Cache behind ckoz; starts null, is assigned once by ckoz and is never cleared anywhere
        /// in this class.
        /// </summary>
        static IPropertyInfo? _ckoz;

        /// <summary>
        /// Read delegate for MPlan: the target arrives as object and is cast to
        /// FlotaTerrenoViewModel, so any other target type throws InvalidCastException instead of
        /// yielding null.
        /// </summary>
        private static object ckpa(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).MPlan;

        /// <summary>
        /// Write delegate for MPlan: a null value passes the reference cast to ComboItem and clears
        /// the selection, while an object of another type throws InvalidCastException.
        /// </summary>
        static void ckpb(object a, object b) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).MPlan = (global::PrivoRix.Models.ComboItem)b;

        /// <summary>
        /// Descriptor for MPlan, reported with type ComboItem and the same build-once-then-reuse
        /// path as ckoz.
        /// </summary>
        public static IPropertyInfo ckpc()
        {
            if (_ckpc != null)
            {
                return _ckpc;
            }
            _ckpc = new ClrPropertyInfo(
                "MPlan",
                ckpa,
                ckpb,
                typeof(global::PrivoRix.Models.ComboItem));
            return _ckpc;
        }
        static IPropertyInfo? _ckpc;

        /// <summary>
        /// Reads MMarcaTitulo; the string is returned as object, so a null title stays null.
        /// </summary>
        private static object ckpd(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).MMarcaTitulo;

        /// <summary>
        /// The reference cast to String does no conversion: a boxed number written here throws
        /// InvalidCastException rather than being turned into text.
        /// </summary>
        static void ckpe(object a, object b) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).MMarcaTitulo = (System.String)b;

        /// <summary>
        /// Read-write descriptor for MMarcaTitulo, backed by ckpd and ckpe.
        /// </summary>
        public static IPropertyInfo ckpf()
        {
            if (_ckpf != null)
            {
                return _ckpf;
            }
            _ckpf = new ClrPropertyInfo(
                "MMarcaTitulo",
                ckpd,
                ckpe,
                typeof(global::System.String));
            return _ckpf;
        }
        static IPropertyInfo? _ckpf;

        /// <summary>
        /// MKm is declared as a string, not a number, so reads return the text exactly as last
        /// stored.
        /// </summary>
        private static object ckpg(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).MKm;

        /// <summary>
        /// No numeric parsing happens here: writing "1200" stores the string "1200", and writing
        /// null stores null.
        /// </summary>
        static void ckph(object a, object b) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).MKm = (System.String)b;

        /// <summary>
        /// Descriptor for MKm, typed String to match the text-based setter above.
        /// </summary>
        public static IPropertyInfo ckpi()
        {
            if (_ckpi != null)
            {
                return _ckpi;
            }
            _ckpi = new ClrPropertyInfo(
                "MKm",
                ckpg,
                ckph,
                typeof(global::System.String));
            return _ckpi;
        }
        static IPropertyInfo? _ckpi;

        /// <summary>
        /// Reads MCosto; like MKm it is kept as text.
        /// </summary>
        private static object ckpj(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).MCosto;

        /// <summary>
        /// Stores the cost as a string unchanged; a non-string value throws InvalidCastException at
        /// the cast.
        /// </summary>
        static void ckpk(object a, object b) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).MCosto = (System.String)b;

        /// <summary>
        /// Descriptor for MCosto built from ckpj and ckpk on first use.
        /// </summary>
        public static IPropertyInfo ckpl()
        {
            if (_ckpl != null)
            {
                return _ckpl;
            }
            _ckpl = new ClrPropertyInfo(
                "MCosto",
                ckpj,
                ckpk,
                typeof(global::System.String));
            return _ckpl;
        }
        static IPropertyInfo? _ckpl;

        /// <summary>
        /// Read delegate for MRepuestos on the fleet view model.
        /// </summary>
        private static object ckpm(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).MRepuestos;

        /// <summary>
        /// Assigns MRepuestos; null is accepted because String is a reference type.
        /// </summary>
        static void ckpn(object a, object b) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).MRepuestos = (System.String)b;

        /// <summary>
        /// Read-write descriptor for MRepuestos, typed String.
        /// </summary>
        public static IPropertyInfo ckpo()
        {
            if (_ckpo != null)
            {
                return _ckpo;
            }
            _ckpo = new ClrPropertyInfo(
                "MRepuestos",
                ckpm,
                ckpn,
                typeof(global::System.String));
            return _ckpo;
        }
        static IPropertyInfo? _ckpo;

        /// <summary>
        /// Read delegate for MTaller.
        /// </summary>
        private static object ckpp(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).MTaller;

        /// <summary>
        /// Assigns MTaller after casting the value to String.
        /// </summary>
        static void ckpq(object a, object b) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).MTaller = (System.String)b;

        /// <summary>
        /// Descriptor for MTaller, cached in _ckpr after its first construction.
        /// </summary>
        public static IPropertyInfo ckpr()
        {
            if (_ckpr != null)
            {
                return _ckpr;
            }
            _ckpr = new ClrPropertyInfo(
                "MTaller",
                ckpp,
                ckpq,
                typeof(global::System.String));
            return _ckpr;
        }
        static IPropertyInfo? _ckpr;

        /// <summary>
        /// Read delegate for MDetalle.
        /// </summary>
        private static object ckps(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).MDetalle;

        /// <summary>
        /// Assigns MDetalle; values must already be strings or null.
        /// </summary>
        static void ckpt(object a, object b) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).MDetalle = (System.String)b;

        /// <summary>
        /// Descriptor for MDetalle, backed by ckps and ckpt.
        /// </summary>
        public static IPropertyInfo ckpu()
        {
            if (_ckpu != null)
            {
                return _ckpu;
            }
            _ckpu = new ClrPropertyInfo(
                "MDetalle",
                ckps,
                ckpt,
                typeof(global::System.String));
            return _ckpu;
        }
        static IPropertyInfo? _ckpu;

        /// <summary>
        /// Reads MError, the error text paired with the maintenance fields above.
        /// </summary>
        private static object ckpv(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).MError;

        /// <summary>
        /// Writable, so a write of null through the descriptor assigns null to MError.
        /// </summary>
        static void ckpw(object a, object b) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).MError = (System.String)b;

        /// <summary>
        /// Descriptor for MError, typed String.
        /// </summary>
        public static IPropertyInfo ckpx()
        {
            if (_ckpx != null)
            {
                return _ckpx;
            }
            _ckpx = new ClrPropertyInfo(
                "MError",
                ckpv,
                ckpw,
                typeof(global::System.String));
            return _ckpx;
        }
        static IPropertyInfo? _ckpx;

        /// <summary>
        /// Reads GuardarMantCommand; this is the only accessor this class has for that command.
        /// </summary>
        private static object ckpy(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).GuardarMantCommand;

        /// <summary>
        /// Passes null in the setter slot, so this descriptor can read the command but has no
        /// delegate to write it; the declared type is the IRelayCommand interface rather than a
        /// concrete class.
        /// </summary>
        public static IPropertyInfo ckpz()
        {
            if (_ckpz != null)
            {
                return _ckpz;
            }
            _ckpz = new ClrPropertyInfo(
                "GuardarMantCommand",
                ckpy,
                null,
                typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand));
            return _ckpz;
        }
        static IPropertyInfo? _ckpz;

        /// <summary>
        /// Reads PlanAbierto; the bool is boxed on return.
        /// </summary>
        private static object ckqa(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).PlanAbierto;

        /// <summary>
        /// Unboxes to Boolean, so the value must be a boxed bool: null throws
        /// NullReferenceException and a boxed int such as 1 throws InvalidCastException.
        /// </summary>
        static void ckqb(object a, object b) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).PlanAbierto = (System.Boolean)b;

        /// <summary>
        /// Descriptor for PlanAbierto, typed Boolean.
        /// </summary>
        public static IPropertyInfo ckqc()
        {
            if (_ckqc != null)
            {
                return _ckqc;
            }
            _ckqc = new ClrPropertyInfo(
                "PlanAbierto",
                ckqa,
                ckqb,
                typeof(global::System.Boolean));
            return _ckqc;
        }
        static IPropertyInfo? _ckqc;

        /// <summary>
        /// Read delegate for PlanTitulo.
        /// </summary>
        private static object ckqd(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).PlanTitulo;

        /// <summary>
        /// Assigns PlanTitulo after a reference cast to String.
        /// </summary>
        static void ckqe(object a, object b) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).PlanTitulo = (System.String)b;

        /// <summary>
        /// Descriptor for PlanTitulo, read-write.
        /// </summary>
        public static IPropertyInfo ckqf()
        {
            if (_ckqf != null)
            {
                return _ckqf;
            }
            _ckqf = new ClrPropertyInfo(
                "PlanTitulo",
                ckqd,
                ckqe,
                typeof(global::System.String));
            return _ckqf;
        }
        static IPropertyInfo? _ckqf;

        /// <summary>
        /// Reads CerrarPlanCommand from the fleet view model.
        /// </summary>
        private static object ckqg(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).CerrarPlanCommand;

        /// <summary>
        /// Read-only command descriptor: the setter argument is null, as for GuardarMantCommand.
        /// </summary>
        public static IPropertyInfo ckqh()
        {
            if (_ckqh != null)
            {
                return _ckqh;
            }
            _ckqh = new ClrPropertyInfo(
                "CerrarPlanCommand",
                ckqg,
                null,
                typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand));
            return _ckqh;
        }
        static IPropertyInfo? _ckqh;

        /// <summary>
        /// Read delegate for PNombre.
        /// </summary>
        private static object ckqi(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).PNombre;

        /// <summary>
        /// Assigns PNombre; null is allowed by the reference cast.
        /// </summary>
        static void ckqj(object a, object b) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).PNombre = (System.String)b;

        /// <summary>
        /// Descriptor for PNombre, typed String.
        /// </summary>
        public static IPropertyInfo ckqk()
        {
            if (_ckqk != null)
            {
                return _ckqk;
            }
            _ckqk = new ClrPropertyInfo(
                "PNombre",
                ckqi,
                ckqj,
                typeof(global::System.String));
            return _ckqk;
        }
        static IPropertyInfo? _ckqk;

        /// <summary>
        /// Read delegate for PActivo.
        /// </summary>
        private static object ckql(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).PActivo;

        /// <summary>
        /// Same unboxing rule as PlanAbierto: only a boxed bool succeeds, null or other value types
        /// throw.
        /// </summary>
        static void ckqm(object a, object b) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).PActivo = (System.Boolean)b;

        /// <summary>
        /// Descriptor for PActivo, typed Boolean.
        /// </summary>
        public static IPropertyInfo ckqn()
        {
            if (_ckqn != null)
            {
                return _ckqn;
            }
            _ckqn = new ClrPropertyInfo(
                "PActivo",
                ckql,
                ckqm,
                typeof(global::System.Boolean));
            return _ckqn;
        }
        static IPropertyInfo? _ckqn;

        /// <summary>
        /// Reads PError, the error text for the plan fields.
        /// </summary>
        private static object ckqo(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).PError;

        /// <summary>
        /// Assigns PError as a string.
        /// </summary>
        static void ckqp(object a, object b) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).PError = (System.String)b;

        /// <summary>
        /// Descriptor for PError, built from ckqo and ckqp.
        /// </summary>
        public static IPropertyInfo ckqq()
        {
            if (_ckqq != null)
            {
                return _ckqq;
            }
            _ckqq = new ClrPropertyInfo(
                "PError",
                ckqo,
                ckqp,
                typeof(global::System.String));
            return _ckqq;
        }
        static IPropertyInfo? _ckqq;

        /// <summary>
        /// Reads GuardarPlanCommand.
        /// </summary>
        private static object ckqr(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).GuardarPlanCommand;

        /// <summary>
        /// Read-only descriptor for GuardarPlanCommand; no write delegate is supplied.
        /// </summary>
        public static IPropertyInfo ckqs()
        {
            if (_ckqs != null)
            {
                return _ckqs;
            }
            _ckqs = new ClrPropertyInfo(
                "GuardarPlanCommand",
                ckqr,
                null,
                typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand));
            return _ckqs;
        }
        static IPropertyInfo? _ckqs;

        /// <summary>
        /// Reads CierreAbierto.
        /// </summary>
        private static object ckqt(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).CierreAbierto;

        /// <summary>
        /// Requires a boxed Boolean; a null value throws NullReferenceException on unboxing.
        /// </summary>
        static void ckqu(object a, object b) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).CierreAbierto = (System.Boolean)b;

        /// <summary>
        /// Descriptor for CierreAbierto, typed Boolean.
        /// </summary>
        public static IPropertyInfo ckqv()
        {
            if (_ckqv != null)
            {
                return _ckqv;
            }
            _ckqv = new ClrPropertyInfo(
                "CierreAbierto",
                ckqt,
                ckqu,
                typeof(global::System.Boolean));
            return _ckqv;
        }
        static IPropertyInfo? _ckqv;

        /// <summary>
        /// Reads CerrarCierreCommand.
        /// </summary>
        private static object ckqw(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).CerrarCierreCommand;

        /// <summary>
        /// Read-only descriptor for CerrarCierreCommand, typed IRelayCommand.
        /// </summary>
        public static IPropertyInfo ckqx()
        {
            if (_ckqx != null)
            {
                return _ckqx;
            }
            _ckqx = new ClrPropertyInfo(
                "CerrarCierreCommand",
                ckqw,
                null,
                typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand));
            return _ckqx;
        }
        static IPropertyInfo? _ckqx;

        /// <summary>
        /// Reads CFecha; an empty nullable is boxed to null, a set date to a boxed DateTime.
        /// </summary>
        private static object ckqy(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).CFecha;

        /// <summary>
        /// Unlike the Boolean setters, null is accepted here: casting null to Nullable DateTime
        /// gives an empty value, and a boxed DateTime gives one whose HasValue is true.
        /// </summary>
        static void ckqz(object a, object b) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).CFecha = (System.Nullable<System.DateTime>)b;

        /// <summary>
        /// Descriptor for CFecha, declared as Nullable of DateTime so an empty date is a legal
        /// value.
        /// </summary>
        public static IPropertyInfo ckra()
        {
            if (_ckra != null)
            {
                return _ckra;
            }
            _ckra = new ClrPropertyInfo(
                "CFecha",
                ckqy,
                ckqz,
                typeof(global::System.Nullable<System.DateTime>));
            return _ckra;
        }
        static IPropertyInfo? _ckra;

        /// <summary>
        /// Read delegate for CFaltan, held as text.
        /// </summary>
        private static object ckrb(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).CFaltan;

        /// <summary>
        /// Assigns CFaltan without any numeric conversion.
        /// </summary>
        static void ckrc(object a, object b) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).CFaltan = (System.String)b;

        /// <summary>
        /// Descriptor for CFaltan, typed String.
        /// </summary>
        public static IPropertyInfo ckrd()
        {
            if (_ckrd != null)
            {
                return _ckrd;
            }
            _ckrd = new ClrPropertyInfo(
                "CFaltan",
                ckrb,
                ckrc,
                typeof(global::System.String));
            return _ckrd;
        }
        static IPropertyInfo? _ckrd;

        /// <summary>
        /// Read delegate for CNota.
        /// </summary>
        private static object ckre(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).CNota;

        /// <summary>
        /// Assigns CNota after a cast to String.
        /// </summary>
        static void ckrf(object a, object b) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).CNota = (System.String)b;

        /// <summary>
        /// Descriptor for CNota, cached in _ckrg.
        /// </summary>
        public static IPropertyInfo ckrg()
        {
            if (_ckrg != null)
            {
                return _ckrg;
            }
            _ckrg = new ClrPropertyInfo(
                "CNota",
                ckre,
                ckrf,
                typeof(global::System.String));
            return _ckrg;
        }
        static IPropertyInfo? _ckrg;

        /// <summary>
        /// Reads CError, the error text for the closing fields.
        /// </summary>
        private static object ckrh(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).CError;

        /// <summary>
        /// Assigns CError; null is accepted.
        /// </summary>
        static void ckri(object a, object b) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).CError = (System.String)b;

        /// <summary>
        /// Descriptor for CError, typed String.
        /// </summary>
        public static IPropertyInfo ckrj()
        {
            if (_ckrj != null)
            {
                return _ckrj;
            }
            _ckrj = new ClrPropertyInfo(
                "CError",
                ckrh,
                ckri,
                typeof(global::System.String));
            return _ckrj;
        }
        static IPropertyInfo? _ckrj;

        /// <summary>
        /// Reads GuardarCierreCommand.
        /// </summary>
        private static object ckrk(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).GuardarCierreCommand;

        /// <summary>
        /// Read-only descriptor for GuardarCierreCommand, typed IRelayCommand.
        /// </summary>
        public static IPropertyInfo ckrl()
        {
            if (_ckrl != null)
            {
                return _ckrl;
            }
            _ckrl = new ClrPropertyInfo(
                "GuardarCierreCommand",
                ckrk,
                null,
                typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand));
            return _ckrl;
        }
        static IPropertyInfo? _ckrl;

        /// <summary>
        /// Reads ConfirmarAbierto.
        /// </summary>
        private static object ckrm(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).ConfirmarAbierto;

        /// <summary>
        /// Requires a boxed Boolean, as with the other flags on this view model.
        /// </summary>
        static void ckrn(object a, object b) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).ConfirmarAbierto = (System.Boolean)b;

        /// <summary>
        /// Descriptor for ConfirmarAbierto, typed Boolean.
        /// </summary>
        public static IPropertyInfo ckro()
        {
            if (_ckro != null)
            {
                return _ckro;
            }
            _ckro = new ClrPropertyInfo(
                "ConfirmarAbierto",
                ckrm,
                ckrn,
                typeof(global::System.Boolean));
            return _ckro;
        }
        static IPropertyInfo? _ckro;

        /// <summary>
        /// Read delegate for ConfirmarTexto.
        /// </summary>
        private static object ckrp(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).ConfirmarTexto;

        /// <summary>
        /// Assigns ConfirmarTexto as a string.
        /// </summary>
        static void ckrq(object a, object b) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).ConfirmarTexto = (System.String)b;

        /// <summary>
        /// Descriptor for ConfirmarTexto, read-write.
        /// </summary>
        public static IPropertyInfo ckrr()
        {
            if (_ckrr != null)
            {
                return _ckrr;
            }
            _ckrr = new ClrPropertyInfo(
                "ConfirmarTexto",
                ckrp,
                ckrq,
                typeof(global::System.String));
            return _ckrr;
        }
        static IPropertyInfo? _ckrr;

        /// <summary>
        /// Reads CancelarConfirmarCommand.
        /// </summary>
        private static object ckrs(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).CancelarConfirmarCommand;

        /// <summary>
        /// Read-only descriptor; the setter slot is null.
        /// </summary>
        public static IPropertyInfo ckrt()
        {
            if (_ckrt != null)
            {
                return _ckrt;
            }
            _ckrt = new ClrPropertyInfo(
                "CancelarConfirmarCommand",
                ckrs,
                null,
                typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand));
            return _ckrt;
        }
        static IPropertyInfo? _ckrt;

        /// <summary>
        /// Reads AceptarConfirmarCommand.
        /// </summary>
        private static object ckru(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).AceptarConfirmarCommand;

        /// <summary>
        /// Read-only descriptor for AceptarConfirmarCommand, typed IRelayCommand.
        /// </summary>
        public static IPropertyInfo ckrv()
        {
            if (_ckrv != null)
            {
                return _ckrv;
            }
            _ckrv = new ClrPropertyInfo(
                "AceptarConfirmarCommand",
                ckru,
                null,
                typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand));
            return _ckrv;
        }
        static IPropertyInfo? _ckrv;

        /// <summary>
        /// Read delegate for ConfirmarBoton.
        /// </summary>
        private static object ckrw(object a) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).ConfirmarBoton;

        /// <summary>
        /// Assigns ConfirmarBoton after a reference cast to String.
        /// </summary>
        static void ckrx(object a, object b) =>
            ((global::PrivoRix.ViewModels.FlotaTerrenoViewModel)a).ConfirmarBoton = (System.String)b;

        /// <summary>
        /// Last fleet descriptor in this class: ConfirmarBoton, typed String.
        /// </summary>
        public static IPropertyInfo ckry()
        {
            if (_ckry != null)
            {
                return _ckry;
            }
            _ckry = new ClrPropertyInfo(
                "ConfirmarBoton",
                ckrw,
                ckrx,
                typeof(global::System.String));
            return _ckry;
        }
        static IPropertyInfo? _ckry;

        /// <summary>
        /// Switches target type: this getter casts to FotosFormulario, so passing a fleet view
        /// model here throws InvalidCastException.
        /// </summary>
        private static object ckrz(object a) =>
            ((global::PrivoRix.ViewModels.FotosFormulario)a).Cuenta;

        /// <summary>
        /// Cuenta has no write delegate, so the descriptor only reads it.
        /// </summary>
        public static IPropertyInfo cksa()
        {
            if (_cksa != null)
            {
                return _cksa;
            }
            _cksa = new ClrPropertyInfo(
                "Cuenta",
                ckrz,
                null,
                typeof(global::System.String));
            return _cksa;
        }
        static IPropertyInfo? _cksa;

        /// <summary>
        /// Returns the Fotos collection object held by the form itself, so items added to or
        /// removed from it are seen through this descriptor.
        /// </summary>
        private static object cksb(object a) =>
            ((global::PrivoRix.ViewModels.FotosFormulario)a).Fotos;

        /// <summary>
        /// Read-only: the collection can change its contents, but the property cannot be reassigned
        /// through this descriptor because the setter is null.
        /// </summary>
        public static IPropertyInfo cksc()
        {
            if (_cksc != null)
            {
                return _cksc;
            }
            _cksc = new ClrPropertyInfo(
                "Fotos",
                cksb,
                null,
                typeof(global::System.Collections.ObjectModel.ObservableCollection<global::PrivoRix.ViewModels.FotoDeFormulario>));
            return _cksc;
        }
        static IPropertyInfo? _cksc;

        /// <summary>
        /// Reads Mini from a single FotoDeFormulario entry rather than from the form.
        /// </summary>
        private static object cksd(object a) =>
            ((global::PrivoRix.ViewModels.FotoDeFormulario)a).Mini;

        /// <summary>
        /// Assigns Mini; the value must be an Avalonia Bitmap or null, otherwise the cast throws.
        /// </summary>
        static void ckse(object a, object b) =>
            ((global::PrivoRix.ViewModels.FotoDeFormulario)a).Mini = (global::Avalonia.Media.Imaging.Bitmap)b;

        /// <summary>
        /// Descriptor for Mini, typed Bitmap.
        /// </summary>
        public static IPropertyInfo cksf()
        {
            if (_cksf != null)
            {
                return _cksf;
            }
            _cksf = new ClrPropertyInfo(
                "Mini",
                cksd,
                ckse,
                typeof(global::Avalonia.Media.Imaging.Bitmap));
            return _cksf;
        }
        static IPropertyInfo? _cksf;

        /// <summary>
        /// Reads Resumen from a photo entry.
        /// </summary>
        private static object cksg(object a) =>
            ((global::PrivoRix.ViewModels.FotoDeFormulario)a).Resumen;

        /// <summary>
        /// Read-only descriptor for Resumen, typed String.
        /// </summary>
        public static IPropertyInfo cksh()
        {
            if (_cksh != null)
            {
                return _cksh;
            }
            _cksh = new ClrPropertyInfo(
                "Resumen",
                cksg,
                null,
                typeof(global::System.String));
            return _cksh;
        }
        static IPropertyInfo? _cksh;

        /// <summary>
        /// Reads AgregarCommand from the photo form.
        /// </summary>
        private static object cksi(object a) =>
            ((global::PrivoRix.ViewModels.FotosFormulario)a).AgregarCommand;

        /// <summary>
        /// Declared as IAsyncRelayCommand, unlike the fleet commands, which are IRelayCommand.
        /// </summary>
        public static IPropertyInfo cksj()
        {
            if (_cksj != null)
            {
                return _cksj;
            }
            _cksj = new ClrPropertyInfo(
                "AgregarCommand",
                cksi,
                null,
                typeof(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand));
            return _cksj;
        }
        static IPropertyInfo? _cksj;

        /// <summary>
        /// Reads PuedeAgregar; the bool is boxed on return.
        /// </summary>
        private static object cksk(object a) =>
            ((global::PrivoRix.ViewModels.FotosFormulario)a).PuedeAgregar;

        /// <summary>
        /// Read-only descriptor for PuedeAgregar, so it can be read but not written through this
        /// descriptor.
        /// </summary>
        public static IPropertyInfo cksl()
        {
            if (_cksl != null)
            {
                return _cksl;
            }
            _cksl = new ClrPropertyInfo(
                "PuedeAgregar",
                cksk,
                null,
                typeof(global::System.Boolean));
            return _cksl;
        }
        static IPropertyInfo? _cksl;

        /// <summary>
        /// Reads Error from the photo form.
        /// </summary>
        private static object cksm(object a) =>
            ((global::PrivoRix.ViewModels.FotosFormulario)a).Error;

        /// <summary>
        /// Assigns Error as a string; null is accepted.
        /// </summary>
        static void cksn(object a, object b) =>
            ((global::PrivoRix.ViewModels.FotosFormulario)a).Error = (System.String)b;

        /// <summary>
        /// Descriptor for Error, read-write.
        /// </summary>
        public static IPropertyInfo ckso()
        {
            if (_ckso != null)
            {
                return _ckso;
            }
            _ckso = new ClrPropertyInfo(
                "Error",
                cksm,
                cksn,
                typeof(global::System.String));
            return _ckso;
        }
        static IPropertyInfo? _ckso;

        /// <summary>
        /// Switches target type to GeoClientesViewModel; reads CentroLat as a boxed double.
        /// </summary>
        private static object cksp(object a) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).CentroLat;

        /// <summary>
        /// Unboxing needs an exact Double: a boxed 10.0 works, while a boxed int 10 or a boxed
        /// float throws InvalidCastException.
        /// </summary>
        static void cksq(object a, object b) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).CentroLat = (System.Double)b;

        /// <summary>
        /// Descriptor for CentroLat, typed Double.
        /// </summary>
        public static IPropertyInfo cksr()
        {
            if (_cksr != null)
            {
                return _cksr;
            }
            _cksr = new ClrPropertyInfo(
                "CentroLat",
                cksp,
                cksq,
                typeof(global::System.Double));
            return _cksr;
        }
        static IPropertyInfo? _cksr;

        /// <summary>
        /// Reads CentroLng.
        /// </summary>
        private static object ckss(object a) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).CentroLng;

        /// <summary>
        /// Same exact-Double unboxing rule as CentroLat.
        /// </summary>
        static void ckst(object a, object b) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).CentroLng = (System.Double)b;

        /// <summary>
        /// Descriptor for CentroLng, typed Double.
        /// </summary>
        public static IPropertyInfo cksu()
        {
            if (_cksu != null)
            {
                return _cksu;
            }
            _cksu = new ClrPropertyInfo(
                "CentroLng",
                ckss,
                ckst,
                typeof(global::System.Double));
            return _cksu;
        }
        static IPropertyInfo? _cksu;

        /// <summary>
        /// Reads Zoom as a boxed int.
        /// </summary>
        private static object cksv(object a) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).Zoom;

        /// <summary>
        /// Unboxes to Int32: a boxed 12 succeeds, but a boxed 12.0 or a boxed long 12 throws
        /// InvalidCastException.
        /// </summary>
        static void cksw(object a, object b) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).Zoom = (System.Int32)b;

        /// <summary>
        /// Descriptor for Zoom, typed Int32.
        /// </summary>
        public static IPropertyInfo cksx()
        {
            if (_cksx != null)
            {
                return _cksx;
            }
            _cksx = new ClrPropertyInfo(
                "Zoom",
                cksv,
                cksw,
                typeof(global::System.Int32));
            return _cksx;
        }
        static IPropertyInfo? _cksx;

        /// <summary>
        /// Reads Capa, typed CapaMapa.
        /// </summary>
        private static object cksy(object a) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).Capa;

        /// <summary>
        /// Assigns Capa after casting the value to CapaMapa.
        /// </summary>
        static void cksz(object a, object b) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).Capa = (global::PrivoRix.ViewModels.CapaMapa)b;

        /// <summary>
        /// Descriptor for Capa.
        /// </summary>
        public static IPropertyInfo ckta()
        {
            if (_ckta != null)
            {
                return _ckta;
            }
            _ckta = new ClrPropertyInfo(
                "Capa",
                cksy,
                cksz,
                typeof(global::PrivoRix.ViewModels.CapaMapa));
            return _ckta;
        }
        static IPropertyInfo? _ckta;

        /// <summary>
        /// Reads Pines as a read-only list of PinMapa.
        /// </summary>
        private static object cktb(object a) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).Pines;

        /// <summary>
        /// Replaces the whole list in one assignment; because the cast targets the interface, any
        /// object implementing IReadOnlyList of PinMapa is accepted, an array included.
        /// </summary>
        static void cktc(object a, object b) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).Pines = (global::System.Collections.Generic.IReadOnlyList<global::PrivoRix.ViewModels.PinMapa>)b;

        /// <summary>
        /// Descriptor for Pines, declared with the interface type.
        /// </summary>
        public static IPropertyInfo cktd()
        {
            if (_cktd != null)
            {
                return _cktd;
            }
            _cktd = new ClrPropertyInfo(
                "Pines",
                cktb,
                cktc,
                typeof(global::System.Collections.Generic.IReadOnlyList<global::PrivoRix.ViewModels.PinMapa>));
            return _cktd;
        }
        static IPropertyInfo? _cktd;

        /// <summary>
        /// Reads TerritoriosMapa.
        /// </summary>
        private static object ckte(object a) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).TerritoriosMapa;

        /// <summary>
        /// Replaces TerritoriosMapa as a whole; individual entries are never touched here.
        /// </summary>
        static void cktf(object a, object b) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).TerritoriosMapa = (global::System.Collections.Generic.IReadOnlyList<global::PrivoRix.ViewModels.TerritorioMapa>)b;

        /// <summary>
        /// Descriptor for TerritoriosMapa, typed IReadOnlyList of TerritorioMapa.
        /// </summary>
        public static IPropertyInfo cktg()
        {
            if (_cktg != null)
            {
                return _cktg;
            }
            _cktg = new ClrPropertyInfo(
                "TerritoriosMapa",
                ckte,
                cktf,
                typeof(global::System.Collections.Generic.IReadOnlyList<global::PrivoRix.ViewModels.TerritorioMapa>));
            return _cktg;
        }
        static IPropertyInfo? _cktg;

        /// <summary>
        /// Reads Ruta, a list of GeoPunto from the Services namespace.
        /// </summary>
        private static object ckth(object a) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).Ruta;

        /// <summary>
        /// Assigns a new Ruta list through an interface cast.
        /// </summary>
        static void ckti(object a, object b) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).Ruta = (global::System.Collections.Generic.IReadOnlyList<global::PrivoRix.Services.GeoPunto>)b;

        /// <summary>
        /// Descriptor for Ruta.
        /// </summary>
        public static IPropertyInfo cktj()
        {
            if (_cktj != null)
            {
                return _cktj;
            }
            _cktj = new ClrPropertyInfo(
                "Ruta",
                ckth,
                ckti,
                typeof(global::System.Collections.Generic.IReadOnlyList<global::PrivoRix.Services.GeoPunto>));
            return _cktj;
        }
        static IPropertyInfo? _cktj;

        /// <summary>
        /// Reads RutaRecta.
        /// </summary>
        private static object cktk(object a) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).RutaRecta;

        /// <summary>
        /// Requires a boxed Boolean; null throws on unboxing.
        /// </summary>
        static void cktl(object a, object b) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).RutaRecta = (System.Boolean)b;

        /// <summary>
        /// Descriptor for RutaRecta, typed Boolean.
        /// </summary>
        public static IPropertyInfo cktm()
        {
            if (_cktm != null)
            {
                return _cktm;
            }
            _cktm = new ClrPropertyInfo(
                "RutaRecta",
                cktk,
                cktl,
                typeof(global::System.Boolean));
            return _cktm;
        }
        static IPropertyInfo? _cktm;

        /// <summary>
        /// Reads MapaCalor.
        /// </summary>
        private static object cktn(object a) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).MapaCalor;

        /// <summary>
        /// Assigns MapaCalor from a boxed bool.
        /// </summary>
        static void ckto(object a, object b) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).MapaCalor = (System.Boolean)b;

        /// <summary>
        /// Descriptor for MapaCalor, typed Boolean.
        /// </summary>
        public static IPropertyInfo cktp()
        {
            if (_cktp != null)
            {
                return _cktp;
            }
            _cktp = new ClrPropertyInfo(
                "MapaCalor",
                cktn,
                ckto,
                typeof(global::System.Boolean));
            return _cktp;
        }
        static IPropertyInfo? _cktp;

        /// <summary>
        /// Reads Dibujando.
        /// </summary>
        private static object cktq(object a) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).Dibujando;

        /// <summary>
        /// Assigns Dibujando; same unboxing rule as the other map flags.
        /// </summary>
        static void cktr(object a, object b) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).Dibujando = (System.Boolean)b;

        /// <summary>
        /// Descriptor for Dibujando, typed Boolean.
        /// </summary>
        public static IPropertyInfo ckts()
        {
            if (_ckts != null)
            {
                return _ckts;
            }
            _ckts = new ClrPropertyInfo(
                "Dibujando",
                cktq,
                cktr,
                typeof(global::System.Boolean));
            return _ckts;
        }
        static IPropertyInfo? _ckts;

        /// <summary>
        /// Reads PinSeleccionado.
        /// </summary>
        private static object cktt(object a) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).PinSeleccionado;

        /// <summary>
        /// Assigns PinSeleccionado; null passes the cast if PinMapa is a class, and a non-PinMapa
        /// object throws.
        /// </summary>
        static void cktu(object a, object b) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).PinSeleccionado = (global::PrivoRix.ViewModels.PinMapa)b;

        /// <summary>
        /// Descriptor for PinSeleccionado.
        /// </summary>
        public static IPropertyInfo cktv()
        {
            if (_cktv != null)
            {
                return _cktv;
            }
            _cktv = new ClrPropertyInfo(
                "PinSeleccionado",
                cktt,
                cktu,
                typeof(global::PrivoRix.ViewModels.PinMapa));
            return _cktv;
        }
        static IPropertyInfo? _cktv;

        /// <summary>
        /// Reads PinMoviendo, which has the same type as PinSeleccionado but is a separate property
        /// with its own descriptor.
        /// </summary>
        private static object cktw(object a) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).PinMoviendo;

        /// <summary>
        /// Assigns PinMoviendo after a cast to PinMapa.
        /// </summary>
        static void cktx(object a, object b) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).PinMoviendo = (global::PrivoRix.ViewModels.PinMapa)b;

        /// <summary>
        /// Descriptor for PinMoviendo, cached in _ckty, which is separate from _cktv.
        /// </summary>
        public static IPropertyInfo ckty()
        {
            if (_ckty != null)
            {
                return _ckty;
            }
            _ckty = new ClrPropertyInfo(
                "PinMoviendo",
                cktw,
                cktx,
                typeof(global::PrivoRix.ViewModels.PinMapa));
            return _ckty;
        }
        static IPropertyInfo? _ckty;

        /// <summary>
        /// Reads Encuadre.
        /// </summary>
        private static object cktz(object a) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).Encuadre;

        /// <summary>
        /// Assigns Encuadre after a cast to EncuadreMapa.
        /// </summary>
        static void ckua(object a, object b) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).Encuadre = (global::PrivoRix.ViewModels.EncuadreMapa)b;

        /// <summary>
        /// Descriptor for Encuadre.
        /// </summary>
        public static IPropertyInfo ckub()
        {
            if (_ckub != null)
            {
                return _ckub;
            }
            _ckub = new ClrPropertyInfo(
                "Encuadre",
                cktz,
                ckua,
                typeof(global::PrivoRix.ViewModels.EncuadreMapa));
            return _ckub;
        }
        static IPropertyInfo? _ckub;

        /// <summary>
        /// Reads Vista, typed GeoCaja from the Services namespace.
        /// </summary>
        private static object ckuc(object a) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).Vista;

        /// <summary>
        /// Assigns Vista after a cast to GeoCaja.
        /// </summary>
        static void ckud(object a, object b) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).Vista = (global::PrivoRix.Services.GeoCaja)b;

        /// <summary>
        /// Descriptor for Vista.
        /// </summary>
        public static IPropertyInfo ckue()
        {
            if (_ckue != null)
            {
                return _ckue;
            }
            _ckue = new ClrPropertyInfo(
                "Vista",
                ckuc,
                ckud,
                typeof(global::PrivoRix.Services.GeoCaja));
            return _ckue;
        }
        static IPropertyInfo? _ckue;

        /// <summary>
        /// Reads ChipsEstado, a list of CategoriaGeo.
        /// </summary>
        private static object ckuf(object a) =>
            ((global::PrivoRix.ViewModels.GeoClientesViewModel)a).ChipsEstado;

        /// <summary>
        /// Descriptor for ChipsEstado, pairing ckuf for reads with ckug for writes, typed List of
        /// CategoriaGeo.
        /// </summary>
        public static IPropertyInfo ckuh()
        {
            if (_ckuh != null)
            {
                return _ckuh;
            }
            _ckuh = new ClrPropertyInfo(
                "ChipsEstado",
                ckuf,
                ckug,
                typeof(global::System.Collections.Generic.List<global::PrivoRix.ViewModels.CategoriaGeo>));
            return _ckuh;
        }
        static IPropertyInfo? _ckuh;

        /// <summary>
        /// Switches target type to CategoriaGeo: reads Activa for a single category chip.
        /// </summary>
        private static object ckui(object a) =>
            ((global::PrivoRix.ViewModels.CategoriaGeo)a).Activa;

        /// <summary>
        /// Descriptor for Activa, pairing ckui with ckuj and typed Boolean.
        /// </summary>
        public static IPropertyInfo ckuk()
        {
            if (_ckuk != null)
            {
                return _ckuk;
            }
            _ckuk = new ClrPropertyInfo(
                "Activa",
                ckui,
                ckuj,
                typeof(global::System.Boolean));
            return _ckuk;
        }
        static IPropertyInfo? _ckuk;

        /// <summary>
        /// Reads Conteo from a CategoriaGeo; the value comes back boxed as object.
        /// </summary>
        private static object ckul(object a) =>
            ((global::PrivoRix.ViewModels.CategoriaGeo)a).Conteo;
    }
}
