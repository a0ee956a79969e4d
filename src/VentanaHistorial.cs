namespace ZalraFen;

using System.Data;
using System.Drawing;
using System.Globalization;
using Microsoft.Data.Sqlite;
using static Colores;

// Historial de ventas (port de ventana_historial.py). Diálogo encima del POS:
// busca/elimina ventas y abre el detalle de una venta (DetalleVenta).
// El carrito se pasa en la construcción para refrescarlo tras un cambio.
internal class VentanaHistorial : Form
{
    private static readonly Color Bg = GrisVentana;
    private const int DiasHistorialReciente = 30;

    private readonly VentanaCarrito _carrito;
    private readonly CampoTexto _busqueda;
    private readonly DataGridView _tabla;
    private readonly Label _totalVentas;
    private readonly Label _totalItems;
    private DetalleVenta? _detalle;

    public VentanaHistorial(VentanaCarrito carrito)
    {
        _carrito = carrito;

        Text = "Historial de Ventas";
        if (Escala.Icono is not null) Icon = Escala.Icono; // icono de ventana (equivalente al .ico en tkinter)
        BackColor = Bg;
        Font = Escala.Letra(10f);
        KeyPreview = true; // Escape cierra el historial
        MinimumSize = new Size(Escala.E(this, 1360), Escala.E(this, 640));
        Size = new Size(Escala.E(this, 1024), Escala.E(this, 768));
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;

        var panelPrincipal = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(Escala.E(this, 20), Escala.E(this, 10), Escala.E(this, 20), Escala.E(this, 10)),
            BackColor = Bg,
        };

        var zonaBusqueda = new Panel { Dock = DockStyle.Top, BackColor = Bg };
        var lblBuscar = new Label
        {
            Text = "Buscar:",
            Font = Escala.Letra(10f),
            ForeColor = VentanaTexto,
            AutoSize = true,
            BackColor = Bg,
        };
        _busqueda = new CampoTexto(Escala.Letra(10f), Color.White, GrisBorde, 8, 1)
        {
            Size = new Size(Escala.E(this, 300), Escala.E(this, 36)),
        };
        // La ventana del historial usa texto oscuro sobre blanco.
        _busqueda.Caja.ForeColor = VentanaTexto;
        var lblHint = new Label
        {
            Text = "(Folio, Fecha, Total — busca en todo el historial)",
            Font = Escala.Letra(11f),
            ForeColor = VentanaAmbar,
            AutoSize = true,
            BackColor = Bg,
        };
        var btnBuscar = new BotonPlano("Buscar Ventas", "azul", 12f)
        {
            Size = new Size(Escala.E(this, 135), Escala.E(this, 34)),
        };
        var btnEliminar = new BotonPlano("Eliminar Ventas", "rojo", 12f)
        {
            Size = new Size(Escala.E(this, 135), Escala.E(this, 34)),
        };
        btnBuscar.Click += (_, _) => BuscarYLimpiar();
        btnEliminar.Click += (_, _) => ConfirmarEliminarVentas();
        zonaBusqueda.Controls.AddRange(
            [lblBuscar, _busqueda, lblHint, btnBuscar, btnEliminar]);
        int margen = Escala.E(this, 15);
        // Los controles se posicionan explícitamente (padx/pady=(0,…), fila única)
        // para que la baseline del label coincida con el campo.
        lblBuscar.Location = new Point(Escala.E(this, 5), margen + (Escala.E(this, 36) - lblBuscar.PreferredHeight) / 2);
        _busqueda.Location = new Point(lblBuscar.Left + lblBuscar.PreferredWidth + Escala.E(this, 10), margen);
        lblHint.Location = new Point(_busqueda.Left, _busqueda.Bottom + Escala.E(this, 5));
        btnBuscar.Location = new Point(_busqueda.Right + Escala.E(this, 10), margen + Escala.E(this, 1));
        btnEliminar.Location = new Point(btnBuscar.Right + Escala.E(this, 10), margen + Escala.E(this, 1));
        zonaBusqueda.Height = lblHint.Bottom + Escala.E(this, 10);

        // Columnas en el mismo orden que la tabla del Python.
        _tabla = TablaGris.Crear(this,
        [
            ("Folio", "Folio", 80, false),
            ("Fecha", "Fecha y Hora", 180, false),
            ("Articulos", "Artículos", 90, false),
            ("Total", "Total", 120, false),
            ("Efectivo", "Efectivo Recibido", 120, false),
            ("Cambio", "Cambio", 120, false),
        ]);
        _tabla.Dock = DockStyle.Fill;

        var zonaTabla = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0, Escala.E(this, 10), 0, Escala.E(this, 10)),
            BackColor = Bg,
        };
        zonaTabla.Controls.Add(_tabla);

        var zonaTotales = new Panel { Dock = DockStyle.Bottom, BackColor = Bg };
        _totalVentas = new Label
        {
            Text = "Total de ventas: $0.00",
            Font = Escala.Letra(12f, FontStyle.Bold),
            ForeColor = VentanaVerde,
            AutoSize = true,
            BackColor = Bg,
        };
        _totalItems = new Label
        {
            Text = "Ventas encontradas: 0",
            Font = Escala.Letra(12f, FontStyle.Bold),
            ForeColor = VentanaVerde,
            AutoSize = true,
            BackColor = Bg,
        };
        zonaTotales.Controls.Add(_totalVentas);
        zonaTotales.Controls.Add(_totalItems);
        zonaTotales.Height = _totalVentas.PreferredHeight + Escala.E(this, 20);
        // padx=(0,40) del Python: separación variable según el ancho del total de ventas.
        zonaTotales.Layout += (_, _) =>
        {
            _totalVentas.Location = new Point(Escala.E(this, 20), Escala.E(this, 10));
            _totalItems.Location = new Point(
                _totalVentas.Right + Escala.E(this, 40), Escala.E(this, 10));
        };

        var zonaCerrar = new Panel { Dock = DockStyle.Bottom, BackColor = Bg, Height = Escala.E(this, 54) };
        var btnCerrar = new BotonPlano("Cerrar", "naranja", 12f)
        {
            Size = new Size(Escala.E(this, 135), Escala.E(this, 34)),
        };
        btnCerrar.Click += (_, _) => Close();
        zonaCerrar.Controls.Add(btnCerrar);
        zonaCerrar.Resize += (_, _) => btnCerrar.Location = new Point(
            zonaCerrar.Width - btnCerrar.Width - Escala.E(this, 10), Escala.E(this, 10));

        panelPrincipal.Controls.Add(zonaTabla);
        panelPrincipal.Controls.Add(zonaTotales);
        panelPrincipal.Controls.Add(zonaCerrar);
        panelPrincipal.Controls.Add(zonaBusqueda);
        Controls.Add(panelPrincipal);

        _busqueda.Caja.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true; // Enter dispara la búsqueda, no un sonido
                BuscarYLimpiar();
            }
        };
        _tabla.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex >= 0) MostrarDetalle();
        };
        _tabla.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true; // abrir el detalle como doble clic, no un sonido
                MostrarDetalle();
            }
        };
        // La búsqueda de ventas se hace al ABRIR el historial, no en el arranque del POS.
        Shown += (_, _) =>
        {
            CargarVentas();
            _busqueda.Caja.Focus();
        };
        // Al cerrarse el historial, el detalle (diálogo modeless hijo) también se cierra.
        FormClosed += (_, _) => _detalle?.Close();
    }

    // ESC cierra el historial — equivalente a bind_all('<Escape>').
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Escape:
                Close();
                return true;
            // ↑/↓ navegan la tabla desde el campo de búsqueda.
            case Keys.Down when !_tabla.Focused:
                MoverSeleccion(+1);
                return true;
            case Keys.Up when !_tabla.Focused:
                MoverSeleccion(-1);
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Mueve la fila seleccionada en la tabla un paso hacia arriba/abajo y enfoca la tabla.</summary>
    private void MoverSeleccion(int delta)
    {
        int total = _tabla.Rows.Count;
        if (total == 0) return;
        // With no selection, Down starts at the first row and Up at the last; otherwise the index
        // is clamped so it stops at the ends instead of wrapping.
        int actual = _tabla.SelectedRows.Count == 0
            ? (delta > 0 ? 0 : total - 1)
            : Math.Clamp(_tabla.SelectedRows[0].Index + delta, 0, total - 1);
        _tabla.ClearSelection();
        _tabla.Rows[actual].Selected = true;
        _tabla.CurrentCell = _tabla.Rows[actual].Cells[0];
        _tabla.Focus();
    }

    private void BuscarYLimpiar()
    {
        CargarVentas();
        // The box is cleared after loading, so the next Buscar without new text reverts to the
        // 30-day list.
        _busqueda.Caja.Clear();
    }

    // Indica si una venta coincide con la búsqueda: por fecha, por id de venta,
    // por folio (solo si la venta no tiene id) o por importe exacto.
    // Forma canónica de _venta_coincide en ventana_historial.py.
    private static bool VentaCoincide(string busqueda, long ventaId, string fechaHora,
        double total, string? idVenta)
    {
        // An empty search matches every row; only an exact empty string short-circuits, so a query
        // of spaces is trimmed below and goes through the other checks.
        if (busqueda.Length == 0) return true;
        string b = busqueda.Trim().ToLowerInvariant();

        // Fecha completa o YYYY-MM-DD en la búsqueda.
        if (Fechas.CoincideFechaBuscada(b, fechaHora) is true) return true;

        // Búsqueda por id_venta.
        if (!string.IsNullOrEmpty(idVenta)
            && idVenta.ToLowerInvariant().Contains(b)) return true;

        // Folio exacto, solo si la venta no tiene id_venta.
        if (string.IsNullOrEmpty(idVenta)
            && b == ventaId.ToString(CultureInfo.InvariantCulture)) return true;

        // Importe exacto (forma numérica canónica de normalizar_dinero).
        double? n = Fechas.NumeroBuscado(b);
        // Compares within half a cent, so a typed "12.5" matches a stored total of 12.499 or 12.5
        // but not 12.51.
        return n is not null && Math.Abs(n.Value - total) < 0.005;
    }

    // Equivalente de str() de Python para el número de artículos:
    // un entero se muestra como "3", un double como "3.0", siempre en cultura invariante.
    private static string NumeroComoPython(object value) => value switch
    {
        long i => i.ToString(CultureInfo.InvariantCulture),
        double d => ((!d.ToString("R", CultureInfo.InvariantCulture).Contains('.')
            && !d.ToString("R", CultureInfo.InvariantCulture).Contains('E'))
            ? d.ToString("R", CultureInfo.InvariantCulture) + ".0"
            : d.ToString("R", CultureInfo.InvariantCulture)),
        null or DBNull => "None",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
    };

    // Sufijo de moneda de las columnas Efectivo/Cambio; se omite si ya viene indicado (USD/MXN/Tarjeta).
    private static string ConSufijoMoneda(string texto)
    {
        texto = texto.Trim();
        // Empty cash/change cells stay empty rather than showing a bare " MXN".
        if (texto.Length == 0) return texto;
        string up = texto.ToUpperInvariant();
        // Case-insensitive check, so "usd" or "tarjeta" already count as labelled.
        if (up.Contains("USD") || up.Contains("MXN") || up.Contains("TARJETA")) return texto;
        return texto + " MXN";
    }

    /// <summary>Consulta el historial de ventas y vuelve a llenar la tabla, respetando la búsqueda y el rango de 30 días. Idempotente.</summary>
    public void CargarVentas()
    {
        // Re-poblar invalida el detalle abierto (se cierra, como en el Python).
        _detalle?.Close();
        // La cuenta de artículos suma piezas reales (KG = una línea pesable).
        _tabla.Rows.Clear();
        string busquedaUi = _busqueda.Caja.Text.Trim();
        const string joinVenta = """
            SELECT e.venta_id, e.fecha_hora, e.total, e.efectivo, e.cambio,
                                   COALESCE(SUM(CASE WHEN UPPER(COALESCE(i.unidad, 'PZA')) = 'KG'
                                                     THEN 1 ELSE s.cantidad_vendida END), 0) as num_articulos,
                                   e.id_venta
                            FROM ventas_encabezado e
                            LEFT JOIN sales s ON s.venta_id = e.venta_id
                            LEFT JOIN inventory i ON UPPER(i.id) = UPPER(s.sku)
            """;
        try
        {
            using var con = BaseDatos.Abrir();
            using var cmd = con.CreateCommand();
            if (busquedaUi.Length > 0)
            {
                // With a search, every sale in the table is read and filtering happens row by row
                // in VentaCoincide, so a search reaches past the 30-day window.
                cmd.CommandText = joinVenta + " GROUP BY e.venta_id ORDER BY e.fecha_hora DESC";
            }
            else
            {
                cmd.CommandText = joinVenta + """
                     WHERE e.fecha_hora >= $f GROUP BY e.venta_id ORDER BY e.fecha_hora DESC
                    """;
                // The cutoff is a date string compared against fecha_hora as text; this relies on
                // fecha_hora sorting as ISO "yyyy-MM-dd…" so that, e.g., "2024-03-01 09:15" >=
                // "2024-03-01".
                cmd.Parameters.AddWithValue("$f",
                    DateTime.Now.AddDays(-DiasHistorialReciente).ToString("yyyy-MM-dd",
                        CultureInfo.InvariantCulture));
            }

            double montoHistorial = 0.0;
            var idsVisibles = new List<long>();
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    long ventaId = r.GetInt64(0);
                    string fechaHora = r.IsDBNull(1) ? "" : (r.GetValue(1).ToString() ?? "");
                    double total = r.IsDBNull(2) ? 0.0
                        : (Dinero.Leer(Convert.ToString(r.GetValue(2),
                            CultureInfo.InvariantCulture) ?? "0", out double tp)
                            ? tp : 0.0);
                    string? idVenta = r.IsDBNull(6) ? null : r.GetValue(6).ToString();
                    // Rows rejected by the search are skipped before being added, so totals and
                    // idsVisibles count only what the table shows.
                    if (!VentaCoincide(busquedaUi, ventaId, fechaHora, total, idVenta)) continue;
                    int idxFilaGris = _tabla.Rows.Add(
                        string.IsNullOrEmpty(idVenta) ? "—" : idVenta,
                        Fechas.Legible(fechaHora),
                        NumeroComoPython(r.GetValue(5)),
                        Dinero.Pesos(total) + " MXN",
                        ConSufijoMoneda(r.IsDBNull(3) ? "" : (r.GetValue(3).ToString() ?? "")),
                        ConSufijoMoneda(r.IsDBNull(4) ? "" : (r.GetValue(4).ToString() ?? "")));
                    // The row Tag holds the internal venta_id; MostrarDetalle and
                    // ConfirmarEliminarVentas cast it back to long, so every row added here must
                    // set it.
                    _tabla.Rows[idxFilaGris].Tag = ventaId;
                    montoHistorial += total;
                    idsVisibles.Add(ventaId);
                }
            }

            // Ninguna fila arranca seleccionada.
            _tabla.ClearSelection();
            var (devuelto, cambiado) = HistorialBD.NetoDevueltoDeVentas(idsVisibles);
            // The returned amounts are rounded to two decimals before subtracting from the visible
            // sum, so floating-point residue does not show as a stray cent.
            double neto = PyMath.Round(devuelto - cambiado, 2);
            // When both returned figures are zero the breakdown is hidden and only the plain
            // visible sum is shown.
            _totalVentas.Text = (devuelto != 0 || cambiado != 0)
                ? $"Total de ventas: {Dinero.Pesos(montoHistorial - neto)}   " +
                  $"(vendido {Dinero.Pesos(montoHistorial)} − devoluciones {Dinero.Pesos(neto)})"
                : "Total de ventas: " + Dinero.Pesos(montoHistorial);
            // Sin búsqueda, el total es la venta reciente (nunca TODO el historial).
            _totalItems.Text = busquedaUi.Length > 0
                ? $"Ventas encontradas: {idsVisibles.Count}"
                : $"Ventas de los últimos {DiasHistorialReciente} días: {idsVisibles.Count}";
        }
        catch (Exception e)
        {
            Aviso.Error(this, "Error al consultar ventas: " + e.Message, "Error de Base de Datos");
        }
    }

    /// <summary>Recarga la tabla y refresca la ventana y Modelo del carrito tras un cambio de ticket.</summary>
    public void DespuesDeCambiar()
    {
        CargarVentas();
        _carrito.ActualizarDesdePrincipal();
        _carrito.Inventario?.RecargarDatos();
    }

    private void MostrarDetalle()
    {
        if (_tabla.SelectedRows.Count == 0) return;
        // Tag is always set to a long when rows are added in CargarVentas.
        long ventaId = (long)_tabla.SelectedRows[0].Tag!;
        VentaGuardada? venta = HistorialBD.ObtenerVentaCompleta(ventaId);
        // A sale missing from the database (e.g. deleted meanwhile) silently opens nothing.
        if (venta is null) return;
        // Reuses a live detail window instead of opening a second one.
        if (_detalle is { IsDisposed: false })
        {
            _detalle.Poblar(ventaId, venta); // actualizar in place, sin reabrir la ventana
            _detalle.Activate();
            _detalle.SeleccionarCerrar();
            return;
        }
        _detalle = new DetalleVenta(this);
        // Liberar la referencia al cerrarse para el próximo doble clic.
        _detalle.FormClosed += (_, _) =>
        {
            // Cleared so the next open creates a fresh window rather than touching a disposed one.
            _detalle = null;
            // The history may already be closing, which is why it is checked before refocusing.
            if (!IsDisposed) _tabla.Focus(); // devolver el foco a la tabla del historial
        };
        _detalle.Poblar(ventaId, venta);
        _detalle.Show(this);
    }

    private void ConfirmarEliminarVentas()
    {
        // Deletion targets exactly the rows currently in the table, i.e. the last search result or
        // the 30-day list, not the whole history.
        var ids = _tabla.Rows.Cast<DataGridViewRow>().Select(r => (long)r.Tag!).ToList();
        if (ids.Count == 0)
        {
            Aviso.Info(this, "No hay ventas visibles para eliminar.", "Sin resultados");
            return;
        }
        Color fg = VentanaTexto;

        using DialogoBase dlg = new ("Confirmar Eliminación de Ventas", Bg, Bg);
        dlg.QuitarFranja();
        var lblWarn = new Label
        {
            Text = "¡ATENCIÓN! OPERACIÓN IRREVERSIBLE",
            Font = Escala.Letra(14f, FontStyle.Bold),
            ForeColor = fg,
            BackColor = Bg,
            AutoSize = true,
            Anchor = AnchorStyles.Top,
        };
        var lblMsg = new Label
        {
            Text = $"Estás a punto de ELIMINAR PERMANENTEMENTE las {ids.Count} venta(s)\n" +
                   "que se muestran actualmente en la tabla.\n" +
                   "El stock vendido en esas ventas se repondrá al inventario.",
            Font = Escala.Letra(12f),
            ForeColor = fg,
            BackColor = Bg,
            AutoSize = true,
            TextAlign = ContentAlignment.TopCenter,
            Anchor = AnchorStyles.Top,
        };
        var zonaConfirmar = new Panel { BackColor = Bg, Anchor = AnchorStyles.Top };
        var lblPide = new Label
        {
            Text = "Escribe 'CONFIRMAR' para continuar:",
            Font = Escala.Letra(10f),
            ForeColor = fg,
            BackColor = Bg,
            AutoSize = true,
        };
        var campo = new CampoTexto(Escala.Letra(10f), Color.White, GrisBorde, 8, 1)
        {
            Size = new Size(Escala.E(dlg, 160), Escala.E(dlg, 36)),
        };
        campo.Caja.PasswordChar = '*';
        campo.Caja.ForeColor = fg; // texto del tema en lugar del color por defecto del campo
        var btnMostrar = new BotonPlano("Mostrar", "gris", 12f)
        {
            Size = new Size(Escala.E(dlg, 100), Escala.E(dlg, 34)),
        };
        btnMostrar.Click += (_, _) =>
        {
            bool ocultar = campo.Caja.PasswordChar == '*';
            campo.Caja.PasswordChar = ocultar ? '\0' : '*';
            btnMostrar.Text = ocultar ? "Ocultar" : "Mostrar";
        };
        zonaConfirmar.Controls.AddRange([lblPide, campo, btnMostrar]);
        // pack de izquierda a derecha con alturas distintas: campo y
        // botón comparten la misma línea (el label se centra dentro de su altura).
        lblPide.Location = new Point(0, (campo.Height - lblPide.PreferredHeight) / 2);
        campo.Location = new Point(lblPide.PreferredWidth + Escala.E(dlg, 10), 0);
        btnMostrar.Location = new Point(campo.Right + Escala.E(dlg, 10), Escala.E(dlg, 1));
        zonaConfirmar.Size = new Size(btnMostrar.Right, campo.Height);

        // El botón de eliminar arranca deshabilitado hasta que se escriba 'CONFIRMAR'.
        var btnEliminar = new BotonPlano("ELIMINAR VENTAS", "rojo", 12f)
        {
            Size = new Size(Escala.E(dlg, 162), Escala.E(dlg, 34)),
            Habilitado = false,
        };
        btnEliminar.Repintar();
        campo.Caja.TextChanged += (_, _) =>
        {
            bool igual = campo.Caja.Text == "CONFIRMAR";
            // Repaints only when enabled state flips, not on every keystroke.
            if (igual == btnEliminar.Habilitado) return; // solo si cambia el estado
            btnEliminar.Habilitado = igual;
            btnEliminar.Repintar();
        };
        var btnCancelar = new BotonPlano("Cancelar", "azul", 12f)
        {
            Size = new Size(Escala.E(dlg, 108), Escala.E(dlg, 34)),
        };
        btnEliminar.Click += ConfirmaEliminacion;
        btnCancelar.Click += (_, _) => dlg.Close();
        // Los dos botones van en una fila de ancho fijo, centrada por el apilado.
        var filaBotones = new Panel
        {
            BackColor = Bg,
            Size = new Size(btnEliminar.Width + btnCancelar.Width + Escala.E(dlg, 40),
                Escala.E(dlg, 34)),
            Anchor = AnchorStyles.Top,
        };
        btnEliminar.Location = new Point(Escala.E(dlg, 10), 0);
        btnCancelar.Location = new Point(btnEliminar.Right + Escala.E(dlg, 20), 0);
        filaBotones.Controls.Add(btnEliminar);
        filaBotones.Controls.Add(btnCancelar);

        // El mensaje se recompone a su tamaño natural antes de calcular el ancho del diálogo.
        lblMsg.Size = lblMsg.PreferredSize;
        int ancho = Math.Max(Escala.E(dlg, 460),
            Math.Max(lblMsg.Width, Math.Max(zonaConfirmar.Width, lblWarn.PreferredWidth)));
        dlg.Apilar(Escala.E(dlg, 28), Escala.E(dlg, 20), ancho,
            (lblWarn, 0), (lblMsg, Escala.E(dlg, 20)),
            (zonaConfirmar, Escala.E(dlg, 20)), (filaBotones, Escala.E(dlg, 30)));

        campo.Caja.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            // Enter only acts while the button is enabled, mirroring the click path.
            if (btnEliminar.Habilitado) ConfirmaEliminacion(null, EventArgs.Empty);
        };
        dlg.Teclas[Keys.Escape] = dlg.Close;
        dlg.Shown += (_, _) => campo.Caja.Focus();
        dlg.MostrarSobre(this);

        void ConfirmaEliminacion(object? _, EventArgs __)
        {
            // Checked again here because Enter and the button both reach this handler; the
            // comparison is case-sensitive and exact, so "confirmar" or trailing spaces fail.
            if (campo.Caja.Text != "CONFIRMAR")
            {
                Aviso.Error(dlg, "Texto de confirmación incorrecto. Operación cancelada.", "Error");
                return;
            }
            // Las ventas con devoluciones registradas no se eliminan.
            var protegidas = HistorialBD.VentasConDevoluciones(ids);
            var aEliminar = ids.Where(i => !protegidas.Contains(i)).ToList();
            if (protegidas.Count > 0 && aEliminar.Count == 0)
            {
                Sonidos.Atencion(); // aviso informativo, no confirmación de acción
                Aviso.Advertencia(dlg,
                    $"Las {protegidas.Count} venta(s) tienen devoluciones registradas y no se " +
                    "pueden eliminar.",
                    "No se eliminó nada");
                return;
            }
            try
            {
                // On failure the dialog stays open and no refresh runs.
                HistorialBD.EliminarVentas(aEliminar);
            }
            catch (Exception e)
            {
                Aviso.Error(dlg, "Error al eliminar ventas: " + e.Message, "Error de Base de Datos");
                return;
            }
            string avisoProtegidas = protegidas.Count > 0
                ? $"\n\n{protegidas.Count} venta(s) no se eliminaron porque tienen devoluciones registradas."
                : "";
            Aviso.Info(dlg,
                $"Se han eliminado {aEliminar.Count} ventas correctamente y se repuso el stock." + avisoProtegidas,
                "Operación Exitosa");
            // The dialog is closed before reloading so DespuesDeCambiar refreshes the history,
            // cart and inventory with no modal open.
            dlg.Close();
            DespuesDeCambiar();
        }
    }
}
