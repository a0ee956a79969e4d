using System.Globalization;

namespace ZalraFen;

/// Las fechas se guardan SIEMPRE así: año-mes-día hora, de 24 horas:
///     2026-07-05 15:35:10
/// Formatear aquí, en un solo sitio, evita que cada formulario venga con su mezcla de
/// formatos. La búsqueda entiende fechas escritas de varias formas.
internal static class Fechas
{
    /// <summary>
    /// Leer parses with exactly this pattern under invariant culture, so stored text must match it
    /// character for character.
    /// </summary>
    private const string FormatoBase = "yyyy-MM-dd HH:mm:ss";

    /// Lee el texto guardado; pide exactamente año-mes-día hora. Falso si el texto no es
    /// una fecha.
    public static bool Leer(string? fechaHora, out DateTime momento)
        => DateTime.TryParseExact(fechaHora ?? "", FormatoBase,
            CultureInfo.InvariantCulture, DateTimeStyles.None, out momento);

    /// El texto tal cual viene de la base, en un formato uniforme. Lo que no se entienda,
    /// por si acaso, sale sin tocar.
    public static string Legible(string? fechaHora)
        => Leer(fechaHora, out DateTime momento)
            ? momento.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture)
            : fechaHora ?? "";

    private static bool Digitos(string s) => s.Length > 0 && s.All(char.IsDigit);

    // Números de mes, con nombre o con abreviatura.
    private static readonly Dictionary<string, int> Meses = new()
    {
        ["enero"] = 1, ["ene"] = 1, ["febrero"] = 2, ["feb"] = 2, ["marzo"] = 3, ["mar"] = 3,
        ["abril"] = 4, ["abr"] = 4, ["mayo"] = 5, ["may"] = 5, ["junio"] = 6, ["jun"] = 6,
        ["julio"] = 7, ["jul"] = 7, ["agosto"] = 8, ["ago"] = 8, ["septiembre"] = 9,
        ["setiembre"] = 9, ["sep"] = 9, ["sept"] = 9, ["octubre"] = 10, ["oct"] = 10,
        ["noviembre"] = 11, ["nov"] = 11, ["diciembre"] = 12, ["dic"] = 12
    };

    // Palabras que se ignoran por completo ("7 de julio", "5 del 26").
    private static readonly string[] Relleno = { "de", "del", "el", "la" };

    // Días con nombre: cuánto retrocede cada uno respecto de hoy.
    private static readonly Dictionary<string, int> DiasConNombre = new()
    {
        ["hoy"] = 0, ["ayer"] = 1, ["antier"] = 2, ["anteayer"] = 2
    };

    /// Una pieza de la consulta ya clasificada: es un DÍA, un MES, un AÑO, una FECHA o
    /// una HORA. `Digitos` dice cuántos dígitos tenía el año cuando viene dentro de una
    /// fecha (`5/7/26`): con dos dígitos se compara con los dos últimos del año.
    private sealed record Pieza(string Tipo, int A = 0, int B = 0, int C = 0,
        int Digitos = 0, string Texto = "");

    /// <summary>
    /// Any kind not listed falls through to full day-month-year; "fecha" relies on that default.
    /// </summary>
    private static bool Coincide(Pieza p, DateTime m) => p.Tipo switch
    {
        "dia_relativo" => m.Date == DateTime.Now.Date.AddDays(-p.A),
        "hora" => m.ToString("HH:mm:ss", CultureInfo.InvariantCulture).Contains(p.Texto),
        "dia" => m.Day == p.A,
        "anio" => m.Year == p.A,
        "mes" => m.Month == p.A,
        "mes_anio" => m.Month == p.A && m.Year == p.B,
        "dia_mes" => m.Day == p.A && m.Month == p.B,
        _ => m.Day == p.A && m.Month == p.B
            && (p.Digitos == 2 ? m.Year % 100 == p.C : m.Year == p.C),
    };

    /// Dice si una consulta con pinta de fecha coincide con la fecha guardada. Entiende
    /// día-mes-año o año-mes-día, días con nombre (hoy, ayer), guiones, puntos o
    /// diagonales, con ceros o sin ellos, año de dos dígitos, solo año, solo mes u horas.
    /// Devuelve null si el texto no es una fecha: entonces se busca normal.
    public static bool? CoincideFechaBuscada(string consulta, string fechaHora)
    {
        // Splitting on null splits on any whitespace, and filler words are dropped before
        // classifying.
        List<string> palabras = (consulta ?? "").ToLowerInvariant()
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !Relleno.Contains(p)).ToList();
        if (palabras.Count == 0) return null;

        List<Pieza?> piezas = palabras.Select(Clasificar).ToList();
        // "almc" o "7junio" no es una pieza de fecha: no es una fecha, se busca normal.
        if (piezas.Any(c => c == null)) return null;

        // The query already reads as a date here, so an unreadable stored value counts as no match
        // instead of falling back to a text search.
        if (!Leer(fechaHora, out DateTime momento)) return false;
        // Every piece must match, so "julio 2026" needs both the month and the year.
        return piezas.All(c => Coincide(c!, momento));
    }

    /// Dice qué es cada palabra; null si no tiene pinta de fecha ni de hora.
    private static Pieza? Clasificar(string pieza)
    {
        pieza = pieza.Trim().ToLowerInvariant();
        if (DiasConNombre.TryGetValue(pieza, out int atras)) return new("dia_relativo", atras);
        if (Meses.TryGetValue(pieza, out int mesConNombre)) return new("mes", mesConNombre);
        // "15:35" becomes a time piece; "15:ab" returns null and the whole query is searched as
        // plain text.
        if (pieza.Contains(':')) return Digitos(pieza.Replace(":", "")) ? new("hora", 0, 0, 0, 0, pieza) : null;
        pieza = pieza.Replace('-', '/').Replace('.', '/');
        List<string> numeros = pieza.Split('/').Where(p => p.Length > 0)
            .ToList();
        // Month names are only swapped for numbers inside compound pieces, so "5/jul/26" reads as
        // 5/07/26.
        if (numeros.Count > 1)
            numeros = numeros.Select(p => Meses.TryGetValue(p, out int n) ? n.ToString("00") : p)
                .ToList();
        // Unparseable digit runs (too large for int) become int.MaxValue, which no day, month or
        // year equals.
        int N(string m) => int.TryParse(m, NumberStyles.None,
            CultureInfo.InvariantCulture, out int n) ? n : int.MaxValue;
        if (numeros.Count == 0 || numeros.Count > 3 || !numeros.All(Digitos)) return null;
        if (numeros.Count == 1)
        {
            string unico = numeros[0];
            // One or two digits are a day; three digits, or five and more, are not a date.
            if (unico.Length <= 2) return new("dia", N(unico));     // 12 → el 12
            if (unico.Length == 4) return new("anio", N(unico));    // 2026 → ese año
            return null;
        }
        if (numeros.Count == 2)
        {
            // 2026/10 o 10/2026 → mes 10 de 2026; 5/7 → día 5 mes 7.
            string primero = numeros[0], segundo = numeros[1];
            // A four-digit part marks the year, whichever side it is on.
            if (primero.Length == 4) return new("mes_anio", N(segundo), N(primero));
            if (segundo.Length == 4) return new("mes_anio", N(primero), N(segundo));
            return new("dia_mes", N(primero), N(segundo));
        }
        // Tres números: año primero (2026/8/27) o día primero (27-8-2026, 27/8/26).
        if (numeros[0].Length == 4)
            return new("fecha", N(numeros[2]), N(numeros[1]), N(numeros[0]), 4);
        // With the day first, the year must have 2 or 4 digits; "27/8/2026" gives A=27, B=8,
        // C=2026.
        if (numeros[2].Length != 2 && numeros[2].Length != 4) return null;
        return new("fecha", N(numeros[0]), N(numeros[1]), N(numeros[2]), numeros[2].Length);
    }

    /// Un solo número escrito a mano en la búsqueda ("45000"), para comparar el total con
    /// él. Se quitan los signos de moneda y las comas; si lo que queda no es un número,
    /// devuelve null y el total queda sin comparar.
    public static double? NumeroBuscado(string texto)
    {
        // "$45,000 MXN" reduces to "45000" before Dinero.Leer reads it.
        string t = (texto ?? "").ToUpperInvariant()
            .Replace("$", "").Replace(",", "").Replace("MXN", "").Replace("USD", "").Trim();
        if (t.Length == 0) return null;
        return Dinero.Leer(t, out double valor) ? valor : null;
    }
}
