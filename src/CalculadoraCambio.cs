/*
 * Runs the payment step of a sale: it shows the cart's total after its discount and lets the
 * cashier pick pesos, dollars or card. For cash it reads the amount received, converts dollars at
 * the stored exchange rate and shows the change, enabling the confirm button only when the payment
 * covers the total. Recalcular drives every label and the confirm state. It runs at construction,
 * after each keystroke in the cash field, after any change of method and after the discount
 * sub-dialog applies or removes a discount. Confirmar repeats the same checks before handing a
 * description, the change and the discount to the cart's CompletarVenta and closing. Programmatic
 * writes to the cash field go through a guard flag so they do not trigger Recalcular.
 */
using System.Globalization;

namespace ZalraFen;

/// <summary>
/// Builds on DialogoBase, which supplies the Teclas key map, Apilar vertical stacking and
/// QuitarFranja used below.
/// </summary>
internal class CalculadoraCambio : DialogoBase
{
    /// <summary>
    /// Aliases by role; most come from the shared Colores palette, and the hex values below are
    /// fixed in this class.
    /// </summary>
    private static readonly Color Bg          = Colores.Ventana;
    private static readonly Color BgTarjeta   = Colores.VentanaSuave;
    private static readonly Color BordeTarjeta = Colores.VentanaBorde;
    private static readonly Color Verde       = Colores.VentanaVerde;
    private static readonly Color Rojo        = Colores.VentanaRojo;
    private static readonly Color Azul        = Colores.VentanaAzul;
    private static readonly Color GrisOscuro  = Colores.VentanaTexto;
    private static readonly Color GrisTexto   = Colores.VentanaTenue;

    /// <summary>
    /// RefrescarEstiloMonedas uses the active and inactive backgrounds on the method buttons, and
    /// the greyed background when card payment disables the cash field.
    /// </summary>
    private static readonly Color FondoMonedaActivo   = Colores.VentanaAzul;
    private static readonly Color FondoMonedaInactivo = ColorTranslator.FromHtml("#F9F9FA");
    private static readonly Color FondoEfectivoApagado = Colores.VentanaMarcado;
    /// <summary>
    /// These are the two background colors handed to the confirm button's constructor.
    /// </summary>
    private static readonly Color VerdeBoton          = ColorTranslator.FromHtml("#22c55e");
    private static readonly Color VerdeBotonEncima    = ColorTranslator.FromHtml("#16a34a");

    // El orden en que avanzan las flechas de izquierda a derecha.
    private static readonly string[] OrdenMetodos = { "MXN", "USD", "TARJETA" };

    /// <summary>
    /// The cart window that owns the sale. This dialog reads TotalVenta, DescuentoEntrada and
    /// HayCarrito and writes DescuentoEntrada back. The same window is the owner passed to
    /// ShowDialog.
    /// </summary>
    private readonly VentanaCarrito _carrito;

    /// <summary>
    /// Keyed by the method values "MXN", "USD" and "TARJETA", filled in the constructor and walked
    /// by RefrescarEstiloMonedas to restyle every button.
    /// </summary>
    private readonly Dictionary<string, BotonPlano> _botonesMoneda = new();
    private readonly Label _subtotal;
    private readonly Label _total;
    private readonly Label _totalUsd;
    private readonly Label _formula;
    private readonly Label _conversion;
    private readonly Label _cambio;
    private readonly Label _avisoCambio;
    private readonly CampoTexto _efectivo;
    private readonly BotonPlano _btnDescuento;
    private readonly BotonPlano _btnConfirmar;
    /// <summary>
    /// Every 500 ms it toggles the change label between green and the card background, making the
    /// change amount blink. It is disposed on FormClosed.
    /// </summary>
    private readonly System.Windows.Forms.Timer _pulso = new() { Interval = 500 };
    /// <summary>
    /// Both fonts belong to this form and are disposed on close. MostrarCambio swaps between them
    /// depending on whether it shows an amount or a message.
    /// </summary>
    private readonly Font _letraCambioMonto = Escala.Letra(36, FontStyle.Bold);
    private readonly Font _letraCambioTexto = Escala.Letra(20, FontStyle.Bold);

    /// <summary>
    /// The current payment method, always one of the OrdenMetodos values.
    /// </summary>
    private string _moneda = "MXN";
    /// <summary>
    /// True while the cash field holds the "0" written by code. The first printable key clears it,
    /// so typing 5 gives "5" rather than "05".
    /// </summary>
    private bool _placeholder = true;
    /// <summary>
    /// The timer flips the label color by the parity of this counter.
    /// </summary>
    private int _indicePulso;
    /// <summary>
    /// Set around programmatic writes to the cash field so that its TextChanged handler skips
    /// Recalcular.
    /// </summary>
    private bool _cambiandoTexto;

    public CalculadoraCambio(VentanaCarrito carrito)
        : base("Calculadora de Cambio", Bg, Bg)
    {
        _carrito = carrito;

        QuitarFranja();

        // At a scale where Escala.E returns its input, the two half cards are (556 - 12) / 2 = 272
        // wide, with a 12-pixel gap between them.
        int anchuraCentro = Escala.E(this, 556);
        int anchoMitad = (anchuraCentro - Escala.E(this, 12)) / 2;

        var panelMetodo = Tarjeta(anchuraCentro);
        int y = TituloCentrado(panelMetodo, "MÉTODOS DE PAGO", Escala.E(this, 12), anchuraCentro);

        // Three equal columns inside 16-pixel side margins: (556 - 32) / 3 = 174 at unscaled size.
        int ancho = (anchuraCentro - Escala.E(this, 16) * 2) / 3;
        y += Escala.E(this, 4);

        (string texto, string valor, int columna)[] metodos =
        {
            ("PAGO EN PESOS", "MXN", 0),
            ("PAGO EN DÓLARES", "USD", 1),
            ("PAGO CON TARJETA", "TARJETA", 2),
        };

        foreach (var (texto, valor, columna) in metodos)
        {
            var boton = new BotonPlano(texto, FondoMonedaInactivo, FondoMonedaInactivo, GrisOscuro, 10f)
            {
                Radio = 12,
                Size = new Size(Escala.E(this, 162), Escala.E(this, 46)),
            };
            // Each 162-wide button is centered in its column; for column 2 at unscaled size x = 16
            // + 2*174 + (174 - 162) / 2 = 370.
            boton.Location = new Point(Escala.E(this, 16) + columna * ancho + (ancho - boton.Width) / 2,
                                       y + Escala.E(this, 4));
            // The lambda captures this iteration's valor, so each button selects its own method.
            boton.Click += (_, _) => ElegirMoneda(valor);
            panelMetodo.Controls.Add(boton);
            _botonesMoneda[valor] = boton;
        }

        // Leaves room for the buttons, placed 4 below y, plus a bottom margin.
        panelMetodo.Height = y + Escala.E(this, 52 + 16);

        var panelTotal = Tarjeta(anchoMitad);
        y = TituloCentrado(panelTotal, "TOTAL A PAGAR", Escala.E(this, 12), anchoMitad);

        // Centrada moves y to the bottom of each new label, so these calls stack the labels top to
        // bottom.
        _subtotal = Centrada(panelTotal, "", Escala.Letra(10f), GrisTexto, ref y, anchoMitad);
        _total = Centrada(panelTotal, "$0.00", Escala.Letra(30, FontStyle.Bold), Azul, ref y, anchoMitad);
        y += Escala.E(this, 2);
        // Placeholder text only; Recalcular replaces it, and it is blank unless the method is USD.
        _totalUsd = Centrada(panelTotal, "Total en USD ( 0 )", Escala.Letra(18, FontStyle.Bold), Color.Green, ref y, anchoMitad);

        panelTotal.Height = y + Escala.E(this, 4);

        var panelTipo = Tarjeta(anchoMitad);
        y = TituloCentrado(panelTipo, "CONVERSIÓN A PESOS", Escala.E(this, 12), anchoMitad);

        _formula = Centrada(panelTipo, "", Escala.Letra(10f), GrisTexto, ref y, anchoMitad);
        _conversion = Centrada(panelTipo, "—", Escala.Letra(24, FontStyle.Bold), Azul, ref y, anchoMitad);

        panelTipo.Height = y + Escala.E(this, 14);

        // Los dos recuadros de arriba miden lo mismo, para que quede una línea recta sin importar
        // si la conversión ocupa una o dos líneas.
        int alto = Math.Max(panelTotal.Height, panelTipo.Height);
        panelTotal.Height = panelTipo.Height = alto;

        var panelEfectivo = Tarjeta(anchoMitad);
        var titulo = new Label
        {
            Text = "REGISTRO DE EFECTIVO", Font = Escala.Letra(13, FontStyle.Bold), ForeColor = GrisOscuro,
            BackColor = BgTarjeta, AutoSize = true, Location = new Point(Escala.E(this, 14), Escala.E(this, 12)),
        };
        var sub = new Label
        {
            Text = "Efectivo Recibido\n(en la moneda elegida)", Font = Escala.Letra(10f),
            ForeColor = GrisTexto, BackColor = BgTarjeta, AutoSize = true,
        };
        panelEfectivo.Controls.Add(titulo);
        panelEfectivo.Controls.Add(sub);

        // The labels are given their preferred sizes explicitly so that titulo.Bottom is known
        // when sub is placed under it.
        titulo.Size = titulo.PreferredSize;
        sub.Size = sub.PreferredSize;
        sub.Location = new Point(Escala.E(this, 14), titulo.Bottom + Escala.E(this, 2));

        _efectivo = new CampoTexto(Escala.Letra(20, FontStyle.Bold), Color.White, Azul)
        {
            Size = new Size(Escala.E(this, 150), Escala.E(this, 52)),
            Location = new Point(Escala.E(this, 14), sub.Bottom + Escala.E(this, 8)),
        };
        // The "0" written here is the placeholder that _placeholder, starting as true, describes.
        _efectivo.Caja.TextAlign = HorizontalAlignment.Center;
        _efectivo.Caja.ForeColor = Verde;
        _efectivo.Caja.Text = "0";
        panelEfectivo.Controls.Add(_efectivo);
        panelEfectivo.Height = _efectivo.Bottom + Escala.E(this, 16);

        var panelCambio = Tarjeta(anchoMitad);
        y = TituloCentrado(panelCambio, "CAMBIO A ENTREGAR", Escala.E(this, 12), anchoMitad);
        y += Escala.E(this, 6);

        // Placed by hand rather than through Centrada because it has a fixed 72-pixel height to
        // fit the larger of the two fonts.
        _cambio = new Label
        {
            Text = "$0.00", Font = _letraCambioMonto, ForeColor = Verde, BackColor = BgTarjeta,
            AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false,
            Bounds = new Rectangle(Escala.E(this, 3), y, anchoMitad - Escala.E(this, 6), Escala.E(this, 72)),
        };
        panelCambio.Controls.Add(_cambio);
        y = _cambio.Bottom + Escala.E(this, 2);
        _avisoCambio = Centrada(panelCambio, "", Escala.Letra(11, FontStyle.Bold), Rojo, ref y, anchoMitad);

        panelCambio.Height = y + Escala.E(this, 14);

        // The second row also gets equal heights, matching what was done for the first row.
        alto = Math.Max(panelEfectivo.Height, panelCambio.Height);
        panelEfectivo.Height = panelCambio.Height = alto;

        // ---- Botones inferiores -------------------------------
        var barraInferior = new System.Windows.Forms.Panel { BackColor = Bg, Size = new Size(anchuraCentro, Escala.E(this, 52 + 4)) };

        // The discount button has a fixed width, and the confirm button takes the rest: 556 - (150
        // + 10) = 396 at unscaled size.
        _btnDescuento = new BotonPlano("Descuento", Azul, ColorTranslator.FromHtml("#1d4ed8"), Color.White, 10f)
        {
            Radio = 14,
            Size = new Size(Escala.E(this, 150), Escala.E(this, 52 + 4)),
            Location = new Point(0, 0),
        };
        _btnConfirmar = new BotonPlano("Confirmar Pago", VerdeBoton, VerdeBotonEncima, Color.White, 15f)
        {
            Radio = 14,
            Location = new Point(_btnDescuento.Right + Escala.E(this, 10), 0),
            FondoApagado = ColorTranslator.FromHtml("#a8beb4"),
            LetraApagada = ColorTranslator.FromHtml("#eef5f1"),
        };
        // The size is set after construction because the width depends on its own Left.
        _btnConfirmar.Size = new Size(anchuraCentro - _btnConfirmar.Left, Escala.E(this, 52 + 4));

        _btnDescuento.Click += (_, _) => AbrirVentanaDescuento();
        _btnConfirmar.Click += (_, _) => Confirmar();

        barraInferior.Controls.Add(_btnDescuento);
        barraInferior.Controls.Add(_btnConfirmar);

        // Fila pins each left card at x 0 and each right card flush right, so the gap between them
        // is whatever width is left over.
        var fila1 = Fila(anchuraCentro, panelTotal, panelTipo);
        var fila2 = Fila(anchuraCentro, panelEfectivo, panelCambio);

        Apilar(Escala.E(this, 22), Escala.E(this, 16), anchuraCentro,
               (panelMetodo, 0),
               (fila1, Escala.E(this, 12)),
               (fila2, Escala.E(this, 12)),
               (barraInferior, Escala.E(this, 12)));
        // Adds 4 scaled pixels below the height that Apilar set.
        ClientSize = new Size(ClientSize.Width, ClientSize.Height + Escala.E(this, 4));

        // ---- Atajos y placeholder -----------------------------
        Teclas[Keys.F7] = AbrirVentanaDescuento;
        // Left and Right switch the payment method, so they never move the caret in the cash
        // field.
        Teclas[Keys.Left] = (() => CambiarMonedaConFlecha(-1));
        Teclas[Keys.Right] = (() => CambiarMonedaConFlecha(1));
        Teclas[Keys.Enter] = Confirmar;
        Teclas[Keys.Escape] = Close;
        // Navigation and selection keys are redirected to CursorAlFinal. The caret stays at the
        // end with nothing selected, so digits can only be added or erased at the end.
        foreach (var tecla in new[] { Keys.Home, Keys.End, Keys.Up, Keys.Down, Keys.Shift | Keys.Left,
                                      Keys.Shift | Keys.Right, Keys.Shift | Keys.Home, Keys.Shift | Keys.End,
                                      Keys.Control | Keys.A })
            Teclas[tecla] = CursorAlFinal;

        // Mouse clicks likewise cannot place the caret or select inside the amount.
        _efectivo.Caja.MouseUp += (_, _) => CursorAlFinal();
        _efectivo.Caja.MouseDown += (_, _) => CursorAlFinal();
        // The first printable key clears the placeholder under the guard, then the TextBox inserts
        // the character, which raises TextChanged and Recalcular. Control keys such as Backspace
        // leave the placeholder flag as it is.
        _efectivo.Caja.KeyPress += (_, e) =>
        {
            if (!char.IsControl(e.KeyChar))
            {
                if (_placeholder)
                {
                    _cambiandoTexto = true;
                    _efectivo.Caja.Text = "";
                    _cambiandoTexto = false;
                }
                _placeholder = false;
            }
            _efectivo.Caja.SelectionStart = _efectivo.Caja.Text.Length;
            _efectivo.Caja.SelectionLength = 0;
        };
        // Each user edit recomputes the change. Writes made through PonerEfectivo or the
        // placeholder clear are skipped.
        _efectivo.Caja.TextChanged += (_, _) => { if (!_cambiandoTexto) Recalcular(); };

        // IniciarPulso sets the counter to 1 with the label hidden, so the first tick makes it 2
        // and shows the label in green.
        _pulso.Tick += (_, _) =>
        {
            _indicePulso++;
            _cambio.ForeColor = _indicePulso % 2 == 0 ? Verde : BgTarjeta;
        };
        FormClosed += (_, _) =>
        {
            _pulso.Dispose();
            _letraCambioMonto.Dispose();
            _letraCambioTexto.Dispose();
        };

        // Focuses the cash field once the window is visible.
        Shown += (_, _) => CursorAlFinal();
        // The initial paint runs in this order: discount label, then method styles (which enable
        // the cash field for MXN), then the first calculation.
        PintarBotonDescuento();
        RefrescarEstiloMonedas();
        Recalcular();
    }

    /// <summary>
    /// A rounded card with a 1-pixel border. Its width is fixed here, and callers set the height
    /// after filling it.
    /// </summary>
    private PanelRedondo Tarjeta(int ancho) =>
        new PanelRedondo { Relleno = BgTarjeta, Radio = 12, Borde = 1, ColorBorde = BordeTarjeta, Width = ancho };

    private Panel Fila(int ancho, Control izquierda, Control derecha)
    {
        var fila = new Panel { BackColor = Bg, Size = new Size(ancho, Math.Max(izquierda.Height, derecha.Height)) };
        izquierda.Location = new Point(0, 0);
        derecha.Location = new Point(ancho - derecha.Width, 0);
        fila.Controls.Add(izquierda);
        fila.Controls.Add(derecha);
        return fila;
    }

    /// <summary>
    /// Returns the y just below the title plus a 2-pixel gap, ready for the next Centrada call.
    /// </summary>
    private int TituloCentrado(Control padre, string texto, int y, int ancho)
    {
        int r = y;
        Centrada(padre, texto, Escala.Letra(14, FontStyle.Bold), GrisOscuro, ref r, ancho);
        return r + Escala.E(this, 2);
    }

    /// <summary>
    /// The label is one line tall, measured from "Ag" in its own font, and inset 3 pixels on each
    /// side of the given width. After the call, y points to its bottom.
    /// </summary>
    private Label Centrada(Control padre, string texto, Font letra, Color color, ref int y, int ancho)
    {
        var etiqueta = new Label
        {
            Text = texto, Font = letra, ForeColor = color, BackColor = BgTarjeta, AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false,
            Bounds = new Rectangle(Escala.E(this, 3), y, ancho - Escala.E(this, 6), TextRenderer.MeasureText("Ag", letra).Height),
        };
        padre.Controls.Add(etiqueta);
        y = etiqueta.Bottom;
        return etiqueta;
    }

    /// <summary>
    /// Se abre centrada bajo el letrero indicado; si no hay letrero, al centro de la pantalla.
    /// </summary>
    public void MostrarSobreLetrero(Rectangle? letrero)
    {
        // A rectangle 1 pixel wide or less counts as no sign at all. Otherwise the dialog is
        // centered horizontally on the sign, clamped to x 0, with its top at the sign's bottom.
        if (letrero.HasValue && letrero.Value.Width > 1)
            Location = new Point(Math.Max(0, letrero.Value.Left + letrero.Value.Width / 2 - Width / 2),
                                 letrero.Value.Bottom);
        else
        {
            // If no primary screen is reported, a 1024x768 area is assumed.
            var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1024, 768);
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
        }
        // Blocks until the dialog closes, with the cart window as its owner.
        ShowDialog(_carrito);
    }

    // ------------------------------------------------------
    // Comportamiento
    // ------------------------------------------------------
    private void CursorAlFinal()
    {
        // In card mode the cash field is read-only, so it is not focused.
        if (_moneda == "TARJETA") return;
        _efectivo.Caja.Focus();
        _efectivo.Caja.SelectionStart = _efectivo.Caja.Text.Length;
        _efectivo.Caja.SelectionLength = 0;
    }

    /// <summary>
    /// Changes the cash text without recalculating. Every caller calls Recalcular itself
    /// afterwards.
    /// </summary>
    private void PonerEfectivo(string texto)
    {
        _cambiandoTexto = true;
        _efectivo.Caja.Text = texto;
        _cambiandoTexto = false;
    }

    private void ElegirMoneda(string valor)
    {
        // Reselecting the active method keeps the typed amount, while switching methods resets it
        // to the placeholder "0".
        if (_moneda != valor)
        {
            PonerEfectivo("0");
            _placeholder = true;
        }
        _moneda = valor;
        RefrescarEstiloMonedas();
        Recalcular();
        if (valor != "TARJETA") CursorAlFinal();
    }

    /// <summary>
    /// The index wraps both ways. From TARJETA, +1 gives (2 + 1 + 3) % 3 = 0, which is MXN; from
    /// MXN, -1 gives (0 - 1 + 3) % 3 = 2, which is TARJETA.
    /// </summary>
    private void CambiarMonedaConFlecha(int delta)
    {
        int indice = Array.IndexOf(OrdenMetodos, _moneda);
        _moneda = OrdenMetodos[(indice + delta + OrdenMetodos.Length) % OrdenMetodos.Length];

        // Unlike ElegirMoneda, an arrow press always changes the method, so the amount is always
        // reset.
        PonerEfectivo("0");
        _placeholder = true;
        RefrescarEstiloMonedas();
        Recalcular();
        if (_moneda != "TARJETA") CursorAlFinal();
    }

    private void RefrescarEstiloMonedas()
    {
        foreach (var (valor, boton) in _botonesMoneda)
        {
            var activo = _moneda == valor;
            // Fondo and Encima get the same color, so each button keeps a single background for
            // its state.
            boton.Fondo = boton.Encima = activo ? FondoMonedaActivo : FondoMonedaInactivo;
            boton.Letra = activo ? Color.White : GrisOscuro;
            boton.Invalidate();
        }

        // For card payment the field is emptied, locked and greyed, and focus moves to the confirm
        // button. Coming back to cash works because the callers write "0" before calling this
        // method.
        if (_moneda == "TARJETA")
        {
            PonerEfectivo("");
            _placeholder = false;
            _efectivo.Caja.ReadOnly = true;
            _efectivo.Relleno = _efectivo.Caja.BackColor = FondoEfectivoApagado;
            _efectivo.Caja.ForeColor = GrisTexto;
            _efectivo.ColorBorde = FondoEfectivoApagado;
            _btnConfirmar.Focus();
        }
        else
        {
            _efectivo.Caja.ReadOnly = false;
            _efectivo.Relleno = _efectivo.Caja.BackColor = Color.White;
            _efectivo.Caja.ForeColor = Verde;
            _efectivo.ColorBorde = Azul;
        }
        _efectivo.Invalidate();
    }

    /// <summary>El tipo de cambio se guarda en la misma tabla que el resto de los ajustes, como texto.</summary>
    private static double TipoDeCambio()
    {
        // The configuration is loaded on every call, so each refresh and each confirm sees the
        // current rate. A missing, empty, unparsable or non-finite value becomes 0, which callers
        // treat as unset through their cambio <= 0 checks.
        var config = BaseDatos.CargarConfiguracion();
        var crudo = config.GetValueOrDefault("tipo_cambio") ?? "0";
        if (crudo.Length == 0)
            crudo = "0";
        return Dinero.Leer(crudo, out var redondeado) && double.IsFinite(redondeado) ? redondeado : 0;
    }

    /// <summary>Lo que tocaría pagar si el cliente entrega dólares, al tipo de cambio de la tienda.</summary>
    private static string TextoTotalUsd(double total)
    {
        var cambio = TipoDeCambio();
        // The total is rounded up to whole dollars. For example, 1000 at a rate of 17.5 is 57.14,
        // which shows as 58.
        return cambio > 0 ? $"Total en USD ( {Math.Ceiling(total / cambio).ToString("0", CultureInfo.InvariantCulture)} )" : "Total en USD ( 0 )";
    }

    /// <summary>
    /// Lo que el cliente pagará ya con el descuento, el descuento aplicado y si la entrada
    /// de descuento del carrito es válida.
    /// </summary>
    private (double Final, double Descuento, bool Valido) TotalConDescuento()
    {
        // For example, a gross total of 250 with a discount of 25 returns (225, 25, true).
        double bruto = PyMath.Round(_carrito.TotalVenta, 2);
        double? descuento = Dinero.CalcularDescuento(_carrito.DescuentoEntrada, bruto);
        // A null from Dinero.CalcularDescuento means the entry in the cart is not
        // valid. The result then keeps the gross total, a discount of 0 and Valido set to false.
        if (descuento is not { } d)
            return (bruto, 0, false);

        return (PyMath.Round(bruto - d, 2), d, true);
    }

    private void MostrarCambio(string texto, Color color)
    {
        // Text starting with '$' is treated as an amount and gets the 36-point font; messages get
        // the 20-point one.
        _cambio.Font = texto.StartsWith('$') ? _letraCambioMonto : _letraCambioTexto;
        _cambio.Text = texto;
        _cambio.ForeColor = color;
    }

    private void DetenerPulso() => _pulso.Stop();

    /// <summary>
    /// The timer starts only when it is not already running, so recalculating on every keystroke
    /// does not restart the blink.
    /// </summary>
    private void IniciarPulso()
    {
        if (!_pulso.Enabled)
        {
            _indicePulso = 1;
            _cambio.ForeColor = BgTarjeta;
            _pulso.Start();
        }
    }

    private void EstadoConfirmar(bool habilitado)
    {
        // The button is repainted so the change of state shows at once.
        _btnConfirmar.Habilitado = habilitado;
        _btnConfirmar.Repintar();
    }

    /// <summary>
    /// Checks run in this order: invalid discount, card, unparsable cash, missing rate, then the
    /// coverage test. Every early exit stops the blink and disables confirmation.
    /// </summary>
    private void Recalcular()
    {
        var (final, descuento, descuentoValido) = TotalConDescuento();
        double bruto = PyMath.Round(_carrito.TotalVenta, 2);

        // The dollar total is shown only while paying in USD, for what is due after the discount.
        // The exchange rate is read each time, so a changed setting shows up on the next refresh.
        _totalUsd.Text = _moneda == "USD" ? TextoTotalUsd(final) : "";

        // With an invalid discount, the gross total is shown and nothing can be confirmed until
        // the entry is changed.
        if (!descuentoValido)
        {
            DetenerPulso();
            _subtotal.Text = "Descuento inválido";
            _subtotal.ForeColor = Rojo;
            _total.Text = Dinero.Pesos(bruto);
            _formula.Text = "";
            _conversion.Text = "—";
            MostrarCambio("Descuento inválido", Rojo);
            _avisoCambio.Text = "";
            EstadoConfirmar(false);
            return;
        }

        // ---- Total con el descuento ya aplicado ----
        _subtotal.ForeColor = GrisTexto;
        // The subtotal line appears only when a discount is actually subtracted.
        _subtotal.Text = descuento > 0 ? $"Subtotal {Dinero.Pesos(bruto)}   −   Desc. {Dinero.Pesos(descuento)}" : "";
        _total.Text = Dinero.Pesos(final);

        // ---- Pago con tarjeta ----
        if (_moneda == "TARJETA")
        {
            DetenerPulso();
            _formula.Text = "";
            _conversion.Text = "—";
            // Card payment needs no amount, so only an empty cart blocks it.
            if (_carrito.HayCarrito)
            {
                MostrarCambio("¡¡Sin cambio!!", Verde);
                EstadoConfirmar(true);
            }
            else
            {
                MostrarCambio("$0.00", Rojo);
                EstadoConfirmar(false);
            }
            _avisoCambio.Text = "";
            return;
        }

        // ---- Efectivo en pesos o en dólares ----
        var texto = Dinero.NormalizarMonto(_efectivo.Caja.Text);
        double recibido = 0;
        if (texto.Length > 0 && !Dinero.Leer(texto, out recibido))
        {
            DetenerPulso();
            _formula.Text = "";
            _conversion.Text = "—";
            MostrarCambio("Monto inválido", Rojo);
            _avisoCambio.Text = "";
            EstadoConfirmar(false);
            return;
        }

        double enPesos;
        if (_moneda == "USD")
        {
            double cambio = TipoDeCambio();
            if (cambio <= 0)
            {
                DetenerPulso();
                _formula.Text = "";
                _conversion.Text = "—";
                MostrarCambio("Configura el tipo de cambio", Rojo);
                _avisoCambio.Text = "";
                EstadoConfirmar(false);
                return;
            }
            // For example, 60 dollars at a rate of 17.5 gives 1050 pesos.
            enPesos = recibido * cambio;
            _formula.ForeColor = Color.Red;
            _formula.Text = $"TIPO DE CAMBIO ({Dinero.Pesos(cambio)})";
            _conversion.Text = Dinero.Pesos(enPesos);
        }
        else
        {
            enPesos = recibido;
            _formula.Text = "";
            _conversion.Text = "—";
        }

        double diferencia = enPesos - final;
        // A half-cent tolerance applies: a difference of -0.004 still counts as covering the
        // total. An empty cart never does.
        bool alcanza = diferencia >= -0.005 && _carrito.HayCarrito;

        if (alcanza)
        {
            // A difference of 50 on a total of 1000 shows a blinking "$50.00", while anything
            // under half a cent shows as an exact payment.
            if (Math.Abs(diferencia) < 0.005)
            {
                DetenerPulso();
                MostrarCambio("Pago exacto", Verde);
            }
            else
            {
                MostrarCambio(Dinero.Pesos(diferencia), Verde);
                IniciarPulso();
            }
            EstadoConfirmar(true);
        }
        else
        {
            DetenerPulso();
            // Before anything is typed, a neutral dash is shown instead of the shortage warning.
            bool sinTecla = _placeholder || _efectivo.Caja.Text.Trim().Length == 0;
            if (!_carrito.HayCarrito)
                MostrarCambio("$0.00", Rojo);
            else if (sinTecla)
                MostrarCambio("—", GrisTexto);
            else
                MostrarCambio("¡FALTA DINERO!", Rojo);
            EstadoConfirmar(false);
        }

        // This message appears only for dollar payments that leave positive change.
        _avisoCambio.Text = _moneda == "USD" && diferencia > 0 ? "¡¡¡ Su cambio sera en pesos !!!" : "";
    }

    private void Confirmar()
    {
        // Enter calls this directly, so the enabled state and the cart are checked again.
        if (!_btnConfirmar.Habilitado || !_carrito.HayCarrito)
            return;

        // The totals and the rate are recomputed rather than read from the labels.
        var (final, descuento, descuentoValido) = TotalConDescuento();
        if (!descuentoValido)
            return;

        if (_moneda == "TARJETA")
        {
            // Card sales record a fixed description and "$0.00" as the change.
            _carrito.CompletarVenta("Pago con Tarjeta", "$0.00", descuento);
            Close();
            return;
        }

        if (!Dinero.Leer(Dinero.NormalizarMonto(_efectivo.Caja.Text), out var recibido))
            return;

        double enPesos;
        string descripcion;
        if (_moneda == "USD")
        {
            double cambio = TipoDeCambio();
            if (cambio <= 0)
            {
                // The rate is read again here. If it is no longer positive, an error is shown and
                // the dialog stays open.
                Aviso.Error(this, "El tipo de cambio no es válido. Configúralo antes de continuar.", "Error");
                return;
            }
            enPesos = recibido * cambio;
            // The dollar amount is formatted with the peso formatter and a " USD" suffix.
            descripcion = $"{Dinero.Pesos(recibido)} USD";
        }
        else
        {
            enPesos = recibido;
            descripcion = Dinero.Pesos(recibido);
        }

        double diferencia = enPesos - final;
        // Differences under half a cent are recorded as exactly 0.
        if (Math.Abs(diferencia) < 0.005)
            diferencia = 0;

        _carrito.CompletarVenta(descripcion, Dinero.Pesos(diferencia), descuento);
        Close();
    }

    // ------------------------------------------------------
    // Descuento
    // ------------------------------------------------------
    private void PintarBotonDescuento()
    {
        var entrada = _carrito.DescuentoEntrada.Trim();
        // An entry ending in '%' is shown as typed, a parsable amount is shown formatted as pesos,
        // and anything else is shown raw.
        _btnDescuento.Text = entrada.Length == 0 ? "Descuento"
                           : entrada.EndsWith('%') ? $"Descuento: {entrada}"
                           : Dinero.Leer(Dinero.NormalizarMonto(entrada), out var quitado) ? $"Descuento: {Dinero.Pesos(quitado)}"
                           : $"Descuento: {entrada}";
    }

    /// <summary>
    /// Builds a fresh discount dialog on each call and disposes it in the finally block, whichever
    /// way it closes.
    /// </summary>
    private void AbrirVentanaDescuento()
    {
        double bruto = PyMath.Round(_carrito.TotalVenta, 2);
        var dlg = new DialogoBase("Descuento", BgTarjeta, BgTarjeta);
        try
        {
            dlg.QuitarFranja();

            var titulo = new Label { Text = "DESCUENTO", Font = Escala.Letra(14, FontStyle.Bold), ForeColor = GrisOscuro,
                BackColor = BgTarjeta, AutoSize = true, Anchor = AnchorStyles.Top };
            var subtotal = new Label { Text = $"Total de la venta: {Dinero.Pesos(bruto)}", Font = Escala.Letra(10f),
                ForeColor = GrisTexto, BackColor = BgTarjeta, AutoSize = true, Anchor = AnchorStyles.Top };

            var actual = _carrito.DescuentoEntrada.Trim();

            var fila = new Panel { BackColor = BgTarjeta, Anchor = AnchorStyles.Top };
            var cantidad = new Label { Text = "Cantidad:", Font = Escala.Letra(11f), ForeColor = GrisOscuro,
                BackColor = BgTarjeta, AutoSize = true };
            var valor = new CampoTexto(Escala.Letra(14, FontStyle.Bold), Color.White, Azul)
            {
                Size = new Size(Escala.E(dlg, 120), Escala.E(dlg, 40)),
            };
            valor.Caja.TextAlign = HorizontalAlignment.Center;
            valor.Caja.ForeColor = GrisOscuro;
            // The existing entry is prefilled without its '%' and '$'; the radio buttons below
            // record which kind it was.
            valor.Caja.Text = actual.TrimEnd('%').Replace("$", "").Trim();
            fila.Controls.Add(cantidad);
            fila.Controls.Add(valor);
            cantidad.Size = cantidad.PreferredSize;
            cantidad.Location = new Point(0, (valor.Height - cantidad.Height) / 2);
            valor.Location = new Point(cantidad.Right + Escala.E(dlg, 8), 0);
            fila.Size = new Size(valor.Right, valor.Height);

            var tipo = new Panel { BackColor = BgTarjeta, Anchor = AnchorStyles.Top };
            var pesos = new RadioButton { Text = "Pesos ($)", Font = Escala.Letra(11, FontStyle.Bold),
                ForeColor = GrisOscuro, BackColor = BgTarjeta, AutoSize = true, Checked = !actual.EndsWith('%') };
            var porcentaje = new RadioButton { Text = "Porcentaje (%)", Font = Escala.Letra(11, FontStyle.Bold),
                ForeColor = GrisOscuro, BackColor = BgTarjeta, AutoSize = true, Checked = actual.EndsWith('%') };
            tipo.Controls.Add(pesos);
            tipo.Controls.Add(porcentaje);
            pesos.Size = pesos.PreferredSize;
            porcentaje.Size = porcentaje.PreferredSize;
            pesos.Location = new Point(Escala.E(dlg, 8), 0);
            porcentaje.Location = new Point(pesos.Right + Escala.E(dlg, 16), 0);
            tipo.Size = new Size(porcentaje.Right + Escala.E(dlg, 8), Math.Max(pesos.Height, porcentaje.Height));

            var aviso = new Label { Text = "", Font = Escala.Letra(10, FontStyle.Bold), ForeColor = Rojo,
                BackColor = BgTarjeta, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter };
            aviso.Height = TextRenderer.MeasureText("Ag", aviso.Font).Height;

            void Aplicar()
            {
                var crudo = Dinero.NormalizarMonto(valor.Caja.Text);
                // An empty field behaves like Quitar.
                if (crudo.Length == 0) { Quitar(); return; }

                string entrada = porcentaje.Checked ? $"{crudo}%" : crudo;
                // Validation uses the same CalcularDescuento call as TotalConDescuento, so an
                // accepted entry passes there too for the same gross total. A rejected entry keeps
                // this dialog open with the message.
                if (Dinero.CalcularDescuento(entrada, bruto) is null)
                {
                    aviso.Text = porcentaje.Checked ? "Porcentaje entre 0 y 100" : $"Monto entre $0 y {Dinero.Pesos(bruto)}";
                    return;
                }
                // After storing the entry, the button label, this dialog's figures and the cart's
                // total box are all refreshed before closing.
                _carrito.DescuentoEntrada = entrada;
                PintarBotonDescuento();
                Recalcular();
                _carrito.PintarRecuadroTotal(PyMath.Round(_carrito.TotalVenta, 2));
                dlg.Close();
            }

            void Quitar()
            {
                _carrito.DescuentoEntrada = "";
                PintarBotonDescuento();
                Recalcular();
                _carrito.PintarRecuadroTotal(PyMath.Round(_carrito.TotalVenta, 2));
                dlg.Close();
            }

            var acciones = new Panel { BackColor = BgTarjeta, Anchor = AnchorStyles.Top };
            int x = 0;
            // Each tuple gives a label, a color name passed to BotonPlano and an action.
            foreach (var (texto, color, accion) in new (string, string, Action)[]
            {
                ("Aplicar", "verde", Aplicar),
                ("Quitar", "gris", Quitar),
                ("Cerrar", "rojo", dlg.Close),
            })
            {
                var boton = new BotonPlano(texto, color, 12f)
                {
                    Size = new Size(Escala.E(dlg, 100), Escala.E(dlg, 34)),
                    Location = new Point(x, 0),
                };
                boton.Click += (_, _) => accion();
                acciones.Controls.Add(boton);
                x = boton.Right + Escala.E(dlg, 8);
            }
            // Removes the trailing gap: three 100-wide buttons with 8-pixel gaps end at x 324, so
            // the width is 316.
            acciones.Size = new Size(x - Escala.E(dlg, 8), Escala.E(dlg, 34));

            // The content width is that of the widest row, and the warning label spans it.
            int ancho = Math.Max(acciones.Width, Math.Max(tipo.Width, fila.Width));
            aviso.Width = ancho;

            dlg.Apilar(Escala.E(dlg, 20), Escala.E(dlg, 14), ancho,
                       (titulo, 0), (subtotal, Escala.E(dlg, 2)), (fila, Escala.E(dlg, 10)), (tipo, Escala.E(dlg, 12)),
                       (aviso, Escala.E(dlg, 6)), (acciones, Escala.E(dlg, 6)));

            // Enter applies the entry and Escape closes without changing the discount.
            dlg.Teclas[Keys.Enter] = Aplicar;
            dlg.Teclas[Keys.Escape] = dlg.Close;
            // Selecting the whole value lets the first keystroke replace it.
            dlg.Shown += (_, _) =>
            {
                valor.Caja.Focus();
                valor.Caja.SelectAll();
            };
            // Centered horizontally over this dialog, clamped to x 0, and 40 scaled pixels below
            // its top.
            dlg.Location = new Point(Math.Max(0, Left + (Width - dlg.Width) / 2), Top + Escala.E(dlg, 40));

            dlg.ShowDialog(this);
            // Returns the caret to the cash field; in card mode this does nothing.
            CursorAlFinal();
        }
        finally
        {
            dlg.Dispose();
        }
    }

}
