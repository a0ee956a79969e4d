/*
 * Shows the product inventory in a maximized window, with a search bar, a grid, a side column of
 * five action cards and function-key shortcuts. Data moves one way: CargarDatos reads the whole
 * inventory into _datos, and CargarTabla filters that list by the active text filter and rebuilds
 * the grid rows. CargarTabla also keeps the selected row and refreshes the low-stock count on the
 * button. A 4-second timer calls RefrescarSiCambio, which redraws only when the database list
 * differs and does nothing while the _pausas counter is above zero. DespuesDeCambiar is the common
 * path after a sale, restock or delete: it reloads here first, then tells the cart and the
 * low-stock window.
 */
using System.Globalization;
using System.Linq;

namespace ZalraFen;

internal class VentanaInventario : Form, IConLetrero
{
    /// <summary>
    /// Kept as a field because LetreroEnPantalla needs the header together with the content card.
    /// </summary>
    private readonly Panel _cabecera;
    private readonly PanelRedondo _contenido;
    private readonly CampoTexto _buscar;
    private readonly BotonIcono _btnPendientes;
    private readonly DataGridView _tabla;
    /// <summary>
    /// Ticks every 4 s, but it is started only in Shown and disposed in FormClosed, so no refresh
    /// runs before the first load.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refresco = new System.Windows.Forms.Timer { Interval = 4000 };

    // Colores de fondo alternos de las filas; se asignan fila por fila al cargar la tabla (CargarTabla).
    private static readonly Color ColorFilaPar = Color.White;
    private static readonly Color ColorFilaImpar = ColorTranslator.FromHtml("#F4F9FE");

    /// <summary>
    /// Holds the full inventory as last read and is never filtered itself; the filter is applied
    /// only while rows are built. It is always replaced as a whole list, never edited in place.
    /// </summary>
    private List<Producto> _datos = new();
    /// <summary>
    /// Last filter given to CargarTabla. A call with null reuses it, so timer refreshes and reloads
    /// keep the current search; an empty string means show everything.
    /// </summary>
    private string _filtroActivo = "";
    /// <summary>
    /// Set from outside this class. When it is null or disposed, F5 does nothing and closing the
    /// window really closes it.
    /// </summary>
    public VentanaCarrito? Carrito;
    /// <summary>
    /// A counter rather than a flag, so overlapping pauses (the low-stock window open plus a delete
    /// confirmation) each need their own resume; Pausar never lets it drop below 0.
    /// </summary>
    private int _pausas;
    /// <summary>
    /// The single open low-stock window, or null; its FormClosed handler resets it.
    /// </summary>
    private VentanaPendientes? _pendientes;

    public VentanaInventario()
    {
        Text = $"ZalraFen - Inventario";
        if (Escala.Icono is { } icono) Icon = icono;
        BackColor = Colores.Fondo;
        Font = Escala.Letra(11f);
        KeyPreview = true;

        // This scaled 1024×768 is only the restore size, because the window opens maximized.
        Size = new Size(Escala.E(this, 1024), Escala.E(this, 768));
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;

        // The title bar is painted once the window handle exists, since painting before then has
        // no window to draw on.
        HandleCreated += (_, _) => BarraTitulo.Pintar(this, Colores.Morado, Color.White);

        _cabecera = Diseno.Encabezado(this,
            "Administra tus productos, precios y existencias en un solo lugar.");

        Panel pie = Diseno.Pie(this,
        [
            ("↑ ↓", "Navegar"),
            ("Enter", "Buscar"),
            ("Supr", "Eliminar"),
            ("F4", "Stock bajo"),
        ]);

        TableLayoutPanel principal = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Colores.Fondo,
            Margin = Padding.Empty,
            Padding = new Padding(Escala.E(this, 8), 0, Escala.E(this, 8), 0)
        };
        principal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 81f));
        principal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 19f));
        principal.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        // Lienzo del inventario: tarjeta blanca redondeada alrededor de la toolbar y la tabla (igual que en el carrito).
        _contenido = new()
        {
            Dock = DockStyle.Fill,
            Relleno = Color.White,
            Radio = 14,
            Sombra = 6,
            Margin = Padding.Empty
        };
        _contenido.Interior(10);

        Panel buscador = new() { Dock = DockStyle.Top, Height = Escala.E(this, 70), BackColor = Color.White };
        _buscar = new CampoBusqueda("Código o nombre del producto");
        BotonIcono btnBuscar = new("Buscar", ColorTranslator.FromHtml("#047F63"), ColorTranslator.FromHtml("#036A52"), Iconos.Lupa, 13f);
        btnBuscar.Click += (_, _) => BuscarProducto();
        _btnPendientes = new BotonIcono("Stock Bajo", ColorTranslator.FromHtml("#F46F03"), ColorTranslator.FromHtml("#D85F00"), Iconos.CajaContorno);
        _btnPendientes.Click += (_, _) => AbrirPendientes();
        buscador.Controls.AddRange(new Control[] { _buscar, btnBuscar, _btnPendientes });
        // Lays out the bar from the right. The low-stock button is anchored to the right edge, and
        // the field takes at most 59% of the width while leaving room for gaps and the 160-wide
        // search button. If Escala.E leaves values unchanged and the width is 1000, the low-stock
        // button sits at x=800, campoMax = min(590, 800−30−160−14−4 = 592) = 590, and the search
        // button spans 608–768.
        void ColocarBuscador()
        {
            int w = buscador.Width;
            int hBoton = Escala.E(this, 64);
            int yBarra = (buscador.Height - hBoton) / 2;
            int anchoPendientes = Math.Max(Escala.E(this, 196), _btnPendientes.AnchoNecesario());
            int anchoBuscar = Escala.E(this, 160);
            _btnPendientes.SetBounds(w - Escala.E(this, 4) - anchoPendientes, yBarra, anchoPendientes, hBoton);
            int campoMax = Math.Min(w * 59 / 100, _btnPendientes.Left - Escala.E(this, 30) - anchoBuscar - Escala.E(this, 14) - Escala.E(this, 4));
            _buscar.SetBounds(Escala.E(this, 4), yBarra, Math.Max(Escala.E(this, 160), campoMax), hBoton);
            btnBuscar.SetBounds(_buscar.Right + Escala.E(this, 14), yBarra, anchoBuscar, hBoton);
        }
        buscador.Resize += (_, _) => ColocarBuscador();
        // The low-stock button's text grows when a count is added, so its needed width can change
        // and the bar is laid out again.
        _btnPendientes.TextChanged += (_, _) => ColocarBuscador();

        _tabla = CrearTabla();

        // Separación entre la barra de búsqueda y la tabla.
        _contenido.Controls.Add(_tabla);
        _contenido.Controls.Add(new Panel { Dock = DockStyle.Top, Height = Escala.E(this, 16), BackColor = Color.White });
        _contenido.Controls.Add(buscador);

        // ---- Columna lateral de acciones: las 5 tarjetas repartidas en el alto de la columna.
        TableLayoutPanel acciones = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            BackColor = Colores.Fondo,
            Margin = Padding.Empty
        };
        acciones.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        (string, string, Action<Graphics, RectangleF, Color>, string, string, Action)[] botones =
        {
            ("Agregar\nProducto", "F1",  Iconos.CajaAgregar,   "#22A0DE", "#DEEEFD", AgregarProducto),
            ("Editar\nProducto",  "F2",  Iconos.HojaLapiz,     "#0E1F4A", "#EEE3FD", EditarSeleccionado),
            ("Agregar\nExistencia","F3", Iconos.Existencia,    "#F2962C", "#D8F7EA", AgregarExistencia),
            ("Eliminar\nProducto", "Supr", Iconos.BasuraLlena,  "#FA7300", "#FFEBD8", EliminarSeleccionado),
            ("Carrito de\nVentas", "F5", Iconos.Carrito,       "#0A5ABC", "#DCEDFE", AbrirCarrito)
        };
        // Each card gets an equal percent share of the column's height (100/5 = 20%) and goes in
        // row i.
        for (int i = 0; i < botones.Length; i++)
        {
            (string titulo, string atajo, Action<Graphics, RectangleF, Color> iconoAccion, string colorIcono, string colorFondo, Action accion) = botones[i];
            acciones.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / botones.Length));
            acciones.Controls.Add(new TarjetaAccion(titulo, atajo, iconoAccion, ColorTranslator.FromHtml(colorIcono), ColorTranslator.FromHtml(colorFondo), accion) { Dock = DockStyle.Fill }, 0, i);
        }

        principal.Controls.Add(_contenido, 0, 0);
        principal.Controls.Add(acciones, 1, 0);

        Diseno.Armar(this, principal, _cabecera, pie);

        // Keys typed in the search box. Enter searches and Escape clears the filter, both with
        // SuppressKeyPress so no character or beep follows. The arrows move the grid selection
        // without leaving the box. Delete only deletes when a row is selected; otherwise it edits
        // the text as usual.
        _buscar.Caja.KeyDown += (_, e) =>
        {
            switch (e.KeyCode)
            {
                case Keys.Enter:
                    BuscarProducto();
                    e.SuppressKeyPress = true;
                    break;
                case Keys.Escape:
                    MostrarTodos();
                    e.SuppressKeyPress = true;
                    break;
                case Keys.Down:
                    MoverSeleccion(+1);
                    e.Handled = true;
                    break;
                case Keys.Up:
                    MoverSeleccion(-1);
                    e.Handled = true;
                    break;
                case Keys.Delete:
                    if (_tabla.SelectedRows.Count > 0)
                    {
                        EliminarSeleccionado();
                        e.Handled = true;
                    }
                    break;
            }
        };

        _tabla.CellDoubleClick += (_, e) =>
        {
            // A double-click on the header gives RowIndex −1, which is ignored.
            if (e.RowIndex >= 0)
                EditarSeleccionado();
        };

        _refresco.Tick += (_, _) => RefrescarSiCambio();

        // The first load happens when the window is shown, not in the constructor, and the timer
        // starts only after it.
        Shown += (_, _) =>
        {
            CargarDatos();
            _refresco.Start();
            EnfocarBuscador();
        };

        FormClosed += (_, _) => _refresco.Dispose();
    }

    /// <summary>
    /// Catches keys before the focused control sees them, so F1–F5 work from anywhere. Delete is
    /// skipped while the search box has focus, so that there it deletes text and the box's own
    /// KeyDown decides instead.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.F1:
                AgregarProducto();
                return true;
            case Keys.F2:
                EditarSeleccionado();
                return true;
            case Keys.F3:
                AgregarExistencia();
                return true;
            case Keys.F4:
                AbrirPendientes();
                return true;
            case Keys.F5:
                AbrirCarrito();
                return true;
            case Keys.Delete when !_buscar.Caja.Focused && _tabla.SelectedRows.Count > 0:
                EliminarSeleccionado();
                return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    public Rectangle? LetreroEnPantalla()
        => Diseno.ZonaAvisos(_cabecera, _contenido);

    /// <summary>
    /// Trae a primer plano la pantalla del carrito.
    /// </summary>
    private void AbrirCarrito()
    {
        // When minimized, the cart is restored maximized, unlike the low-stock window, which goes
        // back to Normal.
        if (Carrito == null || Carrito.IsDisposed) return;
        Carrito.Show();
        if (Carrito.WindowState == FormWindowState.Minimized)
            Carrito.WindowState = FormWindowState.Maximized;
        Carrito.EnfocarSku();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only closes started by the user are turned into hiding and switching to the cart; other
        // close reasons go through to the base class. Hiding keeps this instance and its data so
        // it can be shown again.
        if (e.CloseReason == CloseReason.UserClosing && Carrito != null && !Carrito.IsDisposed)
        {
            e.Cancel = true;
            Hide();
            AbrirCarrito();
            return;
        }
        base.OnFormClosing(e);
    }

    public void RecargarDatos() => CargarDatos();

    /// <summary>Lista actual de productos.</summary>
    public IReadOnlyList<Producto> Datos => _datos;

    /// <summary>Vuelve a dibujar la tabla de productos desde la lista ya cargada.</summary>
    public void RecargarTabla() => CargarTabla();

    /// <summary>Suspende o reanuda el refresco automático.</summary>
    public void Pausar(bool pausar) => _pausas = Math.Max(0, _pausas + (pausar ? 1 : -1));

    /// <summary>Recarga el inventario y los pendientes tras un cambio de precios/existencias (venta, surtido o desde la propia ventana de pendientes).</summary>
    public void DespuesDeCambiar(string? skuSurtido = null)
    {
        // The inventory is reloaded before the cart and the low-stock window are told about the
        // change.
        CargarDatos();
        Carrito?.ActualizarDesdePrincipal();
        // The field is read once, so the disposed check and the call use the same instance even if
        // the FormClosed handler clears the field.
        VentanaPendientes? pendientes = _pendientes;
        if (pendientes != null && !pendientes.IsDisposed)
            pendientes.CargarPendientes(skuSurtido);
    }

    /// <summary>Productos con stock bajo, del más agotado al menos.</summary>
    public List<(Producto Producto, double Cantidad)> ProductosConStockBajo()
    {
        // The threshold is inclusive, and each quantity is first converted with its unit. With
        // threshold 5, quantities 0 and 3 are listed with 0 first, and 6 is left out. Ties are
        // ordered by the alphabetical key with an ordinal comparison.
        int umbral = BaseDatos.UmbralStockBajo();
        return _datos.Select(p => (Producto: p, Cantidad: Unidades.CantidadANumero(p.Existencia, p.Unidad)))
                     .Where(par => par.Cantidad <= umbral)
                     .OrderBy(par => par.Cantidad).ThenBy(par => BaseDatos.ClaveOrdenAlfabetico(par.Producto.Nombre), StringComparer.Ordinal)
                     .ToList();
    }

    private Producto? ProductoSeleccionado()
    {
        if (_tabla.SelectedRows.Count == 0)
            return null;

        // Matches the trimmed text of grid column 0 against trimmed Ids. It returns null when the
        // grid still shows a row that the current _datos no longer has.
        string id = (_tabla.SelectedRows[0].Cells[0].Value?.ToString() ?? "").Trim();
        return _datos.FirstOrDefault(p => p.Id.Trim() == id);
    }

    private void AgregarProducto() => VentanaProducto.Mostrar(this, null);

    private void EditarSeleccionado()
    {
        if (_tabla.SelectedRows.Count == 0)
        {
            Aviso.Advertencia(this, "Por favor, selecciona un producto para editar.");
            return;
        }

        Producto? seleccionado = ProductoSeleccionado();
        if (seleccionado == null)
        {
            Aviso.Error(this, $"No se encontraron datos del producto con Sku {_tabla.SelectedRows[0].Cells[0].Value}.");
            return;
        }

        VentanaProducto.Mostrar(this, seleccionado);
    }

    private void AgregarExistencia() => VentanaExistencia.Mostrar(this);

    /// <summary>Abre la ventana que administra los modelos con stock bajo (solo una instancia a la vez).</summary>
    private void AbrirPendientes()
    {
        // Only one instance is allowed: an open one is restored and brought to the front instead
        // of creating a second.
        if (_pendientes != null && !_pendientes.IsDisposed)
        {
            if (_pendientes.WindowState == FormWindowState.Minimized)
                _pendientes.WindowState = FormWindowState.Normal;
            _pendientes.Activate();
            return;
        }

        _pendientes = new VentanaPendientes(this);
        Pausar(true);                                             // surtir en pendientes desde el lector no debe recargar también esta tabla detrás
        // Closing undoes this pause, clears the field so the next F4 creates a new window, and
        // puts focus back in the search box.
        _pendientes.FormClosed += (_, _) =>
        {
            Pausar(false);
            _pendientes = null;
            EnfocarBuscador();
        };
        _pendientes.Show(this);
    }

    private void EliminarSeleccionado()
    {
        if (_tabla.SelectedRows.Count == 0)
        {
            Aviso.Advertencia(this, "Por favor, selecciona un producto para eliminar.");
            return;
        }

        DataGridViewRow fila = _tabla.SelectedRows[0];
        string sku = (fila.Cells[0].Value?.ToString() ?? "").Trim();                                       // Sku: identificador de la fila en la base

        // Column 1 (the name) labels the confirmation, and the sku is used when the name is blank.
        string etiquetaProducto = (fila.Cells[1].Value?.ToString() ?? "").Trim();
        if (etiquetaProducto.Length == 0)
            etiquetaProducto = sku;

        Pausar(true);                                                  // mientras se confirma, el refresco automático no debe recargar la tabla de detrás
        // The finally undoes the pause on every exit: cancel, database error, sku not found or
        // success.
        try
        {
            // The confirmation also gets InventarioBD.CodigoEliminar() and a prompt asking for the
            // deletion code; a false result leaves the inventory untouched.
            if (!Confirmacion.Mostrar(this, "PRODUCTO A ELIMINAR", etiquetaProducto, "¿Eliminar este producto del inventario?\nEsta acción no se puede deshacer.",
                    "Sí, eliminar", "Confirmar Eliminación", true, false, false, InventarioBD.CodigoEliminar(),
                    "Introduce el código para eliminar el producto:", "Cancelar", Colores.GrisVentana))
                return;

            bool eliminado;
            try
            {
                // An exception is shown as a database error. A false result means no row matched
                // the sku.
                eliminado = InventarioBD.EliminarProducto(sku);
            }
            catch (Exception ex)
            {
                Aviso.Error(this, "Error al eliminar el producto: " + ex.Message, "Error de Base de Datos");
                return;
            }

            if (!eliminado)
            {
                Aviso.Error(this, $"No se encontró producto con Sku/ID {sku}.");
                return;
            }

            // Runs while still paused, so the grid is reloaded here on purpose rather than by the
            // timer.
            DespuesDeCambiar();
        }
        finally
        {
            Pausar(false);
        }
    }

    /// <summary>Lista completa del inventario en el ticket/hoja, ordenada alfabéticamente por nombre.</summary>
    public void ImprimirInventarioCompleto()
    {
        if (_datos.Count == 0)
        {
            Sonidos.Atencion();
            Aviso.Advertencia(this, "No hay productos en el inventario.", "Nada que imprimir");
            return;
        }

        // Sorts a copy, so the order of _datos and of the grid stays as it is.
        List<Producto> laLista = _datos.OrderBy(p => BaseDatos.ClaveOrdenAlfabetico(p.Nombre), StringComparer.Ordinal).ToList();
        if (!Confirmacion.Mostrar(this, "PRODUCTOS A IMPRIMIR", laLista.Count.ToString(CultureInfo.InvariantCulture), "Se va a imprimir la lista completa del inventario.", textoAceptar: "Sí, imprimir", titulo: "Imprimir Inventario"))
            return;

        Dictionary<string, string> ajustes = BaseDatos.CargarConfiguracion();
        Ticket.Reporte ticket = Ticket.IniciarReporte(ajustes, "INVENTARIO");
        // The article column is the ticket width minus the 8-character EXIST column, never under
        // 8; a width of 32 gives 24 + 8.
        int anchoArticulo = Math.Max(8, ticket.Ancho - 8);
        ticket.NegritaOn();                                       // cabecera en negrita, para que resalte sobre el resto de la lista
        ticket.Txt("ARTICULO".PadRight(anchoArticulo) + "EXIST".PadLeft(8));
        ticket.NegritaOff();
        double totalPiezas = 0;
        foreach (Producto p in laLista)
        {
            string nombre = p.Nombre.Trim().Length > 0 ? p.Nombre.Trim() : p.Id;
            string unidad = Unidades.Normalizar(p.Unidad);
            double cantidad = Unidades.CantidadANumero(p.Existencia, unidad);
            // Products sold by weight count as one piece each, whatever their kilos: 3 pieces plus
            // a 2.5 kg item give a total of 4.
            totalPiezas += Unidades.SeVendePorPeso(unidad) ? 1 : cantidad;
            // Long names are cut to width−1 and a dot is added, so every line stays exactly the
            // column width: a 30-character name in 24 columns becomes 23 characters plus ".".
            string articulo = nombre.Length > anchoArticulo ? nombre[..(anchoArticulo - 1)] + "." : nombre.PadRight(anchoArticulo);
            ticket.Txt(articulo + Unidades.FormatearCantidad(cantidad, unidad).PadLeft(8));
        }

        ticket.Txt(new string('-', ticket.Ancho));
        ticket.Txt($"Productos: {laLista.Count}");
        ticket.NegritaOn();
        ticket.Txt("Total de piezas: " + (totalPiezas + 0).ToString("0", CultureInfo.InvariantCulture));  // +0 quita el -0
        ticket.NegritaOff();
        // The printer name comes from the "impresora" setting; the result reports success or an
        // error text to show.
        var (ok, error) = Impresoras.Enviar(ticket.Terminar(), ajustes.GetValueOrDefault("impresora"), "Inventario");
        if (ok) Aviso.Info(this, "Inventario enviado a la impresora.", "Impresión");
        else { Sonidos.Atencion(); Aviso.Advertencia(this, "No se pudo imprimir el inventario:\n" + error, "Impresión"); }
    }

    private DataGridView CrearTabla()
    {
        // Columns are not sortable, so rows stay in _datos order and the stripes stay in sequence.
        // FillWeight sets each column's share of the free width, and the minimum is scaled.
        DataGridViewTextBoxColumn Col(string nombre, string titulo, float peso, int minimo, DataGridViewContentAlignment alineacion)
        {
            DataGridViewTextBoxColumn col = new() { Name = nombre, HeaderText = titulo, SortMode = DataGridViewColumnSortMode.NotSortable, FillWeight = peso, MinimumWidth = Escala.E(this, minimo) };
            col.DefaultCellStyle.Alignment = alineacion;
            return col;
        }

        TablaDiseno tabla = new()
        {
            Dock = DockStyle.Fill,
            ColorEncabezado = ColorTranslator.FromHtml("#1F3558"),
            RayaEncabezado = ColorTranslator.FromHtml("#3A5070"),
            RowTemplate = { Height = Escala.E(this, 40) },
            DefaultCellStyle =
            {
                Font = Escala.Letra(12.5f),
                ForeColor = Colores.Tinta,                            // fuente oscura en la tabla (hace juego con el encabezado azul marino)
                BackColor = ColorFilaPar,
                SelectionBackColor = ColorTranslator.FromHtml("#DCEBFD"),   // fila seleccionada: un celeste suave para no chocar con el de la fila con stock bajo
                SelectionForeColor = Colores.Tinta,
                Padding = new Padding(Escala.E(this, 20), 0, Escala.E(this, 20), 0)
            }
        };

        // The code column must stay first: selection, editing, deletion and the redraw all read
        // the sku from cell 0, and the name from cell 1.
        DataGridViewTextBoxColumn colCodigo = Col("ID", "Cod de barras", 205f, 150, DataGridViewContentAlignment.MiddleCenter);
        colCodigo.DefaultCellStyle.Padding = new Padding(Escala.E(this, 4), 0, Escala.E(this, 4), 0);   // el código puede ser largo: menos aire a los lados para que quepa
        tabla.Columns.Add(colCodigo);
        tabla.Columns.Add(Col("Nombre",      "Nombre", 309f, 120, DataGridViewContentAlignment.MiddleLeft));
        tabla.Columns.Add(Col("Descripción", "Descripción", 447f, 120, DataGridViewContentAlignment.MiddleLeft));
        tabla.Columns.Add(Col("Existencia",  "Existencia", 159f, 90, DataGridViewContentAlignment.MiddleCenter));
        DataGridViewTextBoxColumn colPrecio = Col("Precio", "$ Precio", 159f, 90, DataGridViewContentAlignment.MiddleRight);
        colPrecio.DefaultCellStyle.Padding = new Padding(0, 0, Escala.E(this, 36), 0);   // separa el precio del borde derecho
        tabla.Columns.Add(colPrecio);

        return tabla;
    }

    /// <summary>
    /// On a load failure the message is shown and the list is emptied, so the grid shows no stale
    /// rows.
    /// </summary>
    private void CargarDatos()
    {
        try
        {
            _datos = BaseDatos.CargarInventario();
        }
        catch (Exception ex)
        {
            Aviso.Error(this, BaseDatos.AvisoDeBase(ex), "Base de datos");
            _datos = new List<Producto>();
        }
        CargarTabla();
    }

    private void CargarTabla(string? filtro = null)
    {
        // Null keeps the active filter; any other value, "" included, replaces it.
        if (filtro == null) filtro = _filtroActivo; else _filtroActivo = filtro;
        // Remembers the selected sku before the rows are cleared, so a redraw (for example from
        // the timer) keeps the same product selected.
        string? skuSeleccionado = _tabla.SelectedRows.Count > 0 ? _tabla.SelectedRows[0].Cells[0].Value?.ToString() : null;
        int umbralBajo = BaseDatos.UmbralStockBajo();
        // Matching is a case-insensitive substring search on the Id and the name only, not the
        // description: "ab" matches "XAB1".
        string filtroNormalizado = (filtro ?? "").ToLowerInvariant();
        CultureInfo formatoPrecio = CultureInfo.GetCultureInfo("en-US");   // coma de miles y punto decimal

        // SuspendLayout and ResumeLayout wrap the rebuild so layout is recalculated once, not
        // after each added row.
        _tabla.SuspendLayout();
        _tabla.Rows.Clear();

        int indiceFila = 0;
        int? indiceFilaSeleccionada = null;
        foreach (Producto p in _datos)
        {
            string id = p.Id.Trim();
            string nombre = p.Nombre.Trim();
            string descripcion = p.Descripcion.Trim();
            if (filtroNormalizado.Length <= 0 || id.ToLowerInvariant().Contains(filtroNormalizado) || nombre.ToLowerInvariant().Contains(filtroNormalizado))
            {
                // Existencia pre-formateada como en el carrito.
                string unidadProducto = p.Unidad;
                string textoCantidad = Unidades.FormatearCantidad(p.Existencia, unidadProducto);
                // Products sold by weight get a " kg" suffix; other units show only the number.
                if (Unidades.SeVendePorPeso(unidadProducto)) textoCantidad += " kg";
                string textoPrecio = "$" + p.Precio.ToString("N2", formatoPrecio);   // ⇒ "$3,598.73"
                int fila = _tabla.Rows.Add(id, nombre, descripcion, textoCantidad, textoPrecio);
                // Fondo por fila: rayas alternas y aviso de stock bajo.
                _tabla.Rows[fila].DefaultCellStyle.BackColor = p.Existencia <= umbralBajo ? Colores.StockBajo
                    : (indiceFila % 2 == 0 ? ColorFilaPar : ColorFilaImpar);
                if (skuSeleccionado != null && id == skuSeleccionado)
                    indiceFilaSeleccionada = fila;
                // Counts only the rows shown, so the stripes alternate among filtered rows. The
                // stock-low color, which uses an inclusive threshold, replaces the stripe.
                indiceFila++;
            }
        }

        // Leaves only the remembered row selected; if it was filtered out or deleted, nothing
        // stays selected. Setting CurrentCell also scrolls the row into view.
        _tabla.ClearSelection();
        if (indiceFilaSeleccionada.HasValue)
        {
            int fila = indiceFilaSeleccionada.Value;
            _tabla.Rows[fila].Selected = true;
            _tabla.CurrentCell = _tabla.Rows[fila].Cells[0];
        }

        _tabla.ResumeLayout();
        ActualizarBotonPendientes();
    }

    private void ActualizarBotonPendientes()
    {
        int umbral = BaseDatos.UmbralStockBajo();
        // Counts over the whole _datos, not the filtered rows, so the button shows the full
        // low-stock total during a search.
        int pendientes = _datos.Count(p => p.Existencia <= umbral);
        _btnPendientes.Text = pendientes > 0 ? $"Stock Bajo ({pendientes})" : "Stock Bajo";
    }

    private void BuscarProducto()
    {
        string texto = _buscar.Caja.Text;
        // Un QR leído por error por el lector de código de barras no es un código de producto: se avisa aquí también.
        if (texto.Length > 0 && Codigos.PareceQr(texto))
        {
            Sonidos.Error();
            Aviso.Advertencia(this, "El código escaneado parece ser un código QR, no un código de barras de producto (puede que el lector haya leído por error un QR cercano). Vuelve a escanear el código de barras.", "Código no reconocido");
            _buscar.Caja.Clear();
            _buscar.Caja.Focus();
            return;
        }

        // The filter stays active in _filtroActivo even though the box is cleared afterwards. An
        // empty Enter or Escape brings back every row.
        CargarTabla(texto);

        if (texto.Length > 0 && _tabla.Rows.Count > 0)
        {
            // The first match is selected so that F2 or Delete right after a search acts on it.
            _tabla.ClearSelection();
            _tabla.Rows[0].Selected = true;
            _tabla.CurrentCell = _tabla.Rows[0].Cells[0];
        }
        else
        {
            _tabla.ClearSelection();
        }

        _buscar.Caja.Clear();
        _buscar.Caja.Focus();
    }

    private void MostrarTodos()
    {
        _buscar.Caja.Clear();
        CargarTabla("");
        _tabla.ClearSelection();
        _buscar.Caja.Focus();
    }

    private void MoverSeleccion(int delta)
    {
        int total = _tabla.Rows.Count;
        if (total == 0)
            return;

        // With nothing selected, Down goes to the first row and Up to the last. Otherwise the
        // index is clamped without wrapping: with 10 rows and row 9 selected, Down stays on 9.
        int indice = _tabla.SelectedRows.Count == 0 ? (delta > 0 ? 0 : total - 1) : Math.Clamp(_tabla.SelectedRows[0].Index + delta, 0, total - 1);

        _tabla.ClearSelection();
        _tabla.Rows[indice].Selected = true;
        _tabla.CurrentCell = _tabla.Rows[indice].Cells[0];
    }

    public void EnfocarBuscador()
    {
        _buscar.Caja.Focus();
        // Selecting all the text lets the next scan or typing replace it.
        _buscar.Caja.SelectAll();
    }

    /// <summary>
    /// Si el inventario cambió en la base, refresca la tabla; no la
    /// recarga cuando no hay diferencia (así no se mueve lo que el encargado esté usando).
    /// </summary>
    private void RefrescarSiCambio()
    {
        // Skipped while paused, while hidden (for example after closing to the cart) or while
        // minimized.
        if (_pausas > 0 || !Visible || WindowState == FormWindowState.Minimized)
            return;

        // Errors from the database are ignored here; the next tick simply tries again.
        try
        {
            List<Producto> nuevo = BaseDatos.CargarInventario();
            // The comparison is by position: a different count or any item that differs at the
            // same index counts as a change, so a reordered list also redraws. CargarTabla keeps
            // the filter and the selection.
            if (nuevo.Count != _datos.Count || nuevo.Where((p, i) => !p.MismosDatos(_datos[i])).Any())
            {
                _datos = nuevo;
                CargarTabla();
            }
        }
        catch (Exception)
        {
        }
    }
}
