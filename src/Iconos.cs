/*
 * Paints small vector icons with GDI+ into whatever rectangle the caller passes, placing every
 * point as a fraction of that rectangle through P and R so one drawing scales to any size. Each
 * public method switches the caller's Graphics to antialiasing through Suave, then creates its
 * pens and brushes and disposes them before returning. The composite icons reuse the private
 * helpers Lapiz, CajaCarton, Pesos and Engrane, and take their filled paths from
 * Escala.Redondeado. Lapiz reads the shared static Fondo, so a caller painting on a non-white card
 * must set it before drawing HojaLapiz or Inventario.
 */
using System.Drawing.Drawing2D;

namespace ZalraFen;

static class Iconos {
    /// <summary>
    /// Maps fractions to pixels: for r = (10, 20, 100, 50), x = 0.5 and y = 0.2 give (60, 30);
    /// fractions outside 0..1 land outside r.
    /// </summary>
    static PointF P(RectangleF r, float x, float y) => new(r.X + x * r.Width, r.Y + y * r.Height);
    static RectangleF R(RectangleF r, float x0, float y0, float x1, float y1) =>
        RectangleF.FromLTRB(r.X + x0 * r.Width, r.Y + y0 * r.Height, r.X + x1 * r.Width, r.Y + y1 * r.Height);
    /// <summary>
    /// Round caps and joins keep thick stroke ends and corners smooth; the caller owns the returned
    /// pen and disposes it with using.
    /// </summary>
    static Pen Pluma(Color c, float ancho) =>
        new(c, ancho) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
    /// <summary>
    /// The smoothing mode stays switched on for the caller's Graphics after the icon is drawn;
    /// nothing restores it.
    /// </summary>
    static void Suave(Graphics g) { g.SmoothingMode = SmoothingMode.AntiAlias; }

    /// <summary>
    /// Interpolates each RGB channel linearly and truncates, returning an opaque colour because
    /// alpha is dropped: with a.R = 200, b white and cuanto = 0.3, red is 200 + 55 × 0.3 = 216.5,
    /// so 216. A cuanto outside 0..1 can push a channel past 0..255, which makes Color.FromArgb
    /// throw.
    /// </summary>
    public static Color Mezclar(Color a, Color b, float cuanto) =>
        Color.FromArgb((int)(a.R + (b.R - a.R) * cuanto), (int)(a.G + (b.G - a.G) * cuanto), (int)(a.B + (b.B - a.B) * cuanto));

    public static void Carrito(Graphics g, RectangleF r, Color c) {
        Suave(g);
        // Stroke width follows r.Width only, so a non-square r stretches the shapes but not the
        // line thickness.
        using var p = Pluma(c, r.Width * 0.085f);
        g.DrawLines(p, new[] { P(r, 0.05f, 0.12f), P(r, 0.18f, 0.12f), P(r, 0.31f, 0.66f), P(r, 0.82f, 0.66f) });
        g.DrawPolygon(p, new[] { P(r, 0.215f, 0.27f), P(r, 0.93f, 0.27f), P(r, 0.86f, 0.54f), P(r, 0.28f, 0.54f) });
        g.DrawLine(p, P(r, 0.42f, 0.36f), P(r, 0.76f, 0.36f));
        g.DrawLine(p, P(r, 0.44f, 0.45f), P(r, 0.68f, 0.45f));
        using var b = new SolidBrush(c);
        // Wheel radius also follows the width; each dot is centred on its point at 84 % height.
        float rad = r.Width * 0.075f;
        foreach (float x in new[] { 0.38f, 0.74f }) {
            var pt = P(r, x, 0.84f);
            g.FillEllipse(b, pt.X - rad, pt.Y - rad, 2 * rad, 2 * rad);
        }
    }

    public static void Reloj(Graphics g, RectangleF r, Color c) {
        Suave(g);
        using var p = Pluma(c, r.Width * 0.085f);
        g.DrawEllipse(p, R(r, 0.08f, 0.08f, 0.92f, 0.92f));
        g.DrawLines(p, new[] { P(r, 0.5f, 0.26f), P(r, 0.5f, 0.5f), P(r, 0.68f, 0.61f) });
    }

    public static void CodigoBarras(Graphics g, RectangleF r, Color c) {
        Suave(g);
        float[] barras = { 1.5f, 0.7f, 1.5f, 0.7f, 1.5f, 1.5f, 0.7f };
        // Unit size chosen so bars plus gaps fill 84 % of the width: the widths sum to 8.1 and six
        // gaps add 4.5, giving 12.6 units; for r.Width = 126, u = 105.84 / 12.6 = 8.4 pixels, and
        // since drawing starts at 8 % the last bar ends at 92 %.
        float u = r.Width * 0.84f / (barras.Sum() + 0.75f * (barras.Length - 1));
        float x = r.X + r.Width * 0.08f, y = r.Y + r.Height * 0.16f, h = r.Height * 0.68f;
        using var b = new SolidBrush(c);
        foreach (float w in barras) {
            g.FillRectangle(b, x, y, w * u, h);
            // Advances past the bar and one 0.75-unit gap; the gap after the last bar is added but
            // nothing is drawn there.
            x += (w + 0.75f) * u;
        }
    }

    public static void Lupa(Graphics g, RectangleF r, Color c) {
        Suave(g);
        using var p = Pluma(c, r.Width * 0.11f);
        g.DrawEllipse(p, R(r, 0.14f, 0.14f, 0.7f, 0.7f));
        g.DrawLine(p, P(r, 0.64f, 0.64f), P(r, 0.87f, 0.87f));
    }

    /// <summary>
    /// Uses fixed colours and takes none from the caller; the bulb ellipse (to 62 % height) and the
    /// trapezoid below it (from 46 %) overlap so they fill as one shape.
    /// </summary>
    public static void Foco(Graphics g, RectangleF r) {
        Suave(g);
        using var ampolla = new SolidBrush(ColorTranslator.FromHtml("#FEC80A"));
        g.FillEllipse(ampolla, R(r, 0.2f, 0.04f, 0.8f, 0.62f));
        g.FillPolygon(ampolla, new[] { P(r, 0.32f, 0.46f), P(r, 0.68f, 0.46f), P(r, 0.62f, 0.7f), P(r, 0.38f, 0.7f) });
        using var rosca = new SolidBrush(ColorTranslator.FromHtml("#6F7C8C"));
        using (var zona = Escala.Redondeado(R(r, 0.37f, 0.72f, 0.63f, 0.82f), r.Width * 0.03f))
            g.FillPath(rosca, zona);
        using (var base_ = Escala.Redondeado(R(r, 0.42f, 0.84f, 0.58f, 0.93f), r.Width * 0.04f))
            g.FillPath(rosca, base_);
    }

    public static void Basura(Graphics g, RectangleF r, Color c) {
        Suave(g);
        using var p = Pluma(c, r.Width * 0.09f);
        g.DrawLine(p, P(r, 0.14f, 0.22f), P(r, 0.86f, 0.22f));
        g.DrawLines(p, new[] { P(r, 0.37f, 0.22f), P(r, 0.39f, 0.09f), P(r, 0.61f, 0.09f), P(r, 0.63f, 0.22f) });
        g.DrawLines(p, new[] { P(r, 0.23f, 0.22f), P(r, 0.28f, 0.91f), P(r, 0.72f, 0.91f), P(r, 0.77f, 0.22f) });
        g.DrawLine(p, P(r, 0.42f, 0.39f), P(r, 0.42f, 0.75f));
        g.DrawLine(p, P(r, 0.58f, 0.39f), P(r, 0.58f, 0.75f));
    }

    public static void Recibo(Graphics g, RectangleF r, Color c) {
        Suave(g);
        // Starts at the top-left corner and runs across the top and down the right side;
        // FillPolygon later closes the left edge back to this first point.
        var pts = new List<PointF> { P(r, 0.18f, 0.06f), P(r, 0.82f, 0.06f), P(r, 0.82f, 0.94f) };
        for (int i = 1; i <= 8; i++)
            pts.Add(P(r, 0.82f - 0.64f * i / 8f, i % 2 == 1 ? 0.86f : 0.94f));
        using var cuerpo = new SolidBrush(c);
        g.FillPolygon(cuerpo, pts.ToArray());
        // The white lines must come after the fill, since they are painted on top of the body.
        using var marca = Pluma(Color.White, r.Width * 0.07f);
        foreach (var (altura, fin) in new[] { (0.27f, 0.68f), (0.42f, 0.68f), (0.57f, 0.68f), (0.72f, 0.52f) })
            g.DrawLine(marca, P(r, 0.32f, altura), P(r, fin, altura));
    }

    public static void Engrane(Graphics g, RectangleF r, Color c, bool conPunto) {
        Suave(g);
        // The centre uses both axes but both radii use the width only, so on a non-square r the
        // gear stays round and can overflow the height.
        float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
        PointF Polar(double angulo, float radio) => new(cx + (float)(Math.Cos(angulo) * radio), cy + (float)(Math.Sin(angulo) * radio));
        float exterior = r.Width * 0.48f, interior = r.Width * 0.36f;
        // Eight teeth one step of 45° apart, each adding five points, so the polygon has 40
        // vertices.
        double paso = Math.PI / 4;
        var dientes = new List<PointF>();
        for (int i = 0; i < 8; i++) {
            // Each tooth is centred at centroDiente, starting at the top (-π/2) and stepping 45° clockwise
            // on screen. The five points trace the rising flank, the tip, the falling flank, and
            // the valley up to the halfway point before the next tooth.
            double centroDiente = i * paso - Math.PI / 2;
            // A tooth's base spans ±0.30 step (±13.5°) on the inner radius and its tip ±0.17 step
            // (about ±7.65°) on the outer one; valleys are straight chords between inner points.
            dientes.Add(Polar(centroDiente - 0.30 * paso, interior));
            dientes.Add(Polar(centroDiente - 0.17 * paso, exterior));
            dientes.Add(Polar(centroDiente + 0.17 * paso, exterior));
            dientes.Add(Polar(centroDiente + 0.30 * paso, interior));
            dientes.Add(Polar(centroDiente + 0.5 * paso, interior));
        }
        using (var rueda = new GraphicsPath()) {
            rueda.AddPolygon(dientes.ToArray());
            float eje = r.Width * (conPunto ? 0.19f : 0.16f);
            // The ellipses join the tooth polygon in one path, and a GraphicsPath fills with the
            // alternate rule by default, so the axle circle becomes a hole and the optional inner
            // dot, lying inside both, is filled again.
            rueda.AddEllipse(cx - eje, cy - eje, 2 * eje, 2 * eje);
            if (conPunto) { float o = r.Width * 0.09f; rueda.AddEllipse(cx - o, cy - o, 2 * o, 2 * o); }
            using var cuerpo = new SolidBrush(c);
            g.FillPath(cuerpo, rueda);
        }
    }

    public static void Documento(Graphics g, RectangleF r, Color c) {
        Suave(g);
        using (var hoja = Escala.Redondeado(R(r, 0.18f, 0.05f, 0.82f, 0.95f), r.Width * 0.09f))
        using (var cuerpo = new SolidBrush(c))
            g.FillPath(cuerpo, hoja);
        using var renglon = Pluma(Color.White, r.Width * 0.08f);
        foreach (var (altura, fin) in new[] { (0.28f, 0.66f), (0.44f, 0.66f), (0.6f, 0.66f), (0.76f, 0.52f) })
            g.DrawLine(renglon, P(r, 0.34f, altura), P(r, fin, altura));
    }

    public static void Bolsa(Graphics g, RectangleF r, Color c) {
        Suave(g);
        using var relleno = new SolidBrush(c);
        g.FillEllipse(relleno, R(r, 0.12f, 0.3f, 0.88f, 0.97f));
        g.FillPolygon(relleno, new[] { P(r, 0.34f, 0.38f), P(r, 0.4f, 0.23f), P(r, 0.6f, 0.23f), P(r, 0.66f, 0.38f) });
        g.FillPolygon(relleno, new[] { P(r, 0.27f, 0.03f), P(r, 0.73f, 0.03f), P(r, 0.61f, 0.18f), P(r, 0.39f, 0.18f) });
        using var letra = new Font("Segoe UI", r.Height * 0.4f, FontStyle.Bold, GraphicsUnit.Pixel);
        Pesos(g, letra, Brushes.White, R(r, 0.12f, 0.38f, 0.88f, 0.97f));
    }

    static Color C(string hex) => ColorTranslator.FromHtml(hex);

    // Lápiz de dos bandas desde la punta de madera hasta la goma, grafito en la punta
    static void Lapiz(Graphics g, PointF punta, PointF fin, float grueso, Color cuerpo, Color madera, Color grafito, bool hueco) {
        // punta and fin must differ: if they coincide, largo is zero and the divisions below
        // produce NaN coordinates.
        float dx = fin.X - punta.X, dy = fin.Y - punta.Y, largo = MathF.Sqrt(dx * dx + dy * dy);
        // (ux, uy) is the unit vector along the pencil and (px, py) the perpendicular
        // half-thickness, so adding or subtracting it reaches each long edge.
        float ux = dx / largo, uy = dy / largo, px = -uy * grueso / 2, py = ux * grueso / 2;
        // The wooden cone is 1.1 thicknesses long, and union is where it meets the body.
        float d = grueso * 1.1f;
        var union = new PointF(punta.X + ux * d, punta.Y + uy * d);
        var anillo = new[] { new PointF(union.X + px, union.Y + py), new PointF(fin.X + px, fin.Y + py),
                             new PointF(fin.X - px, fin.Y - py), new PointF(union.X - px, union.Y - py) };
        var banda = new[] { punta, anillo[0], anillo[3] };
        // A thick Fondo-coloured outline drawn first and then filled over leaves a halo of about
        // 0.225 × grueso, separating the pencil from whatever it overlaps.
        if (hueco) {
            using var hilo = new Pen(Fondo, grueso * 0.45f) { LineJoin = LineJoin.Round };
            g.DrawPolygon(hilo, anillo);
            g.DrawPolygon(hilo, banda);
        }
        using (var gris = new SolidBrush(cuerpo)) g.FillPolygon(gris, anillo);
        using (var calido = new SolidBrush(madera)) g.FillPolygon(calido, banda);
        // Scaling the cone by 0.4 / 1.1 about the tip makes the graphite triangle similar to the
        // wood one and exactly 0.4 × grueso long, since d × corte = grueso × 0.4.
        float corte = 0.4f / 1.1f;
        var grafitoPunta = new[] { punta, new PointF(punta.X + ux * d * corte + px * corte, punta.Y + uy * d * corte + py * corte),
                                   new PointF(punta.X + ux * d * corte - px * corte, punta.Y + uy * d * corte - py * corte) };
        using var oscuro = new SolidBrush(grafito);
        g.FillPolygon(oscuro, grafitoPunta);
    }

    static void CajaCarton(Graphics g, RectangleF b, Color carton) {
        using var forma = Escala.Redondeado(b, b.Width * 0.08f);
        using (var pintura = new SolidBrush(carton)) g.FillPath(pintura, forma);
        // Keeps a copy of the current clip to restore after the highlight; the using disposes that
        // copy.
        using var clip = g.Clip;
        // Clipping to the shape keeps the lighter top band, 24 % of the height, inside the
        // outline's corners; the strap and label after it sit away from the corners and are drawn
        // unclipped.
        g.SetClip(forma, CombineMode.Intersect);
        using (var clara = new SolidBrush(Mezclar(carton, Color.White, 0.3f))) g.FillRectangle(clara, b.X, b.Y, b.Width, b.Height * 0.24f);
        g.Clip = clip;
        using (var sombra = new SolidBrush(Mezclar(carton, Color.Black, 0.18f))) g.FillRectangle(sombra, b.X + b.Width * 0.42f, b.Y, b.Width * 0.16f, b.Height * 0.42f);
        using var etiqueta = new SolidBrush(Color.FromArgb(235, 255, 248, 236));
        g.FillRectangle(etiqueta, b.X + b.Width * 0.12f, b.Y + b.Height * 0.66f, b.Width * 0.3f, b.Height * 0.14f);
    }

    public static void Existencia(Graphics g, RectangleF r, Color c) {
        Suave(g);
        // Three boxes form an L, the gear fills the open top-right slot, and the green check is
        // drawn last so it lies over the gear.
        var carton = C("#F2962C");
        CajaCarton(g, R(r, 0.02f, 0.08f, 0.5f, 0.5f), carton);
        CajaCarton(g, R(r, 0.02f, 0.52f, 0.5f, 0.95f), carton);
        CajaCarton(g, R(r, 0.52f, 0.52f, 0.98f, 0.95f), carton);
        Engrane(g, R(r, 0.45f, 0, 0.99f, 0.54f), C("#474C55"), false);
        using (var marca = Pluma(C("#3DB83A"), r.Width * 0.1f))
            g.DrawLines(marca, new[] { P(r, 0.56f, 0.27f), P(r, 0.68f, 0.4f), P(r, 0.93f, 0.1f) });
    }

    public static void HojaLapiz(Graphics g, RectangleF r, Color c) {
        Suave(g);
        // The page outline cuts its top-right corner diagonally from (0.52, 0.05) to (0.72, 0.25),
        // and the second polyline draws the folded flap inside that cut.
        using (var borde = Pluma(C("#0E1F4A"), r.Width * 0.075f)) {
            g.DrawPolygon(borde, new[] { P(r, 0.1f, 0.05f), P(r, 0.52f, 0.05f), P(r, 0.72f, 0.25f), P(r, 0.72f, 0.93f), P(r, 0.1f, 0.93f) });
            g.DrawLines(borde, new[] { P(r, 0.52f, 0.05f), P(r, 0.52f, 0.25f), P(r, 0.72f, 0.25f) });
            foreach (var (altura, fin) in new[] { (0.42f, 0.4f), (0.57f, 0.56f), (0.72f, 0.48f) })
                g.DrawLine(borde, P(r, 0.23f, altura), P(r, fin, altura));
        }
        var morado = C("#7B3FD6");
        // Drawn after the page so it lies on top; its wood colour is the purple lightened by 35 %.
        Lapiz(g, P(r, 0.55f, 0.9f), P(r, 0.95f, 0.3f), r.Width * 0.17f, morado, Mezclar(morado, Color.White, 0.35f), C("#4B1F94"), true);
    }

    public static void Inventario(Graphics g, RectangleF r, Color c) {
        Suave(g);
        // Layers go back to front (board, sheet, clip, rows, pencil, boxes), so each later shape
        // covers earlier ones.
        using (var tabla = Escala.Redondeado(R(r, 0.08f, 0.08f, 0.76f, 0.95f), r.Width * 0.08f)) using (var azul = new SolidBrush(C("#3B8FE0"))) g.FillPath(azul, tabla);
        using (var hoja = Escala.Redondeado(R(r, 0.15f, 0.16f, 0.69f, 0.88f), r.Width * 0.04f)) g.FillPath(Brushes.White, hoja);
        using (var pinza = Escala.Redondeado(R(r, 0.3f, 0.02f, 0.54f, 0.14f), r.Width * 0.04f)) using (var oscuro = new SolidBrush(C("#2766B8"))) g.FillPath(oscuro, pinza);
        using var verde = new SolidBrush(C("#43A047"));
        using var marca = Pluma(Color.White, r.Width * 0.035f);
        using var renglon = Pluma(C("#26324A"), r.Width * 0.04f);
        // Each row is a green bullet with a white check and a dark line to its right, at 32, 50
        // and 68 % of the height.
        foreach (float altura in new[] { 0.32f, 0.5f, 0.68f }) {
            using (var viñeta = Escala.Redondeado(R(r, 0.2f, altura - 0.06f, 0.32f, altura + 0.06f), r.Width * 0.02f)) g.FillPath(verde, viñeta);
            g.DrawLines(marca, new[] { P(r, 0.225f, altura), P(r, 0.255f, altura + 0.03f), P(r, 0.3f, altura - 0.03f) });
            g.DrawLine(renglon, P(r, 0.38f, altura), P(r, 0.6f, altura));
        }
        Lapiz(g, P(r, 0.62f, 0.62f), P(r, 0.97f, 0.2f), r.Width * 0.13f, C("#F7C325"), C("#F5D3A1"), C("#3A3A3A"), true);
        // Cajas abajo a la derecha
        var carton = C("#C98A4B");
        CajaCarton(g, R(r, 0.5f, 0.7f, 0.74f, 0.97f), carton);
        CajaCarton(g, R(r, 0.75f, 0.7f, 0.99f, 0.97f), carton);
    }

    public static void ChecadorPrecios(Graphics g, RectangleF r, Color c) {
        Suave(g);
        // Tiras de código de barras a color detrás de la lupa
        using (var tiras = new SolidBrush(C("#2E8BEA"))) {
            float x = r.X + r.Width * 0.04f;
            // Each bar advances its width plus a 3.5 % gap, so with these eleven widths the last
            // bar spans 81 % to 87 % of the width.
            foreach (float ancho in new[] { 0.05f, 0.03f, 0.06f, 0.03f, 0.05f, 0.03f, 0.06f, 0.03f, 0.05f, 0.03f, 0.06f }) {
                g.FillRectangle(tiras, x, r.Y + r.Height * 0.02f, r.Width * ancho, r.Height * 0.5f);
                x += r.Width * (ancho + 0.035f);
            }
        }
        var azul = C("#1E4FD0");
        var centro = P(r, 0.44f, 0.56f);
        float radio = r.Width * 0.28f;
        // The white disc is filled before the ring so the lens hides the stripes behind it; the
        // "$" is drawn last, nudged down by 6 % of the radius.
        g.FillEllipse(Brushes.White, centro.X - radio, centro.Y - radio, 2 * radio, 2 * radio);
        using (var aro = Pluma(azul, r.Width * 0.09f)) g.DrawEllipse(aro, centro.X - radio, centro.Y - radio, 2 * radio, 2 * radio);
        using (var mango = Pluma(azul, r.Width * 0.14f)) g.DrawLine(mango, P(r, 0.66f, 0.78f), P(r, 0.9f, 0.97f));
        using var letra = new Font("Segoe UI", radio * 1.25f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var dorado = new SolidBrush(C("#F6B500"));
        Pesos(g, letra, dorado, new RectangleF(centro.X - radio, centro.Y - radio + radio * 0.06f, 2 * radio, 2 * radio));
    }

    public static void CajaAgregar(Graphics g, RectangleF r, Color c) {
        Suave(g);
        // Seven corners of a box seen from above at an angle; centro is the front top corner where
        // both front faces meet.
        var arriba = P(r, 0.5f, 0.36f);
        var izq = P(r, 0.14f, 0.47f);
        var der = P(r, 0.86f, 0.47f);
        var centro = P(r, 0.5f, 0.6f);
        var izqBajo = P(r, 0.17f, 0.8f);
        var abajo = P(r, 0.5f, 0.96f);
        var derBajo = P(r, 0.83f, 0.8f);
        // The top rhombus is 28 % darker than the front faces and the two outward flaps filled
        // next.
        using (var lateral = new SolidBrush(Mezclar(c, Color.Black, 0.28f))) g.FillPolygon(lateral, new[] { izq, arriba, der, centro });
        using (var cuerpo = new SolidBrush(c)) {
            g.FillPolygon(cuerpo, new[] { izq, centro, abajo, izqBajo });
            g.FillPolygon(cuerpo, new[] { centro, der, derBajo, abajo });
            g.FillPolygon(cuerpo, new[] { izq, centro, P(r, 0.36f, 0.71f), P(r, 0.0f, 0.58f) });
            g.FillPolygon(cuerpo, new[] { centro, der, P(r, 1.0f, 0.58f), P(r, 0.64f, 0.71f) });
        }
        using (var union = Pluma(Color.White, r.Width * 0.035f)) {
            g.DrawLine(union, izq, centro); g.DrawLine(union, centro, der); g.DrawLine(union, P(r, 0.5f, 0.64f), abajo);
        }
        // Círculo con cruz sobre la caja
        var cruz = P(r, 0.5f, 0.19f);
        float anillo = r.Width * 0.18f;
        // The white disc is 0.03 width larger than the coloured one, leaving a white ring that
        // separates the badge from the box beneath.
        using (var blanco = new SolidBrush(Color.White)) g.FillEllipse(blanco, cruz.X - anillo - r.Width * 0.03f, cruz.Y - anillo - r.Width * 0.03f, 2 * (anillo + r.Width * 0.03f), 2 * (anillo + r.Width * 0.03f));
        using (var verde = new SolidBrush(c)) g.FillEllipse(verde, cruz.X - anillo, cruz.Y - anillo, 2 * anillo, 2 * anillo);
        using var signos = Pluma(Color.White, r.Width * 0.055f);
        float brazo = r.Width * 0.09f;
        g.DrawLine(signos, cruz.X - brazo, cruz.Y, cruz.X + brazo, cruz.Y);
        g.DrawLine(signos, cruz.X, cruz.Y - brazo, cruz.X, cruz.Y + brazo);
    }

    public static void CajaContorno(Graphics g, RectangleF r, Color c) {
        Suave(g);
        using var caja = Pluma(c, r.Width * 0.085f);
        var arriba = P(r, 0.5f, 0.08f);
        var derecha = P(r, 0.9f, 0.29f);
        var centro = P(r, 0.5f, 0.5f);
        var izquierda = P(r, 0.1f, 0.29f);
        var izqBajo = P(r, 0.1f, 0.72f);
        var abajo = P(r, 0.5f, 0.93f);
        var derBajo = P(r, 0.9f, 0.72f);
        g.DrawPolygon(caja, new[] { arriba, derecha, derBajo, abajo, izqBajo, izquierda });
        g.DrawLines(caja, new[] { izquierda, centro, derecha });
        g.DrawLine(caja, centro, abajo);
        // Strap across the top face, joining the midpoint of izquierda–arriba, (0.3, 0.185), to
        // the midpoint of centro–derecha, (0.7, 0.395).
        g.DrawLine(caja, P(r, 0.3f, 0.185f), P(r, 0.7f, 0.395f));
    }

    public static void BasuraLlena(Graphics g, RectangleF r, Color c) {
        Suave(g);
        using var relleno = new SolidBrush(c);
        using (var tapa = Escala.Redondeado(R(r, 0.14f, 0.17f, 0.86f, 0.29f), r.Width * 0.04f))
            g.FillPath(relleno, tapa);
        using (var manija = Pluma(c, r.Width * 0.07f))
            g.DrawLines(manija, new[] { P(r, 0.38f, 0.17f), P(r, 0.4f, 0.07f), P(r, 0.6f, 0.07f), P(r, 0.62f, 0.17f) });
        using (var bote = new GraphicsPath()) {
            bote.AddPolygon(new[] { P(r, 0.21f, 0.33f), P(r, 0.79f, 0.33f), P(r, 0.74f, 0.95f), P(r, 0.26f, 0.95f) });
            g.FillPath(relleno, bote);
        }
        // The slots are painted in white over the solid body, so they show only because they come
        // after it.
        using var hueco = Pluma(Color.White, r.Width * 0.075f);
        g.DrawLine(hueco, P(r, 0.42f, 0.46f), P(r, 0.42f, 0.81f));
        g.DrawLine(hueco, P(r, 0.58f, 0.46f), P(r, 0.58f, 0.81f));
    }

    public static void Flecha(Graphics g, RectangleF r, Color c) {
        Suave(g);
        using var p = Pluma(c, r.Width * 0.13f);
        // Chevron with its apex at (0.68, 0.5), pointing right.
        g.DrawLines(p, new[] { P(r, 0.34f, 0.14f), P(r, 0.68f, 0.5f), P(r, 0.34f, 0.86f) });
    }

    static void Pesos(Graphics g, Font letra, Brush color, RectangleF r) {
        // Saves the caller's text hint and restores it after drawing, unlike the smoothing mode
        // Suave leaves set.
        var suavizado = g.TextRenderingHint;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // Centred on both axes, so the "$" sits in the middle of r whatever the font size.
        using (var centrado = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            g.DrawString("$", letra, color, r, centrado);
        g.TextRenderingHint = suavizado;
    }

    // fondo de la tarjeta que dibuja quien usa estos iconos
    public static Color Fondo = Color.White;
}
