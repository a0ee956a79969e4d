using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace ZalraFen;

/// <summary>
/// Configura los datos del negocio usados en los tickets, en el texto deslizante y en la
/// conexión con la impresora.
/// </summary>
internal class VentanaConfiguracion : DialogoBase
{
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    static readonly Color Fondo = Colores.GrisVentana;
    static readonly Color Lateral = Colores.GrisSuave;
    static readonly Color LateralActivo = Colores.GrisMarcado;
    static readonly Color Texto = Colores.VentanaTexto;
    static readonly Color Tenue = Colores.VentanaTenue;

    /// <summary>Secciones del menú lateral: icono, nombre y clave interna.</summary>
    static readonly (string icono, string nombre, string clave)[] Secciones =
    [
        ("🏪", "Punto de Venta", "punto"),
        ("💱", "Tipo de Cambio", "cambio"),
        ("🧾", "Encabezado de Tickets", "encabezado"),
        ("🖨", "Impresora", "impresora"),
        ("📢", "Texto de Bienvenida", "texto"),
        ("🖼", "Imágenes Publicitarias", "imagenes"),
        ("💾", "Respaldo", "respaldo"),
        ("🔒", "Código para Eliminar", "codigo"),
    ];

    // Secciones, elementos del menú y controles que hay que releer al cambiar de sección.
    readonly Dictionary<string, Panel> _secciones = new();
    readonly Dictionary<string, (Panel fila, Label icono, Label texto)> _items = new();
    readonly Label _titulo;

    readonly CampoTexto _razon;
    readonly CampoTexto _telefono;
    readonly CampoTexto _direccion;
    readonly CampoTexto _tipoCambio;
    readonly CampoTexto _textoDeslizante;
    readonly CampoTexto _codigo;
    readonly ComboBox _impresora;
    readonly RadioButton _papel58;
    readonly RadioButton _papel80;
    readonly RadioButton _abarrotes;
    readonly CheckBox _respaldoActivo = null!;
    readonly Label _estadoRespaldo = null!;
    readonly Label _estadoImagenes = null!;
    readonly BotonPlano _btnCargarImagenes = null!;
    readonly BotonPlano _btnRespaldarAhora = null!;
    readonly Panel _botonesRespaldo = null!;
    VisorImagenes? _visor;

    public static void Mostrar(Form padre, string seccionInicial = "punto")
    {
        // The window is modal and disposed as soon as it closes.
        using var v = new VentanaConfiguracion(padre, seccionInicial);
        v.MostrarSobre(padre);
    }

    /// <summary>Etiqueta con la letra, colores y ancho máximo de esta ventana.</summary>
    Label Etq(string texto, float puntos, bool negrita = false, Color? color = null, int envolver = 0,
        Color? fondo = null)
    {
        var etiqueta = new Label
        {
            Text = texto,
            Font = Escala.Letra(puntos, negrita ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = color ?? Texto,
            BackColor = fondo ?? Fondo,
            AutoSize = true,
            UseMnemonic = false,
            TextAlign = ContentAlignment.MiddleLeft,
            MinimumSize = new Size(0, Escala.E(this, 28)),
        };
        if (envolver > 0) etiqueta.MaximumSize = new Size(Escala.E(this, envolver), 0);
        etiqueta.Size = etiqueta.PreferredSize;
        return etiqueta;
    }

    CampoTexto Campo(int ancho, string valor = "")
    {
        var campo = new CampoTexto(Escala.Letra(11f), Color.White, Colores.GrisBorde, 8, 1)
        {
            Size = new Size(ancho, Escala.E(this, 44)),
        };
        campo.Caja.ForeColor = Texto;
        campo.Caja.Text = valor;
        return campo;
    }

    RadioButton Opcion(string texto, bool negrita, bool marcado) => new()
    {
        Text = texto,
        Font = Escala.Letra(11f, negrita ? FontStyle.Bold : FontStyle.Regular),
        ForeColor = Texto,
        BackColor = Fondo,
        AutoSize = true,
        Checked = marcado,
        Cursor = Cursors.Hand,
    };

    BotonPlano Boton(string texto, string color, int ancho) =>
        new(texto, color, 12f) { Size = new Size(Escala.E(this, ancho), Escala.E(this, 34)) };

    VentanaConfiguracion(Form padre, string seccionInicial)
        : base("Configuración del Negocio", Fondo, Fondo)
    {
        QuitarFranja();

        var valores = BaseDatos.CargarConfiguracion();
        int anchoVentana = Escala.E(this, 760), anchoMenu = Escala.E(this, 220),
            separador = Math.Max(1, Escala.E(this, 1));
        // El área útil de la página: a la derecha del menú, con un margen de 28 px.
        int x = anchoMenu + separador + Escala.E(this, 28);
        int anchoPagina = anchoVentana - x - Escala.E(this, 28);
        int yInicio = Escala.E(this, 64);

        _titulo = Etq("Punto de Venta", 15, true);
        _titulo.Location = new Point(x, Escala.E(this, 22));
        Controls.Add(_titulo);

        // ---- Sección: Punto de venta ----
        var pila = new Pila(Hoja("punto", ref x, ref yInicio, ref anchoPagina));
        pila.Poner(Etq("¿Con qué punto de venta vas a trabajar?", 11, envolver: 420), 0, Escala.E(this, 12));
        bool pesados = InventarioBD.SeVendenProductosPesados();
        pila.Poner(Opcion("Mostrador", true, !pesados), 0, 0);
        pila.Poner(Etq("Todo se vende por pieza, como hasta ahora.", 10,
            color: Tenue, envolver: 400), 0, Escala.E(this, 10), Escala.E(this, 28));
        _abarrotes = pila.Poner(Opcion("Abarrotes", true, pesados), 0, 0);
        pila.Poner(Etq("Además de las piezas hay productos que se pesan. Al dar de alta un " +
            "producto se puede escoger si va por pieza o por kilo, y al venderlo se pregunta " +
            "cuántos kilos lleva.",
            10, color: Tenue, envolver: 400), 0, Escala.E(this, 10), Escala.E(this, 28));
        pila.Poner(Etq("Cambiar de punto de venta no toca los productos: los que ya están en " +
            "kilos se siguen vendiendo pesados.", 10, envolver: 420), Escala.E(this, 6), 0);

        // ---- Sección: Tipo de cambio ----
        pila = new Pila(Hoja("cambio", ref x, ref yInicio, ref anchoPagina));
        pila.Poner(Etq("1 USD equivale a (MXN):", 11), 0, Escala.E(this, 4));
        _tipoCambio = pila.Poner(Campo(Escala.E(this, 175), valores.GetValueOrDefault("tipo_cambio") ?? "18.50"),
            0, Escala.E(this, 8));
        pila.Poner(Etq("Se usa para calcular el cambio cuando el cliente paga en dólares.",
            11, envolver: 420), 0, 0);

        // ---- Sección: Encabezado del ticket ----
        var encabezado = Hoja("encabezado", ref x, ref yInicio, ref anchoPagina);
        pila = new Pila(encabezado);
        pila.Poner(Etq("Esta información aparecerá en el encabezado del ticket.", 11, envolver: 420),
            0, Escala.E(this, 14));

        var filas = new[]
        {
            Etq("Razón Social:", 11), Etq("Teléfono:", 11), Etq("Dirección:", 11),
        };
        // Labels and fields share one column width, taken from the widest label plus 14 px. Each
        // field fills the rest of the page.
        int anchoEtiqueta = filas.Max(l => l.Width) + Escala.E(this, 14);
        var campos = new CampoTexto[3];
        for (int i = 0; i < 3; i++)
        {
            campos[i] = pila.Poner(Campo(anchoPagina - anchoEtiqueta, ""),
                Escala.E(this, 8), Escala.E(this, 8), anchoEtiqueta);
            // Vertically centers each label on its field. The labels go straight into the panel,
            // bypassing the Pila.
            filas[i].Location = new Point(0, campos[i].Top + (campos[i].Height - filas[i].Height) / 2);
            encabezado.Controls.Add(filas[i]);
        }
        (_razon, _telefono, _direccion) = (campos[0], campos[1], campos[2]);
        // The handler is attached before the text is loaded, so a stored lowercase name is shown
        // in uppercase.
        Mayusculas(_razon.Caja);
        _razon.Caja.Text = valores.GetValueOrDefault("razon_social") ?? "";
        _telefono.Caja.Text = valores.GetValueOrDefault("telefono") ?? "";
        // Same here: hooking first capitalises the first letter of the stored address as it loads.
        // The phone number gets no transformation.
        PrimeraMayuscula(_direccion.Caja);
        _direccion.Caja.Text = valores.GetValueOrDefault("direccion") ?? "";

        // ---- Sección: Impresora ----
        pila = new Pila(Hoja("impresora", ref x, ref yInicio, ref anchoPagina));
        pila.Poner(Etq("Impresora y tamaño de papel para los tickets.", 11, envolver: 420),
            0, Escala.E(this, 14));
        pila.Poner(Etq("Impresora:", 11), 0, Escala.E(this, 4));
        var impresoras = Impresoras.Listar();
        _impresora = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = Escala.Letra(10f),
            Width = Escala.E(this, 210),
            Cursor = Cursors.Hand,
        };
        _impresora.Items.Add(Impresoras.SinImpresora);
        foreach (string imp in impresoras) _impresora.Items.Add(imp);
        string guardada = valores.GetValueOrDefault("impresora") ?? "";
        // A saved printer that is no longer installed falls back to the "no printer" entry.
        // SelectedItem only accepts items that are already in the list.
        _impresora.SelectedItem = guardada.Length > 0 && impresoras.Contains(guardada)
            ? guardada : Impresoras.SinImpresora;
        // Centers the combo box in a 36 px row. The +1 puts the odd pixel below. For example, with
        // a preferred height of 25 the top margin is 5 and the bottom margin is 6 + 16.
        pila.Poner(_impresora, (Escala.E(this, 36) - _impresora.PreferredHeight) / 2,
            (Escala.E(this, 36) - _impresora.PreferredHeight + 1) / 2 + Escala.E(this, 16));
        pila.Poner(Etq("Tamaño papel:", 11), 0, Escala.E(this, 4));
        // Paper is 58 mm only when the saved value is exactly "58". A missing or other value
        // selects 80 mm.
        _papel58 = Opcion("58 mm", false, valores.GetValueOrDefault("papel") == "58");
        _papel80 = Opcion("80 mm", false, valores.GetValueOrDefault("papel") != "58");
        pila.Poner(_papel58, 0, 0);
        // The 80 mm option sits beside the 58 mm one instead of going through the Pila, so the
        // Pila's cursor does not move down for it.
        _papel80.Location = new Point(_papel58.Right + Escala.E(this, 20), _papel58.Top);
        _secciones["impresora"].Controls.Add(_papel80);

        // ---- Sección: Texto de bienvenida ----
        pila = new Pila(Hoja("texto", ref x, ref yInicio, ref anchoPagina));
        pila.Poner(Etq("Este texto se muestra en la pantalla de Inventario y en la de " +
            "Carrito de Ventas.", 11, envolver: 420), 0, Escala.E(this, 14));
        pila.Poner(Etq("Texto de bienvenida:", 11), 0, Escala.E(this, 4));
        _textoDeslizante = pila.Poner(Campo(anchoPagina, ""), 0, Escala.E(this, 8));
        Mayusculas(_textoDeslizante.Caja);
        // Split with a null separator splits on any whitespace. Joining with single spaces
        // collapses runs of spaces, tabs and line breaks. The default banner applies only when the
        // key is missing.
        _textoDeslizante.Caja.Text = string.Join(" ", (valores.GetValueOrDefault("texto_deslizante")
            ?? "BIENVENIDO A TU SOFTWARE PUNTO DE VENTA").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

        // ---- Sección: Imágenes publicitarias ----
        pila = new Pila(Hoja("imagenes", ref x, ref yInicio, ref anchoPagina));
        pila.Poner(Etq("Cargar Imágenes Publicitarias", 11), 0, Escala.E(this, 8));
        const int anchoBoton = 144, altoBoton = 34, separacion = 6;
        _btnCargarImagenes = Boton("Cargar Imágenes", "azul", anchoBoton);
        var botonVer = Boton("Ver Imágenes", "azul", anchoBoton);
        var filaImagenes = new Panel { BackColor = Fondo, Size = new Size(anchoPagina, Escala.E(this, altoBoton)) };
        botonVer.Left = _btnCargarImagenes.Right + Escala.E(this, separacion);
        filaImagenes.Controls.AddRange([_btnCargarImagenes, botonVer]);
        pila.Poner(filaImagenes, 0, 0);
        _estadoImagenes = pila.Poner(Etq("", 11, color: Tenue, envolver: 420), Escala.E(this, 4), 0);
        _btnCargarImagenes.Click += (_, _) => CargarImagenes();
        botonVer.Click += (_, _) => VerImagenes();

        // ---- Sección: Respaldo ----
        pila = new Pila(Hoja("respaldo", ref x, ref yInicio, ref anchoPagina));
        pila.Poner(Etq("Guarda en un pendrive una copia de la base de datos y de las " +
            "imágenes publicitarias, cada vez que se cobra una venta. Si la computadora " +
            "deja de encender, con ese pendrive se recupera todo en otra máquina.",
            11, envolver: 420), 0, Escala.E(this, 12));
        _respaldoActivo = new CheckBox
        {
            Text = "Respaldar automáticamente al pendrive",
            Font = Escala.Letra(11f, FontStyle.Bold),
            ForeColor = Texto,
            BackColor = Fondo,
            AutoSize = true,
            Cursor = Cursors.Hand,
            Checked = valores.GetValueOrDefault("respaldo_activo") == "1",
        };
        pila.Poner(_respaldoActivo, 0, Escala.E(this, 10));
        _estadoRespaldo = pila.Poner(Etq("", 9, negrita: true, color: Tenue, envolver: 420),
            0, Escala.E(this, 12));

        // Cuando cambia el tamaño del mensaje, se reacomodan los botones debajo de él
        _botonesRespaldo = new Panel
        {
            BackColor = Fondo,
            Size = new Size(anchoPagina, Escala.E(this, altoBoton)),
        };
        // The status label resizes with its text because it is AutoSize. The buttons move to stay
        // 12 px below it, whether it shows one line or two.
        _estadoRespaldo.SizeChanged += (_, _) =>
            _botonesRespaldo.Top = _estadoRespaldo.Bottom + Escala.E(this, 12);

        const int anchoBtnPrincipal = 162;
        var btnVincular = Boton("Vincular pendrive", "azul", anchoBtnPrincipal);
        _btnRespaldarAhora = Boton("Respaldar ahora", "verde", 144);
        var btnRestaurar = Boton("Restaurar respaldo", "gris", anchoBtnPrincipal);
        _btnRespaldarAhora.Left = btnVincular.Right + Escala.E(this, separacion);
        btnRestaurar.Left = _btnRespaldarAhora.Right + Escala.E(this, separacion);
        _botonesRespaldo.Controls.AddRange([btnVincular, _btnRespaldarAhora, btnRestaurar]);
        pila.Poner(_botonesRespaldo, 0, 0);
        btnVincular.Click += (_, _) => VincularPendrive();
        _btnRespaldarAhora.Click += (_, _) => RespaldarAhora();
        btnRestaurar.Click += (_, _) => AbrirRestaurar();

        // Called after the SizeChanged handler is attached, so the first status text also
        // positions the buttons.
        RefrescarEstadoRespaldo();

        // ---- Sección: Código ----
        pila = new Pila(Hoja("codigo", ref x, ref yInicio, ref anchoPagina));
        pila.Poner(Etq("Sin este código nadie podrá eliminar un producto del inventario.",
            11, envolver: 420), 0, Escala.E(this, 14));
        pila.Poner(Etq("Código para eliminar productos:", 11), 0, Escala.E(this, 4));
        _codigo = pila.Poner(Campo(Escala.E(this, 175), InventarioBD.CodigoEliminar()), 0, Escala.E(this, 8));
        pila.Poner(Etq("Solo números, de 3 a 8 dígitos.", 11, envolver: 420), 0, 0);

        // Cada página mide lo que midan sus controles.
        foreach (Panel hoja in _secciones.Values)
            hoja.Height = hoja.Controls.Cast<Control>().Max(c => c.Bottom);

        // The side menu is tall enough for all its items (20 + 48 per item) or for the tallest
        // page below the title, whichever is larger.
        int altoLateral = Math.Max(Escala.E(this, 20 + Secciones.Length * 48),
            yInicio + _secciones.Values.Max(p => p.Height)) + Escala.E(this, 10);

        var lateral = new Panel { BackColor = Lateral, Bounds = new Rectangle(0, 0, anchoMenu, altoLateral) };
        Controls.Add(lateral);
        Controls.Add(new Panel
        {
            BackColor = ColorTranslator.FromHtml("#e2e4e8"),
            Bounds = new Rectangle(anchoMenu, 0, separador, altoLateral),
        });

        int yMenu = Escala.E(this, 8);
        foreach (var (icono, nombre, clave) in Secciones)
        {
            var fila = new Panel
            {
                BackColor = Lateral,
                Bounds = new Rectangle(Escala.E(this, 8), yMenu, anchoMenu - Escala.E(this, 16), Escala.E(this, 46)),
                Cursor = Cursors.Hand,
            };
            var lblIcono = new Label
            {
                Text = icono, Font = Escala.Letra(12f, FontStyle.Regular, "Segoe UI Emoji"), ForeColor = Texto,
                AutoSize = true, Cursor = Cursors.Hand, UseMnemonic = false,
            };
            var lblTexto = new Label
            {
                Text = nombre, Font = Escala.Letra(10f), ForeColor = Texto,
                AutoSize = true, Cursor = Cursors.Hand, UseMnemonic = false,
            };
            // The icon is placed once. The text is positioned in Layout because its left edge
            // depends on the icon's width and its own font, which changes when the row is
            // highlighted.
            lblIcono.Location = new Point(Escala.E(this, 12), (fila.Height - lblIcono.PreferredHeight) / 2);
            fila.Controls.Add(lblIcono);
            fila.Controls.Add(lblTexto);
            // El texto se acomoda en cada Layout de la fila, ya con el tamaño real de los Label.
            fila.Layout += (_, _) =>
                lblTexto.Location = new Point(lblIcono.Left + lblIcono.PreferredWidth + Escala.E(this, 8),
                    (fila.Height - lblTexto.Height) / 2);
            // Clicks on the row and on both labels all open the section, so the whole row area
            // responds.
            foreach (Control c in new Control[] { fila, lblIcono, lblTexto })
                c.Click += (_, _) => MostrarSeccion(clave);
            lateral.Controls.Add(fila);
            _items[clave] = (fila, lblIcono, lblTexto);
            yMenu += Escala.E(this, 50);
        }

        int separacionSuperior = Math.Max(1, Escala.E(this, 2));
        Controls.Add(new Panel
        {
            BackColor = ColorTranslator.FromHtml("#d0d5db"),
            Bounds = new Rectangle(0, altoLateral, anchoVentana, separacionSuperior),
        });

        // ---- Botones ----
        var btnGuardar = Boton("Guardar", "acento", 126);
        var btnCerrar = Boton("Cerrar", "rojo", 126);
        int yBotones = altoLateral + separacionSuperior + Escala.E(this, 14);
        btnGuardar.Location = new Point(anchoVentana - Escala.E(this, 28) - btnGuardar.Width, yBotones);
        btnCerrar.Location = new Point(btnGuardar.Left - Escala.E(this, 8) - btnCerrar.Width, yBotones);
        Controls.AddRange([btnGuardar, btnCerrar]);
        btnGuardar.Click += (_, _) => Guardar();
        btnCerrar.Click += (_, _) => Close();

        // Enter en Razón Social y Teléfono pasa al siguiente campo; en los demás guarda todo
        void AlEnter(CampoTexto campo, Action accion) =>
            campo.Caja.KeyDown += (_, e) =>
            {
                // Only Enter is handled. Suppressing the key press stops the text box from also
                // acting on it, for example with a beep.
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                accion();
            };

        int altoCliente = yBotones + btnGuardar.Height + Escala.E(this, 14);
        // Cabe en la pantalla donde está la ventana principal. Sin este ajuste,
        // en pantallas de poca altura los botones quedan fuera de la vista.
        if (padre is IConLetrero letrero && letrero.LetreroEnPantalla() is { } pantalla)
        {
            // The height is capped to the room left below the main window's banner on that screen,
            // minus a 40 px margin. The cap is ignored when it would leave 200 px or less.
            int alto = Screen.FromControl(padre).Bounds.Height - pantalla.Bottom - Escala.E(this, 40);
            if (alto > Escala.E(this, 200)) altoCliente = Math.Min(altoCliente, alto);
        }
        ClientSize = new Size(anchoVentana, altoCliente);
        Teclas[Keys.Escape] = Close;
        AlEnter(_razon, () => _telefono.Caja.Focus());
        AlEnter(_telefono, () => _direccion.Caja.Focus());
        AlEnter(_direccion, Guardar);
        AlEnter(_tipoCambio, Guardar);
        AlEnter(_textoDeslizante, Guardar);
        AlEnter(_codigo, Guardar);
        // An unknown starting key opens "punto".
        MostrarSeccion(_secciones.ContainsKey(seccionInicial) ? seccionInicial : "punto");
        // Ningún control lleva el foco al abrir.
        Shown += (_, _) => ActiveControl = null;
        // Disposes a viewer that is still open if this window closes first.
        FormClosed += (_, _) => _visor?.Dispose();
    }

    /// <summary>Controles de una página; <c>Poner</c> los apila verticalmente.</summary>
    sealed class Pila(Panel panel)
    {
        /// <summary>
        /// Vertical cursor in page coordinates. Each Poner adds the space above, the control's
        /// height and the space below.
        /// </summary>
        public int Y = 0;

        /// <summary>Pone un control debajo del anterior y avanza el cursor.</summary>
        public T Poner<T>(T c, int arriba, int abajo, int x = 0) where T : Control
        {
            Y += arriba;
            // Las etiquetas se miden de nuevo antes de colocarlas.
            if (c is Label l && l.AutoSize) l.Size = l.PreferredSize;
            c.Location = new Point(x, Y);
            panel.Controls.Add(c);
            Y += c.Height + abajo;
            return c;
        }
    }

    /// <summary>Crea la página de un elemento del menú, a la derecha del menú.</summary>
    Panel Hoja(string clave, ref int x, ref int y, ref int ancho)
    {
        // Pages start hidden. MostrarSeccion makes exactly one visible.
        var hoja = new Panel { BackColor = Fondo, Location = new Point(x, y), Width = ancho, Visible = false };
        _secciones[clave] = hoja;
        Controls.Add(hoja);
        return hoja;
    }

    /// <summary>Las flechas arriba y abajo cambian de sección, salvo dentro de una lista
    /// desplegable.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if ((keyData == Keys.Up || keyData == Keys.Down)
            && ActiveControl is not ComboBox)
        {
            int i = Array.FindIndex(Secciones, m => m.clave == _activa);
            int paso = keyData == Keys.Up ? -1 : 1;
            // Wraps around the ends of the menu. Adding the length before the second modulo keeps
            // the index from going negative. For example, with 8 sections and "punto" at 0, Up
            // gives ((0 - 1) % 8 + 8) % 8 = 7, the last section.
            MostrarSeccion(Secciones[((i + paso) % Secciones.Length + Secciones.Length)
                % Secciones.Length].clave);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    string _activa = "punto";

    void MostrarSeccion(string clave)
    {
        // El foco se suelta antes de ocultar la página que lo tiene.
        if (ActiveControl != null && _secciones.Any(s => s.Key != clave && s.Value.Contains(ActiveControl)))
            ActiveControl = null;
        _activa = clave;
        foreach (var (c, (fila, lblIcono, lblTexto)) in _items)
        {
            bool marcada = c == clave;
            // The row and both labels share a background, so the highlight covers the whole row.
            fila.BackColor = lblIcono.BackColor = lblTexto.BackColor = marcada ? LateralActivo : Lateral;
            lblTexto.Font = Escala.Letra(10f, marcada ? FontStyle.Bold : FontStyle.Regular);
            // La fuente cambia el ancho del texto: se reacomoda la fila.
            fila.PerformLayout();
        }
        // Exactly one page is visible, the one whose key matches.
        foreach (var (c, hoja) in _secciones) hoja.Visible = c == clave;
        _titulo.Text = Secciones.First(m => m.clave == clave).nombre;
    }

    void Guardar()
    {
        var datos = new Dictionary<string, string>
        {
            ["razon_social"] = _razon.Caja.Text.Trim(),
            ["telefono"] = _telefono.Caja.Text.Trim(),
            ["direccion"] = _direccion.Caja.Text.Trim(),
            ["impresora"] = _impresora.SelectedItem as string ?? Impresoras.SinImpresora,
            ["papel"] = _papel58.Checked ? "58" : "80",
        };

        // Con un tipo de cambio inválido no se guarda nada: se lleva al usuario a su sección.
        if (!Dinero.Leer(Dinero.NormalizarMonto(_tipoCambio.Caja.Text), out var cambioUSD)
            || !double.IsFinite(cambioUSD) || cambioUSD <= 0)
        {
            MostrarSeccion("cambio");
            Aviso.Error(this, "El tipo de cambio debe ser un número mayor a cero.", "Error");
            _tipoCambio.Caja.Focus();
            return;
        }
        datos["tipo_cambio"] = Dinero.Simple(cambioUSD);

        // The banner is stored with whitespace collapsed and in uppercase, matching what the field
        // shows. A text made only of spaces counts as empty.
        string textoDeslizante = string.Join(" ",
            _textoDeslizante.Caja.Text.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries))
            .ToUpperInvariant();
        if (textoDeslizante.Length == 0)
        {
            MostrarSeccion("texto");
            Aviso.Error(this, "El texto de bienvenida no puede estar vacío.", "Error");
            _textoDeslizante.Caja.Focus();
            return;
        }
        datos["texto_deslizante"] = textoDeslizante;
        datos["respaldo_activo"] = _respaldoActivo.Checked ? "1" : "0";

        string codigo = _codigo.Caja.Text.Trim();
        // Length is checked on the trimmed text and must be 3 to 8 characters, all digits.
        if (codigo.Length is < 3 or > 8 || !codigo.All(char.IsDigit))
        {
            MostrarSeccion("codigo");
            Aviso.Error(this, "El código para eliminar productos debe ser solo números, de 3 a 8 dígitos.",
                "Error");
            _codigo.Caja.Focus();
            _codigo.Caja.SelectAll();
            return;
        }
        datos["codigo_eliminar"] = codigo;
        // Only the selected option is stored. The mode change does not alter products, as the
        // explanation in that section says.
        datos["modo_venta"] = _abarrotes.Checked ? BaseDatos.ModoAbarrotes : BaseDatos.ModoMostrador;

        if (BaseDatos.GuardarConfiguracion(datos))
        {
            // Open banners are updated only after the save succeeds. On failure the window stays
            // open with the user's edits intact.
            TextoDesplazante.ActualizarTodos(textoDeslizante);
            Aviso.Info(this, "Datos guardados correctamente.", "Configuración");
            Close();
        }
        else Aviso.Error(this, "No se pudieron guardar los datos.", "Error");
    }

    static void RecargarFotosDelCarrito()
    {
        foreach (var carrito in Application.OpenForms.OfType<VentanaCarrito>().ToList())
            carrito.RecargarFotos();
    }

    /// <summary>Todo lo que se escribe queda en mayúsculas, sin mover el cursor.</summary>
    static void Mayusculas(TextBox caja)
    {
        caja.TextChanged += (_, _) =>
        {
            string texto = caja.Text;
            string mayusculas = texto.ToUpperInvariant();
            if (mayusculas == texto) return;
            int pos = caja.SelectionStart;
            // Setting Text raises TextChanged again. The second pass sees the text already in
            // uppercase and returns at the equality check. The caret is clamped in case the
            // uppercase text is shorter.
            caja.Text = mayusculas;
            caja.SelectionStart = Math.Min(pos, mayusculas.Length);
        };
    }

    /// <summary>'Bienvenido' queda como 'Bienvenido' y 'bienvenido' pasa a 'Bienvenido'.</summary>
    static void PrimeraMayuscula(TextBox caja)
    {
        caja.TextChanged += (_, _) =>
        {
            string texto = caja.Text;
            if (texto.Length == 0 || !char.IsLower(texto[0])) return;
            int pos = caja.SelectionStart;
            // Only the first character changes and the length stays the same, so the caret
            // position can be restored as it was.
            caja.Text = char.ToUpperInvariant(texto[0]) + texto[1..];
            caja.SelectionStart = pos;
        };
    }

    /// <summary>
    /// Medida que cabe en la caja conservando el aspecto de la imagen: se escoge el lado que le
    /// cabe a la caja y la otra medida sigue el aspecto.
    /// </summary>
    static Size MedidaMiniatura(int ancho, int alto, int maxAncho, int maxAlto)
    {
        // Se queda el redondeo que más se acerca al aspecto exacto.
        int Redondear(double n, Func<int, double> diferencia)
        {
            // Picks whichever of floor or ceiling gives the aspect ratio closer to the original.
            // The result is never less than 1, so a very thin image still gets a drawable side.
            int abajo = (int)Math.Floor(n), arriba = (int)Math.Ceiling(n);
            return Math.Max(diferencia(abajo) <= diferencia(arriba) ? abajo : arriba, 1);
        }
        // Lo que cabe entero queda tal cual, aunque deje margen alrededor.
        if (maxAncho >= ancho && maxAlto >= alto) return new Size(ancho, alto);
        double aspecto = (double)ancho / alto;
        // The box is relatively wider than the image, so height is the limiting side. For example,
        // a 1000×3000 image in 1280×1280 has aspect 0.333. Width 1280 × 0.333 = 426.67, and 427 is
        // chosen because it comes closer to 0.333 than 426.
        if ((double)maxAncho / maxAlto >= aspecto)
            return new Size(Redondear(maxAlto * aspecto, n => Math.Abs(aspecto - n / (double)maxAlto)), maxAlto);
        // Width is the limiting side. For example, 1920×1080 in 1280×1280 gives 1280×720. The n ==
        // 0 branch keeps the comparison from dividing by zero when the floor is 0.
        return new Size(maxAncho, Redondear(maxAncho / aspecto,
            n => n == 0 ? 0 : Math.Abs(aspecto - maxAncho / (double)n)));
    }

    static void GuardarComoJpg(string origen, string destino)
    {
        // The file is read fully into memory first, so the source file is not kept open while GDI+
        // decodes it. The stream must stay alive as long as the Image, which the nested usings
        // guarantee.
        using var bytes = new MemoryStream(File.ReadAllBytes(origen));
        using var original = Image.FromStream(bytes);
        Size medida = MedidaMiniatura(original.Width, original.Height, 1280, 1280);
        // JPEG has no alpha channel, so the image is drawn onto a 24-bit RGB canvas before
        // encoding.
        using var bitmap = new Bitmap(medida.Width, medida.Height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(original, new Rectangle(Point.Empty, medida));
        }
        var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var parametros = new EncoderParameters(1);
        // JPEG quality 85 on the 0–100 scale GDI+ uses.
        parametros.Param[0] = new EncoderParameter(Encoder.Quality, 85L);
        bitmap.Save(destino, codec, parametros);
    }

    // ---------------------------------------------------------------------
    // Imágenes publicitarias
    // ---------------------------------------------------------------------
    void CargarImagenes()
    {
        using var dlg = new OpenFileDialog
        {
            Multiselect = true,
            Title = "Seleccionar imágenes (promociones, anuncios, etc.)",
            Filter = "Imágenes (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|Todos los archivos (*.*)|*.*",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.FileNames.Length == 0) return;

        try { Directory.CreateDirectory(BaseDatos.CarpetaImagenes); }
        catch (Exception ex)
        {
            Aviso.Error(this, "No se pudo crear la carpeta de imágenes: " + ex.Message, "Error");
            return;
        }

        string[] archivos = dlg.FileNames;
        // The button stays disabled until TerminarCarga runs, so a second load cannot start while
        // the background task is still writing files.
        _btnCargarImagenes.Habilitado = false;
        _btnCargarImagenes.Repintar();
        _estadoImagenes.Text = "Cargando imágenes…";
        // Las imágenes se reescriben con GDI+ fuera del hilo de la interfaz.
        Task.Run(() =>
        {
            int guardadas = 0;
            var errores = new List<string>();
            foreach (var origen in archivos)
            {
                // Only the name without extension is kept, and every file is saved as .jpg. So
                // "promo.png" and "promo.jpg" end up as the same file, and the later one in the
                // list wins. A name that is only spaces is skipped and not counted as saved.
                string nombre = Path.GetFileNameWithoutExtension(origen).Trim();
                if (nombre.Length == 0) continue;
                try
                {
                    GuardarComoJpg(origen, Path.Combine(BaseDatos.CarpetaImagenes, nombre + ".jpg"));
                    guardadas++;
                }
                catch (Exception ex) { errores.Add(Path.GetFileName(origen) + ": " + ex.Message); }
            }
            // La ventana pudo cerrarse mientras se cargaban las fotos.
            try { BeginInvoke(() => TerminarCarga(archivos.Length, guardadas, errores)); }
            catch (InvalidOperationException) { }
        });
    }

    void TerminarCarga(int total, int guardadas, List<string> errores)
    {
        _btnCargarImagenes.Habilitado = true;
        _btnCargarImagenes.Repintar();
        // For example, 5 files with 2 failures reads "Se cargaron 3 de 5", followed by "2 no se
        // pudieron cargar".
        string mensaje = $"Se cargaron {guardadas} de {total} imagen(es).";
        if (total - guardadas > 0) mensaje += $"\n{total - guardadas} no se pudieron cargar.";
        if (errores.Count > 0)
        {
            // Only the first five errors are listed, and the rest are summarised as a count so the
            // message box stays readable.
            string lista = string.Join("\n", errores.Take(5));
            if (errores.Count > 5) lista += $"\n... y {errores.Count - 5} más.";
            mensaje += "\n\nErrores:\n" + lista;
        }
        Aviso.Info(this, mensaje, "Cargar Imágenes");
        _estadoImagenes.Text = "";
        // The viewer only exists while it is open from VerImagenes. Otherwise this does nothing.
        _visor?.Refrescar();
        // El carrito abierto vuelve a cargar sus fotos.
        RecargarFotosDelCarrito();
    }

    void VerImagenes()
    {
        // Kept in a field so TerminarCarga can refresh it and FormClosed can dispose it.
        _visor = new VisorImagenes(RecargarFotosDelCarrito);
        _visor.ShowDialog(this);
        _visor.Dispose();
        _visor = null;
    }

    // ---------------------------------------------------------------------
    // Respaldo automático al pendrive
    // ---------------------------------------------------------------------
    void RefrescarEstadoRespaldo()
    {
        var cfg = BaseDatos.CargarConfiguracion();
        // An empty or missing respaldo_id means no drive has been linked yet.
        if ((cfg.GetValueOrDefault("respaldo_id") ?? "").Trim().Length == 0)
        {
            _estadoRespaldo.Text = "Todavía no hay ningún pendrive vinculado.";
            _estadoRespaldo.ForeColor = Colores.VentanaRojo;
            return;
        }

        string? ruta = Respaldo.BuscarPendrive(cfg);
        if (ruta is null)
        {
            _estadoRespaldo.Text = "El pendrive vinculado NO está conectado.\n" +
                "Conéctalo para que se reanuden los respaldos.";
            _estadoRespaldo.ForeColor = Colores.VentanaRojo;
            return;
        }

        var copias = Respaldo.ListarRespaldos(ruta);
        // copias[0] is taken as the latest copy, and the restore dialog relies on the same
        // ordering.
        _estadoRespaldo.Text = copias.Count > 0
            ? $"Pendrive detectado en {ruta}\n" +
              $"Última copia: {copias[0].Fecha.ToString("dd/MM/yyyy 'a las' HH:mm", Inv)}" +
              $"   ·   {copias.Count} copias guardadas"
            : $"Pendrive detectado en {ruta}\n" +
              "Todavía no se ha hecho ninguna copia.";
        _estadoRespaldo.ForeColor = Colores.VentanaVerde;
    }

    void VincularPendrive()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "Selecciona la unidad del pendrive (por ejemplo E:\\)",
            UseDescriptionForTitle = true,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.SelectedPath.Length == 0) return;

        // Si se vincula la misma unidad donde vive el programa, el día que falle el disco
        // se pierden la base y el respaldo al mismo tiempo: se advierte antes de seguir.
        static string Unidad(string ruta) =>
            (Path.GetPathRoot(Path.GetFullPath(ruta)) ?? "").TrimEnd('\\').ToUpperInvariant();
        // Drive roots are compared without the trailing backslash and case-insensitively, so "e:\"
        // and "E:\\" both become "E:".
        if (Unidad(dlg.SelectedPath) == Unidad(BaseDatos.ArchivoBase)
            && !Confirmacion.Pregunta(this,
                "Esa es la misma unidad donde está instalado el programa.\n\n" +
                "Si ese disco falla, se perderían la base y el respaldo al mismo tiempo. " +
                "Lo recomendable es usar un pendrive aparte.\n\n" +
                "¿Vincularla de todos modos?", "Respaldo en la misma unidad", true, false, "Cancelar"))
            return;

        var (exito, carpeta) = Respaldo.VincularPendrive(dlg.SelectedPath);
        if (!exito)
        {
            Aviso.Error(this, "No se pudo preparar el pendrive:\n" + carpeta, "Respaldo");
            return;
        }

        // Only the checkbox is ticked here. The setting is written when the user presses Guardar.
        _respaldoActivo.Checked = true;
        RefrescarEstadoRespaldo();
        string mensaje = $"Pendrive vinculado correctamente:\n{carpeta}\n\n" +
            "Ahí mismo se dejó el archivo COMO_RESTAURAR.txt con los " +
            "pasos para recuperar la información en otra computadora.";
        if (Respaldo.ListarRespaldos(carpeta).Count > 0)
        {
            var aqui = Respaldo.ResumenBase(BaseDatos.ArchivoBase);
            // A current database with zero products, next to a drive that already has copies,
            // suggests a recovery situation, so a pointer to the restore option is added.
            if (aqui is (0, _))
                mensaje += "\n\nEste pendrive ya tiene copias guardadas y la base de esta " +
                    "computadora está vacía.\nSi vienes de perder tus datos, usa " +
                    "«Restaurar respaldo».";
        }
        Aviso.Info(this, mensaje, "Respaldo");
    }

    void RespaldarAhora()
    {
        var config = BaseDatos.CargarConfiguracion();
        if ((config.GetValueOrDefault("respaldo_id") ?? "").Trim().Length == 0)
        {
            Aviso.Advertencia(this, "Primero vincula el pendrive.", "Respaldo");
            return;
        }

        // Se copia fuera del hilo de la interfaz y da su propio aviso al terminar:
        // la base y las imágenes pueden pesar lo suyo y el pendrive no siempre es rápido.
        _btnRespaldarAhora.Habilitado = false;
        _btnRespaldarAhora.Repintar();
        // Solicitar returns false when another backup is already running. In that case no callback
        // comes, so the button is re-enabled here.
        if (!Respaldo.Solicitar(this, (exito, error) =>
        {
            // The callback can arrive after this window has closed, and its controls must not be
            // touched then.
            if (IsDisposed) return;
            _btnRespaldarAhora.Habilitado = true;
            _btnRespaldarAhora.Repintar();
            RefrescarEstadoRespaldo();
            if (exito) Aviso.Info(this, "Copia guardada en el pendrive.", "Respaldo");
            else Aviso.Error(this, "No se pudo respaldar:\n" + error, "Respaldo");
        }, true))
        {
            // Otro respaldo ya venía corriendo: no hay aviso pendiente que esperar.
            _btnRespaldarAhora.Habilitado = true;
            _btnRespaldarAhora.Repintar();
            Aviso.Info(this, "Ya hay un respaldo en curso.", "Respaldo");
        }
    }

    void AbrirRestaurar()
    {
        // Las copias están en el pendrive vinculado o, si no está, en cualquier unidad con respaldos
        string? ruta = Respaldo.BuscarPendrive(null)
            ?? Respaldo.BuscarRespaldosEnUnidades().FirstOrDefault();
        if (ruta is null)
        {
            Aviso.Advertencia(this, "No se encontró ningún pendrive con respaldos.\n" +
                "Conéctalo e intenta de nuevo.", "Restaurar");
            return;
        }

        var copias = Respaldo.ListarRespaldos(ruta);
        if (copias.Count == 0)
        {
            Aviso.Advertencia(this, "El pendrive no tiene copias guardadas.", "Restaurar");
            return;
        }

        using var dlg = new DialogoBase("Restaurar respaldo", Fondo, Fondo);
        dlg.QuitarFranja();

        var titulo = new Label
        {
            Text = "Elige la copia que quieres restaurar",
            Font = Escala.Letra(13f, FontStyle.Bold), ForeColor = Texto, AutoSize = true,
            Anchor = AnchorStyles.Top,
        };
        var ayuda = new Label
        {
            Text = "La más reciente aparece hasta arriba.",
            Font = Escala.Letra(11f), ForeColor = Texto, AutoSize = true,
            Anchor = AnchorStyles.Top,
        };

        var tabla = TablaGris.Crear(dlg,
            ("archivo", "Copia", 300, true),
            ("fecha", "Fecha y hora", 140, false),
            ("contenido", "Qué contiene", 190, true));

        // Ancho fijo y alto por renglones
        const int renglones = 10;
        // The table is at least 660 px wide, and wide enough for the 630 px of columns plus a
        // vertical scrollbar.
        int anchoTabla = Math.Max(Escala.E(dlg, 660),
            Escala.E(dlg, 630) + SystemInformation.VerticalScrollBarWidth + 2);
        tabla.Size = new Size(anchoTabla, TablaGris.AltoParaRenglones(tabla, renglones));

        var rojo = ColorTranslator.FromHtml("#c0392b");
        int? primeraConDatos = null;
        for (int i = 0; i < copias.Count; i++)
        {
            var c = copias[i];
            // The length is checked before Substring(6, 10) so a shorter name cannot go out of
            // range. The 10 characters after the 6-character "Datos_" prefix must parse as a date.
            bool conFecha = c.Nombre.Length == "Datos_yyyy-MM-dd.db".Length
                && DateTime.TryParseExact(c.Nombre.Substring(6, 10), "yyyy-MM-dd",
                    Inv, System.Globalization.DateTimeStyles.None, out _);
            string nombre = c.Nombre == Respaldo.NombreActual ? $"{c.Nombre}   (la más reciente)" :
                conFecha ? $"{c.Nombre}   (copia del día)" : c.Nombre;

            string contenido;
            bool vaciaODudosa;
            // A null summary means the copy could not be read. Zero products is flagged as empty
            // or doubtful, and these rows are shown in red.
            if (c.Resumen is not (int productos, int ventas)) (contenido, vaciaODudosa) = ("no se pudo leer", true);
            else if (productos == 0) { contenido = ventas == 0 ? "VACÍA — no sirve" : $"sin productos ({ventas} ventas) — dudosa"; vaciaODudosa = true; }
            else { contenido = $"{productos} productos · {ventas} ventas"; vaciaODudosa = false; }
            // Records the first row, in list order, that holds real data. Shown uses it to
            // preselect that row.
            if (!vaciaODudosa) primeraConDatos ??= i;

            // Rows are added in the same order as copias, so a row index maps back to its copy in
            // Restaurar.
            int fila = tabla.Rows.Add(nombre, c.Fecha.ToString("dd/MM/yyyy HH:mm", Inv), contenido);
            if (vaciaODudosa) tabla.Rows[fila].DefaultCellStyle.ForeColor = rojo;
        }

        var btnRestaurar = new BotonPlano("Restaurar", "rojo", 12f)
            { Size = new Size(Escala.E(dlg, 126), Escala.E(dlg, 34)) };
        var btnCancelar = new BotonPlano("Cancelar", "azul", 12f)
            { Size = new Size(Escala.E(dlg, 126), Escala.E(dlg, 34)) };
        const int sep = 12;
        btnRestaurar.Location = new Point(Escala.E(dlg, 6), 0);
        btnCancelar.Location = new Point(btnRestaurar.Right + Escala.E(dlg, sep), 0);
        var filaBotones = new Panel
        {
            BackColor = Fondo,
            Size = new Size(btnCancelar.Right + Escala.E(dlg, 6), Escala.E(dlg, 34)),
            Anchor = AnchorStyles.Top,
        };
        filaBotones.Controls.AddRange([btnRestaurar, btnCancelar]);

        void Restaurar()
        {
            if (tabla.SelectedRows.Count == 0)
            {
                Aviso.Advertencia(dlg, "Selecciona una copia de la lista.", "Restaurar");
                return;
            }
            var copia = copias[tabla.SelectedRows[0].Index];
            // The pattern binds before &&. The question is asked only for an unreadable copy or
            // one with zero products, and cancelling stops the restore.
            if (copia.Resumen is null or (0, _)
                && !Confirmacion.Pregunta(dlg,
                    "Esa copia NO tiene productos.\n\n" +
                    "Restaurarla dejaría el sistema prácticamente en blanco. Revisa si hay " +
                    "otra copia en la lista que sí tenga información.\n\n" +
                    "¿Restaurarla de todos modos?", "La copia no tiene productos", true, true, "Cancelar"))
                return;

            string resumen = copia.Resumen is (int prod, int vtas)
                ? $"{prod} productos · {vtas} ventas"
                : "copia ilegible";
            if (!Confirmacion.Mostrar(dlg, "SE VA A RESTAURAR",
                copia.Fecha.ToString("dd/MM/yyyy HH:mm", Inv),
                "Se recuperarán: " + resumen + ".\n" +
                "Los productos y ventas actuales se reemplazarán.\n" +
                "El programa se cerrará al terminar.",
                "Sí, restaurar", "Restaurar Respaldo",
                true, false, true))
                return;

            // On failure the second value carries the error text. On success it holds the path the
            // previous database was saved to, or is empty.
            var (exito, respaldoPrevio) = Respaldo.RestaurarRespaldo(copia.Ruta);
            if (!exito)
            {
                Aviso.Error(dlg, "No se pudo restaurar:\n" + respaldoPrevio, "Restaurar");
                return;
            }

            string final = "La información se restauró correctamente.\n\n";
            if (respaldoPrevio.Length > 0)
                final += "La base anterior se guardó como:\n" + respaldoPrevio + "\n\n";
            final += "El programa se cerrará. Vuelve a abrirlo para continuar.";
            Aviso.Info(dlg, final, "Restaurar");
            // The flag is set before Application.Exit so the closing code can see that a restore
            // happened.
            Respaldo.Restaurado = true;
            dlg.Close();
            Application.Exit();
        }

        btnRestaurar.Click += (_, _) => Restaurar();
        btnCancelar.Click += (_, _) => dlg.Close();

        dlg.Apilar(0, Escala.E(dlg, 16),
            anchoTabla,
            (titulo, 0), (ayuda, Escala.E(dlg, 2)),
            (tabla, Escala.E(dlg, 10)), (filaBotones, Escala.E(dlg, 16)));
        dlg.Teclas[Keys.Escape] = dlg.Close;

        dlg.Shown += (_, _) =>
        {
            // La copia más reciente que tenga información; si todas vienen vacías,
            // queda seleccionada la más reciente para que se vea su resumen.
            int fila = primeraConDatos ?? 0;
            // Clearing first leaves only the chosen row selected. Setting CurrentCell also scrolls
            // that row into view.
            tabla.ClearSelection();
            tabla.CurrentCell = tabla.Rows[fila].Cells[0];
            tabla.Rows[fila].Selected = true;
            tabla.Focus();
        };
        dlg.MostrarSobre(this);
    }
}
