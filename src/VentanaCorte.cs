/*
 * Shows the daily cash close for one day and lets the user enter the opening float, the physical
 * MXN and USD counts, and notes. It then shows how far each count is from the expected cash, saves
 * these values and prints a ticket. The constructor builds the whole layout top to bottom and
 * wires the events. It then calls CargarDatos, the one routine that refills every card, label and
 * box from the day key in _fecha. The arrows, "Hoy" and the popup calendar only change _fecha and
 * call CargarDatos again, and none of them goes past today. _datos is shared: CalcularDiferencia
 * updates its expected amounts from the typed float, and MostrarDiferencia and printing read
 * whatever it holds.
 */
using System.Drawing.Printing;
using System.Globalization;

namespace ZalraFen;

// Corte de caja normal: el cobro que se hizo en el día, los artículos vendidos y el efectivo
// esperado en caja.
internal class VentanaCorte : DialogoBase
{
    /// <summary>
    /// Invariant culture, so the day keys and day numbers are written and parsed the same way
    /// whatever the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Los mismos colores claros de las ventanas de texto, para que el corte se vea igual que el resto
    private static readonly Color Bg = Colores.GrisVentana;
    private static readonly Color BgCard = Colores.GrisSuave;
    private static readonly Color Fg = Colores.VentanaTexto;
    private static readonly Color Verde = Colores.VentanaVerde;
    private static readonly Color Azul = Colores.VentanaAzul;
    private static readonly Color Rojo = Colores.VentanaRojo;
    private static readonly Color Ambar = Colores.VentanaAmbar;

    /// <summary>
    /// Values read from the boxes by LeerMontos. The float is never null, because an empty box
    /// reads as 0. Either count is null when its box is empty, which means "not counted" rather
    /// than zero.
    /// </summary>
    private record Montos(double Fondo, double? Mxn, double? Usd, string Notas);

    /// <summary>
    /// Set by CargarDatos only while the window is still hidden; the Shown handler reports it once
    /// and clears it.
    /// </summary>
    private string? _errorPendiente;   // si Cargar falla antes de que la ventana se muestre
    /// <summary>
    /// Creates the window and shows it over the parent. The using declaration disposes it when this
    /// method returns.
    /// </summary>
    public static void Mostrar(System.Windows.Forms.Form padre)
    {
        using VentanaCorte v = new VentanaCorte();
        v.MostrarSobre(padre);
    }

    /// <summary>
    /// Builds the day key from the local date. _fecha holds a string in this form, and CargarDatos
    /// compares the two as plain text to know whether the shown day is today.
    /// </summary>
    private static string Hoy() => DateTime.Now.ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// Turns the day key into the caption, going from year-month-day to day/month/year order. The
    /// key must be in exactly the key format, or ParseExact throws.
    /// </summary>
    private static string Titulo(string fecha) =>
        "Corte de Caja  —  " + DateTime.ParseExact(fecha, "yyyy-MM-dd", Inv).ToString("dd/MM/yyyy", Inv);

    /// <summary>
    /// AutoSize lets callers read PreferredSize to center the label. UseMnemonic false keeps an
    /// ampersand in the text from being taken as a shortcut marker.
    /// </summary>
    private static Label Etiqueta(string texto, float puntos, bool negrita, Color letra, Color fondo) =>
        new Label
        {
            Text = texto,
            Font = Escala.Letra(puntos, negrita ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = letra,
            BackColor = fondo,
            AutoSize = true,
            UseMnemonic = false
        };

    /// <summary>
    /// The width is given in unscaled units and the height is fixed at 34; both go through
    /// Escala.E.
    /// </summary>
    private BotonPlano Boton(string texto, string color, int ancho) =>
        new BotonPlano(texto, color) { Size = new Size(Escala.E(this, ancho), Escala.E(this, 34)) };

    /// <summary>
    /// Bold, right-aligned amount box. Every caller that places it also resets its Bounds, so the
    /// height set here is replaced by theirs.
    /// </summary>
    private CampoTexto Entrada(float puntos, int alto)
    {
        CampoTexto c = new CampoTexto(Escala.Letra(puntos, FontStyle.Bold), Color.White,
                                      Colores.GrisBorde, 8, 1)
        {
            Height = Escala.E(this, alto)
        };
        c.Caja.TextAlign = HorizontalAlignment.Right;
        c.Caja.ForeColor = Fg;
        return c;
    }

    // --- Interfaz ---
    private string _fecha = Hoy();
    /// <summary>
    /// Replaced on every CargarDatos. CalcularDiferencia changes its expected amounts in place
    /// before MostrarDiferencia reads them.
    /// </summary>
    private DatosCorte _datos = new DatosCorte();

    private readonly Label _titulo;
    private readonly BotonPlano _prev, _next, _hoy, _cal;
    private readonly Label _ventas, _articulos, _total;
    private readonly CampoTexto _fondo, _mxn, _usd, _notas;
    private readonly Label _tarjeta, _efMxn, _efUsd, _cambio, _descuentos, _devoluciones, _espMxn, _espUsd;
    private readonly Panel _conteo, _resultado;
    private readonly Label _hint, _resMxn, _resUsd;
    /// <summary>
    /// Top of the result area inside the count panel, fixed once below the two entry rows.
    /// AjustarResultado adds it to the result height to size the count panel.
    /// </summary>
    private readonly int _yResultado;
    /// <summary>
    /// Lays out sections downward, carrying the next free vertical position in yCalculado. It loads
    /// the day last, once every label that CargarDatos fills exists.
    /// </summary>
    private VentanaCorte() : base("Corte de Caja", Colores.GrisVentana, Colores.GrisVentana)
    {
        QuitarFranja();
        Teclas[Keys.Escape] = Close;

        // --- Barra de navegación: flechas, título con la fecha, "Hoy" y calendario ---
        _titulo = Etiqueta(Titulo(_fecha), 16, true, Fg, Bg);
        const int gap = 8;
        const int anchoFlecha = 100;
        int mxBarra = Escala.E(this, 18);
        int yBarra = Escala.E(this, 14);
        // The panel is 684 units wide unless the four 100-unit buttons, 30 units of gaps and the
        // measured title need more. For example, at one pixel per unit with a 300-pixel title, 400
        // + 30 + 300 + 4 = 734 wins.
        int anchoPanel = Math.Max(Escala.E(this, 684), 4 * Escala.E(this, anchoFlecha) + Escala.E(this, 30)
            + _titulo.PreferredSize.Width + Escala.E(this, 4));
        // The width beyond 684 goes to the top cards: 20%, 20% and 40% by integer division. The
        // float card takes the rest because it stretches to the right edge. With 50 extra, that is
        // 10, 10 and 20.
        int extraCalendario = anchoPanel - Escala.E(this, 684);

        _prev = Boton("◀", "azul", anchoFlecha);
        _next = Boton("▶", "azul", anchoFlecha);
        _hoy = Boton("Hoy", "verde", anchoFlecha);
        _cal = Boton("📅", "azul", anchoFlecha);
        _prev.Location = new Point(mxBarra, yBarra);
        // The forward arrow sits flush with the panel's right edge. "Hoy" and the calendar button
        // are packed to its left with gaps of 8 and 6 units.
        _next.Location = new Point(mxBarra + anchoPanel - _next.Width, yBarra);
        _hoy.Location = new Point(_next.Left - Escala.E(this, gap) - _hoy.Width, yBarra);
        _cal.Location = new Point(_hoy.Left - Escala.E(this, 6) - _cal.Width, yBarra);
        // The title's position is set later by ColocarTitulo, which CargarDatos calls each time
        // the caption changes.
        Controls.AddRange(new Control[] { _prev, _next, _hoy, _cal, _titulo });

        // --- Barra superior: cuánto se vendió ese día ---
        int yCalculado = yBarra + Escala.E(this, 44);
        int altoTarjeta = Escala.E(this, 88);
        int x = mxBarra;
        // Each call places a card at x and moves x past it plus an 8-unit gap, so the cards line
        // up left to right in call order.
        _ventas = TarjetaArriba(Escala.E(this, 115) + extraCalendario * 2 / 10, "Ventas", Verde, ref yCalculado, ref x, altoTarjeta);
        _articulos = TarjetaArriba(Escala.E(this, 125) + extraCalendario * 2 / 10, "Artículos", Azul, ref yCalculado, ref x, altoTarjeta);
        _total = TarjetaArriba(Escala.E(this, 220) + extraCalendario * 4 / 10, "Total vendido", Azul, ref yCalculado, ref x, altoTarjeta);

        // Fondo inicial: lo único que el usuario captura arriba
        Panel cardFondo = new Panel { BackColor = BgCard, Bounds = new Rectangle(x, yCalculado, mxBarra + anchoPanel - x, altoTarjeta) };
        cardFondo.Controls.Add(new Label
        {
            Text = "Fondo inicial",
            Font = Escala.Letra(10),
            ForeColor = Verde,
            BackColor = BgCard,
            TextAlign = ContentAlignment.MiddleLeft,
            Bounds = new Rectangle(Escala.E(this, 8), Escala.E(this, 8), cardFondo.Width - Escala.E(this, 16), Escala.E(this, 28))
        });
        _fondo = Entrada(14, 40);
        // The box spans the card's width less 8 units on each side, below the 28-unit caption
        // band.
        _fondo.Bounds = new Rectangle(Escala.E(this, 8), Escala.E(this, 40), cardFondo.Width - Escala.E(this, 16), Escala.E(this, 40));
        cardFondo.Controls.Add(_fondo);
        Controls.Add(cardFondo);
        yCalculado += altoTarjeta + Escala.E(this, 10);

        // --- Panel lateral izquierdo: el desglose del día y el efectivo esperado ---
        int desgloseAncho = (anchoPanel - Escala.E(this, 12)) / 2; // mismo ancho que el panel derecho
        // The usable inner width of each side panel (its width less 12 units of margin on each
        // side), used for row and box widths.
        int anchoAdentro = desgloseAncho - Escala.E(this, 24);      // filas a lo largo de todo el panel
        Panel desglose = new Panel { BackColor = BgCard, Location = new Point(mxBarra, yCalculado), Width = desgloseAncho };
        desglose.Controls.Add(Etiqueta("Desglose del día", 11, true, Verde, BgCard));
        // Centers the caption vertically in a 28-unit band starting 10 units from the panel's top;
        // the notes caption uses the same pattern.
        desglose.Controls[0].Location = new Point(Escala.E(this, 12),
            Escala.E(this, 10) + (Escala.E(this, 28) - desglose.Controls[0].PreferredSize.Height) / 2);
        int yFila = Escala.E(this, 44);
        // Each FilaIzq call adds a caption and a right-aligned value and moves yFila down 34
        // units. At one pixel per unit, the six rows run from 44 to 248.
        _tarjeta = FilaIzq("Tarjeta:", Ambar, ref yFila, desglose, anchoAdentro);
        _efMxn = FilaIzq("Efectivo:", Verde, ref yFila, desglose, anchoAdentro);
        _efUsd = FilaIzq("Dólares:", Azul, ref yFila, desglose, anchoAdentro);
        _cambio = FilaIzq("Cambio:", Ambar, ref yFila, desglose, anchoAdentro);
        _descuentos = FilaIzq("Descuentos otorgados:", Ambar, ref yFila, desglose, anchoAdentro);
        _devoluciones = FilaIzq("Devoluciones (efectivo):", Ambar, ref yFila, desglose, anchoAdentro);
        // A rule 8 units below the last row, never thinner than one pixel, separating the day's
        // movements from the expected amounts.
        desglose.Controls.Add(new Panel { BackColor = Colores.GrisBorde, Bounds = new Rectangle(Escala.E(this, 12), yFila + Escala.E(this, 8), anchoAdentro, Math.Max(1, Escala.E(this, 1))) });
        // Skips past the rule and its margins. In the one-pixel example yFila goes from 248 to
        // 265, the two expected rows end at 333, and the panel is 345 tall.
        yFila += Escala.E(this, 8) + Math.Max(1, Escala.E(this, 1)) + Escala.E(this, 8);
        _espMxn = FilaIzq("Esperado en caja (MXN):", Azul, ref yFila, desglose, anchoAdentro);
        _espUsd = FilaIzq("Esperado en caja (USD):", Azul, ref yFila, desglose, anchoAdentro);
        desglose.Height = yFila + Escala.E(this, 12);
        Controls.Add(desglose);

        // --- Conteo físico y diferencia ---
        _conteo = new Panel
        {
            BackColor = BgCard,
            Location = new Point(mxBarra + desgloseAncho + Escala.E(this, 12), yCalculado),
            Width = desgloseAncho
        };
        Label etConteo = Etiqueta("Conteo físico", 11, true, Verde, BgCard);
        BotonPlano btnDiferencia = Boton("Calcular diferencia", "azul", 162);
        // Right-aligned at the inner edge of the count panel, 8 units from its top.
        btnDiferencia.Location = new Point(Escala.E(this, 12) + anchoAdentro - btnDiferencia.Width, Escala.E(this, 8));
        // Centers the caption on the button's height so both sit on one line.
        etConteo.Location = new Point(Escala.E(this, 12), Escala.E(this, 8) + (btnDiferencia.Height - etConteo.PreferredSize.Height) / 2);
        _conteo.Controls.Add(etConteo);
        _conteo.Controls.Add(btnDiferencia);

        Label lblMxn = Etiqueta("Contado MXN $", 10, false, Fg, BgCard);
        Label lblUsd = Etiqueta("Contado USD $", 10, false, Fg, BgCard);
        // Both amount boxes start at the same x, 8 units past the wider caption, so they line up
        // whatever the caption lengths.
        int xEntrada = Escala.E(this, 12) + Math.Max(lblMxn.PreferredWidth, lblUsd.PreferredWidth) + Escala.E(this, 8);
        int yConteo = Escala.E(this, 46);
        // Each row takes 52 units (4 above, a 44-unit box, 4 below). Starting at 46, the two rows
        // end at 150, so the result area starts at 160.
        _mxn = EntradaConEtiqueta(lblMxn, ref yConteo, ref xEntrada, anchoAdentro);
        _usd = EntradaConEtiqueta(lblUsd, ref yConteo, ref xEntrada, anchoAdentro);

        _yResultado = yConteo + Escala.E(this, 10);
        // Its height, and with it the count panel's, is set later by AjustarResultado whenever the
        // help text or the result lines change.
        _resultado = new Panel { BackColor = Color.White, Location = new Point(Escala.E(this, 12), _yResultado), Width = anchoAdentro };
        _hint = Etiqueta("Ingresa el conteo y calcula la diferencia.", 10, false, Fg, Color.White);
        _resMxn = Etiqueta("", 10, true, Fg, Color.White);
        _resUsd = Etiqueta("", 10, true, Fg, Color.White);
        _resultado.Controls.AddRange(new Control[] { _hint, _resMxn, _resUsd });
        _conteo.Controls.Add(_resultado);
        Controls.Add(_conteo);
        // Advances by the breakdown panel's height, which is final here; the count panel's height
        // is only set later by AjustarResultado.
        yCalculado += desglose.Height + Escala.E(this, 8);

        // --- Notas (ancho completo) ---
        Panel nota = new Panel { BackColor = BgCard, Location = new Point(mxBarra, yCalculado), Width = anchoPanel };
        Label lblNota = Etiqueta("Notas del corte", 11, true, Verde, BgCard);
        lblNota.Location = new Point(Escala.E(this, 12), Escala.E(this, 10) + (Escala.E(this, 28) - lblNota.PreferredSize.Height) / 2);
        _notas = new CampoTexto(Escala.Letra(10), Color.White, Colores.GrisBorde, 8, 1)
        {
            Bounds = new Rectangle(Escala.E(this, 12), Escala.E(this, 44), anchoPanel - Escala.E(this, 24), Escala.E(this, 72))
        };
        _notas.Caja.Multiline = true;
        // With AcceptsReturn on a multiline box, Enter adds a line to the notes instead of acting
        // on the form.
        _notas.Caja.AcceptsReturn = true;
        _notas.Caja.WordWrap = true;
        _notas.Caja.ForeColor = Fg;
        // The inner box is 12 units shorter than its frame.
        _notas.Caja.Height = _notas.Height - Escala.E(this, 12);
        // Runs after each key is released, so the first letter is capitalized as soon as it is
        // typed.
        _notas.Caja.KeyUp += (_, _) => CapitalizarNota();
        nota.Controls.Add(lblNota);
        nota.Controls.Add(_notas);
        nota.Height = _notas.Bottom + Escala.E(this, 12);
        Controls.Add(nota);
        yCalculado = nota.Bottom + Escala.E(this, 10);

        // --- Acciones: Guardar | Imprimir | Cerrar ---
        const int anchoCerrar = 108;        // ancho de "Cerrar"
        const int separacionBotones = 10; // aire entre todos los botones de abajo
        BotonPlano btnImprimir = Boton("Imprimir corte", "verde", 144);
        BotonPlano btnCerrar = Boton("Cerrar", "naranja", anchoCerrar);
        BotonPlano btnGuardar = Boton("Guardar", "azul", 108);
        btnImprimir.Location = new Point(mxBarra, yCalculado);
        // Cerrar is flush right and Guardar sits to its left with a 10-unit gap; Imprimir stays at
        // the left edge.
        btnCerrar.Location = new Point(mxBarra + anchoPanel - btnCerrar.Width, yCalculado);
        btnGuardar.Location = new Point(btnCerrar.Left - Escala.E(this, separacionBotones) - btnGuardar.Width, yCalculado);
        Controls.AddRange(new Control[] { btnImprimir, btnCerrar, btnGuardar });

        // Mismo ancho que las tarjetas de arriba, para uniformar con el resto del programa.
        ClientSize = new Size(Math.Max(Escala.E(this, 720), anchoPanel + 2 * mxBarra),
                              Math.Max(Escala.E(this, 650), yCalculado + btnCerrar.Height + Escala.E(this, 14)));
        // The arrows move one day at a time; CambiarDia ignores a move past today.
        _prev.Click += (_, _) => CambiarDia(-1);
        _next.Click += (_, _) => CambiarDia(1);
        // Jumps straight back to today however far back the shown day is.
        _hoy.Click += (_, _) => { _fecha = Hoy(); CargarDatos(); };
        _cal.Click += (_, _) => AbrirCalendario();
        btnDiferencia.Click += (_, _) => CalcularDiferencia();
        btnGuardar.Click += (_, _) => GuardarTodo();
        btnImprimir.Click += (_, _) => ImprimirCorte();
        btnCerrar.Click += (_, _) => Close();

        // Enter en el fondo pasa a los montos, y de ahí al botón de cálculo
        void AlEnter(TextBox caja, Action accion) => caja.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // Marks Enter as handled so it does not reach the single-line box, then runs the step.
            // Other keys pass through untouched.
            e.SuppressKeyPress = true;
            accion();
        };
        // Enter walks from the float to the MXN count to the USD count, and on the last box it
        // runs the calculation.
        AlEnter(_fondo.Caja, () => _mxn.Caja.Focus());
        AlEnter(_mxn.Caja, () => _usd.Caja.Focus());
        AlEnter(_usd.Caja, CalcularDiferencia);
        Campos.EnlazarFlechas(_fondo.Caja, _mxn.Caja, _usd.Caja);

        // Runs while the window is still hidden, so a load error is stored in _errorPendiente
        // rather than shown.
        CargarDatos();
        // Un error de Cargar antes de que la ventana se muestre no se puede decir con la ventana
        // todavía invisible: queda pendiente y se muestra cuando la ventana ya es visible.
        Shown += (_, _) =>
        {
            // Puts the cursor in the float box, the first field of the Enter chain.
            _fondo.Caja.Focus();
            if (_errorPendiente != null)
                Aviso.Error(this, _errorPendiente, "Error de Base de Datos");
            _errorPendiente = null;
        };
    }

    // El título se centra entre la flecha izquierda y el calendario según su texto real.
    private void ColocarTitulo()
    {
        Size t = _titulo.PreferredSize;
        int izq = _prev.Right + Escala.E(this, 8);
        int der = _cal.Left - Escala.E(this, 8);
        // Suppose the left arrow ends at 118, the calendar starts at 500 and the title is 200
        // pixels wide. The space runs from 126 to 492, so x = 126 + (366 − 200) / 2 = 209. The
        // title is also centered on the arrow's height.
        _titulo.Location = new Point(izq + (der - izq - t.Width) / 2, _prev.Top + (_prev.Height - t.Height) / 2);
    }

    // Mayúscula automática en la primera letra de la nota mientras se teclea
    private void CapitalizarNota()
    {
        TextBox c = _notas.Caja;
        string t = c.Text;
        // Looks only for the first letter. Symbols and digits before it are skipped, an uppercase
        // first letter ends the scan, and a lowercase one is replaced. For example, "1. hola"
        // becomes "1. Hola"; later letters are never touched.
        for (int i = 0; i < t.Length; i++)
        {
            char ch = t[i];
            if (!char.IsLetter(ch)) continue;            // signos y números no cuentan
            if (!char.IsLower(ch)) break;                // ya está capitalizada
            // Assigning Text moves the caret, so its position is saved and restored. The length
            // does not change, so the saved position stays valid.
            int pos = c.SelectionStart;
            c.Text = t[..i] + char.ToUpper(ch) + t[(i + 1)..];
            c.SelectionStart = pos;
            break;
        }
    }

    /// <summary>
    /// Reduces line breaks to "\n" and trims the ends; notes are saved and printed in this form.
    /// </summary>
    private string NotasEscritas() => _notas.Caja.Text.Replace("\r\n", "\n").Trim();

    // --- Datos del día ---
    private void CargarDatos()
    {
        bool hoy = _fecha == Hoy();
        _titulo.Text = Titulo(_fecha);
        ColocarTitulo();
        // On today, the forward arrow and "Hoy" are both disabled in one chained assignment, then
        // repainted so their look follows the new state.
        _next.Habilitado = _hoy.Habilitado = !hoy;
        _next.Repintar();
        _hoy.Repintar();

        // The returned data fill the window even when an error is also reported.
        _datos = CorteBD.Cargar(_fecha, out string? error);
        if (error != null)
        {
            // Antes de que la ventana se muestre no puede hacer de dueña del mensaje (no se ve):
            // queda pendiente y Shown lo manda cuando la ventana ya es visible.
            if (Visible)
                Aviso.Error(this, error, "Error de Base de Datos");
            else
                _errorPendiente = error;
        }

        DatosCorte c = _datos;
        _ventas.Text = c.NumVentas.ToString(Inv);
        _articulos.Text = c.Articulos;
        _total.Text = Dinero.Pesos(c.TotalVendido);
        _tarjeta.Text = Dinero.Pesos(c.Tarjeta);
        _efMxn.Text = Dinero.Pesos(c.EfMxn);
        _efUsd.Text = Dinero.Pesos(c.EfUsd);
        _cambio.Text = Dinero.Pesos(c.Cambio);
        _descuentos.Text = Dinero.Pesos(c.Descuentos);
        // The sign is placed outside the formatted amount, so a net of −150 displays as "-"
        // followed by Pesos(150).
        _devoluciones.Text = (c.NetoDevoluciones < 0 ? "-" : "") + Dinero.Pesos(Math.Abs(c.NetoDevoluciones));
        _espMxn.Text = Dinero.Pesos(c.EspMxn);
        _espUsd.Text = Dinero.Pesos(c.EspUsd);
        // A float of exactly 0 leaves the box empty, and LeerMontos reads an empty box back as 0.
        _fondo.Caja.Text = c.Fondo != 0 ? Dinero.Simple(c.Fondo) : "";
        // A count that was never saved leaves its box empty, keeping "not counted" apart from a
        // counted zero.
        _mxn.Caja.Text = c.ContadoMxn.HasValue ? Dinero.Simple(c.ContadoMxn.Value) : "";
        _usd.Caja.Text = c.ContadoUsd.HasValue ? Dinero.Simple(c.ContadoUsd.Value) : "";
        // Reduces to "\n" first and then expands to "\r\n", so text that already has "\r\n" is not
        // doubled.
        _notas.Caja.Text = c.Notas.Replace("\r\n", "\n").Replace("\n", "\r\n");

        // A saved count of either currency redraws its difference against the expected amounts
        // just loaded. Otherwise the help text replaces any result left from the previous day.
        if (c.ContadoMxn.HasValue || c.ContadoUsd.HasValue)
            MostrarDiferencia(c.ContadoMxn, c.ContadoUsd);
        else
            MostrarAyuda("Ingresa el conteo y calcula la diferencia.");
    }

    // El área de resultado muestra el texto de ayuda; las líneas de resultado se ocultan.
    private void MostrarAyuda(string texto)
    {
        _resMxn.Visible = _resUsd.Visible = false;
        _hint.Text = texto;
        _hint.Visible = true;
        // Centers the help line in a 28-unit result area, which AjustarResultado then applies.
        _hint.Location = new Point(Escala.E(this, 1), (Escala.E(this, 28) - _hint.PreferredSize.Height) / 2);
        AjustarResultado(Escala.E(this, 28));
    }

    private void AjustarResultado(int alto)
    {
        _resultado.Height = alto;
        // The count panel ends 12 units below the result area, so it grows and shrinks with the
        // number of result lines.
        _conteo.Height = _yResultado + alto + Escala.E(this, 12);
    }

    private static (Color, string) ColorDiferencia(double diff)
    {
        // Differences under one cent either way count as balanced. For example, 0.004 gives
        // "Cuadra exacto", 25.5 gives "SOBRAN " plus Pesos(25.5) in blue, and −10 gives "FALTAN "
        // plus Pesos(10) in red.
        if (Math.Abs(diff) < 0.01) return (Verde, "Cuadra exacto");
        if (diff > 0) return (Azul, "SOBRAN " + Dinero.Pesos(diff));
        return (Rojo, "FALTAN " + Dinero.Pesos(Math.Abs(diff)));
    }

    // Diferencia = conteo físico menos esperado. Sólo lo contado manualmente, no trae del sistema.
    private void MostrarDiferencia(double? contadoMxn, double? contadoUsd)
    {
        if (contadoMxn is null && contadoUsd is null)
        {
            // With both counts missing there is nothing to compare, so only the help text is
            // shown.
            MostrarAyuda("Sin datos de conteo.");
            return;
        }

        _hint.Visible = false;
        int y = 0;
        // Each shown line takes 36 units: 4 of spacing plus a 32-unit slot with the text centered
        // in its first 28. One currency gives a 36-unit area and both give 72. A null count hides
        // its line and adds nothing.
        void Poner(Label l, string moneda, double? contado, double esperado)
        {
            l.Visible = contado is not null;
            if (contado is not double c) return;
            (Color color, string texto) = ColorDiferencia(c - esperado);
            l.Text = moneda + ": " + texto;
            l.ForeColor = color;
            y += Escala.E(this, 4);
            l.Location = new Point(Escala.E(this, 10), y + (Escala.E(this, 28) - l.PreferredSize.Height) / 2);
            y += Escala.E(this, 32);
        }
        // Compares with the expected amounts currently in _datos, so callers must update them
        // first, as CalcularDiferencia does.
        Poner(_resMxn, "MXN", contadoMxn, _datos.EspMxn);
        Poner(_resUsd, "USD", contadoUsd, _datos.EspUsd);
        AjustarResultado(y);
    }

    private void CambiarDia(int dias)
    {
        // A day after today is ignored without touching _fecha or reloading; a step into the past
        // is always taken.
        DateTime fecha = DateTime.ParseExact(_fecha, "yyyy-MM-dd", Inv).AddDays(dias);
        if (fecha.Date > DateTime.Now.Date) return;          // del día siguiente o futuro no hay nada
        _fecha = fecha.ToString("yyyy-MM-dd", Inv);
        CargarDatos();
    }

    // Un monto opcional de una caja: vacío da null; valido dice si lo escrito es un número.
    internal static double? LeerOpcional(string texto, out bool valido)
    {
        // A blank box yields null with valido true. Otherwise valido is true only if Dinero.Leer
        // accepts the normalized text and the number is finite. The parsed value is returned
        // either way, so callers check valido before using it.
        valido = true;
        texto = texto.Trim();
        if (texto.Length == 0) return null;
        valido = Dinero.Leer(Dinero.NormalizarMonto(texto), out double v) && double.IsFinite(v);
        return v;
    }

    // Lee fondo, conteo y notas de las cajas. Sólo valida el mínimo indispensable (que lo escrito
    // sea un número); el monto de los contados puede quedar vacío o ausente (null).
    private Montos? LeerMontos()
    {
        string fondoTexto = Dinero.NormalizarMonto(_fondo.Caja.Text);
        double fondo = 0;
        // The condition groups as (text present and not parsed) or not finite or negative. An
        // empty box keeps fondo at 0 and passes. Unparsable text, NaN, infinity or a negative
        // amount shows the message and yields null.
        if (fondoTexto.Length > 0 && !Dinero.Leer(fondoTexto, out fondo) || !double.IsFinite(fondo) || fondo < 0)
        { Aviso.Error(this, "El fondo inicial debe ser un número válido y no negativo.", "Error"); return null; }

        double? mxn = LeerOpcional(_mxn.Caja.Text, out bool okMxn);
        double? usd = LeerOpcional(_usd.Caja.Text, out bool okUsd);
        if (!okMxn || !okUsd)
        { Aviso.Error(this, "El efectivo contado debe ser un número válido.", "Error"); return null; }

        return new Montos(fondo, mxn, usd, NotasEscritas());
    }

    // Recalcula el esperado en caja con el fondo escrito y muestra la diferencia por cada
    // moneda contada.
    private void CalcularDiferencia()
    {
        // On a bad value LeerMontos has already shown the message, so nothing else happens.
        Montos? m = LeerMontos();
        if (m is null) return;

        // Uses the typed float rather than the saved one, so the expected labels follow the box
        // before anything is saved. The change lives only in _datos until the next load.
        _datos.CalcularEsperado(m.Fondo);
        _espMxn.Text = Dinero.Pesos(_datos.EspMxn);
        _espUsd.Text = Dinero.Pesos(_datos.EspUsd);

        // With no count typed, the expected labels are still refreshed but the result area keeps
        // what it showed.
        if (m.Mxn is null && m.Usd is null)
        {
            Aviso.Info(this, "Ingresa al menos un monto contado.", "Conteo");
            return;
        }
        MostrarDiferencia(m.Mxn, m.Usd);
    }

    // Guarda fondo, conteo y notas en el registro del día.
    private void GuardarTodo()
    {
        Montos? m = LeerMontos();
        if (m is null) return;

        // On failure the error is shown and the boxes keep what the user typed.
        string? error = CorteBD.Guardar(_fecha, m.Fondo, m.Mxn, m.Usd, m.Notas);
        if (error != null) { Aviso.Error(this, error, "Error de Base de Datos"); return; }
        // Reloading replaces every label and box with the stored values and redraws the difference
        // from them.
        CargarDatos();                                 // recalcula la diferencia con lo guardado
        Aviso.Info(this, "Corte de caja guardado correctamente.", "Guardado");
    }

    // --- Imprimir ---
    private void ImprimirCorte()
    {
        if (!_datos.HayDatos)
        { Sonidos.Atencion(); Aviso.Advertencia(this, "No hay fondo registrado ni ventas para esta fecha, no hay nada que imprimir.", "Nada que imprimir"); return; }

        var cfg = BaseDatos.CargarConfiguracion();
        // The counts reach the ticket as the raw box text, not as parsed numbers, while the notes
        // go through NotasEscritas.
        byte[] bytes = CorteBD.Ticket(_datos, _fecha, _mxn.Caja.Text, _usd.Caja.Text, NotasEscritas(), cfg);
        // The wait cursor covers the send, whose result is used on the following lines. The
        // printer name is the "impresora" setting, or null when that key is absent.
        Cursor = Cursors.WaitCursor;
        (bool ok, string msj) = Impresoras.Enviar(bytes, cfg.GetValueOrDefault("impresora"), "Corte de Caja");
        Cursor = Cursors.Default;
        if (ok) Aviso.Info(this, "Corte enviado a la impresora.", "Impresión");
        else Aviso.Advertencia(this, "No se pudo imprimir el corte:\n" + msj, "Impresión");
    }

    // --- Calendario: se despliega debajo de su botón, al tamaño de sus días ---
    private static readonly string[] Meses =
    {
        "Enero","Febrero","Marzo","Abril","Mayo","Junio",
        "Julio","Agosto","Septiembre","Octubre","Noviembre","Diciembre"
    };

    private void AbrirCalendario()
    {
        // Opens on the month of the shown day, which is highlighted. mes and anio are changed by
        // Cambiar and read by Construir.
        DateTime seleccion = DateTime.ParseExact(_fecha, "yyyy-MM-dd", Inv);
        int mes = seleccion.Month, anio = seleccion.Year;
        using DialogoBase dlg = new DialogoBase("Seleccionar fecha", Bg, Bg);
        dlg.QuitarFranja();
        dlg.Teclas[Keys.Escape] = dlg.Close;

        int mx = Escala.E(dlg, 12), my = Escala.E(dlg, 10);
        int celda = Escala.E(dlg, 42);
        int anchoGrid = celda * 7;

        var anterior = new BotonPlano("◀", "azul", 12)
        {
            Size = new Size(Escala.E(dlg, 100), Escala.E(dlg, 34)), Location = new Point(mx, my)
        };
        // Its left edge is set in each Construir, since it depends on the width of the month name.
        var siguiente = new BotonPlano("▶", "azul", 12) { Size = new Size(Escala.E(dlg, 100), Escala.E(dlg, 34)), Top = my };
        var lblMes = Etiqueta("", 12, true, Fg, Bg);
        dlg.Controls.AddRange(new Control[] { anterior, siguiente, lblMes });

        int yEnc = my + Escala.E(dlg, 42);
        // Header order starts on Monday, matching the column formula in Construir.
        string[] abrev = { "Lu", "Ma", "Mi", "Ju", "Vi", "Sa", "Do" };
        for (int i = 0; i < 7; i++)
            dlg.Controls.Add(new Label
            {
                Text = abrev[i], Font = Escala.Letra(9, FontStyle.Bold), ForeColor = Colores.VentanaTenue, BackColor = Bg,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(mx + i * celda, yEnc, celda, Escala.E(dlg, 32))
            });
        int yGrid = yEnc + Escala.E(dlg, 32);
        // The day buttons of the month on display, kept so Construir can remove and dispose them
        // before drawing another month; the header and arrows stay.
        var dias = new List<Control>();
        // Set by a day's click and read after ShowDialog returns. It stays null if the dialog is
        // closed any other way.
        DateTime? elegida = null;

        void Construir()
        {
            foreach (Control d in dias) { dlg.Controls.Remove(d); d.Dispose(); }
            dias.Clear();
            lblMes.Text = $"{Meses[mes - 1]} {anio}";
            // Ancho del grid, nunca menos que la fila de flechas + el nombre del mes.
            Size tLbl = lblMes.PreferredSize;
            // The dialog is at least as wide as the seven-column grid, widened only when the
            // arrows plus the month name need more.
            int anchoCal = Math.Max(anchoGrid, anterior.Width + siguiente.Width + tLbl.Width + Escala.E(dlg, 4));
            siguiente.Left = mx + anchoCal - siguiente.Width;
            lblMes.Location = new Point(anterior.Right + (siguiente.Left - anterior.Right - tLbl.Width) / 2,
                                        my + (anterior.Height - tLbl.Height) / 2);

            DateTime hoy = DateTime.Now.Date;
            DateTime primero = new DateTime(anio, mes, 1);
            // DayOfWeek counts Sunday as 0, so adding 6 modulo 7 gives Monday 0 through Sunday 6.
            int col = ((int)primero.DayOfWeek + 6) % 7; // lunes a la izquierda
            int fila = 0;
            for (int d = 1; d <= DateTime.DaysInMonth(anio, mes); d++)
            {
                DateTime fecha = new DateTime(anio, mes, d);
                // Days after today get a disabled button.
                bool futuro = fecha > hoy;
                (Color fondoDia, Color letraDia) = fecha == seleccion.Date ? (Verde, Color.White)
                                                 : fecha == hoy ? (Azul, Color.White)
                                                 : futuro ? (Colores.GrisSuave, Colores.GrisBorde)
                                                 : (Colores.GrisMarcado, Fg);
                // The selected day outranks today, which outranks the future gray. The disabled
                // colors are set to the same values, so a future day keeps its gray look.
                var boton = new BotonPlano(d.ToString(Inv), fondoDia, Verde, letraDia, 10)
                {
                    Radio = 6,
                    Size = new Size(Escala.E(dlg, 40), Escala.E(dlg, 30)),
                    Location = new Point(mx + col * celda + Escala.E(dlg, 1), yGrid + fila * Escala.E(dlg, 32) + Escala.E(dlg, 1)),
                    Habilitado = !futuro,
                    FondoApagado = fondoDia,
                    LetraApagada = letraDia
                };
                boton.Repintar();
                // fecha is declared inside the loop, so each handler captures its own day.
                boton.Click += (_, _) => { elegida = fecha; dlg.Close(); };
                dias.Add(boton);
                dlg.Controls.Add(boton);
                // After the Sunday column the next day starts a new row.
                if (++col == 7) { col = 0; fila++; }
            }
            // A partly filled last row still counts. For example, a 31-day month starting on
            // Sunday fills rows 0 to 5 and ends at column 2, giving six rows.
            if (col > 0) fila++;
            // The height follows the row count, so the dialog resizes whenever the month changes.
            dlg.ClientSize = new Size(anchoCal + 2 * mx, yGrid + fila * Escala.E(dlg, 32) + my);
        }

        void Cambiar(int delta)
        {
            int n = mes + delta, a = anio;
            // Wraps across years: going back from January gives December of the previous year, and
            // going forward from December gives January of the next.
            if (n < 1) { n = 12; a--; }
            else if (n > 12) { n = 1; a++; }
            DateTime hoy = DateTime.Now;
            // Months after the current one are refused; earlier months have no limit.
            if (a > hoy.Year || (a == hoy.Year && n > hoy.Month)) return;   // no hay meses del futuro
            mes = n; anio = a;
            Construir();
        }

        anterior.Click += (_, _) => Cambiar(-1);
        siguiente.Click += (_, _) => Cambiar(1);
        Construir();
        Point abajo = _cal.PointToScreen(new Point(0, _cal.Height));
        // Opens just below the calendar button, shifted 80 pixels left and kept from crossing the
        // screen's left edge.
        dlg.Location = new Point(Math.Max(0, abajo.X - 80), abajo.Y + 4);
        dlg.ShowDialog(this);

        // Only a clicked day reloads; Escape or closing the dialog leaves the shown day as it was.
        if (elegida is DateTime e)
        {
            _fecha = e.ToString("yyyy-MM-dd", Inv);
            CargarDatos();
        }
    }

    // --- Helpers de construcción de las tarjetas ---

    // Tarjeta de arriba (solo encabezado y valor, sin columna a la izquierda): avanza la coordenada x.
    private Label TarjetaArriba(int ancho, string titulo, Color colorValor, ref int y, ref int x, int altoTarjeta)
    {
        // The card holds a small caption and a large value that shows "—" until CargarDatos fills
        // it. The card goes straight onto the form, not into a panel.
        Panel card = new Panel { BackColor = BgCard, Bounds = new Rectangle(x, y, ancho, altoTarjeta) };
        int w = card.Width - Escala.E(this, 16);
        card.Controls.Add(new Label
        {
            Text = titulo,
            Font = Escala.Letra(10),
            ForeColor = Fg,
            BackColor = BgCard,
            UseMnemonic = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Bounds = new Rectangle(Escala.E(this, 8), Escala.E(this, 8), w, Escala.E(this, 28))
        });
        Label valor = new Label
        {
            Text = "—",
            Font = Escala.Letra(16, FontStyle.Bold),
            ForeColor = colorValor,
            BackColor = BgCard,
            UseMnemonic = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Bounds = new Rectangle(Escala.E(this, 8), Escala.E(this, 38), w, Escala.E(this, 30))
        };
        card.Controls.Add(valor);
        Controls.Add(card);
        x = card.Right + Escala.E(this, 8);
        return valor;
    }

    private Label FilaIzq(string etiqueta, Color color, ref int yFila, Panel desglose, int anchoAdentro)
    {
        // Rows are 34 units apart: 3 of spacing, a 28-unit row and 3 more.
        yFila += Escala.E(this, 3);
        Label lbl = Etiqueta(etiqueta, 10, false, Fg, BgCard);
        lbl.Location = new Point(Escala.E(this, 12), yFila + (Escala.E(this, 28) - lbl.PreferredSize.Height) / 2);
        // The value is 150 units wide and ends at the panel's inner right edge, so amounts line up
        // on the right.
        Label valor = new Label
        {
            Text = "$0.00",
            Font = Escala.Letra(11, FontStyle.Bold),
            ForeColor = color,
            BackColor = BgCard,
            UseMnemonic = false,
            TextAlign = ContentAlignment.MiddleRight,
            Bounds = new Rectangle(Escala.E(this, 12) + anchoAdentro - Escala.E(this, 150), yFila, Escala.E(this, 150), Escala.E(this, 28))
        };
        desglose.Controls.Add(lbl);
        desglose.Controls.Add(valor);
        yFila += Escala.E(this, 31);
        return valor;
    }

    // Fila de entrada del lado derecho: etiqueta a la izquierda y caja que ocupa el resto.
    private CampoTexto EntradaConEtiqueta(Label etiqueta, ref int yConteo, ref int xInicio, int anchoAdentro)
    {
        CampoTexto t = Entrada(12, 44);
        // The box stretches from xInicio to the count panel's inner right edge.
        t.Bounds = new Rectangle(xInicio, yConteo + Escala.E(this, 4), Escala.E(this, 12) + anchoAdentro - xInicio, Escala.E(this, 44));
        etiqueta.Location = new Point(Escala.E(this, 12), t.Top + (t.Height - etiqueta.PreferredSize.Height) / 2);
        _conteo.Controls.Add(etiqueta);
        _conteo.Controls.Add(t);
        // The next row starts 4 units below this box.
        yConteo = t.Bottom + Escala.E(this, 4);
        return t;
    }
}
