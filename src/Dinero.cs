using System.Globalization;
using System.Windows.Forms;

namespace ZalraFen;

internal static class Dinero
{
    // Redondea a centavos partiendo del texto más corto que representa el
    // double, para que un 1.005 guardado como double dé 1.01 y no 1.00.
    public static double RedondearImporte(double valor)
    {
        // NaN and infinities become 0 instead of making decimal.Parse throw.
        if (!double.IsFinite(valor))
        {
            return 0.0;
        }
        // "R" gives the shortest text that reads back to the same double, for example "1.005". As
        // a decimal that rounds away from zero to 1.01. 2.345 becomes 2.35.
        return (double)Math.Round(decimal.Parse(
            valor.ToString("R", CultureInfo.InvariantCulture),
            NumberStyles.Float,
            CultureInfo.InvariantCulture), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// en-US is fixed, so the output is "$1,234.50" whatever the Windows regional settings are.
    /// </summary>
    private static readonly CultureInfo Formato = CultureInfo.GetCultureInfo("en-US");

    public static string Pesos(double valor)
    {
        return "$" + PyMath.Round(valor, 2).ToString("N2", Formato);
    }

    // Importe sin símbolo ni separador de miles, siempre con punto decimal: "1234.50".
    public static string Simple(double valor)
    {
        return PyMath.Round(valor, 2).ToString("F2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Normaliza un importe escrito por una persona. Quita "$" y espacios.
    /// Con coma y punto, la coma es de miles ("1,000.50"). Solo con coma, es de
    /// miles si le siguen exactamente tres dígitos ("1,000") y si no es el punto
    /// decimal ("10,5"): en una PC configurada en español se escribe con coma.
    /// </summary>
    public static string NormalizarMonto(string? texto)
    {
        // For example, "$ 1,000.50" becomes "1,000.50" before the separators are decided.
        var t = (texto ?? "").Replace("$", "").Replace(" ", "").Trim();
        if (t.Contains(',') && t.Contains('.'))
            return t.Replace(",", "");        // 1,234.56: la coma es de miles
        if (t.Contains(','))
        {
            // "1,234": tres dígitos después de la coma y algo antes es un miles,
            // no un decimal.
            int i = t.LastIndexOf(',');
            var antes = t[..i];
            var despues = t[(i + 1)..];
            // "1,000" gives "1000", while "10,5" and "1,50" give "10.5" and "1.50". ",500" has
            // nothing before the comma and gives ".500".
            if (antes.Length > 0 && despues.Length == 3
                && despues.All(char.IsDigit))
                return t.Replace(",", "");
            // Any other commas also become points, so "1,2,3" becomes "1.2.3", which Leer then
            // rejects.
            return t.Replace(",", ".");       // coma decimal en teclados en español
        }
        return t;       // sin separador, o el punto ya es el decimal
    }

    public static bool Leer(string texto, out double valor)
    {
        // Parsing is always invariant, so only the point is a decimal separator after normalizing.
        return double.TryParse(texto.Trim(), NumberStyles.Float,
            CultureInfo.InvariantCulture, out valor);
    }

    /// <summary>
    /// Calcula el descuento a partir de lo que escribe el cajero: un monto
    /// ("50") o un porcentaje ("10%"). Devuelve null si la entrada no es válida:
    /// negativa, mayor al total o texto sin sentido.
    /// </summary>
    public static double? CalcularDescuento(string? entrada, double total)
    {
        var texto = NormalizarMonto(entrada);
        if (texto.Length == 0)
        {
            // An empty entry means no discount (0), not an invalid one.
            return 0.0;
        }
        if (texto.EndsWith('%'))
        {
            // The "%" sign is removed before parsing. Percentages outside 0 to 100 are rejected.
            if (!Leer(texto[..^1], out var pct) || !double.IsFinite(pct) || pct < 0.0 || pct > 100.0)
            {
                return null;
            }
            // For example, "10%" of a total of 250 gives 25.00.
            return PyMath.Round(total * pct / 100.0, 2);
        }
        // An amount larger than the total is rejected, so the discount never exceeds the sale.
        if (!Leer(texto, out var monto) || !double.IsFinite(monto) || monto < 0.0 || monto > total)
        {
            return null;
        }
        return PyMath.Round(monto, 2);
    }
}
