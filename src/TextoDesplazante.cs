/*
 * Paints a one-line scrolling marquee, or a still line when QuietoSiCabe is on and the text fits
 * the width. Every instance registers in the static Abiertos list. One shared timer, created by
 * the first instance, advances a single shared offset every 50 ms and invalidates each moving
 * instance, so all open marquees scroll in step. ActualizarTexto precomputes the scrolling and
 * still strings with their measured widths, and OnPaint only reads them.
 */
using System.Linq;

namespace ZalraFen;

/// <summary>Letrero desplazante; si el texto cabe y se pide, se muestra quieto.</summary>
internal class TextoDesplazante : Control
{
    /// <summary>
    /// Instances are removed on Disposed. While the list is empty the timer keeps ticking but does
    /// nothing.
    /// </summary>
    private static readonly List<TextoDesplazante> Abiertos = new();
    private static double _desplazamiento;
    private static System.Windows.Forms.Timer? _conductor;
    /// <summary>Activo: si el texto completo cabe, se muestra quieto. Inactivo: siempre desplaza.</summary>
    public bool QuietoSiCabe;
    private int _anchoQuieto;
    private bool EstaQuieto => QuietoSiCabe && _anchoQuieto <= Width;

    private string _textoCompleto = "";
    /// <summary>
    /// Kept at least 1 after measuring, since OnPaint divides by it.
    /// </summary>
    private int _anchoTexto = 800;
    public int Velocidad = 2;
    private string _textoQuieto = "";
    private string _ultimoTexto = "";

    public TextoDesplazante(string texto, Color fondo, Color colorLetra)
    {
        BackColor = fondo;
        ForeColor = colorLetra;
        Font = Escala.Letra(20f);
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        ActualizarTexto(texto);

        Abiertos.Add(this);
        Disposed += (_, _) => Abiertos.Remove(this);

        if (_conductor == null)
        {
            _conductor = new System.Windows.Forms.Timer { Interval = 50 };
            _conductor.Tick += (_, _) =>
            {
                if (Abiertos.Count == 0) return;
                // Only the first open instance's Velocidad moves the shared offset, so setting it
                // on other instances does not change the speed.
                _desplazamiento += Abiertos[0].Velocidad;
                foreach (var t in Abiertos)
                    if (!t.EstaQuieto) t.Invalidate();
            };
            _conductor.Start();
        }
    }

    /// <summary>Une las palabras del mensaje con 3 espacios.</summary>
    public static string Formatear(string texto) =>
        string.Join("   ", texto.Split(null as char[], StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Aplica el mensaje a todos los letreros abiertos.</summary>
    public static void ActualizarTodos(string nuevoTexto)
    {
        // Iterates a copy of the list so changes to Abiertos during the updates do not break the
        // loop.
        foreach (var t in Abiertos.ToList())
            t.ActualizarTexto(Formatear(nuevoTexto));
    }

    public void ActualizarTexto(string nuevoTexto)
    {
        _ultimoTexto = nuevoTexto;
        // Thirty trailing spaces separate the repeats, and short results are tripled. For example,
        // "HOLA" becomes 34 characters and then 102, so one copy spans a wider stretch.
        string texto = nuevoTexto + new string(' ', 30);
        if (texto.Length < 50)
            texto = string.Concat(Enumerable.Repeat(texto, 3));
        _textoCompleto = texto;

        _anchoTexto = Math.Max(1, TextRenderer.MeasureText(_textoCompleto, Font, Size.Empty,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width);
        // The still version collapses runs of spaces, including the triple gaps from Formatear,
        // into single spaces.
        _textoQuieto = string.Join(" ", nuevoTexto.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // This exact all-caps message is shown in sentence case when the marquee is still.
        if (_textoQuieto == "BIENVENIDO A TU SOFTWARE PUNTO DE VENTA")
            _textoQuieto = "Bienvenido a tu software punto de venta";
        _anchoQuieto = TextRenderer.MeasureText(_textoQuieto, Font, Size.Empty,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
        Invalidate();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        ActualizarTexto(_ultimoTexto); // remide los textos con la fuente escalada
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        if (EstaQuieto)
        {
            int altoTexto = TextRenderer.MeasureText("Ag", Font).Height;
            TextRenderer.DrawText(e.Graphics, _textoQuieto, Font, new Point(0, (Height - altoTexto) / 2),
                ForeColor, TextFormatFlags.NoPadding | TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            return;
        }

        // Wraps the shared offset into one text width. With Width 300, offset 1000 and _anchoTexto
        // 400, x is -700, retroceso is 1 and xInicio is -300, and the second copy drawn at 100
        // covers the rest.
        double x = Width - _desplazamiento;
        double retroceso = Math.Max(0, Math.Floor(-x / _anchoTexto));
        int xInicio = (int)(x + retroceso * _anchoTexto);
        int altoLinea = TextRenderer.MeasureText("Ag", Font).Height;
        int y = (Height - altoLinea) / 2;
        var flags = TextFormatFlags.NoPadding | TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
        TextRenderer.DrawText(e.Graphics, _textoCompleto, Font, new Point(xInicio, y), ForeColor, flags);
        TextRenderer.DrawText(e.Graphics, _textoCompleto, Font, new Point(xInicio + _anchoTexto, y), ForeColor, flags);
    }
}
