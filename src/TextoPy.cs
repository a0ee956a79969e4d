using System.Text;
using System.Text.RegularExpressions;

namespace ZalraFen;

// Envoltura y centrado de texto con el mismo resultado que textwrap.wrap() y str.center() de
// Python, para que los tickets salgan renglón por renglón como los ya impresos.
internal static class TextoPy
{
    // Un guion entre letras también es un lugar donde se puede partir ("medio-mayoreo").
    private static readonly Regex Guion = new(@"(?<=\w[^\W\d]-)(?=\w+[^\W\d])");

    /// <summary>
    /// Parte el texto en renglones de a lo más <paramref name="ancho"/> columnas, cortando en los
    /// espacios; una palabra más larga que el renglón se parte. Los espacios al final de cada
    /// renglón y al inicio de los siguientes se quitan; un texto en blanco no da renglones.
    /// </summary>
    public static List<string> Envolver(string texto, int ancho)
    {
        if (ancho <= 0) throw new ArgumentOutOfRangeException(nameof(ancho), "El ancho debe ser mayor a cero.");
        // Tabs y saltos de línea cuentan como un espacio.
        var limpio = new string(texto.Select(c => char.IsWhiteSpace(c) ? ' ' : c).ToArray());
        var trozos = new Stack<string>(Regex.Split(limpio, @"( +)").Where(t => t.Length > 0)
            .SelectMany(t => t[0] == ' ' ? new[] { t } : Guion.Split(t)).Reverse());
        var lineas = new List<string>();
        while (trozos.Count > 0)
        {
            var linea = new List<string>();
            var largo = 0;
            if (lineas.Count > 0 && trozos.Peek().Trim().Length == 0) trozos.Pop();
            while (trozos.Count > 0 && largo + trozos.Peek().Length <= ancho)
            {
                linea.Add(trozos.Pop());
                largo += linea[^1].Length;
            }
            if (trozos.Count > 0 && trozos.Peek().Length > ancho)
            {
                // La palabra que no cabe en ningún renglón se corta en lo que quede de este,
                // de preferencia después de un guion.
                var trozo = trozos.Pop();
                var libre = Math.Max(ancho - largo, 1);
                var fin = libre;
                var guion = trozo.LastIndexOf('-', libre - 1);
                if (guion > 0 && trozo[..guion].Any(c => c != '-')) fin = guion + 1;
                linea.Add(trozo[..fin]);
                trozos.Push(trozo[fin..]);
            }
            if (linea.Count > 0 && linea[^1].Trim().Length == 0) linea.RemoveAt(linea.Count - 1);
            if (linea.Count > 0) lineas.Add(string.Concat(linea));
        }
        return lineas;
    }

    /// <summary>
    /// Centra el texto en <paramref name="ancho"/> columnas con espacios. Si el espacio sobrante
    /// es impar, el de más va a la izquierda solo cuando el ancho es impar. Un texto más largo
    /// que el ancho queda tal cual.
    /// </summary>
    public static string Centrar(string texto, int ancho)
    {
        var sobra = ancho - texto.Length;
        if (sobra <= 0) return texto;
        var izquierda = sobra / 2 + (sobra & ancho & 1);
        return new StringBuilder().Append(' ', izquierda).Append(texto).Append(' ', sobra - izquierda).ToString();
    }
}
