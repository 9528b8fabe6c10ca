using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class VentasViewModel : ViewModelBase, IRefrescable
{
	#region VendedorAbonoCaja
	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string VrAbSaldoTexto
	{
		get
		{
			return _vrAbSaldoTexto;
		}
		[MemberNotNull(nameof(_vrAbSaldoTexto))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_vrAbSaldoTexto, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.VrAbSaldoTexto);
				_vrAbSaldoTexto = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.VrAbSaldoTexto);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public bool VrAbSaldoOk
	{
		get
		{
			return _vrAbSaldoOk;
		}
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(_vrAbSaldoOk, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.VrAbSaldoOk);
				_vrAbSaldoOk = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.VrAbSaldoOk);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public bool VrAbSaldoPasa
	{
		get
		{
			return _vrAbSaldoPasa;
		}
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(_vrAbSaldoPasa, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.VrAbSaldoPasa);
				_vrAbSaldoPasa = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.VrAbSaldoPasa);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public bool VrAbPideCliente
	{
		get
		{
			return _vrAbPideCliente;
		}
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(_vrAbPideCliente, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.VrAbPideCliente);
				_vrAbPideCliente = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.VrAbPideCliente);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public ClienteItem VrAbCliente
	{
		get
		{
			return _vrAbCliente;
		}
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<ClienteItem>.Default.Equals(_vrAbCliente, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.VrAbCliente);
				_vrAbCliente = value;
				OnVrAbClienteChanged(value);
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.VrAbCliente);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string VrAbError
	{
		get
		{
			return _vrAbError;
		}
		[MemberNotNull(nameof(_vrAbError))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_vrAbError, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.VrAbError);
				_vrAbError = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.VrAbError);
			}
		}
	}
	#endregion VendedorAbonoCaja

	#region Resultado
	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public bool VrDocAbierto
	{
		get
		{
			return _vrDocAbierto;
		}
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(_vrDocAbierto, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.VrDocAbierto);
				_vrDocAbierto = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.VrDocAbierto);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string VrDocTitulo
	{
		get
		{
			return _vrDocTitulo;
		}
		[MemberNotNull(nameof(_vrDocTitulo))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_vrDocTitulo, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.VrDocTitulo);
				_vrDocTitulo = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.VrDocTitulo);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string VrDocBoton
	{
		get
		{
			return _vrDocBoton;
		}
		[MemberNotNull(nameof(_vrDocBoton))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_vrDocBoton, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.VrDocBoton);
				_vrDocBoton = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.VrDocBoton);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string VrDocReferencia
	{
		get
		{
			return _vrDocReferencia;
		}
		[MemberNotNull(nameof(_vrDocReferencia))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_vrDocReferencia, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.VrDocReferencia);
				_vrDocReferencia = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.VrDocReferencia);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public bool VrResultadoAbierto
	{
		get
		{
			return _vrResultadoAbierto;
		}
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(_vrResultadoAbierto, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.VrResultadoAbierto);
				_vrResultadoAbierto = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.VrResultadoAbierto);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public bool VrResultadoError
	{
		get
		{
			return _vrResultadoError;
		}
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(_vrResultadoError, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.VrResultadoError);
				_vrResultadoError = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.VrResultadoError);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string VrResultadoTitulo
	{
		get
		{
			return _vrResultadoTitulo;
		}
		[MemberNotNull(nameof(_vrResultadoTitulo))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_vrResultadoTitulo, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.VrResultadoTitulo);
				_vrResultadoTitulo = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.VrResultadoTitulo);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string VrResultadoDoc
	{
		get
		{
			return _vrResultadoDoc;
		}
		[MemberNotNull(nameof(_vrResultadoDoc))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_vrResultadoDoc, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.VrResultadoDoc);
				_vrResultadoDoc = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.VrResultadoDoc);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string VrResultadoTotal
	{
		get
		{
			return _vrResultadoTotal;
		}
		[MemberNotNull(nameof(_vrResultadoTotal))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_vrResultadoTotal, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.VrResultadoTotal);
				_vrResultadoTotal = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.VrResultadoTotal);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string VrResultadoDetalle
	{
		get
		{
			return _vrResultadoDetalle;
		}
		[MemberNotNull(nameof(_vrResultadoDetalle))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_vrResultadoDetalle, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.VrResultadoDetalle);
				_vrResultadoDetalle = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.VrResultadoDetalle);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public bool VrResultadoImprimiendo
	{
		get
		{
			return _vrResultadoImprimiendo;
		}
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(_vrResultadoImprimiendo, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.VrResultadoImprimiendo);
				_vrResultadoImprimiendo = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.VrResultadoImprimiendo);
			}
		}
	}
	#endregion Resultado
	#region Cobro
	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public bool ModalEfectivoAbierto
	{
		get
		{
			return _modalEfectivoAbierto;
		}
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(_modalEfectivoAbierto, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.ModalEfectivoAbierto);
				_modalEfectivoAbierto = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.ModalEfectivoAbierto);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string PagaCon
	{
		get
		{
			return _pagaCon;
		}
		[MemberNotNull(nameof(_pagaCon))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_pagaCon, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.PagaCon);
				_pagaCon = value;
				OnPagaConChanged(value);
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.PagaCon);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string VueltoTexto
	{
		get
		{
			return _vueltoTexto;
		}
		[MemberNotNull(nameof(_vueltoTexto))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_vueltoTexto, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.VueltoTexto);
				_vueltoTexto = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.VueltoTexto);
			}
		}
	}
	#endregion Cobro
	#region Abonos
	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public bool ModalAbonosAbierto
	{
		get
		{
			return _modalAbonosAbierto;
		}
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(_modalAbonosAbierto, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.ModalAbonosAbierto);
				_modalAbonosAbierto = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.ModalAbonosAbierto);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string AbTotalVentaTexto
	{
		get
		{
			return _abTotalVentaTexto;
		}
		[MemberNotNull(nameof(_abTotalVentaTexto))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_abTotalVentaTexto, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.AbTotalVentaTexto);
				_abTotalVentaTexto = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.AbTotalVentaTexto);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string AbEfectivo
	{
		get
		{
			return _abEfectivo;
		}
		[MemberNotNull(nameof(_abEfectivo))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_abEfectivo, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.AbEfectivo);
				_abEfectivo = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.AbEfectivo);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string AbTarjetas
	{
		get
		{
			return _abTarjetas;
		}
		[MemberNotNull(nameof(_abTarjetas))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_abTarjetas, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.AbTarjetas);
				_abTarjetas = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.AbTarjetas);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string AbCheque
	{
		get
		{
			return _abCheque;
		}
		[MemberNotNull(nameof(_abCheque))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_abCheque, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.AbCheque);
				_abCheque = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.AbCheque);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string AbTransfer
	{
		get
		{
			return _abTransfer;
		}
		[MemberNotNull(nameof(_abTransfer))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_abTransfer, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.AbTransfer);
				_abTransfer = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.AbTransfer);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string AbError
	{
		get
		{
			return _abError;
		}
		[MemberNotNull(nameof(_abError))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_abError, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.AbError);
				_abError = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.AbError);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string AbPuntos
	{
		get
		{
			return _abPuntos;
		}
		[MemberNotNull(nameof(_abPuntos))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_abPuntos, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.AbPuntos);
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.AbPuntosMontoTexto);
				_abPuntos = value;
				OnAbPuntosChanged(value);
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.AbPuntos);
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.AbPuntosMontoTexto);
			}
		}
	}
	#endregion Abonos
	#region Cliente
	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public bool ModalClienteAbierto
	{
		get
		{
			return _modalClienteAbierto;
		}
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(_modalClienteAbierto, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.ModalClienteAbierto);
				_modalClienteAbierto = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.ModalClienteAbierto);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string BuscarCliente
	{
		get
		{
			return _buscarCliente;
		}
		[MemberNotNull(nameof(_buscarCliente))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_buscarCliente, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.BuscarCliente);
				_buscarCliente = value;
				OnBuscarClienteChanged(value);
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.BuscarCliente);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public bool ModalNuevoClienteAbierto
	{
		get
		{
			return _modalNuevoClienteAbierto;
		}
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(_modalNuevoClienteAbierto, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.ModalNuevoClienteAbierto);
				_modalNuevoClienteAbierto = value;
				OnModalNuevoClienteAbiertoChanged(value);
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.ModalNuevoClienteAbierto);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string NcRut
	{
		get
		{
			return _ncRut;
		}
		[MemberNotNull(nameof(_ncRut))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_ncRut, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.NcRut);
				_ncRut = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.NcRut);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string NcRazon
	{
		get
		{
			return _ncRazon;
		}
		[MemberNotNull(nameof(_ncRazon))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_ncRazon, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.NcRazon);
				_ncRazon = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.NcRazon);
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	public string NcContacto
	{
		get
		{
			return _ncContacto;
		}
		[MemberNotNull(nameof(_ncContacto))]
		set
		{
			if(!global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_ncContacto, value))
			{
				OnPropertyChanging(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangingArgs.NcContacto);
				_ncContacto = value;
				OnPropertyChanged(CommunityToolkit.Mvvm.ComponentModel.__Internals.__KnownINotifyPropertyChangedArgs.NcContacto);
			}
		}
	}
	#endregion Cliente
}
