using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PrivoRix.Services;

/// <summary>
/// El pequeño lenguaje de las fórmulas del Diseñador de modelo. Puro y sin
/// estado: quien necesite calcular una medida lo hace por aquí.
///
/// <code>
///   formula  := comparacion
///   comparacion := suma [ (=|&lt;&gt;|&lt;=|&gt;=|&lt;|&gt;) suma ]
///   suma     := producto ( ('+'|'-') producto )*
///   producto := unario ( ('*'|'/'|'×') unario )*
///   unario   := [ '-' ] potencia
///   potencia := base [ '^' unario ]
///   base     := numero | nombre | nombre '(' formula (';' formula)* ')' | '(' formula ')'
/// </code>
///
/// Los números llevan coma o punto decimal, y los valores de una función se
/// separan con punto y coma: <c>1,2</c> es 1,2 y <c>1,2;1,5</c> son dos valores.
/// Las comparaciones dan 1 o 0 (1 es verdad): así un recargo por tramos se lee
/// = arriba(cantidad/300) × si(cantidad &gt; 1000; 2,63; 0).
///
/// Lo que no es un número ni una función es EL NOMBRE de una MEDIDA, sin unidad
/// ni paréntesis (ver <c>NombreVariable</c>): <c>ciclo / 60</c> o
/// <c>arriba(paroMinutos / capacidad)</c>.
/// </summary>
public static class FormulaMedidas
{
  /// <summary>Lo que da la fórmula, o <c>null</c> con el motivo del error.</summary>
  public static (double Valor, string? Error) Evaluar(string? formula, IReadOnlyDictionary<string, double> variables)
  {
    try
    {
      // A null formula is read as empty, so the result is the "empty formula" error rather than an
      // exception.
      return (new Lector(formula ?? "", variables).Todo(), null);
    }
    catch (ErrorFormula e) { return (0, e.Message); }
  }

  /// <summary>
  /// Los nombres de la fórmula que no son funciones — las medidas que necesita
  /// para calcularse, sin repetir.
  /// </summary>
  public static List<string> Variables(string? formula)
  {
    var es = new List<string>();
    var s = formula ?? "";
    var i = 0;
    while (i < s.Length)
    {
      if (char.IsLetter(s[i]) || s[i] == '_')
      {
        var a = i;
        while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
        var nombre = s[a..i].ToLowerInvariant();
        var k = i;
        while (k < s.Length && s[k] == ' ') k++;
        // Spaces are skipped before the check, so "arriba (x)" is still taken as a function call;
        // only plain spaces count, not tabs.
        if (k >= s.Length || s[k] != '(') es.Add(nombre);     // una función lleva '('
      }
      else i++;
    }
    // Names were lowered when read, so "Ciclo" and "ciclo" produce a single entry; Distinct keeps
    // the order of first appearance.
    return es.Distinct().ToList();
  }

  /// <summary>
  /// El NOMBRE de la medida que el operario nombra con una ETIQUETA — el que la
  /// fórmula reconoce. Lo que va desde el paréntesis no cuenta: la MEDIDA
  /// «Ciclo de la pieza (segundos)» es <c>ciclo_de_la_pieza</c>. Sin tildes,
  /// espacios ni símbolos.
  /// </summary>
  public static string NombreVariable(string? etiqueta)
  {
    // Everything from the first '(' onward is dropped, so "Ciclo (s)" and "Ciclo" give the same
    // name.
    var sinUnidad = (etiqueta ?? "").Split('(')[0];
    var t = BusquedaTexto.SinTildes(sinUnidad).ToLowerInvariant().Trim();
    var sb = new StringBuilder();
    foreach (var ch in t) sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');   // tildes ya van fuera
    var n = sb.ToString().Trim('_');
    while (n.Contains("__")) n = n.Replace("__", "_");
    // An empty label, or one starting with a digit, gets the "m_" prefix, so "" → "m_" and "2a" →
    // "m_2a", because the reader would take a leading digit as a number.
    if (n.Length == 0 || char.IsDigit(n[0])) n = "m_" + n;    // que no empiece por cifra
    return n;
  }

  /// <summary>El motivo por el que <c>Evaluar</c> no pudo con la fórmula.</summary>
  public sealed class ErrorFormula(string m) : Exception(m);

  private sealed class Lector(string s, IReadOnlyDictionary<string, double> v)
  {
    private readonly string _s = (s ?? "").Trim();
    private int _i;

    public double Todo()
    {
      if (_s.Length == 0) throw new ErrorFormula("La fórmula está vacía.");
      var r = Comparacion();
      Espacios();
      if (_i < _s.Length) throw new ErrorFormula("No se entiende «" + _s[_i..] + "».");
      if (double.IsNaN(r) || double.IsInfinity(r)) throw new ErrorFormula("El resultado no es un número (¿una división por cero?).");
      return r;
    }

    private void Espacios() { while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++; }

    private bool Ve(string t)
    {
      Espacios();
      if (string.CompareOrdinal(_s, _i, t, 0, t.Length) == 0) { _i += t.Length; return true; }
      return false;
    }

    private double Comparacion()
    {
      var a = Suma();
      // Two-character operators are tried first; otherwise ">=" would be read as ">" followed by a
      // stray "=".
      foreach (var op in new[] { ">=", "<=", "<>", ">", "<", "=" })
        if (Ve(op))
        {
          var b = Suma();
          return (op switch
          {
            ">=" => a >= b - 1e-9,
            "<=" => a <= b + 1e-9,
            "<>" => Math.Abs(a - b) > 1e-9,
            ">" => a > b + 1e-9,
            "<" => a < b - 1e-9,
            _ => Math.Abs(a - b) <= 1e-9,
          }) ? 1 : 0;
        }
      return a;
    }

    private double Suma()
    {
      var a = Producto();
      while (true)
      {
        if (Ve("+")) a += Producto();
        else if (Ve("-")) a -= Producto();
        else return a;
      }
    }

    private double Producto()
    {
      var a = Unario();
      while (true)
      {
        if (Ve("*") || Ve("×")) a *= Unario();
        else if (Ve("/"))
        {
          var d = Unario();
          // Divisors below 1e-12 in absolute value count as zero, not only exactly 0.
          if (Math.Abs(d) < 1e-12) throw new ErrorFormula("Hay una división por cero.");
          a /= d;
        }
        else return a;
      }
    }

    private double Unario()
    {
      // Because the minus sign is applied after the exponent is handled, -2^2 evaluates to -4.
      if (Ve("-")) return -Unario();
      if (Ve("+")) return Unario();
      var a = Base();
      return Ve("^") ? Math.Pow(a, Unario()) : a;         // a la derecha: 2^3^2
    }

    private double Base()
    {
      Espacios();
      if (_i >= _s.Length) throw new ErrorFormula("La fórmula termina antes de tiempo.");
      if (Ve("("))
      {
        var r = Comparacion();
        if (!Ve(")")) throw new ErrorFormula("Falta cerrar un paréntesis.");
        return r;
      }
      var c = _s[_i];
      if (char.IsDigit(c) || c == ',' || c == '.')
      {
        var a = _i;
        while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == ',' || _s[_i] == '.')) _i++;
        // Comma and dot both become the decimal point; a second separator, as in "1,2.5", is
        // rejected, so thousands separators are not accepted.
        var n = _s[a.._i].Replace(',', '.');
        if (n.Count(x => x == '.') > 1 || !double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out var r))
          throw new ErrorFormula("«" + _s[a.._i] + "» no es un número.");
        return r;
      }
      if (char.IsLetter(c) || c == '_')
      {
        var a = _i;
        while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_')) _i++;
        var nombre = _s[a.._i].ToLowerInvariant();
        if (Ve("("))
        {
          var args = new List<double>();
          if (!Ve(")"))
          {
            // Arguments are split on ';' because ',' is a decimal mark: max(1,2;1,5) is 1.5.
            do args.Add(Comparacion()); while (Ve(";"));
            if (!Ve(")")) throw new ErrorFormula("Falta cerrar el paréntesis de «" + nombre + "» (los valores se separan con «;»).");
          }
          return Funcion(nombre, args);
        }
        return v.TryGetValue(nombre, out var m) ? m : throw new ErrorFormula("«" + nombre + "» no es una medida de este modelo.");
      }
      throw new ErrorFormula("No se entiende «" + c + "».");
    }

    private static double Funcion(string f, List<double> a)
    {
      void Pide(int min, int max)
      {
        if (a.Count < min || a.Count > max)
          throw new ErrorFormula("«" + f + "» lleva " + (min == max ? min.ToString() : min + " o " + max) + " valor(es).");
      }

      switch (BusquedaTexto.SinTildes(f))
      {
        case "arriba": case "techo": case "redondear_arriba":
          Pide(1, 1);
          // The 1e-9 slack keeps float noise from jumping a whole unit: 3.0000000001 rounds up to
          // 3, not 4.
          return Math.Ceiling(a[0] - 1e-9);
        case "abajo": case "piso":
          Pide(1, 1);
          return Math.Floor(a[0] + 1e-9);
        case "redondear":
          Pide(1, 2);
          // Decimals are clamped to 0–6; 2.5 rounds to 3, not to the even 2.
          return Math.Round(a[0], a.Count > 1 ? (int)Math.Clamp(a[1], 0, 6) : 0, MidpointRounding.AwayFromZero);
        // max and min accept any number of arguments above zero; Pide is reached only with none,
        // just to build the message.
        case "max": if (a.Count == 0) Pide(1, 9); return a.Max();
        case "min": if (a.Count == 0) Pide(1, 9); return a.Min();
        case "si":
          Pide(3, 3);
          // Any value whose absolute value exceeds 1e-9 counts as true, matching the 1/0 that
          // comparisons return.
          return Math.Abs(a[0]) > 1e-9 ? a[1] : a[2];
        case "abs":
          Pide(1, 1);
          return Math.Abs(a[0]);
        case "raiz":
          Pide(1, 1);
          if (a[0] < 0) throw new ErrorFormula("No hay raíz de un número negativo.");
          return Math.Sqrt(a[0]);
        default:
          throw new ErrorFormula("«" + f + "» no es una función conocida (usa arriba, abajo, redondear, max, min o si).");
      }
    }
  }
}
