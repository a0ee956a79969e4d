/*
 * Draws a rounded card with a clock icon, the current 12-hour time and a Spanish long date,
 * repainting once per second from a WinForms timer. The same tick formats today's date and
 * compares it with the cached _fecha. When the text differs, the cache is updated and FechaCambio
 * is raised, so subscribers are notified once per change of day. The control owns the timer and
 * both fonts and disposes them with itself.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZalraFen;

/// <summary>Tarjeta reloj+fecha de la barra superior, con fondo y esquinas redondeadas.</summary>
internal class RelojTarjeta : PanelRedondo
{
    /// <summary>
    /// Ordered to match DayOfWeek, where Sunday is 0, so the enum value can index it directly.
    /// </summary>
    private static readonly string[] _dias =
        { "Domingo", "Lunes", "Martes", "Miércoles", "Jueves", "Viernes", "Sábado" };
    private static readonly string[] _meses =
        { "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio", "Julio",
          "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre" };

    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private readonly Font _letraHora = Escala.Letra(15.5f, FontStyle.Bold);
    private readonly Font _letraFecha = Escala.Letra(10.5f);
    private string _fecha = Fecha(DateTime.Now);

    /// <summary>Avisa al cambiar el día.</summary>
    public event Action? FechaCambio;

    public RelojTarjeta()
    {
        Relleno = ColorTranslator.FromHtml("#E4EFFE");
        Radio = 14;
        _timer.Tick += (_, _) =>
        {
            Invalidate();
            var nueva = Fecha(DateTime.Now);
            if (nueva != _fecha)
            {
                _fecha = nueva;
                FechaCambio?.Invoke();
            }
        };
        _timer.Start();
        Disposed += (_, _) => { _timer.Dispose(); _letraHora.Dispose(); _letraFecha.Dispose(); };
    }

    /// <summary>
    /// For example, DayOfWeek 2 with Month 3 gives "Martes, … de Marzo de …", since months are
    /// indexed by Month - 1.
    /// </summary>
    public static string Fecha(DateTime d) => $"{_dias[(int)d.DayOfWeek]}, {d.Day} de {_meses[d.Month - 1]} de {d.Year}";

    /// <summary>Ancho mínimo para mostrar hora completa + fecha sin recortes.</summary>
    public int AnchoNecesario()
    {
        // Measures the full time sample "00:00:00 PM" and the current date. The wider one plus the
        // fixed margin must keep covering the icon and the text start used in OnPaint.
        int textoMax = Math.Max(
            TextRenderer.MeasureText(_fecha, _letraFecha).Width,
            TextRenderer.MeasureText("00:00:00 PM", _letraHora).Width);
        return Escala.E(this, 50 + 38) + textoMax;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        var ahora = DateTime.Now;

        // Icono del reloj.
        float tamIcono = Escala.E(this, 34);
        Iconos.Reloj(g, new RectangleF(Escala.E(this, 18), (Height - tamIcono) / 2, tamIcono, tamIcono), Colores.Tinta);

        // Dos líneas alineadas a la izquierda: hora arriba (15.5 negrita) y fecha debajo (10.5).
        int inicio = Escala.E(this, 68);
        int altoHora = TextRenderer.MeasureText("0", _letraHora).Height;   // alto real renderizado
        int altoFecha = TextRenderer.MeasureText("0", _letraFecha).Height;
        // The date is drawn Escala.E(this, 2) higher than directly below the time, so the same
        // amount is added back here to centre the tightened two-line block vertically.
        int y0 = (Height - altoHora - altoFecha + Escala.E(this, 2)) / 2;
        // Invariant culture keeps the AM/PM marker independent of the machine's regional settings.
        TextRenderer.DrawText(g, ahora.ToString("hh:mm:ss tt", CultureInfo.InvariantCulture), _letraHora, new Point(inicio, y0),
            Colores.Tinta, TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, Fecha(ahora), _letraFecha,
            new Point(inicio + Escala.E(this, 1), y0 + altoHora - Escala.E(this, 2)),
            Colores.TintaSuave, TextFormatFlags.NoPrefix);
    }
}
