using System.Globalization;

namespace ZalraFen;

// clasificación de lo que llega del lector u de la casilla de código

internal static class Codigos
{
    /// Auto-SKU interno: 1-5 dígitos.
    public static bool SinCodigoDeBarras(string? sku)
    {
        // A null SKU is treated as empty, so the check returns false instead of throwing.
        sku = (sku ?? "").Trim();

        // Un SKU en blanco nunca es negocio.
        return sku.Length is >= 1 and <= 5 && sku.All(char.IsDigit);
    }

    /// <summary>
    /// An empty string is not digits here, whereas All alone would return true for it.
    /// </summary>
    public static bool SonDigitos(string texto) => texto.Length > 0 && texto.All(char.IsDigit);

    /// El cuerpo no cabe en 30 (40 en el buscador) o trae marcas de QR.
    public static bool PareceQr(string codigo, bool permitirEspacios = false)
    {
        if (string.IsNullOrEmpty(codigo)) return false;

        var baja = codigo.ToLowerInvariant();
        // Length alone marks a QR, before any content check; the search box allows 40 because
        // typed searches may carry spaces.
        if (codigo.Length > (permitirEspacios ? 40 : 30)) return true;

        if (new[] { "http://", "https://", "www.", ".com", ".mx", ".org", ".net", "://" }
            .Any(baja.Contains)) return true;

        // With spaces allowed, a space no longer counts as a QR mark, so "EC 100" stays a plain
        // code.
        var marcas = permitirEspacios ? "/?&=#@" : " /?&=#@";
        return codigo.Any(marcas.Contains);
    }

    /// Decimal escrito a mano o leído por el lector/balanza al final de una `x`.
    private static double? CantidadEscrita(string valor)
    {
        var v = valor.Trim();
        if (v.Length == 0) return null;

        // Only plain digits or digits.digits reach double.Parse, so a negative sign, comma or
        // exponent is never read as a quantity.
        if (SonDigitos(v)) return double.Parse(v, CultureInfo.InvariantCulture);

        var i = v.IndexOf('.');
        if (i > 0 && SonDigitos(v[..i]) && SonDigitos(v[(i + 1)..]))
            return double.Parse(v, CultureInfo.InvariantCulture);

        return null;  // "p.x", "1.2.3x3", "3.x": etiqueta de balanza mal leída
    }

    /// `(cantidad, código)` de lo que se tecleó. Devuelve también si SÍ se pudo
    /// interpretar la forma «producto x cantidad»: si no, una venta en la BÚSQUEDA
    /// reclasificaría como sospecha de QR o SKU ajeno lo que no es ninguna de las dos.
    public static (double Cantidad, string Codigo, bool Emparejado) LeerCantidadYCodigo(
        string entrada, IReadOnlyDictionary<string, ProductoVenta> inventario)
    {
        var codigo = entrada.Trim();

        // Un código que es de veras un producto nunca es una cantidad. Este paso va primero
        // porque los dígitos de los lados aceptan el formato «.» de la balanza: «0.5 x 3.2»
        // tiene un ÚNICO «x», y sin él se leía como cantidad 0.5, un 0 disfrazado de SKU.
        if (inventario.ContainsKey(codigo.ToUpper())) return (1, codigo, false);

        // Exactly one x is required; "2x3x4" or input with no x falls back to quantity 1 with the
        // whole text as the code.
        if (codigo.ToLower().Count(c => c == 'x') != 1)
            return (1, codigo, false);

        bool EsProducto(string valor) => inventario.ContainsKey(valor.ToUpper());

        // Repartir por el índice de la x, no por Split: un código con espacios («EC 100x12»)
        // parte en tres y se perdía.
        var i = codigo.ToLower().IndexOf('x');
        // IndexOf is taken on the lowered text, and lowering keeps the length here, so the index
        // also splits the original; "3 x EC 100" gives "3" and "EC 100".
        var antes = codigo[..i].Trim();
        var despues = codigo[(i + 1)..].Trim();
        if (antes.Length == 0 || despues.Length == 0) return (1, codigo, false);

        var a = CantidadEscrita(antes);
        var b = CantidadEscrita(despues);

        // De lo que es producto en la tienda y trae cantidad se elige la más chica.
        var emparejados = new List<(double Num, string Resto)>();
        // Both sides can pair when both are numbers and both are SKUs; "5x12" with SKUs 5 and 12
        // yields (12,"5") and (5,"12"), and the smaller quantity 5 wins.
        if (a is { } na && EsProducto(despues)) emparejados.Add((na, despues));
        if (b is { } nb && EsProducto(antes)) emparejados.Add((nb, antes));

        if (emparejados.Count > 0)
        {
            var (num, resto) = emparejados.OrderBy(l => l.Num).First();
            return (num, resto, true);
        }

        // Sin par en inventario, entre los dos lados tiene que haber cantidad y código.
        if (a is { } n1) return (n1, despues, true);

        // When only the right side is numeric ("ABCx3") and ABC is not a product, nothing is
        // paired and the caller sees Emparejado false.
        return (1, codigo, false);
    }
}
