using System.Drawing.Drawing2D;

namespace ZalraFen;
/// Medidas según la resolución, letras y formas redondeadas que comparten las pantallas.
static class Escala
{
    private static Icon? _icono;
    // Resolución de la pantalla, leída una vez (Mono no tiene Control.DeviceDpi).
    private static readonly float Ppp = Graphics.FromHwnd(IntPtr.Zero).DpiX;

    /// Convierte una medida "de 96 ppi" a la resolución real de la pantalla.
    public static int E(this Control c, double medida) => (int)Math.Round(medida * Ppp / 96d);

    public static Font Letra(float puntos, FontStyle estilo = FontStyle.Regular, string familia = "Segoe UI") => new(familia, puntos, estilo, GraphicsUnit.Point);

    /// Rectángulo con esquinas redondeadas; el radio puede pasarse de largo y se corrige.
    public static GraphicsPath Redondeado(RectangleF r, float radio)
    {
        GraphicsPath p = new();
        // The diameter is capped at the shorter side so opposite arcs never overlap. Radio 20 on a
        // 30x100 rectangle gives d = 30, a pill shape. A zero or negative size falls back to a
        // plain rectangle.
        float d = Math.Min(radio * 2f, Math.Min(r.Width, r.Height));
        if (d <= 0f) { p.AddRectangle(r); return p; }
        p.AddArc(r.X, r.Y, d, d, 180f, 90f);
        p.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
        p.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
        p.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
        p.CloseFigure();
        return p;
    }

    /// El área visible de una tarjeta flotante en un control cuyo fondo es el del formulario.
    public static RectangleF AreaTarjeta(Size cliente, int sombra) =>
        new(sombra, sombra * 2 / 3f, cliente.Width - 2 * sombra - 1, cliente.Height - 2 * sombra - 1);

    /// Tarjeta: sombra que va pareja en todo el contorno, el relleno y un borde muy sutil.
    public static void Tarjeta(Graphics g, RectangleF r, float radio, Color relleno, int sombra, Color? borde = null)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // La sombra va por anillos cada vez más tenues y levemente más bajos: así queda
        // igual de clara hacia todos los lados, y los anillos se salen de detrás de la tarjeta
        if (sombra > 0)
        {
            using SolidBrush velo = new(Color.FromArgb(Math.Max(2, 30 / sombra), 31, 58, 104));
            for (int anillo = sombra; anillo >= 1; anillo--)
            {
                RectangleF ar = RectangleF.Inflate(r, anillo, anillo);
                ar.Offset(0, sombra / 3f);          // mucha propagación, poco desfase: se ve suave
                using GraphicsPath p = Redondeado(ar, radio + anillo);
                g.FillPath(velo, p);
            }
        }
        using GraphicsPath path = Redondeado(r, radio);
        // Filled after the rings so the card covers the stacked shadow under it.
        using (SolidBrush b = new(relleno)) g.FillPath(b, path);
        // Un borde casi invisible: separa la tarjeta blanca del fondo, sin meter color ni sombra
        using Pen pen = new(borde ?? Colores.BordeTarjeta, 1f);
        g.DrawPath(pen, path);
    }

    public static Icon? Icono
    {
        get
        {
            // Only a loaded icon is cached. While the resource is missing or unreadable, each
            // access tries again and returns null.
            if (_icono is not null) return _icono;
            try
            {
                using Stream? s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("punto.ico");
                if (s is not null) _icono = new Icon(s);
            }
            catch (Exception) { /* sin ícono */ }
            return _icono;
        }
    }
}

/// Panel de esquinas redondeadas: sombra suave + relleno + borde opcional.
class PanelRedondo : Panel
{
    /// <summary>
    /// Radio, Borde and Sombra are in 96 ppi units and are scaled each time the panel paints.
    /// </summary>
    public int Radio = 12, Borde, Sombra;
    public Color ColorBorde = Colores.VentanaAzul;
    private Color _relleno = Color.White;

    public Color Relleno { get => _relleno; set { _relleno = value; Invalidate(); } }

    public PanelRedondo()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Painting happens in the background pass. The corners outside the rounded shape keep the
        // parent's colour, and child controls paint over the fill.
        g.Clear(Parent?.BackColor ?? Color.White);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (Sombra > 0)
        {
            // With a shadow, Borde and ColorBorde are not used; the card's own faint border is
            // drawn instead.
            Escala.Tarjeta(g, Escala.AreaTarjeta(ClientSize, Escala.E(this, Sombra)), Escala.E(this, Radio),
                _relleno, Escala.E(this, Sombra));
            return;
        }
        int b = Escala.E(this, Borde);
        using GraphicsPath path = Escala.Redondeado(new RectangleF(b / 2f, b / 2f, Width - 1 - b, Height - 1 - b), Escala.E(this, Radio));
        using (SolidBrush bruRelleno = new(_relleno)) g.FillPath(bruRelleno, path);
        if (Borde > 0) { using Pen pen = new(ColorBorde, b); g.DrawPath(pen, path); }
    }

    /// Da aire dentro, alrededor de lo que quepa sin que la tarjeta lo corte.
    public void Interior(int margen)
    {
        // The card insets do not depend on the client size, so a fixed 1000x1000 reference gives
        // the right margins for any size. Sombra 6 and margen 10 at 96 ppi give padding 16, 14,
        // 17, 19.
        RectangleF tarjeta = Escala.AreaTarjeta(new Size(1000, 1000), Escala.E(this, Sombra));
        int m = Escala.E(this, margen);
        Padding = new Padding((int)tarjeta.Left + m, (int)tarjeta.Top + m,
            1000 - (int)tarjeta.Right + m, 1000 - (int)tarjeta.Bottom + m);
    }

    /// <summary>
    /// BackColor reads and writes the fill, so child controls that inherit BackColor take the fill
    /// colour rather than the colour around the panel.
    /// </summary>
    public override Color BackColor { get => _relleno; set => Relleno = value; }
}

/// Colorea la barra de título de una ventana.
static class BarraTitulo
{
    [System.Runtime.InteropServices.DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint ventana, int atributo, ref int valor, int tamano);

    /// Pinta la barra de título con un color sólido (atributos nuevos de Windows 11; en
    /// otras versiones simplemente no pasa nada).
    public static void Pintar(Form ventana, Color fondo, Color letra)
    {
        // Packs the colour as COLORREF with red in the low byte, so #1F3A68 becomes 0x683A1F.
        static int Rgb(Color c) => c.R | (c.G << 8) | (c.B << 16);
        int valor = Rgb(fondo), texto = Rgb(letra);
        try
        {
            // Reading Handle creates the window handle if it does not exist yet.
            DwmSetWindowAttribute(ventana.Handle, 34, ref valor, 4);   // borde
            DwmSetWindowAttribute(ventana.Handle, 35, ref valor, 4);   // barra del sistema
            DwmSetWindowAttribute(ventana.Handle, 36, ref texto, 4);   // letra del título
        }
        catch (Exception) { /* Windows sin ese atributo */ }
    }
}

/// Botón plano: fondo a todo color + texto centrado (sin borde, sin relieve).
class BotonPlano : Control
{
    public Color Fondo, Encima, Letra, FondoApagado = ColorTranslator.FromHtml("#9aa0a6"),
        LetraApagada = ColorTranslator.FromHtml("#e2e4e8");
    public Color? Contorno;
    public bool ConMarco;                 // deja un margen alrededor del relleno
    public int Radio = 8;
    public bool Habilitado = true;
    protected bool _encima;

    public BotonPlano(string texto, string color = "acento", float puntos = 12)
    {
        // The "acento" entry is looked up on every call, even when the name is found, so
        // Colores.Boton must always contain it. Unknown names fall back to it.
        var (fondo, encima, letra) = Colores.Boton.GetValueOrDefault(color, Colores.Boton["acento"]);
        Fondo = fondo; Encima = encima; Letra = letra;
        Text = texto; Font = Escala.Letra(puntos, FontStyle.Bold);
        Cursor = Cursors.Hand;
        TabStop = false;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
            | ControlStyles.SupportsTransparentBackColor, true);
    }

    public BotonPlano(string texto, Color fondo, Color encima, Color letra, float puntos = 11)
        : this(texto, "acento") { Fondo = fondo; Encima = encima; Letra = letra; Font = Escala.Letra(puntos, FontStyle.Bold); }

    protected override void OnMouseEnter(EventArgs e) { _encima = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _encima = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    /// <summary>
    /// Habilitado is separate from Enabled, so the button keeps receiving the mouse and repainting
    /// while the click is swallowed. Pulsar goes through here too.
    /// </summary>
    protected override void OnClick(EventArgs e) { if (Habilitado) base.OnClick(e); }
    /// Aprieta el botón sin que haga falta que lo oprima el mouse: la tecla ATAJO, que
    /// así dispara exactamente lo mismo que un clic, sin otra ruta que pueda desviarse.
    public void Pulsar() => OnClick(EventArgs.Empty);
    /// <summary>
    /// Habilitado is a plain field, so this must be called after changing it for the cursor and
    /// colours to update.
    /// </summary>
    public void Repintar() { Cursor = Habilitado ? Cursors.Hand : Cursors.Default; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Color.White);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        RectangleF r = new(0, 0, Width - 1, Height - 1);
        if (Contorno is Color borde)
        {
            // el contorno se pinta entero y, encima, el relleno un poco más chico
            using GraphicsPath pe = Escala.Redondeado(r, Escala.E(this, Radio));
            using SolidBrush bd = new(borde); g.FillPath(bd, pe);
        }
        float margen = Escala.E(this, 3);
        // With an outline or ConMarco, the fill shrinks by 3 scaled pixels on each side. With an
        // outline, that strip shows the outline colour.
        RectangleF r2 = Contorno is not null || ConMarco ? RectangleF.Inflate(r, -margen, -margen) : r;
        Color fondo = !Habilitado ? FondoApagado : (_encima ? Encima : Fondo);
        using GraphicsPath path = Escala.Redondeado(r2,
            Math.Max(0, Escala.E(this, Radio) - (ConMarco ? margen : 0)));
        using SolidBrush bru = new(fondo);
        g.FillPath(bru, path);
        TextRenderer.DrawText(g, Text, Font, Rectangle.Round(r2), Habilitado ? Letra : LetraApagada,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
    }
}

/// Caja de texto dentro de un panel redondeado (borde + esquinas redondas).
class CampoTexto : PanelRedondo
{
    public readonly TextBox Caja = new() { BorderStyle = BorderStyle.None };

    public CampoTexto(Font letra, Color fondo, Color colorBorde, int radio = 8, int borde = 1)
        : base()
    {
        Relleno = fondo; ColorBorde = colorBorde; Radio = radio; Borde = borde;
        Caja.Font = letra; Caja.BackColor = fondo;
        Controls.Add(Caja);
        Cursor = Cursors.IBeam;
        // Clicks on the frame around the box move focus into it.
        Click += (_, _) => Caja.Focus();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // The radius plus 2 is kept clear on each side so the text box stays out of the rounded
        // corners. The box never gets narrower than 10 pixels.
        int pad = Escala.E(this, Radio) + Escala.E(this, 2);
        Caja.Width = Math.Max(10, Width - 2 * pad);
        Caja.Left = pad;
        Caja.Top = (Height - Caja.Height) / 2;
    }
}

/// Mensajes en un diálogo propio: icono y mensaje en un marco, y debajo un botón grande.
static class Aviso
{
    public static void Advertencia(IWin32Window padre, string mensaje, string titulo = "Advertencia") => Mostrar(padre, mensaje, titulo, "advertencia");
    public static void Error(IWin32Window padre, string mensaje, string titulo = "Error") => Mostrar(padre, mensaje, titulo, "error");
    public static void Info(IWin32Window padre, string mensaje, string titulo = "Información") => Mostrar(padre, mensaje, titulo, "info");

    public static void Mostrar(IWin32Window padre, string mensaje, string titulo = "Aviso", string tipo = "advertencia")
    {
        var colores = new Dictionary<string, (string color, string oscuro, string icono)>
        {
            ["advertencia"] = ("#e8a33d", "#d18f2c", "\u26a0"),
            ["error"] = ("#d9534f", "#c33c38", "\u2715"),
            ["info"] = ("#1f9d70", "#178a61", "i"),
        };
        var (colorH, oscuroH, icono) = colores.GetValueOrDefault(tipo, colores["advertencia"]);
        Color acento = ColorTranslator.FromHtml(colorH), oscuro = ColorTranslator.FromHtml(oscuroH);

        using DialogoBase dlg = new(titulo, Color.White, acento);
        Label msg = new()
        {
            Text = mensaje, Font = Escala.Letra(12), ForeColor = ColorTranslator.FromHtml("#1b2430"),
            AutoSize = true, MaximumSize = new Size(dlg.E(330), 0),
            TextAlign = ContentAlignment.TopCenter,
        };
        // The content width is at least 336, or the message width plus 48, so it is at most 378 at
        // 96 ppi.
        int ancho = Math.Max(dlg.E(336), msg.PreferredSize.Width + dlg.E(48));

        // Un marco apenas teñido alrededor del mensaje, y debajo el botón a todo lo ancho
        PanelRedondo marco = new()
        {
            Relleno = ColorTranslator.FromHtml("#f4f7f8"), Radio = 12, Width = ancho,
        };
        Label icon = new()
        {
            Text = icono, Font = Escala.Letra(24, FontStyle.Bold), ForeColor = acento,
            AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Width = ancho,
        };
        icon.Height = icon.PreferredHeight;
        marco.Controls.Add(icon);
        marco.Controls.Add(msg);
        icon.Top = dlg.E(18);
        msg.Top = icon.Bottom + dlg.E(6);
        msg.Left = (ancho - msg.PreferredSize.Width) / 2;
        marco.Height = msg.Top + msg.PreferredSize.Height + dlg.E(18);

        BotonPlano ok = new("Aceptar", acento, oscuro, Color.White, 11)
        {
            Radio = 10, Width = ancho, Height = dlg.E(48),
        };
        ok.Click += (_, _) => dlg.Close();
        Label dica = new()
        {
            Text = "Enter  ·  Esc  para cerrar", Font = Escala.Letra(11),
            ForeColor = ColorTranslator.FromHtml("#6b7a8c"), AutoSize = false, Width = ancho,
            TextAlign = ContentAlignment.MiddleCenter,
        };
        dica.Height = dica.PreferredHeight;

        dlg.Apilar(dlg.E(32), dlg.E(24), ancho, (marco, 0), (ok, dlg.E(16)), (dica, dlg.E(12)));
        // Enter and Esc are caught in ProcessCmdKey before the button or any focused control sees
        // them.
        dlg.Teclas[Keys.Return] = dlg.Close;
        dlg.Teclas[Keys.Escape] = dlg.Close;
        dlg.MostrarSobre(padre);
    }
}

/// Diálogo base: franja de color arriba, teclas propias y posición elegida al mostrarse.
class DialogoBase : Form
{
    private readonly Panel _franja;
    public readonly Dictionary<Keys, Action> Teclas = new();

    public DialogoBase(string titulo, Color fondo, Color franja)
    {
        Text = titulo; BackColor = fondo;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        KeyPreview = true;
        Font = Escala.Letra(10);
        if (Escala.Icono is not null) Icon = Escala.Icono;
        _franja = new Panel { BackColor = franja, Dock = DockStyle.Top, Height = this.E(6) };
        Controls.Add(_franja);
    }

    /// Quita la franja de color de arriba.
    public void QuitarFranja() => (_franja.Height, _franja.Visible) = (0, false);

    /// Apila cada pieza centrada dentro del globo, en el orden dado, con su hueco de arriba.
    public void Apilar(int margenLados, int margenArriba, int ancho, params (Control c, int arriba)[] piezas)
    {
        // This first pass sums the height, with auto-sized labels given their preferred size here
        // since they may not have been measured before joining the form. The bottom margin repeats
        // margenArriba.
        int alto = _franja.Height + margenArriba;
        foreach (var (c, arriba) in piezas)
        {
            if (c is Label l && l.AutoSize) l.Size = l.PreferredSize;
            alto += arriba + c.Height;
        }
        ClientSize = new Size(ancho + 2 * margenLados, alto + margenArriba);
        int y = _franja.Height + margenArriba;
        foreach (var (c, arriba) in piezas)
        {
            y += arriba;
            // A zero width or Fill docking means full content width. A control anchored left but
            // not right sits flush left, and anything else is centred.
            if (c.Width <= 0 || c.Dock == DockStyle.Fill) c.Width = ancho;
            c.Left = margenLados + (c.Anchor.HasFlag(AnchorStyles.Left) && !c.Anchor.HasFlag(AnchorStyles.Right)
                ? 0 : (ancho - c.Width) / 2);
            c.Top = y;
            Controls.Add(c);
            y += c.Height;
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // keyData carries modifiers, so an entry for Keys.Return does not fire on Shift+Enter. A
        // matched key is consumed.
        if (Teclas.TryGetValue(keyData, out Action? accion)) { accion(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// Sube por padres y dueños buscando una pantalla que muestre el letrero del precio
    /// (`IConLetrero`) y devuelve dónde está ese letrero en la pantalla.
    private static Rectangle? BuscarLetrero(IWin32Window? padre)
    {
        Control? c = padre as Control;
        // Walks at most ten levels, from a form to its owner and from any other control to its
        // parent. The first visible IConLetrero decides.
        for (int i = 0; i < 10 && c is not null; i++, c = c is Form f ? f.Owner : c.Parent)
            if (c is IConLetrero l && c.Visible) return l.LetreroEnPantalla();
        return null;
    }

    public void MostrarSobre(IWin32Window? padre = null, bool arribaDelPadre = false)
    {
        // If no primary screen is reported, a 1024x768 area at the origin is assumed.
        Rectangle pantalla = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1024, 768);
        Point centro = new(pantalla.Left + (pantalla.Width - Width) / 2, pantalla.Top + (pantalla.Height - Height) / 2);
        // Placement priority is the top of the parent form, then under the price display, then
        // centred on a visible non-minimized owner, else centred on the primary working area.
        if (arribaDelPadre && padre is Form f && f.Visible)
            centro = new(f.Left + (f.Width - Width) / 2, f.Top + this.E(8));
        else if (BuscarLetrero(padre) is Rectangle l && l.Width > 1)
            // Sale centrado justo debajo del letrero
            centro = new(l.Left + l.Width / 2 - Width / 2, l.Bottom);
        else if (padre is Form owner && owner.Visible && owner.WindowState != FormWindowState.Minimized)
            centro = new(owner.Left + (owner.Width - Width) / 2, owner.Top + (owner.Height - Height) / 2);
        // Only negative coordinates are raised to zero, so the dialog may still extend past the
        // right or bottom edge.
        Location = new Point(Math.Max(0, centro.X), Math.Max(0, centro.Y));
        if (padre is Form mod && mod.Visible)
            ShowDialog(mod);
        else
        {
            // Without a visible owner form, the dialog appears in the taskbar so it can still be
            // found.
            ShowInTaskbar = true;
            ShowDialog();
        }
    }
}
