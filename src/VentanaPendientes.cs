/*
 * Shows the products whose stock is at or below a stored threshold, lets the user enter a cost and
 * a quantity to order for each one, saves both, and prints two ticket lists. The constructor loads
 * saved order quantities and builds the layout. The grid is filled on Shown by CargarPendientes
 * from the inventory window's low-stock query. Edits pass through AbrirEditor, the grid's end-edit
 * event and CerrarEditor into three dictionaries keyed by InventarioBD.ClaveSku, a key also stored
 * in each row's Tag. Save and print both write quantities before costs, and the _sinGuardar flag
 * drives the summary line and the close confirmation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace ZalraFen;

internal class VentanaPendientes : Form
{
    /// <summary>
    /// Column names in grid order, used to turn an event's ColumnIndex into a name; it must keep
    /// the same order as the tuple list in CrearTabla.
    /// </summary>
    private static readonly string[] Columnas = { "ID", "Nombre", "Descripción", "Existencia", "Costo", "Pedir" };

    private readonly VentanaInventario _inventario;
    private readonly DataGridView _tabla;
    private readonly CampoTexto _umbral;
    private readonly Label _resumen;
    /// <summary>
    /// Quantities to order per SKU key, loaded from the database at construction. CerrarEditor
    /// removes an entry instead of storing zero, so edited entries are always positive.
    /// </summary>
    private readonly Dictionary<string, double> _cantidades;
    /// <summary>
    /// Cost per SKU key, seeded from the product cost only when the key is absent, so unsaved cost
    /// edits survive a reload of the grid.
    /// </summary>
    private readonly Dictionary<string, double> _costos = new();
    /// <summary>
    /// Normalized sale unit per SKU key, rewritten on every load; it decides whether a quantity is
    /// parsed as an integer or as a weight.
    /// </summary>
    private readonly Dictionary<string, string> _unidades = new();
    /// <summary>
    /// Set by any edit that changes a cost or quantity and cleared only by a successful
    /// GuardarPendientes; it adds the unsaved marker to the summary and triggers the close
    /// confirmation.
    /// </summary>
    private bool _sinGuardar;
    /// <summary>
    /// Once a close has passed the confirmation, later FormClosing events for this window return at
    /// once.
    /// </summary>
    private bool _cerrando;
    /// <summary>
    /// One-shot flag read and reset by CerrarEditor; it is set before CancelEdit so the end-edit
    /// handler repaints the row from the dictionaries instead of keeping the typed text.
    /// </summary>
    private bool _cancelarEdicion;

    public VentanaPendientes(VentanaInventario inventario)
    {
        _inventario = inventario;
        Text = "Pendientes a Surtir";
        if (Escala.Icono != null) Icon = Escala.Icono;
        BackColor = Colores.GrisVentana;
        Font = Escala.Letra(11, FontStyle.Regular);
        KeyPreview = true;
        StartPosition = FormStartPosition.Manual;
        MinimumSize = new Size(Escala.E(this, 760), Escala.E(this, 420));
        // Falls back to a 1366x768 area when no primary screen is reported.
        var pantalla = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1366, 768);
        // The scaled size is capped to the working area, and the scaled offset is capped so the
        // right and bottom edges stay on screen; a window as wide as the screen gets x = 0.
        Size = new Size(Math.Min(Escala.E(this, 966), pantalla.Width), Math.Min(Escala.E(this, 674), pantalla.Height));
        Location = new Point(Math.Min(Escala.E(this, 173), Math.Max(0, pantalla.Width - Width)), Math.Min(Escala.E(this, 69), Math.Max(0, pantalla.Height - Height)));
        ShowInTaskbar = false;
        // Owning the window keeps it above the inventory window and out of the taskbar.
        Owner = inventario;
        // Only the quantities load here; the rows themselves are built on Shown.
        _cantidades = InventarioBD.CargarPedidosSurtir();

        var panelBarra = new Panel { Dock = DockStyle.Top, Height = Escala.E(this, 54), BackColor = Colores.GrisVentana };
        var lblUmbral = new Label
        {
            Text = "Mostrar productos con existencia menor o igual a:",
            Font = Escala.Letra(11, FontStyle.Regular),
            ForeColor = Colores.TextoOscuro,
            AutoSize = true,
            BackColor = Colores.GrisVentana
        };
        _umbral = new CampoTexto(Escala.Letra(12), Color.White, Colores.GrisBorde, 8, 1)
        {
            Size = new Size(Escala.E(this, 60), Escala.E(this, 36)),
        };
        _umbral.Caja.TextAlign = HorizontalAlignment.Center;
        _umbral.Caja.Text = BaseDatos.UmbralStockBajo().ToString(CultureInfo.InvariantCulture);
        var btnAplicar = new BotonPlano("Aplicar", "acento", 12) { Size = new Size(Escala.E(this, 100), Escala.E(this, 34)) };
        var btnLista = new BotonPlano("🖨 Lista", "azul", 12) { Size = new Size(Escala.E(this, 108), Escala.E(this, 34)) };
        btnAplicar.Click += (_, _) => AplicarUmbral();
        btnLista.Click += (_, _) => ImprimirListaAlmacen();
        panelBarra.Controls.AddRange(new Control[] { lblUmbral, _umbral, btnAplicar, btnLista });
        panelBarra.Resize += (_, _) =>
        {
            // Controls sit in a 36-pixel band starting 12 scaled pixels down; the label is
            // centered vertically in that band and the print button is pinned to the right edge.
            var y = Escala.E(this, 12);
            lblUmbral.Location = new Point(Escala.E(this, 12), y + (Escala.E(this, 36) - lblUmbral.Height) / 2);
            _umbral.Location = new Point(lblUmbral.Right + Escala.E(this, 8), y);
            btnAplicar.Location = new Point(_umbral.Right + Escala.E(this, 6), y + Escala.E(this, 1));
            btnLista.Location = new Point(panelBarra.Width - btnLista.Width - Escala.E(this, 12), y + Escala.E(this, 1));
        };

        var panelTabla = new PanelRedondo
        {
            Dock = DockStyle.Fill,
            Relleno = Colores.TablaClara,
            Radio = 12,
            Borde = 2,
            ColorBorde = Colores.GrisBorde,
            Padding = new Padding(Escala.E(this, 10))
        };
        var contenedor = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Escala.E(this, 12), 0, Escala.E(this, 12), 0), BackColor = Colores.GrisVentana };
        contenedor.Controls.Add(panelTabla);
        _tabla = CrearTabla();
        panelTabla.Controls.Add(_tabla);

        var pie = new Panel { Dock = DockStyle.Bottom, BackColor = Colores.GrisVentana };
        _resumen = new Label { Text = "", Font = Escala.Letra(11, FontStyle.Bold), ForeColor = Colores.TextoOscuro, AutoSize = true, BackColor = Colores.GrisVentana };
        var ayuda = new Label
        {
            Text = "Doble clic o Enter sobre \"Costo\" o \"Cant. a pedir\" para capturarlos.",
            Font = Escala.Letra(10, FontStyle.Regular),
            ForeColor = Colores.VentanaTenue,
            AutoSize = true,
            BackColor = Colores.GrisVentana
        };
        var btnGuardar = new BotonPlano("💾 Guardar", "verde", 12) { Size = new Size(Escala.E(this, 126), Escala.E(this, 34)) };
        var btnImprimir = new BotonPlano("🖨 Imprimir", "azul", 12) { Size = new Size(Escala.E(this, 126), Escala.E(this, 34)) };
        var btnCerrar = new BotonPlano("Cerrar", "rojo", 12) { Size = new Size(Escala.E(this, 126), Escala.E(this, 34)) };
        btnGuardar.Click += (_, _) => GuardarPendientes();
        btnImprimir.Click += (_, _) => ImprimirPendientes();
        btnCerrar.Click += (_, _) => Close();
        pie.Controls.AddRange(new Control[] { _resumen, ayuda, btnGuardar, btnImprimir, btnCerrar });
        // Footer height is the sum of the top margin, the summary and help label heights, the gap,
        // the 34-pixel button row and a bottom margin, matching the positions set in the Resize
        // handler.
        pie.Height = Escala.E(this, 6) + _resumen.PreferredHeight + ayuda.PreferredHeight + Escala.E(this, 8) + Escala.E(this, 34) + Escala.E(this, 12);
        pie.Resize += (_, _) =>
        {
            _resumen.Location = new Point(Escala.E(this, 12), Escala.E(this, 6));
            ayuda.Location = new Point(Escala.E(this, 12), _resumen.Bottom);
            var yBoton = ayuda.Bottom + Escala.E(this, 8);
            // Buttons are placed right to left starting from Cerrar, each 8 scaled pixels left of
            // the previous one.
            btnCerrar.Location = new Point(pie.Width - Escala.E(this, 12) - btnCerrar.Width, yBoton);
            btnImprimir.Location = new Point(btnCerrar.Left - Escala.E(this, 8) - btnImprimir.Width, yBoton);
            btnGuardar.Location = new Point(btnImprimir.Left - Escala.E(this, 8) - btnGuardar.Width, yBoton);
        };

        // The Fill container is added first so it is docked last and takes only the space the
        // footer and the top bar leave.
        Controls.Add(contenedor);
        Controls.Add(pie);
        Controls.Add(panelBarra);

        // Enter in the threshold box applies it without the beep; ProcessCmdKey lets Enter through
        // to this box because it is excluded there while the box has focus.
        _umbral.Caja.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                AplicarUmbral();
            }
        };
        // Loading waits for Shown so the grid exists on screen when the first row is selected and
        // focused.
        Shown += (_, _) =>
        {
            CargarPendientes();
            EnfocarPrimeraFila();
        };
        FormClosing += AlCerrar;
    }

    // Enter = Tab : lleva la captura a la fila de abajo. Escape cancela la edición.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // While a cell is being edited, Enter commits it and opens the same column one row down;
        // on the last row it only commits and keeps the key.
        if (_tabla.IsCurrentCellInEditMode)
        {
            if (keyData == Keys.Enter)
            {
                var actual = _tabla.CurrentCell;
                if (actual != null)
                {
                    var fila = actual.RowIndex;
                    var columnaIdx = actual.ColumnIndex;
                    _tabla.EndEdit();
                    if (fila + 1 < _tabla.Rows.Count) AbrirEditor(fila + 1, Columnas[columnaIdx]);
                    return true;
                }
            }
            if (keyData == Keys.Escape)
            {
                // The flag must be set before CancelEdit, because the EndEdit that follows raises
                // the end-edit event and CerrarEditor reads the flag there.
                _cancelarEdicion = true;
                _tabla.CancelEdit();
                _tabla.EndEdit();
                return true;
            }
        }
        // Escape outside an edit asks the window to close; AlCerrar may still cancel it.
        if (keyData == Keys.Escape)
        {
            Close();
            return true;
        }
        // Enter on a selected row opens its quantity editor; AbrirEditor does nothing when no row
        // is selected.
        if (keyData == Keys.Enter && !_tabla.IsCurrentCellInEditMode && !_umbral.Caja.Focused)
        {
            AbrirEditor(null, "Pedir");
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private DataGridView CrearTabla()
    {
        // EditProgrammatically means a cell only enters edit mode through BeginEdit in
        // AbrirEditor, never by typing on a selected row.
        var t = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BorderStyle = BorderStyle.None,
            CellBorderStyle = DataGridViewCellBorderStyle.None,
            BackgroundColor = Colores.TablaClara,
            EnableHeadersVisualStyles = false,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            EditMode = DataGridViewEditMode.EditProgrammatically,
            StandardTab = true,
            ShowCellToolTips = false
        };
        t.RowTemplate.Height = Escala.E(this, 29);
        t.DefaultCellStyle.Font = Escala.Letra(12);
        t.DefaultCellStyle.ForeColor = ColorTranslator.FromHtml("#1b2430");
        t.DefaultCellStyle.SelectionBackColor = Colores.VentanaAzul;
        t.DefaultCellStyle.SelectionForeColor = Color.White;
        t.ColumnHeadersDefaultCellStyle.Font = Escala.Letra(11, FontStyle.Bold);
        t.ColumnHeadersDefaultCellStyle.BackColor = Colores.TextoOscuro;
        t.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        t.ColumnHeadersDefaultCellStyle.SelectionBackColor = Colores.TextoOscuro;
        t.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        t.ColumnHeadersDefaultCellStyle.Padding = new Padding(0, Escala.E(this, 4), 0, Escala.E(this, 4));

        (string Name, string Header, int Ancho, bool Fill, bool ReadOnly)[] columnas =
        {
            ("ID", "Cod de barras", 132, false, true),
            ("Nombre", "Nombre", 170, true, false),
            ("Descripción", "Descripción", 250, true, false),
            ("Existencia", "Existen.", 90, false, true),
            ("Costo", "Costo", 100, false, true),
            ("Pedir", "Cant. a pedir", 120, false, true)
        };
        // The tuple's ReadOnly value only picks the alignment (centered for ID, Existencia, Costo
        // and Pedir, left for the text columns). The column's real ReadOnly is set by name so only
        // Costo and Pedir can be edited.
        foreach (var (name, header, ancho, fill, readOnly) in columnas)
        {
            var col = new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                Width = Escala.E(this, ancho),
                AutoSizeMode = fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None,
                ReadOnly = !(name == "Costo" || name == "Pedir")
            };
            // Fill columns share the spare width in proportion to their nominal widths, 170 to 250
            // for Nombre and Descripción.
            if (fill) col.FillWeight = ancho;
            col.DefaultCellStyle.Alignment = readOnly ? DataGridViewContentAlignment.MiddleCenter : DataGridViewContentAlignment.MiddleLeft;
            t.Columns.Add(col);
        }

        // A single left click on a Costo or Pedir cell opens that cell's editor directly; clicks
        // on headers give row -1 and are ignored.
        t.CellMouseClick += (_, e) =>
        {
            if (e.RowIndex >= 0 && e.Button == MouseButtons.Left && (Columnas[e.ColumnIndex] == "Costo" || Columnas[e.ColumnIndex] == "Pedir"))
                AbrirEditor(e.RowIndex, Columnas[e.ColumnIndex]);
        };
        // A double click on any data cell opens the quantity editor of that row.
        t.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) AbrirEditor(e.RowIndex, "Pedir"); };
        t.CellBeginEdit += (_, e) =>
        {
            var celda = t.Rows[e.RowIndex].Cells[e.ColumnIndex];
            // Strips the currency sign and thousands commas when editing starts, so "$1,234.50" is
            // edited as "1234.50"; LeerCosto still accepts either form.
            if (Columnas[e.ColumnIndex] == "Costo")
                celda.Value = (celda.Value?.ToString() ?? "").Replace("$", "").Replace(",", "");
        };
        // Raised for both committed and cancelled edits, so CerrarEditor tells them apart by
        // _cancelarEdicion; the cell text is passed as read at that moment.
        t.CellEndEdit += (_, e) => CerrarEditor(e.RowIndex, Columnas[e.ColumnIndex], t.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString() ?? "");
        t.EditingControlShowing += (_, e) => { if (e.Control is TextBox caja) caja.TextAlign = HorizontalAlignment.Center; };
        return t;
    }

    private void AbrirEditor(int? fila, string columna)
    {
        // Commits any open edit first, which runs CerrarEditor for that cell before the new one
        // opens.
        if (_tabla.IsCurrentCellInEditMode) _tabla.EndEdit();
        // A null row means the selected row; with nothing selected the index is -1 and the method
        // returns without opening an editor.
        var indice = fila ?? (_tabla.SelectedRows.Count > 0 ? _tabla.SelectedRows[0].Index : -1);
        if (indice < 0 || indice >= _tabla.Rows.Count) return;
        _tabla.ClearSelection();
        _tabla.Rows[indice].Selected = true;
        _tabla.CurrentCell = _tabla.Rows[indice].Cells[columna];
        _tabla.Focus();
        // BeginEdit(true) selects the whole cell text so typing replaces it.
        _tabla.BeginEdit(true);
    }

    // "$1,234.5", "120", "2.34" o "" (vacío = 0). null si no es dinero.
    private static double? LeerCosto(string texto)
    {
        var limpio = Dinero.NormalizarMonto(texto);
        if (limpio.Length == 0) return 0d;
        // Negative, non-finite or unreadable amounts give null, which makes CerrarEditor keep the
        // previous cost; accepted amounts are rounded to two decimals.
        return Dinero.Leer(limpio, out var v) && double.IsFinite(v) && v >= 0 ? PyMath.Round(v, 2) : null;
    }

    // Cantidad a pedir en unidades de venta: entero (piezas) o decimal (kg/ml).
    private string UnidadDe(string sku) => _unidades.GetValueOrDefault(sku, Unidades.Pieza);
    /// <summary>
    /// Zero is written as "0" directly instead of going through the unit formatter.
    /// </summary>
    private string CantidadTexto(string sku, double cantidad) => cantidad == 0 ? "0" : Unidades.FormatearCantidad(cantidad, UnidadDe(sku));

    private void CerrarEditor(int fila, string columna, string texto)
    {
        // The flag is consumed here whatever path follows, so it affects only the edit that set
        // it.
        var conservar = !_cancelarEdicion;
        _cancelarEdicion = false;
        if (fila < 0 || fila >= _tabla.Rows.Count) return;
        var sku = (string)_tabla.Rows[fila].Tag;
        texto = texto.Trim();
        if (conservar)
        {
            if (columna == "Costo")
            {
                var costo = LeerCosto(texto);
                // A change counts only if it differs by at least half a cent from the stored cost,
                // so re-entering the same amount does not mark the list unsaved.
                if (costo is { } c && Math.Abs(c - _costos.GetValueOrDefault(sku)) >= 0.005) { _costos[sku] = c; _sinGuardar = true; }
            }
            else
            {
                var pedido = LeerCantidadPedir(sku, texto);
                // Null or negative quantities are ignored; zero removes the entry, so the
                // dictionary holds only quantities that are really requested.
                if (pedido is { } p && p >= 0 && p != _cantidades.GetValueOrDefault(sku))
                {
                    if (p > 0) _cantidades[sku] = p;
                    else _cantidades.Remove(sku);
                    _sinGuardar = true;
                }
            }
        }
        // The row is always repainted from the dictionaries, so rejected or cancelled input is
        // replaced by the formatted stored value.
        PintarFila(fila, sku);
        ActualizarResumen();
    }

    /// <summary>
    /// Empty text means zero, which clears the quantity.
    /// </summary>
    private double? LeerCantidadPedir(string sku, string texto)
    {
        var u = UnidadDe(sku);
        if (texto.Length == 0) return 0d;
        if (Unidades.SeVendePorPeso(u))
        {
            var n = Unidades.CantidadANumero(texto, u);
            // Weight units go through Unidades.CantidadANumero; a result of zero or less is
            // rejected unless the text was literally "0" or "0.0".
            return n <= 0 && texto != "0" && texto != "0.0" ? null : n;
        }
        // Piece units must be whole numbers, so "1.5" gives null; a sign is allowed here and a
        // negative result is then discarded by CerrarEditor.
        return int.TryParse(texto, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var entero) ? entero : null;
    }

    private void PintarFila(int fila, string sku)
    {
        var row = _tabla.Rows[fila];
        row.Cells["Costo"].Value = Dinero.Pesos(_costos.GetValueOrDefault(sku));
        row.Cells["Pedir"].Value = CantidadTexto(sku, _cantidades.GetValueOrDefault(sku));
    }

    private void ActualizarResumen()
    {
        // Every listed row counts as a product, including those with nothing to order.
        var productos = _tabla.Rows.Count;
        long unidades = 0;
        double total = 0;
        foreach (DataGridViewRow row in _tabla.Rows)
        {
            var sku = (string)row.Tag;
            var cantidad = _cantidades.GetValueOrDefault(sku);
            // A product sold by weight counts as one unit whatever its quantity, and none when there
            // is nothing to order, as on the printed list. Piece quantities are truncated to whole units.
            unidades += Unidades.SeVendePorPeso(UnidadDe(sku)) && cantidad > 0 ? 1 : (long)cantidad;
            // The money total multiplies the unrounded quantity by the cost, e.g. 3 pieces at
            // 12.50 adds 37.50; the printed ticket rounds each line before adding instead.
            total += cantidad * _costos.GetValueOrDefault(sku);
        }
        var sinGuardar = _sinGuardar ? " •  cambios sin guardar" : "";
        _resumen.Text = $"{productos} producto(s) pendiente(s) · {unidades} unidad(es) por pedir · Cantidad a pagar: {Dinero.Pesos(total)}{sinGuardar}";
    }

    public void CargarPendientes(string? skuSurtido = null)
    {
        // Any open edit is discarded rather than committed, because every row is about to be
        // rebuilt.
        if (_tabla.IsCurrentCellInEditMode)
        {
            _cancelarEdicion = true;
            _tabla.CancelEdit();
            _tabla.EndEdit();
        }
        // A SKU passed in has its pending quantity dropped from memory before the rows are
        // rebuilt; nothing is written to the database here.
        if (skuSurtido != null) _cantidades.Remove(InventarioBD.ClaveSku(skuSurtido));
        // The selected product's ID is kept so the same product can be reselected after the rows
        // are rebuilt.
        var idSeleccionado = _tabla.SelectedRows.Count > 0 ? _tabla.SelectedRows[0].Cells["ID"].Value?.ToString() : null;
        _tabla.Rows.Clear();
        var n = 0;
        foreach (var (p, existencia) in _inventario.ProductosConStockBajo())
        {
            var id = p.Id.Trim();
            var sku = InventarioBD.ClaveSku(id);
            // Only a product seen for the first time gets its cost from the database; an edited
            // cost is not overwritten.
            if (!_costos.ContainsKey(sku)) _costos[sku] = PyMath.Round(p.Costo, 2);
            var unidad = Unidades.Normalizar(p.Unidad);
            _unidades[sku] = unidad;
            // Products sold by weight show their stock with a " kg" suffix.
            var existenciaTexto = Unidades.FormatearCantidad(existencia, unidad) + (Unidades.SeVendePorPeso(unidad) ? " kg" : "");
            var i = _tabla.Rows.Add(id, p.Nombre.Trim(), p.Descripcion.Trim(), existenciaTexto, Dinero.Pesos(_costos[sku]), CantidadTexto(sku, _cantidades.GetValueOrDefault(sku)));
            var row = _tabla.Rows[i];
            row.Tag = sku;
            // Rows with no stock left get the low-stock color, and the rest alternate between two
            // shades by their position in the list.
            row.DefaultCellStyle.BackColor = existencia <= 0
                ? Colores.StockBajo
                : n % 2 == 0 ? Colores.TablaClara : Colores.TablaClaraZebra;
            if (idSeleccionado != null && id == idSeleccionado)
            {
                _tabla.ClearSelection();
                row.Selected = true;
            }
            n++;
        }
        // Without a previous selection the grid is left with nothing selected.
        if (idSeleccionado == null) _tabla.ClearSelection();
        ActualizarResumen();
    }

    private void EnfocarPrimeraFila()
    {
        // With no rows the threshold box takes focus, since there is nothing to edit.
        if (_tabla.Rows.Count == 0) { _umbral.Caja.Focus(); return; }
        if (_tabla.SelectedRows.Count == 0)
        {
            _tabla.Rows[0].Selected = true;
            _tabla.CurrentCell = _tabla.Rows[0].Cells[0];
        }
        _tabla.Focus();
    }

    private void AplicarUmbral()
    {
        if (_tabla.IsCurrentCellInEditMode) _tabla.EndEdit();
        // InventarioBD.EstablecerUmbral validates and stores the text in one call; on failure the
        // box is reset to the stored threshold and focused again.
        if (!InventarioBD.EstablecerUmbral(_umbral.Caja.Text))
        {
            Sonidos.Error();
            Aviso.Error(this, "Escribe un número entero entre 1 y 999.", "Umbral no válido");
            _umbral.Caja.Text = BaseDatos.UmbralStockBajo().ToString(CultureInfo.InvariantCulture);
            _umbral.Caja.Focus();
            return;
        }
        // The box is rewritten with the stored value and both this grid and the inventory window's
        // table are reloaded with the new threshold.
        _umbral.Caja.Text = BaseDatos.UmbralStockBajo().ToString(CultureInfo.InvariantCulture);
        CargarPendientes();
        _inventario.RecargarTabla();
        EnfocarPrimeraFila();
    }

    // Guarda los costos editados en la lista (pueden llegar aquí sin haber pasado
    // por Guardar, p. ej. al imprimir). Vuelve a leer la BD solo si se guardó algo.
    private bool GuardarCostos()
    {
        var editados = new Dictionary<string, double>();
        // Every inventory product is checked, not only the listed ones; a product counts as edited
        // when its rounded stored cost differs from the edited cost by at least half a cent.
        foreach (var producto in _inventario.Datos)
        {
            var sku = InventarioBD.ClaveSku(producto.Id);
            if (_costos.TryGetValue(sku, out var costo) && Math.Abs(PyMath.Round(producto.Costo, 2) - costo) >= 0.005)
                editados[sku] = costo;
        }
        // No edited costs counts as success without touching the database.
        if (editados.Count == 0 || InventarioBD.GuardarCostos(editados))
        {
            // The inventory data is reloaded after a write so the next comparison sees the saved
            // costs and finds nothing left to save.
            if (editados.Count > 0) _inventario.RecargarDatos();
            return true;
        }
        Sonidos.Error();
        Aviso.Error(this, "No se pudieron guardar los costos.", "Error de Base de Datos");
        return false;
    }

    private bool GuardarPendientes(bool silencioso = false)
    {
        if (_tabla.IsCurrentCellInEditMode) _tabla.EndEdit();
        // Every listed SKU without a quantity is sent as 0, so a quantity cleared in the grid
        // replaces the value stored earlier; TryAdd leaves the positive quantities as they are.
        var paraGuardar = new Dictionary<string, double>(_cantidades);
        foreach (DataGridViewRow row in _tabla.Rows) paraGuardar.TryAdd((string)row.Tag, 0);
        // Quantities are written before costs; if the cost write then fails, the quantities stay
        // saved and _sinGuardar stays set.
        if (!InventarioBD.GuardarPedidosSurtir(paraGuardar))
        {
            Sonidos.Error();
            Aviso.Error(this, "No se pudieron guardar las cantidades a pedir.", "Error de Base de Datos");
            return false;
        }
        if (!GuardarCostos())
            return false;
        _sinGuardar = false;
        ActualizarResumen();
        if (!silencioso) Aviso.Info(this, "Cantidades a pedir guardadas correctamente.", "Guardado");
        return true;
    }

    /// <summary>
    /// Pads a name to the column width or cuts it to width minus one plus a period, e.g. "Tornillo
    /// largo" at width 8 becomes "Tornill."; callers pass widths of at least 8.
    /// </summary>
    private static string Cortar(string nombre, int ancho) =>
        nombre.Length <= ancho ? nombre.PadRight(ancho) : nombre[..(ancho - 1)] + ".";

    /// <summary>
    /// Every ticket from this window carries the current threshold as its subtitle line.
    /// </summary>
    private Ticket.Reporte IniciarTicket(Dictionary<string, string> config, string titulo) =>
        Ticket.IniciarReporte(config, titulo, new[] { $"Existencia menor o igual a {BaseDatos.UmbralStockBajo()}" });

    private void Enviar(byte[] datos, Dictionary<string, string> config, string tituloDoc)
    {
        // The printer is named by the "impresora" configuration entry; a failure shows the detail
        // text returned by Impresoras.Enviar.
        var (ok, detalle) = Impresoras.Enviar(datos, config.GetValueOrDefault("impresora"), tituloDoc);
        if (ok) { Aviso.Info(this, "Lista enviada a la impresora.", "Impresión"); return; }
        Sonidos.Atencion();
        Aviso.Advertencia(this, "No se pudo imprimir la lista:\n" + detalle, "Impresión");
    }

    private void ImprimirListaAlmacen()
    {
        if (_tabla.IsCurrentCellInEditMode) _tabla.EndEdit();
        // Lists every product under the threshold from a fresh query, whatever its quantity to
        // order, so it can be printed before any quantity is entered.
        var pendientes = _inventario.ProductosConStockBajo();
        if (pendientes.Count == 0)
        {
            Sonidos.Atencion();
            Aviso.Advertencia(this, "No hay productos por debajo del umbral para listar.", "Nada que imprimir");
            return;
        }
        // Edited costs are saved first so the printed costs match the database; printing stops if
        // that save fails.
        if (!GuardarCostos())
            return;
        var config = BaseDatos.CargarConfiguracion();
        var ticket = IniciarTicket(config, "LISTA PARA ALMACEN");
        // The article column takes what the 10-character cost and 8-character stock columns leave,
        // at least 8, e.g. 30 on a 48-column ticket.
        var columnasArt = Math.Max(8, ticket.Ancho - 10 - 8);
        ticket.NegritaOn();
        ticket.Txt("ARTICULO".PadRight(columnasArt) + "COSTO".PadLeft(10) + "EXIST".PadLeft(8));
        ticket.NegritaOff();
        foreach (var (p, existencia) in pendientes)
        {
            var sku = InventarioBD.ClaveSku(p.Id);
            var nombre = p.Nombre.Trim().Length > 0 ? p.Nombre.Trim() : sku;
            var costo = _costos.GetValueOrDefault(sku);
            var unidad = Unidades.Normalizar(p.Unidad);
            // A zero cost is printed as "-".
            var costoTexto = costo > 0 ? Dinero.Pesos(costo) : "-";
            var existenciaTexto = Unidades.FormatearCantidad(existencia, unidad);
            ticket.Txt(Cortar(nombre, columnasArt) + costoTexto.PadLeft(10) + existenciaTexto.PadLeft(8));
        }
        ticket.Txt(new string('-', ticket.Ancho));
        ticket.Txt($"Productos: {pendientes.Count}");
        Enviar(ticket.Terminar(), config, "Lista para almacen");
    }

    private void ImprimirPendientes()
    {
        if (_tabla.IsCurrentCellInEditMode) _tabla.EndEdit();
        // Current stock is looked up by SKU key from a fresh query, while the printed lines come
        // from the grid rows and the in-memory quantities.
        var existencias = _inventario.ProductosConStockBajo().ToDictionary(par => InventarioBD.ClaveSku(par.Producto.Id), par => par.Cantidad);
        var lineas = new List<(string Nombre, string Existencia, string Pedir, double Costo, double Cantidad, string Unidad)>();
        foreach (DataGridViewRow row in _tabla.Rows)
        {
            var sku = (string)row.Tag;
            var cantidad = _cantidades.GetValueOrDefault(sku);
            // Only products with a positive quantity to order are printed.
            if (cantidad <= 0) continue;
            var u = UnidadDe(sku);
            var nombre = row.Cells["Nombre"].Value?.ToString() ?? "";
            lineas.Add((
                nombre.Length > 0 ? nombre : sku,
                Unidades.FormatearCantidad(existencias.GetValueOrDefault(sku), u),
                Unidades.FormatearCantidad(cantidad, u),
                _costos.GetValueOrDefault(sku),
                cantidad,
                u));
        }
        if (lineas.Count == 0)
        {
            Sonidos.Atencion();
            Aviso.Advertencia(this, "Captura al menos una cantidad a pedir antes de imprimir la lista.", "Nada que imprimir");
            return;
        }
        // Quantities and costs are saved silently before printing, and nothing is printed if
        // either save fails.
        if (!GuardarPendientes(silencioso: true))
            return;
        var config = BaseDatos.CargarConfiguracion();
        var ticket = IniciarTicket(config, "PENDIENTES A SURTIR");
        long unidades = 0;
        double totalPagar = 0;
        // Tickets of 48 columns or more use one line per product, e.g. 48 - 32 leaves 16
        // characters for the article name.
        if (ticket.Ancho >= 48)
        {
            var columnasArt = Math.Max(8, ticket.Ancho - 9 - 6 - 6 - 11);
            ticket.NegritaOn();
            ticket.Txt("ARTICULO".PadRight(columnasArt) + "COSTO".PadLeft(9) + "EXIST".PadLeft(6) + "PEDIR".PadLeft(6) + "TOTAL".PadLeft(11));
            ticket.NegritaOff();
            foreach (var l in lineas)
            {
                // Los productos que se venden por peso cuentan como una unidad.
                unidades += Unidades.SeVendePorPeso(l.Unidad) ? 1 : (long)l.Cantidad;
                // Each line total is rounded with Dinero.RedondearImporte before it is added, so
                // the ticket total is a sum of rounded lines.
                var totalLinea = Dinero.RedondearImporte(l.Cantidad * l.Costo);
                totalPagar += totalLinea;
                var costo = l.Costo > 0 ? Dinero.Pesos(l.Costo) : "-";
                var total = l.Costo > 0 ? Dinero.Pesos(totalLinea) : "-";
                ticket.Txt(Cortar(l.Nombre, columnasArt) + costo.PadLeft(9) + l.Existencia.PadLeft(6) + l.Pedir.PadLeft(6) + total.PadLeft(11));
            }
        }
        else
        {
            // Papel de 58 mm: el costo y el importe se van en una segunda línea.
            var columnasArt = Math.Max(8, ticket.Ancho - 8 - 7);
            ticket.NegritaOn();
            ticket.Txt("ARTICULO".PadRight(columnasArt) + "EXIST.".PadLeft(8) + "PEDIR".PadLeft(7));
            ticket.NegritaOff();
            foreach (var l in lineas)
            {
                unidades += Unidades.SeVendePorPeso(l.Unidad) ? 1 : (long)l.Cantidad;
                var totalLinea = Dinero.RedondearImporte(l.Cantidad * l.Costo);
                totalPagar += totalLinea;
                ticket.Txt(Cortar(l.Nombre, columnasArt) + l.Existencia.PadLeft(8) + l.Pedir.PadLeft(7));
                if (l.Costo > 0)
                {
                    var detalle = $"{l.Pedir} x {Dinero.Pesos(l.Costo)}";
                    var importe = Dinero.Pesos(totalLinea);
                    // The amount is pushed to the right edge after a 3-space indent, e.g. a
                    // 10-character detail and a 6-character amount on a 32-column ticket leave 13
                    // spaces; at least one space is kept.
                    var colDet = Math.Max(1, ticket.Ancho - 3 - detalle.Length - importe.Length);
                    ticket.Txt("   " + detalle + new string(' ', colDet) + importe);
                }
            }
        }
        ticket.Txt(new string('-', ticket.Ancho));
        ticket.Txt($"Productos: {lineas.Count}");
        ticket.NegritaOn();
        ticket.Txt($"Total de unidades a pedir: {unidades}");
        // The amount to pay is printed only when some listed product has a cost.
        if (totalPagar > 0)
        {
            var etiqueta = "TOTAL A PAGAR:";
            var importe = Dinero.Pesos(totalPagar);
            ticket.Txt(etiqueta + new string(' ', Math.Max(1, ticket.Ancho - etiqueta.Length - importe.Length)) + importe);
        }
        ticket.NegritaOff();
        Enviar(ticket.Terminar(), config, "Pendientes a Surtir");
    }

    private void AlCerrar(object? sender, FormClosingEventArgs e)
    {
        // A close that has already been confirmed passes through without a second prompt.
        if (_cerrando) return;
        // An open edit is committed first so its change is counted in _sinGuardar before the
        // check.
        if (_tabla.IsCurrentCellInEditMode) _tabla.EndEdit();
        // Only a close started by the user asks about unsaved changes; closes with any other
        // reason discard them without asking.
        if (_sinGuardar && e.CloseReason == CloseReason.UserClosing &&
            !Confirmacion.Mostrar(this, "", "", "Hay cantidades a pedir sin guardar.\n¿Deseas cerrar y descartarlas?", "Sí, descartar", "Cambios sin guardar") )
        {
            e.Cancel = true;
            return;
        }
        _cerrando = true;
    }
}
