using System.Drawing.Drawing2D;
using System.Globalization;

namespace ZalraFen;

/// <summary>
/// La ventana principal: el carrito de ventas. Aquí se agregan los productos con el lector, se
/// cobra, y desde aquí se abren las demás pantallas.
/// </summary>
internal class VentanaCarrito : Form, IConLetrero
{
    private readonly Panel _cabecera;
    private readonly PanelRedondo _contenido;
    private readonly CampoBusqueda _sku;
    private readonly TablaCarrito _tabla;
    private readonly PanelRedondo _recuadroTotal;
    private readonly Label _total;
    private readonly Label _descuento;
    private readonly VisorFotos _visor;
    private readonly Label _estadoRespaldo;
    private readonly System.Windows.Forms.Timer _rotarFotos = new() { Interval = 6000 };
    /// <summary>Las teclas de las tarjetas y F6.</summary>
    private readonly Dictionary<Keys, Action> _atajos = new();

    private Dictionary<string, ProductoVenta> _productos = new();
    /// <summary>Los renglones de la venta, por código, en el orden en que se agregaron.</summary>
    private readonly OrderedDictionary<string, RenglonCarrito> _carrito = new();
    private readonly List<Image> _fotos = new();
    private Image? _fotoEnPantalla;
    private int _indiceFoto;

    public VentanaInventario? Inventario;

    /// <summary>El descuento como lo escribió el cajero: "10%" o un monto.</summary>
    public string DescuentoEntrada { get; set; } = "";

    /// <summary>Total bruto del carrito: la suma de los importes ya redondeados de cada renglón.</summary>
    public double TotalVenta =>
        PyMath.Round(PyMath.Suma(_carrito.Values.Select(r => Dinero.RedondearImporte(r.Precio * r.Cantidad))), 2);

    public bool HayCarrito => _carrito.Count > 0;

    public VentanaCarrito()
    {
        Text = "ZalraFen - Carrito de Ventas";
        if (Escala.Icono is { } iconoVentana) Icon = iconoVentana;
        BackColor = Colores.Fondo;
        Font = Escala.Letra(11f);
        KeyPreview = true;
        Size = new Size(Escala.E(this, 1024), Escala.E(this, 768));
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        HandleCreated += (_, _) => BarraTitulo.Pintar(this, Colores.Morado, Color.White);

        _cabecera = Diseno.Encabezado(this, "Escanea los productos y cobra la venta.");
        _estadoRespaldo = new Label
        {
            AutoSize = true, Font = Escala.Letra(10), BackColor = Colores.FondoClaro, UseMnemonic = false,
        };
        Panel pie = Diseno.Pie(this,
        [
            ("Enter", "Agregar"),
            ("Esc", "Limpiar"),
            ("F6", "Imprimir inventario"),
        ], _estadoRespaldo);

        TableLayoutPanel principal = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Colores.Fondo, Margin = Padding.Empty,
            Padding = new Padding(Escala.E(this, 8), 0, Escala.E(this, 8), 0),
        };
        principal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 81f));
        principal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 19f));
        principal.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        // Tarjeta blanca redondeada con el buscador, el total y la tabla (igual que en el inventario).
        _contenido = new() { Dock = DockStyle.Fill, Relleno = Color.White, Radio = 14, Sombra = 6, Margin = Padding.Empty };
        _contenido.Interior(10);

        Panel buscador = new() { Dock = DockStyle.Top, Height = Escala.E(this, 76), BackColor = Color.White };
        _sku = new CampoBusqueda("Código o nombre del producto");
        _recuadroTotal = new PanelRedondo { Relleno = Colores.FondoTotal, Radio = 12, Borde = 1, ColorBorde = Colores.VerdeTotal };
        _total = new Label
        {
            Font = Escala.Letra(24, FontStyle.Bold), ForeColor = Colores.VerdeTotal, AutoSize = false,
            TextAlign = ContentAlignment.MiddleRight, UseMnemonic = false, Dock = DockStyle.Fill,
        };
        _descuento = new Label
        {
            Font = Escala.Letra(10, FontStyle.Bold), ForeColor = Colores.TintaSuave, AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false, Dock = DockStyle.Left,
            Width = Escala.E(this, 150),
        };
        _recuadroTotal.Padding = new Padding(Escala.E(this, 14), 0, Escala.E(this, 14), 0);
        _recuadroTotal.Controls.AddRange([_total, _descuento]);
        buscador.Controls.AddRange([_sku, _recuadroTotal]);
        buscador.Resize += (_, _) =>
        {
            int alto = Escala.E(this, 64), y = (buscador.Height - alto) / 2;
            int anchoTotal = Math.Max(Escala.E(this, 300), buscador.Width * 36 / 100);
            _recuadroTotal.SetBounds(buscador.Width - Escala.E(this, 4) - anchoTotal, y, anchoTotal, alto);
            _sku.SetBounds(Escala.E(this, 4), y, Math.Max(Escala.E(this, 160), _recuadroTotal.Left - Escala.E(this, 22)), alto);
        };

        Panel tip = new() { Dock = DockStyle.Top, Height = Escala.E(this, 58), BackColor = Color.White };
        TipBusqueda consejo = new() { Dock = DockStyle.Fill };
        tip.Padding = new Padding(Escala.E(this, 4), Escala.E(this, 4), Escala.E(this, 4), Escala.E(this, 4));
        tip.Controls.Add(consejo);

        _tabla = new TablaCarrito { Dock = DockStyle.Fill };
        // El cambio corre cuando la tabla terminó con el clic: rehacerla antes quita el renglón
        // que la tabla todavía lee por su índice.
        _tabla.Boton += (fila, parte) => BeginInvoke(() => CambiarRenglon(fila, parte));

        // Con Dock Top lo último que se agrega queda más arriba: buscador, consejo, aire y tabla.
        _contenido.Controls.Add(_tabla);
        _contenido.Controls.Add(new Panel { Dock = DockStyle.Top, Height = Escala.E(this, 12), BackColor = Color.White });
        _contenido.Controls.Add(tip);
        _contenido.Controls.Add(buscador);

        // ---- Columna lateral: las fotos de publicidad y las tarjetas de las demás pantallas.
        (string, Keys, Action<Graphics, RectangleF, Color>, string, string, Action)[] botones =
        {
            ("Cobrar", Keys.F1, Iconos.Bolsa, "#07704F", "#EAFBF3", Cobrar),
            ("Historial de\nVentas", Keys.F2, Iconos.Recibo, "#0A5ABC", "#DCEDFE", AbrirHistorial),
            ("Corte de\nCaja", Keys.F3, Iconos.Documento, "#F2962C", "#FFF1DE", () => VentanaCorte.Mostrar(this)),
            ("Checador de\nPrecios", Keys.F4, Iconos.ChecadorPrecios, "#7124A2", "#EEE3FD", () => Checador.Mostrar(this)),
            ("Inventario", Keys.F5, Iconos.Inventario, "#22A0DE", "#DEEEFD", AbrirInventario),
            ("Configuración", Keys.F12, (g, r, c) => Iconos.Engrane(g, r, c, false), "#45597E", "#E8EEF5",
                () => AbrirConfiguracion("punto")),
        };
        TableLayoutPanel acciones = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = botones.Length + 1, BackColor = Colores.Fondo,
            Margin = Padding.Empty,
        };
        acciones.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        _visor = new VisorFotos { Dock = DockStyle.Fill, Margin = new Padding(Escala.E(this, 6)) };
        acciones.RowStyles.Add(new RowStyle(SizeType.Percent, 28f));
        acciones.Controls.Add(_visor, 0, 0);
        for (int i = 0; i < botones.Length; i++)
        {
            var (titulo, tecla, icono, colorIcono, colorFondo, accion) = botones[i];
            _atajos[tecla] = accion;
            acciones.RowStyles.Add(new RowStyle(SizeType.Percent, 72f / botones.Length));
            acciones.Controls.Add(new TarjetaAccion(titulo, tecla.ToString(), icono, ColorTranslator.FromHtml(colorIcono),
                ColorTranslator.FromHtml(colorFondo), () => Atajo(tecla)) { Dock = DockStyle.Fill }, 0, i + 1);
        }
        _atajos[Keys.F6] = () =>
        {
            // El inventario carga su lista al mostrarse: se lee antes por si nunca se abrió.
            Inventario?.RecargarDatos();
            Inventario?.ImprimirInventarioCompleto();
        };

        principal.Controls.Add(_contenido, 0, 0);
        principal.Controls.Add(acciones, 1, 0);
        Diseno.Armar(this, principal, _cabecera, pie);

        _sku.Caja.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                AgregarDesdeCaja();
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                _sku.Caja.Clear();
            }
        };

        _visor.Resize += (_, _) => MostrarFoto();
        _rotarFotos.Tick += (_, _) =>
        {
            if (_fotos.Count == 0) return;
            _indiceFoto = (_indiceFoto + 1) % _fotos.Count;
            MostrarFoto();
        };
        Respaldo.RegistrarObservador(this, PintarEstadoRespaldo);

        ActualizarDesdePrincipal();
        PintarRecuadroTotal(TotalVenta);
        Shown += (_, _) =>
        {
            RecargarFotos();
            _rotarFotos.Start();
            PintarEstadoRespaldo();
            EnfocarSku();
        };
        FormClosed += (_, _) =>
        {
            _rotarFotos.Dispose();
            // Después de restaurar un respaldo no se copia la base recién restaurada encima.
            if (!Respaldo.Restaurado) Respaldo.RespaldarAlCerrar();
        };
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) =>
        Atajo(keyData) || base.ProcessCmdKey(ref msg, keyData);

    private bool Atajo(Keys tecla)
    {
        if (!_atajos.TryGetValue(tecla, out var accion)) return false;
        accion();
        // Al volver de una pantalla el foco regresa al código, salvo que se haya ido al inventario.
        if (ActiveForm != Inventario) EnfocarSku();
        return true;
    }

    public Rectangle? LetreroEnPantalla() => Diseno.ZonaAvisos(_cabecera, _contenido);

    public void EnfocarSku()
    {
        _sku.Caja.Focus();
        _sku.Caja.SelectAll();
    }

    public void AbrirConfiguracion(string seccion) => VentanaConfiguracion.Mostrar(this, seccion);

    private void AbrirHistorial()
    {
        using var historial = new VentanaHistorial(this);
        historial.ShowDialog(this);
    }

    private void AbrirInventario()
    {
        if (Inventario == null || Inventario.IsDisposed) return;
        Inventario.Show();
        if (Inventario.WindowState == FormWindowState.Minimized) Inventario.WindowState = FormWindowState.Maximized;
        Inventario.Activate();
        Inventario.EnfocarBuscador();
    }

    /// <summary>Vuelve a leer los productos y pone al día los renglones del carrito.</summary>
    public void ActualizarDesdePrincipal()
    {
        try
        {
            _productos = VentaBD.CargarInventario();
        }
        catch (Exception ex)
        {
            Aviso.Error(this, BaseDatos.AvisoDeBase(ex), "Base de datos");
            return;
        }
        // Un producto que se editó se cobra con sus datos nuevos; uno que se eliminó sale del carrito.
        foreach (var (codigo, renglon) in _carrito.ToList())
        {
            if (!_productos.TryGetValue(codigo, out var p)) { _carrito.Remove(codigo); continue; }
            (renglon.Nombre, renglon.Descripcion, renglon.Precio, renglon.Unidad) = (p.Nombre, p.Descripcion, p.Precio, p.Unidad);
        }
        PintarTabla();
    }

    private void AgregarDesdeCaja()
    {
        var texto = _sku.Caja.Text.Trim();
        if (texto.Length == 0) return;
        var (cantidad, codigo, emparejado) = Codigos.LeerCantidadYCodigo(texto, _productos);
        var clave = codigo.ToUpper();
        if (!_productos.ContainsKey(clave))
        {
            // Un QR leído por error por el lector no es un código de producto (lo que sí se leyó
            // como «cantidad x código» no se toma por QR).
            if (!emparejado && Codigos.PareceQr(texto, permitirEspacios: true))
            {
                Sonidos.Error();
                Aviso.Advertencia(this, "El código escaneado parece ser un código QR, no un código de barras de producto (puede que el lector haya leído por error un QR cercano). Vuelve a escanear el código de barras.", "Código no reconocido");
                EnfocarSkuVacio();
                return;
            }
            // Si no es un código, se busca por nombre: uno solo que lo contenga es ese.
            var parecidos = _productos.Where(p => p.Value.Nombre.ToLowerInvariant().Contains(codigo.ToLowerInvariant()))
                .Select(p => p.Key).ToList();
            if (parecidos.Count != 1)
            {
                Sonidos.Error();
                if (parecidos.Count > 1)
                    Aviso.Advertencia(this, "Escribe el código o un nombre más completo. Se parecen:\n\n• " +
                        string.Join("\n• ", parecidos.Take(8).Select(k => _productos[k].Nombre)), "Hay varios productos");
                else
                    Aviso.Advertencia(this, $"No hay ningún producto con el código o nombre «{codigo}».", "Producto no encontrado");
                EnfocarSkuVacio();
                return;
            }
            clave = parecidos[0];
        }
        var producto = _productos[clave];
        if (Unidades.SeVendePorPeso(producto.Unidad) && !emparejado)
        {
            var disponible = PyMath.Round(producto.Stock - (_carrito.TryGetValue(clave, out var ya) ? ya.Cantidad : 0), 3);
            var kilos = DialogoPeso.Pedir(this, producto.Nombre, producto.Precio, disponible);
            if (kilos is null or 0) { EnfocarSkuVacio(); return; }
            cantidad = kilos.Value;
        }
        Sumar(clave, cantidad);
        EnfocarSkuVacio();
    }

    private void EnfocarSkuVacio()
    {
        _sku.Caja.Clear();
        _sku.Caja.Focus();
    }

    /// <summary>
    /// Suma (o resta) cantidad al renglón del producto. Más de lo que hay en existencia no se
    /// deja; en cero o menos el renglón sale del carrito.
    /// </summary>
    private bool Sumar(string clave, double cantidad)
    {
        var producto = _productos[clave];
        var unidad = Unidades.Normalizar(producto.Unidad);
        var actual = _carrito.TryGetValue(clave, out var renglon) ? renglon.Cantidad : 0;
        var nueva = Unidades.CantidadANumero(actual + cantidad, unidad);
        if (cantidad > 0 && PyMath.Round(nueva - producto.Stock, 3) > 0)
        {
            Sonidos.Atencion();
            Aviso.Advertencia(this, $"De «{producto.Nombre}» solo hay {Unidades.FormatearCantidad(producto.Stock, unidad)} en el inventario.", "Sin existencia");
            return false;
        }
        if (nueva <= 0) _carrito.Remove(clave);
        else if (renglon != null) renglon.Cantidad = nueva;
        else _carrito[clave] = new RenglonCarrito
        {
            Nombre = producto.Nombre, Descripcion = producto.Descripcion, Precio = producto.Precio,
            Cantidad = nueva, Unidad = unidad,
        };
        if (cantidad > 0) Sonidos.Ok();
        PintarTabla(clave);
        return true;
    }

    /// <summary>Los botones de cada renglón: "menos" y "mas" cambian un paso; "quitar" lo saca.</summary>
    private void CambiarRenglon(int fila, string parte)
    {
        if (_tabla.Rows[fila].Tag is not string clave || !_carrito.TryGetValue(clave, out var renglon)) return;
        if (parte == "quitar")
        {
            _carrito.Remove(clave);
            PintarTabla();
        }
        else if (_productos.ContainsKey(clave))
            Sumar(clave, (parte == "mas" ? 1 : -1) * Devolucion.PasoDePieza(renglon.Unidad));
        EnfocarSku();
    }

    private void PintarTabla(string? seleccionar = null)
    {
        _tabla.Rows.Clear();
        foreach (var (clave, r) in _carrito)
        {
            var cantidad = Unidades.FormatearCantidad(r.Cantidad, r.Unidad) + (Unidades.SeVendePorPeso(r.Unidad) ? " kg" : "");
            int i = _tabla.Rows.Add(r.Nombre, Dinero.Pesos(r.Precio), cantidad,
                Dinero.Pesos(Dinero.RedondearImporte(r.Precio * r.Cantidad)), "");
            _tabla.Rows[i].Tag = clave;
        }
        _tabla.ClearSelection();
        if (seleccionar != null && Devolucion.FilaDe(_tabla, seleccionar) is { } fila)
        {
            fila.Selected = true;
            _tabla.FirstDisplayedScrollingRowIndex = fila.Index;
        }
        PintarRecuadroTotal(TotalVenta);
    }

    /// <summary>El recuadro del total, ya con el descuento que haya escrito el cajero.</summary>
    public void PintarRecuadroTotal(double total)
    {
        var descuento = Dinero.CalcularDescuento(DescuentoEntrada, total) ?? 0;
        _total.Text = Dinero.Pesos(total - descuento);
        _descuento.Text = descuento > 0 ? $"Total {Dinero.Pesos(total)}\nDescuento −{Dinero.Pesos(descuento)}" : "TOTAL";
    }

    private void Cobrar()
    {
        if (!HayCarrito)
        {
            Sonidos.Atencion();
            Aviso.Advertencia(this, "Agrega productos al carrito antes de cobrar.", "Carrito vacío");
            return;
        }
        using var calculadora = new CalculadoraCambio(this);
        calculadora.MostrarSobreLetrero(LetreroEnPantalla());
    }

    /// <summary>
    /// Cierra la venta: la guarda con el total ya con descuento, imprime el ticket aparte y deja
    /// el carrito vacío. Si la base la rechaza, avisa y el carrito se queda como estaba.
    /// </summary>
    public void CompletarVenta(string efectivo, string cambio, double descuento)
    {
        var total = PyMath.Round(TotalVenta - descuento, 2);
        var (folio, error) = VentaBD.CompletarVenta(_carrito, total, efectivo, cambio, descuento);
        if (error is var (titulo, mensaje))
        {
            Sonidos.Error();
            Aviso.Error(this, mensaje, titulo);
            return;
        }
        ImprimirTicket.Venta(this, _carrito, total, efectivo, cambio, folio!, descuento);
        _carrito.Clear();
        DescuentoEntrada = "";
        ActualizarDesdePrincipal();
        Inventario?.RecargarDatos();
        Respaldo.Solicitar(this);
    }

    /// <summary>Vuelve a leer las imágenes de publicidad de la carpeta imagenes.</summary>
    public void RecargarFotos()
    {
        foreach (var foto in _fotos) foto.Dispose();
        _fotos.Clear();
        try
        {
            var extensiones = new[] { ".png", ".jpg", ".jpeg", ".gif" };
            foreach (var ruta in Directory.GetFiles(BaseDatos.CarpetaImagenes)
                         .Where(f => extensiones.Contains(Path.GetExtension(f).ToLowerInvariant()))
                         .OrderBy(f => f, StringComparer.Ordinal))
            {
                // Se lee a memoria para no dejar el archivo abierto (se puede borrar desde Configuración).
                try { _fotos.Add(Image.FromStream(new MemoryStream(File.ReadAllBytes(ruta)))); }
                catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        _indiceFoto = 0;
        MostrarFoto();
    }

    /// <summary>La foto en turno, recortada al tamaño del visor.</summary>
    private void MostrarFoto()
    {
        var anterior = _fotoEnPantalla;
        _fotoEnPantalla = null;
        if (_fotos.Count > 0 && _visor.Width > 0 && _visor.Height > 0)
        {
            var foto = _fotos[_indiceFoto % _fotos.Count];
            var escala = Math.Max((double)_visor.Width / foto.Width, (double)_visor.Height / foto.Height);
            int ancho = (int)Math.Ceiling(foto.Width * escala), alto = (int)Math.Ceiling(foto.Height * escala);
            var lienzo = new Bitmap(_visor.Width, _visor.Height);
            using (var g = Graphics.FromImage(lienzo))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(foto, new Rectangle((_visor.Width - ancho) / 2, (_visor.Height - alto) / 2, ancho, alto));
            }
            _fotoEnPantalla = lienzo;
        }
        _visor.Visible = _fotoEnPantalla != null;
        if (_fotoEnPantalla != null) _visor.Mostrar(_fotoEnPantalla);
        anterior?.Dispose();
    }

    /// <summary>El estado del respaldo en la banda de abajo.</summary>
    private void PintarEstadoRespaldo()
    {
        if (Respaldo.UltimoError is { } error)
        {
            _estadoRespaldo.Text = "Respaldo: " + error.Split('\n')[0];
            _estadoRespaldo.ForeColor = Colores.VentanaRojo;
        }
        else
        {
            _estadoRespaldo.Text = Respaldo.UltimoOk is { } hora
                ? "Último respaldo: " + hora.ToString("HH:mm", CultureInfo.InvariantCulture) : "";
            _estadoRespaldo.ForeColor = Colores.VentanaVerde;
        }
    }
}
