using System.Globalization;

namespace ZalraFen;

// Unidades de venta compartidas entre inventario, punto de venta, reportes y
// ticket impreso. Se vende por pieza (PZA) o por peso (KG).
internal static class Unidades
{
    public const string Pieza = "PZA";
    public const string Peso = "KG";
    public const int DecimalesPeso = 3;

    public static string Normalizar(string? valor)
    {
        var unidad = (valor ?? "").Trim().ToUpperInvariant();
        // Any value other than KG, including null, blank or unknown text, is read as PZA.
        return unidad == Peso ? Peso : Pieza;
    }

    public static bool SeVendePorPeso(string unidad) => Normalizar(unidad) == Peso;

    // Textos inválidos, infinitos y NaN valen 0. Por peso se redondea a tres
    // decimales; por pieza se trunca hacia cero.
    public static double CantidadANumero(object? valor, string unidad = Pieza)
    {
        // A comma is read as a decimal point, so "1,5" gives 1.5; this also means a thousands
        // separator is misread.
        var texto = Convert.ToString(valor, CultureInfo.InvariantCulture)?
            .Replace(',', '.')
            .Trim() ?? "";
        if (!double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out var numero)
            || !double.IsFinite(numero))
            return 0;

        // Example: 2.3456 kg gives 2.346, while 2.9 pieces gives 2 and -2.9 gives -2.
        return SeVendePorPeso(unidad)
            ? PyMath.Round(numero, DecimalesPeso)
            : Math.Truncate(numero);
    }

    // Por peso se muestran siempre tres decimales; por pieza, el número entero.
    public static string FormatearCantidad(double cantidad, string unidad = Pieza)
    {
        if (SeVendePorPeso(unidad))
        {
            // Adding 0.0 turns -0 into +0, so a tiny negative weight never prints as "-0.000".
            var peso = CantidadANumero(cantidad, Peso) + 0.0;
            return peso.ToString("F3", CultureInfo.InvariantCulture);
        }

        return (CantidadANumero(cantidad, Pieza) + 0.0).ToString("0", CultureInfo.InvariantCulture);
    }
}
