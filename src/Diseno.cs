namespace ZalraFen;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Las fábricas de la cáscara de cada pantalla: cabecera y banda inferior. El resto
/// de la ventana reparte el hueco de en medio.
/// </summary>
internal static class Diseno
{
    /// <summary>
    /// Builds the header panel. The welcome text comes from the stored configuration and falls back
    /// to the fixed greeting when the key "texto_deslizante" is absent. The returned panel is
    /// docked to the top and owns the title, subtitle and clock card.
    /// </summary>
    public static Panel Encabezado(Control d, string subtitulo)
    {
        var config = BaseDatos.CargarConfiguracion();
        var cabecera = new Panel { Dock = DockStyle.Top, Height = Escala.E(d, 92), BackColor = Colores.FondoClaro };
        var titulo = new TextoDesplazante(
            TextoDesplazante.Formatear(config.GetValueOrDefault("texto_deslizante") ?? "BIENVENIDO A TU SOFTWARE PUNTO DE VENTA"),
            Colores.FondoClaro, Colores.Tinta)
        { QuietoSiCabe = true, Font = Escala.Letra(20, FontStyle.Bold) };
        var lblSubtitulo = new Label
        {
            Text = subtitulo,
            Font = Escala.Letra(13, FontStyle.Regular), ForeColor = Colores.TintaTenue,
            BackColor = Colores.FondoClaro, AutoSize = true,
        };
        var reloj = new RelojTarjeta();
        cabecera.Controls.AddRange([titulo, lblSubtitulo, reloj]);

        // La logo se dibuja a mano: el carrito, "Venta" en tinta y "Go" en el violeta de la logo.
        var letraLogo = Escala.Letra(32, FontStyle.Bold);
        const TextFormatFlags banderas = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.Left;
        var medidaVenta = TextRenderer.MeasureText("Venta", letraLogo, Size.Empty, banderas);
        // Where the logo ends: the text starts at the scaled 92 offset and then runs the measured
        // width of "Venta" plus that of "Go". The divider line and the title are both placed from
        // this value, so the logo's font and text must stay in step with what Paint draws.
        var finLogo = Escala.E(d, 92) + medidaVenta.Width + TextRenderer.MeasureText("Go", letraLogo, Size.Empty, banderas).Width;

        // Lays out the clock and the title. It is rerun on every resize and whenever the clock's
        // date text changes, since the card's width follows its text.
        void PonerDatos()
        {
            var alto = cabecera.Height;
            reloj.Size = new(reloj.AnchoNecesario(), Escala.E(d, 64));
            // The clock is pinned to the right edge with a scaled 14 margin and centred
            // vertically.
            reloj.Location = new(cabecera.Width - Escala.E(d, 14) - reloj.Width, (alto - reloj.Height) / 2);

            var izq = finLogo + Escala.E(d, 56);
            var altoTit = Escala.E(d, 42);
            // The title and subtitle are centred together as one block, so the title's top takes
            // the subtitle's height into account.
            var yTit = (alto - altoTit - lblSubtitulo.Height) / 2;
            // The title fills the gap up to the clock with a scaled 24 gap, but never shrinks
            // below a scaled 100, even if that makes it overlap the clock on a narrow window.
            titulo.SetBounds(izq, yTit, Math.Max(Escala.E(d, 100), reloj.Left - Escala.E(d, 24) - izq), altoTit);
            // The subtitle tucks a scaled 4 up under the title's bottom and sits 1 to the right,
            // so the two lines read as one block.
            lblSubtitulo.Location = new(izq + Escala.E(d, 1), titulo.Bottom - Escala.E(d, 4));
        }
        cabecera.Resize += (_, _) => PonerDatos();
        reloj.FechaCambio += PonerDatos;

        cabecera.Paint += (_, e) =>
        {
            var g = e.Graphics;
            var alto = cabecera.Height;
            float lado = Escala.E(d, 58);
            // The cart icon is a square of side "lado", centred vertically, placed before the text
            // that starts at the scaled 92.
            Iconos.Carrito(g, new System.Drawing.RectangleF(Escala.E(d, 24), (alto - lado) / 2, lado, lado), Colores.MoradoLogo);

            var x = Escala.E(d, 92);
            var y = (alto - medidaVenta.Height) / 2;
            TextRenderer.DrawText(g, "Venta", letraLogo, new Point(x, y), Colores.Tinta, banderas);
            // La mitad de colores va con el violeta propio de la logo, no con el morado
            // que la pantalla usa para el total.
            TextRenderer.DrawText(g, "Go", letraLogo, new Point(x + medidaVenta.Width, y), Colores.MoradoLogo, banderas);

            // Una raya vertical entre la marca y el título, en color tenue.
            using var raya = new Pen(System.Drawing.ColorTranslator.FromHtml("#C5CEDC"), Math.Max(1, Escala.E(d, 1.5)));
            // The divider sits halfway between the logo's end and the title, which starts a scaled
            // 56 after it. It runs a scaled 28 above and below the middle.
            var x2 = finLogo + Escala.E(d, 28);
            g.DrawLine(raya, x2, alto / 2 - Escala.E(d, 28), x2, alto / 2 + Escala.E(d, 28));
        };
        return cabecera;
    }

    /// <param name="atajos">Cada atajo es su etiqueta de tecla y lo que hace.</param>
    public static Panel Pie(Control d, (string Tecla, string Accion)[] atajos, Label? estado = null)
    {
        var pie = new Panel { Dock = DockStyle.Bottom, Height = Escala.E(d, 40), BackColor = Colores.FondoClaro };
        var letra = Escala.Letra(10);
        var letraNegrita = Escala.Letra(10, FontStyle.Bold);
        var letraTecla = Escala.Letra(9.5f, FontStyle.Bold);
        var sinMargen = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
        var anchoMarca = TextRenderer.MeasureText("ZalraFen", letraNegrita, Size.Empty, sinMargen).Width;
        // Where the version text ends. The status label is anchored to this point, so it has to
        // match the strings that Paint draws.
        var finVersion = Escala.E(d, 24) + anchoMarca + TextRenderer.MeasureText(" v2.3 GALTATIA © 2026", letra, Size.Empty, sinMargen).Width;

        pie.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var alto = TextRenderer.MeasureText("Ag", letra, Size.Empty, sinMargen).Height;
            var y = (pie.Height - alto) / 2;
            TextRenderer.DrawText(g, "ZalraFen", letraNegrita, new Point(Escala.E(d, 24), y), Colores.Tinta, sinMargen);

            TextRenderer.DrawText(g, " v2.3 GALTATIA © 2026", letra, new Point(Escala.E(d, 24) + anchoMarca, y), Colores.TintaSuave, sinMargen);

            var medidas = atajos.Select(a => (k: TextRenderer.MeasureText(a.Tecla, letraTecla, Size.Empty, sinMargen),
                                              p: TextRenderer.MeasureText(a.Accion, letra, Size.Empty, sinMargen))).ToArray();
            var relleno = Escala.E(d, 9);
            var hueco = Escala.E(d, 9);
            var separacion = Escala.E(d, 26);
            // Total width of the shortcut row. Each shortcut takes its key width plus padding on
            // both sides, the gap and its action text. The separation appears only between
            // shortcuts, hence Length − 1.
            var ancho = medidas.Sum(m => m.k.Width + 2 * relleno + hueco + m.p.Width) + separacion * (atajos.Length - 1);

            // The row is aligned to the right with a scaled 24 margin. On a narrow band x can go
            // negative and overlap the version text.
            var x = pie.Width - Escala.E(d, 24) - ancho;
            // Without shortcuts there is no key to size, and nothing more to draw.
            if (medidas.Length == 0) return;
            // La pastilla de cada tecla: un poco más alta que su texto y centrada en la banda.
            var altoTecla = medidas[0].k.Height + Escala.E(d, 8);
            var brochaTecla = new SolidBrush(System.Drawing.ColorTranslator.FromHtml("#DEEEFF"));
            try
            {
                for (var i = 0; i < atajos.Length; i++)
                {
                    var rect = new Rectangle(x, (pie.Height - altoTecla) / 2, medidas[i].k.Width + 2 * relleno, altoTecla);
                    using (var ruta = Escala.Redondeado(rect, Escala.E(d, 6)))
                        g.FillPath(brochaTecla, ruta);
                    TextRenderer.DrawText(g, atajos[i].Tecla, letraTecla, rect, Colores.Tinta,
                        sinMargen | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    x = rect.Right + hueco;
                    TextRenderer.DrawText(g, atajos[i].Accion, letra, new Point(x, y), Colores.TintaSuave, sinMargen);
                    x += medidas[i].p.Width + separacion;
                }
            }
            finally
            {
                // The brush is created once per paint and freed here even if drawing throws.
                brochaTecla.Dispose();
            }
        };

        // El estado va a la derecha de la versión, fijo junto a ella.
        void PonerEstado()
        {
            if (estado != null)
                estado.Location = new(finVersion + Escala.E(d, 18), (pie.Height - estado.Height) / 2);
        }
        // The status label is added only when one is passed. It is repositioned whenever its own
        // size changes, for example when its text grows.
        if (estado != null)
        {
            pie.Controls.Add(estado);
            estado.SizeChanged += (_, _) => PonerEstado();
        }
        // Resizing moves the status label and forces a repaint, since the shortcut row is measured
        // from the right edge.
        pie.Resize += (_, _) => { PonerEstado(); pie.Invalidate(); };
        return pie;
    }

    /// <summary>Una franja con degradado entre dos colores, que da profundidad a la ventana.</summary>
    public static Panel Degradado(Control d, DockStyle lado, System.Drawing.Color arriba, System.Drawing.Color abajo)
    {
        var franja = new Panel { Dock = lado, Height = Escala.E(d, 14) };
        franja.Paint += (_, e) =>
        {
            using var brocha = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(0, -1, Math.Max(1, franja.Width), franja.Height + 2), arriba, abajo, 90f);
            e.Graphics.FillRectangle(brocha, franja.ClientRectangle);
        };
        franja.Resize += (_, _) => franja.Invalidate();
        return franja;
    }

    /// <summary>Pone primero el contenido y después los degradados, la cabecera y el pie.</summary>
    public static void Armar(Form f, Control contenido, Panel cabecera, Panel pie)
    {
        // Order matters. Later-added docked controls claim space before earlier ones, so the
        // footer and header take their edges first, then the gradients, and the content added
        // first fills what is left.
        f.Controls.Add(contenido);
        f.Controls.Add(Degradado(f, DockStyle.Top, Colores.FondoClaro, Colores.Fondo));
        f.Controls.Add(Degradado(f, DockStyle.Bottom, Colores.Fondo, Colores.FondoClaro));
        f.Controls.Add(cabecera);
        f.Controls.Add(pie);
    }

    /// <summary>
    /// La franja de la cabecera donde salen los avisos: del ancho de la tarjeta, en la
    /// parte de arriba de la cabecera. Nulo si los controles todavía no se crearon, que
    /// el sitio se calcula con su posición en la pantalla.
    /// </summary>
    public static System.Drawing.Rectangle? ZonaAvisos(Control cabecera, Control tarjeta)
    {
        // Screen coordinates need both window handles. Before they exist the method returns null
        // instead of a wrong position.
        if (!tarjeta.IsHandleCreated || !cabecera.IsHandleCreated) return null;
        var r = tarjeta.RectangleToScreen(tarjeta.ClientRectangle);
        var c = cabecera.PointToScreen(System.Drawing.Point.Empty);
        // The band is as wide as the card and starts a scaled 11 below the header's top, with a
        // height of a scaled 32.
        return new(r.Left, c.Y + Escala.E(cabecera, 11), r.Width, Escala.E(cabecera, 32));
    }
}
