/*
 * Three custom-drawn WinForms controls. A search field reserves a left strip for a barcode icon
 * and shows hint text in its inner text box through a native edit message. A rounded tip box
 * word-wraps a fixed hint in a measuring pass, then draws it vertically centred. A photo viewer
 * paints a given image cut to a rounded rectangle. The controls share no state, and each repaints
 * only from its own fields and current size.
 */
namespace ZalraFen
{
    using System.Drawing.Drawing2D;
    using System.Drawing.Text;
    using System.IO.Compression;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Search field whose inner text box is laid out to the right of an icon strip that the control
    /// paints itself.
    /// </summary>
    class CampoBusqueda : CampoTexto
    {
        /// <summary>
        /// Win32 edit-control message that sets cue (placeholder) text; a wParam of 1 keeps the cue
        /// shown while the box has focus.
        /// </summary>
        const int EM_SETCUEBANNER = 0x1501;

        public CampoBusqueda(string ayuda) : base(Escala.Letra(13), Color.White, Colores.BordeCampo, 10, 2)
        {
            Caja.ForeColor = Colores.Tinta;
            // The message needs a native handle, so it is sent on HandleCreated; if the handle is
            // ever recreated, the event fires again and the cue is set again.
            Caja.HandleCreated += (_, _) => SendMessage(Caja.Handle, EM_SETCUEBANNER, 1, ayuda);
        }

        /// <summary>
        /// CharSet.Unicode makes the string lParam marshal as a UTF-16 pointer, which is what the
        /// cue-banner message expects.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern nint SendMessage(nint ventana, int mensaje, nint wParam, string lParam);

        /// <summary>
        /// Width of the icon strip, shared by layout and painting so the text box always starts
        /// past the strip and its separator.
        /// </summary>
        int AnchoIcono => Escala.E(this, 58);

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            var desde = AnchoIcono + Escala.E(this, 14);
            Caja.Left = desde;
            // The width is clamped to 10 so a narrow control never gives the box zero or negative
            // width. With Escala.E results of 58, 14 and 12 and Width 300, Left is 72 and Width
            // 216.
            Caja.Width = Math.Max(10, Width - desde - Escala.E(this, 12));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float b = Escala.E(this, Borde);
            // The path is inset by the border thickness and its radius cut by half of it, so the
            // strip fill follows the inner curve and does not paint over the border.
            using (var ruta = Escala.Redondeado(
                new RectangleF(b, b, Width - 1 - 2 * b, Height - 1 - 2 * b), Escala.E(this, Radio) - b / 2))
            {
                g.SetClip(ruta);
                using (var relleno = new SolidBrush(ColorTranslator.FromHtml("#F2F6FC")))
                {
                    g.FillRectangle(relleno, 0, 0, AnchoIcono, Height);
                    // The clip is cleared before the separator and icon are drawn, so they are not
                    // cut by the rounded path.
                    g.ResetClip();
                }
            }
            using (var separador = new Pen(ColorTranslator.FromHtml("#DCE6F2")))
            {
                g.DrawLine(separador, AnchoIcono, b, AnchoIcono, Height - 1 - b);
            }
            var l = Escala.E(this, 30);
            // The icon is a square of side l, centred in the strip and nudged right by half the
            // border, since the border takes up the strip's left edge.
            Iconos.CodigoBarras(g,
                new RectangleF((AnchoIcono - l) / 2f + b / 2f, (Height - l) / 2f, l, l),
                ColorTranslator.FromHtml("#4F6380"));
        }
    }

    // Caja con ícono y sugerencia de uso bajo el buscador.
    class TipBusqueda : Control
    {
        /// <summary>
        /// Hint text shown after the bold "Tip:" prefix; it is split on spaces so each word can
        /// wrap on its own.
        /// </summary>
        const string Resto = "Escanea el código de barras o escribe el nombre del producto para agregarlo.";
        /// <summary>
        /// Both fonts belong to this control and are released in the Disposed handler set up in the
        /// constructor.
        /// </summary>
        readonly Font _negrita = Escala.Letra(9.5f, FontStyle.Bold);
        readonly Font _normal = Escala.Letra(9.5f);

        public TipBusqueda()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.Selectable, false);
            Disposed += (_, _) => { _negrita.Dispose(); _normal.Dispose(); };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // The corners outside the rounded fill take the parent's colour, or white when there
            // is no parent.
            g.Clear(Parent?.BackColor ?? Color.White);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var ruta = Escala.Redondeado(
                new RectangleF(0, 0, Width - 1, Height - 1), Escala.E(this, 10)))
            using (var relleno = new SolidBrush(ColorTranslator.FromHtml("#F2F8FD")))
            {
                g.FillPath(relleno, ruta);
            }
            // Measuring and drawing use the same flags, so the measured widths match what is
            // drawn.
            const TextFormatFlags formato = TextFormatFlags.Left | TextFormatFlags.NoPrefix
                                            | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
            var margenTexto = Escala.E(this, 42);
            var anchoMax = Width - Escala.E(this, 10);
            var anchoEspacio = TextRenderer.MeasureText(g, " ", _normal, System.Drawing.Size.Empty, formato).Width;
            // Row height comes from "Ag", which has both a tall letter and a descender, plus a
            // small gap.
            var altoLineaTexto = TextRenderer.MeasureText(g, "Ag", _normal, System.Drawing.Size.Empty, formato).Height
                                  + Escala.E(this, 2);
            // Pieces are collected first and drawn later, because the vertical start depends on
            // how many rows the wrap produces.
            var lineas = new List<(string Texto, Font Fuente, Color Color, int X, int Fila)>();
            int EscribirTrozo(string texto, Font fuente, Color color, int x, int fila)
            {
                // Medido con TextRenderer, el mismo que dibuja.
                var ancho = TextRenderer.MeasureText(g, texto, fuente, System.Drawing.Size.Empty, formato).Width;
                lineas.Add((texto, fuente, color, x, fila));
                return x + ancho;
            }
            var x = margenTexto;
            var fila = 0;
            x = EscribirTrozo("Tip:", _negrita, Colores.Tinta, x, fila) + anchoEspacio;
            foreach (var palabra in Resto.Split(' '))
            {
                var anchoPalabra = TextRenderer.MeasureText(g, palabra, _normal, System.Drawing.Size.Empty, formato).Width;
                // A word wraps only when it would pass the limit and the row already holds
                // something, so a word wider than the box gets its own row instead of pushing out
                // empty ones.
                if (x + anchoPalabra > anchoMax && x > margenTexto)
                {
                    fila++;
                    x = margenTexto;
                }
                x = EscribirTrozo(palabra, _normal, ColorTranslator.FromHtml("#33466E"), x, fila);
                x += anchoEspacio;
            }
            var alturaCajon = (fila + 1) * altoLineaTexto;
            // For example, 3 rows of height 18 make a 54-pixel block, which starts at y 3 in a
            // control 60 pixels high.
            var inicioY = (Height - alturaCajon) / 2;
            foreach (var (texto, fuente, color, desde, renglon) in lineas)
            {
                TextRenderer.DrawText(g, texto, fuente, new Point(desde, inicioY + renglon * altoLineaTexto),
                                      color, formato);
            }
            var tamano = Escala.E(this, 22);
            // The icon lines up with the top of the text block, in the left margin kept free by
            // margenTexto.
            Iconos.Foco(g, new RectangleF(Escala.E(this, 12), inicioY, tamano, tamano));
        }
    }

    /// <summary>
    /// Shows one image without scaling, filled into a rounded rectangle over the parent's
    /// background.
    /// </summary>
    class VisorFotos : Control
    {
        /// <summary>
        /// Held by reference only; this control never disposes it, so the caller manages its
        /// lifetime.
        /// </summary>
        System.Drawing.Image _foto;

        public VisorFotos()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.Selectable, false);
        }

        public void Mostrar(System.Drawing.Image foto)
        {
            // Passing null clears the view to the background on the next paint.
            _foto = foto;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Parent?.BackColor ?? Color.White);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (_foto == null)
                return;
            // Clamp stops the texture from tiling, so the image is painted once from the top-left
            // corner and then cut by the rounded path.
            using (var pincel = new TextureBrush(_foto, WrapMode.Clamp))
            using (var ruta = Escala.Redondeado(new RectangleF(0, 0, Width, Height), Escala.E(this, 10)))
            {
                g.FillPath(pincel, ruta);
            }
        }
    }
}
