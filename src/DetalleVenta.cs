/*
 * A fixed-size dialog that shows one saved sale's line items and totals, and offers five actions:
 * delete the sale, open a return or exchange, reprint a return note, reprint the ticket, or close.
 * Poblar fills the grid and stores the sale id and folio, and every action reads those stored
 * values back. The keyboard drives a painted highlight across the buttons in _botones: Left and
 * Right move it, Enter fires it and Escape closes. A deletion or a completed return closes the
 * form first and then calls DespuesDeCambiar on the owning history window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
namespace ZalraFen;

/// <summary>Detalle de una venta, con Eliminar/Reimprimir/Cerrar.</summary>
class DetalleVenta : Form
{
    static readonly Color Bg = Colores.GrisVentana;
    readonly VentanaHistorial _historial;
    readonly Label _titulo, _resumen;
    readonly MensajeParpadeante _exito;
    readonly DataGridView _tabla;
    /// <summary>
    /// Position in this array matters: Acomodar reads buttons by index, and the last one is treated
    /// as «Cerrar».
    /// </summary>
    readonly BotonPlano[] _botones;
    /// <summary>
    /// Index of the highlighted button in _botones; MoverFoco clamps it and SeleccionarCerrar
    /// resets it.
    /// </summary>
    int _indiceBoton;
    long _ventaId;
    /// <summary>
    /// Shown folio, set by Poblar and reused in the delete warnings.
    /// </summary>
    string _folio = "";

    public DetalleVenta(VentanaHistorial historial)
    {
        _historial = historial;
        Text = "Detalle de Venta";
        if (Escala.Icono is not null) Icon = Escala.Icono;
        BackColor = Bg; Font = Escala.Letra(10);
        KeyPreview = true; FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Escala.E(this, 880), Escala.E(this, 470));

        _titulo = new Label { Text = "", Font = Escala.Letra(13, FontStyle.Bold), ForeColor = Colores.VentanaTexto,
                              AutoSize = true, BackColor = Bg, UseMnemonic = false };

        _tabla = TablaGris.Crear(this, ("Producto", "Producto", 260, true), ("Precio", "Precio Unit.", 110, false),
                                 ("Cantidad", "Cantidad", 100, false), ("Subtotal", "Subtotal", 110, false));

        _resumen = new Label { Text = "", Font = Escala.Letra(12, FontStyle.Bold), ForeColor = Colores.VentanaVerde,
                               AutoSize = true, BackColor = Bg };
        _exito = new MensajeParpadeante(Colores.VentanaVerde, Bg) { Font = Escala.Letra(12, FontStyle.Bold) };

        var bEli = new BotonPlano("Eliminar Venta", "rojo") { Size = new Size(Escala.E(this, 141), Escala.E(this, 40)), ConMarco = true };
        var bDev = new BotonPlano("Devolver / Cambiar", "azul") { Size = new Size(Escala.E(this, 168), Escala.E(this, 40)), ConMarco = true };
        var bNota = new BotonPlano("Nota de Devolución", "azul") { Size = new Size(Escala.E(this, 177), Escala.E(this, 40)), ConMarco = true };
        var bRei = new BotonPlano("Reimprimir Ticket", "verde") { Size = new Size(Escala.E(this, 168), Escala.E(this, 40)), ConMarco = true };
        var bCer = new BotonPlano("Cerrar", "naranja") { Size = new Size(Escala.E(this, 132), Escala.E(this, 40)), ConMarco = true };
        bEli.Click += (_, _) => EliminarVenta();
        bDev.Click += (_, _) => AbrirDevolucion();
        bNota.Click += (_, _) => ReimprimirNota();
        bRei.Click += (_, _) => Reimprimir();
        bCer.Click += (_, _) => Close();
        // Left/Right walk this order, and SeleccionarCerrar relies on «Cerrar» being last.
        _botones = [bEli, bDev, bNota, bRei, bCer];

        Controls.AddRange([_titulo, _tabla, _resumen, _exito]);
        Controls.AddRange(_botones);

        Layout += (_, _) => Acomodar();
        // Acomodar also runs when the flashing message resizes, not only on layout passes.
        _exito.CambioDeTamano += Acomodar;
        Shown += (_, _) => _tabla.ClearSelection();   // ve entrar, sin selección pintada
        // The grid is skipped by Tab; keyboard navigation is handled over the buttons in
        // ProcessCmdKey.
        _tabla.TabStop = false;
    }

    /// <summary>
    /// Lays out from the bottom up: button row, then summary, then the grid stretched between title
    /// and summary. For example, at scale 1 with height 470, abajo = 470 - 15 - 40 = 415 and the
    /// summary starts 10 px plus its own height above that.
    /// </summary>
    void Acomodar()
    {
        int ancho = ClientSize.Width, margen = Escala.E(this, 15);
        _titulo.Location = new Point((ancho - _titulo.Width) / 2, Escala.E(this, 15));
        int abajo = ClientSize.Height - margen - _botones[0].Height;
        int yResumen = abajo - Escala.E(this, 10) - _resumen.PreferredHeight;   // empieza tras la franja y el resumen
        _tabla.SetBounds(margen, _titulo.Bottom + Escala.E(this, 10), ancho - 2 * margen,
                         yResumen - Escala.E(this, 10) - (_titulo.Bottom + Escala.E(this, 10)));
        _resumen.Location = new Point(margen, yResumen);
        _exito.Location = new Point(_resumen.Right + Escala.E(this, 25), yResumen);
        var (bEli, bDev, bNota, bRei, bCer) = (_botones[0], _botones[1], _botones[2], _botones[3], _botones[4]);
        bEli.Location = new Point(margen, abajo);
        bDev.Location = new Point(bEli.Right + Escala.E(this, 6), abajo);
        // The three right-hand buttons are chained right to left, each placed from the previous
        // one's Left, so this order must be kept.
        bCer.Location = new Point(ancho - margen - bCer.Width, abajo);
        bRei.Location = new Point(bCer.Left - Escala.E(this, 14) - bRei.Width, abajo);
        bNota.Location = new Point(bRei.Left - Escala.E(this, 14) - bNota.Width, abajo);
    }

    /// <summary>
    /// Runs before the focused control sees the key, so Enter fires the highlighted button whatever
    /// control holds focus.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Escape: Close(); return true;
            case Keys.Left: MoverFoco(-1); return true;
            case Keys.Right: MoverFoco(1); return true;
            case Keys.Enter: _botones[_indiceBoton].Pulsar(); return true;
            default: return base.ProcessCmdKey(ref msg, keyData);
        }
    }
    private void PintarFoco()
    {
        for (int i = 0; i < _botones.Length; i++)
        {
            // The highlight is only an amber outline; non-selected buttons get null, and
            // Invalidate forces the repaint.
            _botones[i].Contorno = i == _indiceBoton ? Colores.VentanaAmbar : null;
            _botones[i].Invalidate();
        }
    }
    void MoverFoco(int delta)
    {
        // No wrap-around: Left at index 0 stays at 0, Right at index 4 stays at 4.
        _indiceBoton = Math.Clamp(_indiceBoton + delta, 0, _botones.Length - 1);
        PintarFoco();
    }
    /// <summary>Al abrir, la selección es «Cerrar».</summary>
    public void SeleccionarCerrar()
    {
        _indiceBoton = _botones.Length - 1;
        PintarFoco();
    }

    /// <summary>
    /// Must run before any action, since they all use _ventaId. With an empty IdVenta and id 42,
    /// the folio becomes "#42".
    /// </summary>
    public void Poblar(long ventaId, VentaGuardada venta)
    {
        _ventaId = ventaId;
        _folio = string.IsNullOrEmpty(venta.IdVenta) ? $"#{ventaId}" : venta.IdVenta;
        _titulo.Text = $"Venta {_folio}  —  {Fechas.Legible(venta.FechaHora)}";
        _tabla.Rows.Clear();
        // Already-returned quantities are keyed by SKU key; a product with no entry reads as 0
        // below.
        var devueltas = HistorialBD.PiezasYaDevueltas(ventaId);
        bool conDevolucion = false;
        foreach (var (clave, r) in venta.Carrito)
        {
            string u = Unidades.Normalizar(r.Unidad);
            double c = Unidades.CantidadANumero(r.Cantidad, u);
            string nombre = r.Nombre;
            double yaDev = devueltas.GetValueOrDefault(InventarioBD.ClaveSku(clave));
            if (yaDev != 0)
            {
                conDevolucion = true;
                nombre += $"   (devuelto: {Unidades.FormatearCantidad(yaDev, u)})";
            }
            // The subtotal is recomputed as unit price times numeric quantity, then rounded by
            // RedondearImporte.
            _tabla.Rows.Add(nombre, Dinero.Pesos(r.Precio),
                            Unidades.FormatearCantidad(c, u), Dinero.Pesos(Dinero.RedondearImporte(r.Precio * c)));
        }
        _tabla.ClearSelection();
        // Only Total goes through Dinero.Pesos; Efectivo and Cambio are inserted as stored.
        string texto = $"Total: {Dinero.Pesos(venta.Total)}    Efectivo: {venta.Efectivo}    Cambio: {venta.Cambio}";
        if (conDevolucion) texto += "    ·  Tiene devolución";
        _resumen.Text = texto;
        // The new summary text changes its size, which moves the flashing message placed after it.
        Acomodar();
        SeleccionarCerrar();
    }

    /// <summary>
    /// Reloads the sale from the database instead of reusing Poblar's data. A missing sale returns
    /// silently, and an empty cart shows an error.
    /// </summary>
    void Reimprimir()
    {
        var v = HistorialBD.ObtenerVentaCompleta(_ventaId);
        if (v is null) return;
        if (v.Carrito.Count == 0) { Aviso.Error(this, $"No se encontraron los artículos de la venta #{_ventaId}.", "Error"); return; }
        DateTime? fecha = Fechas.Leer(v.FechaHora, out var d) ? d : null;
        // Without IdVenta, the ticket uses the bare numeric id in invariant culture, with no "#".
        ImprimirTicket.Venta(this, v.Carrito, v.Total, v.Efectivo, v.Cambio,
            string.IsNullOrEmpty(v.IdVenta) ? _ventaId.ToString(System.Globalization.CultureInfo.InvariantCulture) : v.IdVenta,
            v.Descuento, fecha, exito => { if (exito && !IsDisposed) _exito.Mostrar("¡¡Exitoso!!"); });
        SeleccionarCerrar();
    }

    void EliminarVenta()
    {
        // Any registered return blocks deletion entirely; the user is sent to the return flow
        // instead.
        if (HistorialBD.VentasConDevoluciones([_ventaId]).Count > 0)
        {
            Sonidos.Atencion();
            Aviso.Advertencia(this, $"La venta {_folio} ya tiene una devolución registrada, así que no se puede eliminar.\n\n" +
                "Si el cliente devolvió más, usa «Devolver / Cambiar».", "Esta venta tiene devoluciones");
            return;
        }
        // Deletion needs both confirmation and the code from InventarioBD.CodigoEliminar;
        // cancelling returns here with nothing changed.
        if (!Confirmacion.Mostrar(this, "", "",
                $"¿Eliminar PERMANENTEMENTE la venta {_folio}?\n\n" +
                "El stock vendido en esta venta se repondrá al inventario.\nEsta acción no se puede deshacer.",
                "Sí, eliminar", "Eliminar Venta", true, true, true, InventarioBD.CodigoEliminar(),
                "Introduce el código para eliminar la venta:", "Cancelar", null)) return;
        // On a database error the message is shown and the form stays open.
        try { HistorialBD.EliminarVentas([_ventaId]); }
        catch (Exception ex) { Aviso.Error(this, "Error al eliminar la venta: " + ex.Message, "Error de Base de Datos"); return; }
        // The detail closes before the history window refreshes.
        Close();
        _historial.DespuesDeCambiar();
    }

    /// <summary>Reimprime una nota de devolución de esta venta.</summary>
    void ReimprimirNota()
    {
        var notas = HistorialBD.DevolucionesDeVenta(_ventaId);
        if (notas.Count == 0)
        {
            Sonidos.Atencion();
            Aviso.Info(this, "Esta venta no tiene ninguna devolución registrada.", "Sin devoluciones");
            return;
        }

        // Fetches a note's rows by folio; a note with neither returned nor exchanged rows is
        // reported as an error instead of printed.
        void Reimprimir(string folio)
        {
            var (idVenta, devolver, cambio, fecha) = HistorialBD.ObtenerDevolucion(folio);
            if (devolver.Count == 0 && cambio.Count == 0)
            { Sonidos.Error(); Aviso.Error(this, $"No se encontraron los renglones de la nota {folio}.", "Sin datos"); return; }
            DateTime? fechaD = Fechas.Leer(fecha, out var d) ? d : null;
            ImprimirTicket.Devolucion(this, folio, idVenta, devolver, cambio, fechaD);
        }

        // A single note is printed directly, with no picker.
        if (notas.Count == 1) { Reimprimir(notas[0].Folio); return; }

        using var dlg = new DialogoBase("Notas de devolución", Bg, Bg);
        dlg.QuitarFranja();
        int anchoTabla = Escala.E(dlg, 590);
        var etiqueta = new Label
        {
            Text = "Esta venta tiene varias devoluciones", Font = Escala.Letra(12, FontStyle.Bold),
            ForeColor = Colores.VentanaTexto, BackColor = Bg, AutoSize = true, Anchor = AnchorStyles.Top,
        };
        var tabla = TablaGris.Crear(dlg, ("Nota", "Nota", 120, false), ("Fecha", "Fecha", 220, false),
                                    ("Devuelto", "Devuelto", 120, false), ("Cambio", "A cambio", 120, false));
        foreach (var (folio, fechaNota, devuelto, cambioNota) in notas)
        {
            int renglon = tabla.Rows.Add(folio, Fechas.Legible(fechaNota), Dinero.Pesos(devuelto), Dinero.Pesos(cambioNota));
            // The folio is kept in the row's Tag, so Aceptar reads it without depending on the
            // displayed text.
            tabla.Rows[renglon].Tag = folio;
        }
        tabla.Size = new Size(anchoTabla, TablaGris.AltoParaRenglones(tabla, 6));

        // Stays null when the picker is cancelled or closed with Escape, so nothing is printed.
        string? elegido = null;          // el folio del renglón elegido en la tabla
        void Aceptar()
        {
            // Double-click, Enter and the button all share this; with no selected row it does
            // nothing.
            if (tabla.SelectedRows.Count == 0) return;
            elegido = (string)tabla.SelectedRows[0].Tag!; dlg.Close();
        }

        tabla.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Aceptar(); };
        var bRei = new BotonPlano("Reimprimir", "verde") { Size = new Size(Escala.E(dlg, 126), Escala.E(dlg, 34)) };
        var bCer = new BotonPlano("Cancelar", "naranja") { Size = new Size(Escala.E(dlg, 108), Escala.E(dlg, 34)) };
        bRei.Click += (_, _) => Aceptar();
        bCer.Click += (_, _) => dlg.Close();
        var fila = new Panel { BackColor = Bg, Size = new Size(anchoTabla, Escala.E(dlg, 34)) };
        bCer.Location = new Point(anchoTabla - bCer.Width, 0);
        bRei.Location = new Point(bCer.Left - Escala.E(dlg, 8) - bRei.Width, 0);
        fila.Controls.Add(bRei); fila.Controls.Add(bCer);

        dlg.Apilar(Escala.E(dlg, 15), Escala.E(dlg, 14), anchoTabla,
            (etiqueta, 0), (tabla, Escala.E(dlg, 8)), (fila, Escala.E(dlg, 12)));
        dlg.Teclas[Keys.Escape] = dlg.Close;
        dlg.Teclas[Keys.Enter] = Aceptar;
        // Preselects the first row and focuses the grid, so Enter reprints it immediately.
        dlg.Shown += (_, _) => { if (tabla.Rows.Count > 0) { tabla.Rows[0].Selected = true; tabla.CurrentCell = tabla.Rows[0].Cells[0]; } tabla.Focus(); };
        dlg.MostrarSobre(null, false);
        // Printing happens only after MostrarSobre returns and the picker has closed.
        if (elegido is not null) Reimprimir(elegido);
    }

    /// <summary>
    /// Offers only lines that still have quantity left to return; if none remain, it reports that
    /// and stops.
    /// </summary>
    void AbrirDevolucion()
    {
        var venta = HistorialBD.ObtenerVentaCompleta(_ventaId);
        if (venta is null) return;
        string folio = string.IsNullOrEmpty(venta.IdVenta) ? $"#{_ventaId}" : venta.IdVenta;
        var devueltas = HistorialBD.PiezasYaDevueltas(_ventaId);
        var pendiente = new OrderedDictionary<string, RenglonCarrito>();
        foreach (var (clave, r) in venta.Carrito)
        {
            // Rounding to 3 decimals keeps float residue from counting as pending. For example, 3
            // sold minus 1 returned gives 2 and the line is kept, while 2 minus 2 gives 0 and it
            // is dropped.
            double restante = PyMath.Round(Unidades.CantidadANumero(r.Cantidad, r.Unidad) - devueltas.GetValueOrDefault(InventarioBD.ClaveSku(clave)), 3);
            // Stores the original cart line with its full quantity; the returned amounts travel
            // separately in devueltas.
            if (restante > 0) pendiente[clave] = r;
        }
        if (pendiente.Count == 0)
        {
            Sonidos.Atencion();
            Aviso.Info(this, $"De la venta {folio} ya se devolvió todo.", "Nada por devolver");
            return;
        }
        // Only a confirmed return closes this detail and refreshes the history.
        if (Devolucion.Mostrar(this, _ventaId, folio, venta, pendiente, devueltas))
        {
            Close();
            _historial.DespuesDeCambiar();
        }
    }
}
