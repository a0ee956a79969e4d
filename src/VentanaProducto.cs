using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ZalraFen;

/// <summary>
/// Ventana "Agregar Nuevo Producto" / "Editar Producto" (ventana_producto.py): campos, botones con Enter, cancelar con Esc y, al guardar, InventarioBD.GuardarProducto + refrescar el inventario.
/// </summary>
internal static class VentanaProducto
{
    private const string AvisoQr =
        "El código escaneado parece ser un código QR, no un código de barras de producto " +
        "(puede que el lector haya leído por error un QR cercano). Vuelve a escanear el código de barras.";

    /// <summary>
    /// Opens the add dialog when producto is null and the edit dialog otherwise; it blocks until
    /// the dialog closes, and the dialog is always disposed on exit.
    /// </summary>
    public static void Mostrar(VentanaInventario inventario, Producto? producto)
    {
        bool agregar = producto is null;
        var dlg = new DialogoBase(agregar ? "Agregar Nuevo Producto" : "Editar Producto", Colores.GrisVentana, Colores.GrisVentana);
        try
        {
            dlg.QuitarFranja();
            (string Etiqueta, int Ancho)[] campos =
            {
                ("Cod de barras:", 150), ("Nombre:", 330), ("Descripción:", 330), ("Precio:", 150), ("Existencia:", 150)
            };
            Font letra = Escala.Letra(10);
            // The label column is sized to the widest of all captions, including the two per-kilo
            // captions that are not in campos, so switching to "Pesado (kilos)" never clips a
            // label.
            int anchoE = campos.Select(c => c.Etiqueta).Append("Existencia kg:").Append("Precio x kilo:").Max(t => TextRenderer.MeasureText(t, letra).Width) + Escala.E(dlg, 4);
            var panel = new Panel { BackColor = Colores.GrisVentana };
            var etiquetas = new List<Label>();
            var cajas = new List<CampoTexto>();
            int y = 0, gap = Escala.E(dlg, 5) + anchoE + Escala.E(dlg, 10);
            foreach (var (etiqueta, ancho) in campos)
            {
                y += Escala.E(dlg, 10);
                var l = new Label { Text = etiqueta, Font = letra, ForeColor = Colores.VentanaTexto, BackColor = Colores.GrisVentana, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
                l.SetBounds(Escala.E(dlg, 5), y, anchoE, Escala.E(dlg, 36));
                var caja = new CampoTexto(letra, Color.White, Colores.GrisBorde, 8, 1);
                caja.SetBounds(gap, y, Escala.E(dlg, ancho), Escala.E(dlg, 36));
                caja.Caja.ForeColor = Colores.VentanaTexto;
                panel.Controls.Add(l); panel.Controls.Add(caja);
                etiquetas.Add(l); cajas.Add(caja);
                y += Escala.E(dlg, 36) + Escala.E(dlg, 10);
            }
            var cId = cajas[0].Caja; var cNombre = cajas[1].Caja; var cDescripcion = cajas[2].Caja; var cPrecio = cajas[3].Caja; var cExistencia = cajas[4].Caja;
            var lblPrecio = etiquetas[3]; var lblExistencia = etiquetas[4];

            // Unidad de venta — sólo aparece cuando el modo pesado está activado. La etiqueta
            // del precio cambia a "Precio x kilo:" y la de la existencia a "Existencia kg:" cuando se vende por peso.
            string unidadInicial = Unidades.Normalizar(producto?.Unidad);
            // The unit selector also shows when the shop has turned heavy products off but this
            // product is already sold by weight, so editing it cannot silently turn it back into
            // pieces.
            bool pesadoActivo = InventarioBD.SeVendenProductosPesados() || Unidades.SeVendePorPeso(unidadInicial);
            var rbPieza = new RadioButton { Text = "Por pieza", Font = letra, ForeColor = Colores.VentanaTexto, BackColor = Colores.GrisVentana, AutoSize = true, Checked = true };
            var rbPeso = new RadioButton { Text = "Pesado (kilos)", Font = letra, ForeColor = Colores.VentanaTexto, BackColor = Colores.GrisVentana, AutoSize = true };
            void SincronizarEtiquetasUnidad()
            {
                bool pesado = rbPeso.Checked;
                lblPrecio.Text = pesado ? "Precio x kilo:" : "Precio:";
                lblExistencia.Text = pesado ? "Existencia kg:" : "Existencia:";
            }
            // A single handler is enough because checking one radio button in the group unchecks
            // the other, and CheckedChanged fires on rbPieza either way.
            rbPieza.CheckedChanged += (_, _) => SincronizarEtiquetasUnidad();
            if (pesadoActivo)
            {
                var etUnidad = new Label { Text = "Se vende:", Font = letra, ForeColor = Colores.VentanaTexto, BackColor = Colores.GrisVentana, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
                etUnidad.SetBounds(Escala.E(dlg, 5), y, anchoE, rbPieza.PreferredSize.Height);
                rbPieza.Location = new Point(gap, y);
                rbPeso.Location = new Point(rbPieza.Left + rbPieza.PreferredSize.Width + Escala.E(dlg, 14), y);
                panel.Controls.AddRange(new Control[] { etUnidad, rbPieza, rbPeso });
                y += rbPieza.PreferredSize.Height + Escala.E(dlg, 10);
            }

            var mensaje = new MensajeParpadeante(Colores.VentanaVerde, Colores.GrisVentana) { Location = new Point(Escala.E(dlg, 5), y) };
            panel.Controls.Add(mensaje);
            int yBotones = y;
            var btnGuardar = agregar ? new BotonPlano("Guardar", "verde", 12f) : new BotonPlano("Actualizar", "azul", 12f);
            btnGuardar.Size = new Size(Escala.E(dlg, 108), Escala.E(dlg, 34));
            var btnCancelar = new BotonPlano("Cancelar", "naranja", 12f) { Size = new Size(Escala.E(dlg, 108), Escala.E(dlg, 34)) };
            panel.Controls.Add(btnGuardar); panel.Controls.Add(btnCancelar);
            int anchoPanel = Math.Max(Escala.E(dlg, 460), gap + Escala.E(dlg, 330) + Escala.E(dlg, 5));
            // El "Agregado Correctamente" tiene margen arriba; los botones se colocan debajo sólo cuando el
            // aviso está visible, así no se encima sobre él. Al aparecer/desaparecer el aviso hay que recolocarlos.
            void ColocarBotones()
            {
                // The buttons drop below the flashing message only while it is visible. The dialog
                // height is changed only after the handle exists; before that, Apilar sets the
                // size.
                int yBtn = yBotones + (mensaje.Visible ? mensaje.PreferredHeight + Escala.E(dlg, 4) : 0) + Escala.E(dlg, 5);
                btnGuardar.Location = new Point(0, yBtn);
                btnCancelar.Location = new Point(btnGuardar.Right + Escala.E(dlg, 10), yBtn);
                panel.Size = new Size(anchoPanel, btnCancelar.Bottom + Escala.E(dlg, 5));
                if (dlg.IsHandleCreated) dlg.ClientSize = new Size(dlg.ClientSize.Width, panel.Bottom + Escala.E(dlg, 6));
            }
            // The buttons have to be placed again whenever the message appears or goes away, or
            // they would overlap it or leave a gap.
            mensaje.CambioDeTamano += ColocarBotones;
            ColocarBotones();

            Campos.Capitalizar(cNombre); Campos.Capitalizar(cDescripcion);
            var todas = new[] { cId, cNombre, cDescripcion, cPrecio, cExistencia };
            Campos.EnlazarFlechas(todas);   // ↑/↓ entre los campos del formulario (event_ventana_producto.py)
            if (!agregar && producto is not null)
            {
                cId.Text = producto.Id; cId.ReadOnly = true;
                cNombre.Text = producto.Nombre; cDescripcion.Text = producto.Descripcion;
                cPrecio.Text = producto.Precio != 0 ? Dinero.Simple(producto.Precio) : "0.00";
                // This follows the stored unit, not pesadoActivo. If the selector is hidden,
                // rbPeso stays unchecked, and saving writes "PZA".
                rbPeso.Checked = Unidades.SeVendePorPeso(unidadInicial); rbPieza.Checked = !rbPeso.Checked;
                SincronizarEtiquetasUnidad();
                // Stock is stored as a number and shown through the unit formatter, so a product
                // sold by weight keeps its decimals and a piece product shows a whole number.
                cExistencia.Text = Unidades.FormatearCantidad(Unidades.CantidadANumero(producto.Existencia, unidadInicial), unidadInicial);
            }

            // Validación y guardado del producto (guardar_producto de event_ventana_producto.py) y al guardar OK limpia los campos de
            // inventario.actualizador_tablas. Devuelve false si la validación falla y avisa con un cuadro de error.
            bool GuardarProducto()
            {
                string id = cId.Text.Trim();
                // Only new codes are upper-cased. On edit the field is read-only, and it is
                // matched against the stored Id with only the whitespace trimmed.
                if (agregar) id = id.ToUpperInvariant();
                string nombre = cNombre.Text.Trim();
                string descripcion = cDescripcion.Text.Trim();
                string precioTxt = cPrecio.Text.Trim();
                string existenciaTxt = cExistencia.Text.Trim();

                // A code and a name are required; description may be empty.
                if (id.Length == 0 || nombre.Length == 0)
                { Aviso.Error(dlg, "Los campos Sku y Nombre son obligatorios.", "Error"); return false; }

                // Si el campo Sku trae un QR, no es un código de barras de producto: se avisa y se limpia el campo para reescanear.
                // Sólo al agregar; al editar el Sku viene de BD.
                if (agregar && Codigos.PareceQr(id))
                {
                    Sonidos.Error();
                    Aviso.Advertencia(dlg, "El Sku ingresado parece ser un código QR, no un código de barras de producto. Vuelve a escanear el código de barras.", "Código no reconocido");
                    cId.Clear(); cId.Focus();
                    return false;
                }

                // Unidad de venta elegida. "PZA" por defecto; sólo se distingue cuando el selector está
                // activo y el operador eligió "Pesado (kilos)".
                string unidad = rbPeso.Checked ? Unidades.Peso : Unidades.Pieza;

                string? error = null;
                double precio = 0; double existencia = 0;

                // Precio canónico (normalizar_monto de inventario) antes de validar (ver nota funcional en producto.py, que aquí se aplica igual)
                string precioNorm = Dinero.NormalizarMonto(precioTxt);
                // The price is normalized before parsing, so the error message quotes the text the
                // operator typed, not the normalized form.
                if (!Dinero.Leer(precioNorm, out precio)) error = "El precio \"" + precioTxt + "\" no es un número.";
                else if (!double.IsFinite(precio)) error = "El precio no es un número válido.";
                // Rounding runs even when parsing failed; that is harmless because the error
                // already stops the save. A valid 12.345 is stored as 12.35 or 12.34, depending on
                // PyMath's rounding rule.
                precio = PyMath.Round(precio, 2);

                // Existencia: "KG" acepta decimales; "PZA" sigue siendo entera.
                if (error is null)
                {
                    if (Unidades.SeVendePorPeso(unidad))
                    {
                        // Weight accepts a decimal comma, so "1,5" reads as 1.5 kg. A piece count
                        // goes through int.TryParse with invariant culture, so "1.5" or "1,5" is
                        // rejected.
                        if (!Dinero.Leer(existenciaTxt.Replace(',', '.'), out existencia) || !double.IsFinite(existencia))
                            error = "La existencia no es un número válido.";
                        else existencia = Unidades.CantidadANumero(existencia, unidad);
                    }
                    else if (int.TryParse(existenciaTxt, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ex)) existencia = ex;
                    else error = "La existencia \"" + existenciaTxt + "\" no es un número entero.";
                }

                // Permitimos precio = 0 (productos de cortesía / sin costo). Sólo descartamos negativos.
                if (error is null)
                {
                    // Zero is allowed for both fields; only negative values are blocked.
                    if (precio < 0 || existencia < 0) error = "Precio y existencia no pueden ser negativos.";
                }

                if (error is not null) { Aviso.Error(dlg, "Precio y Existencia deben ser números válidos y no negativos.\nDetalle: " + error, "Error de Validación"); return false; }

                // Validar unicidad del SKU — un código identifica exactamente un producto.
                Producto p;
                if (agregar)
                {
                    // The duplicate check looks at the rows loaded in the inventory window,
                    // comparing trimmed, upper-cased Ids against the code that was already
                    // upper-cased above.
                    if (ConsultarId(id, out _))
                    { Aviso.Error(dlg, "Ya existe un producto con el Sku/ID " + id + ".", "Error"); return false; }
                    p = new Producto { Id = id, Nombre = nombre, Descripcion = descripcion, Precio = precio, Existencia = existencia, Unidad = unidad };
                }
                else
                {
                    var buscado = inventario.Datos.FirstOrDefault(x => x.Id.Trim() == id);
                    if (buscado is null)
                    { Aviso.Error(dlg, "No se encontró producto con Sku/ID " + id + " para actualizar.", "Error"); return false; }
                    // Costo has no field in this dialog, so it is copied from the loaded row to
                    // keep an update from clearing it.
                    p = new Producto { Id = buscado.Id, Nombre = nombre, Descripcion = descripcion, Precio = precio, Existencia = existencia, Costo = buscado.Costo, Unidad = unidad };
                }

                var (exito, msg) = InventarioBD.GuardarProducto(p);
                if (!exito) { Aviso.Error(dlg, msg, "Base de datos"); return false; }
                // The inventory list is refreshed before the fields are cleared or the dialog
                // closes, so the new or edited row is already in inventario.Datos for the next
                // duplicate check.
                inventario.DespuesDeCambiar(null);
                if (agregar)  // al guardar OK se limpian los campos para agregar otro producto
                {
                    // After a successful add, the dialog stays open for the next product. The unit
                    // radio buttons are not reset, so the next item keeps the last unit chosen.
                    foreach (var c in todas) c.Clear();
                    cId.Focus();                        // el cursor queda listo para escanear el código del siguiente producto
                    mensaje.Mostrar("Agregado Correctamente");  // aviso parpadeante verde (ventana_agregar_productos)
                }
                else dlg.Close();
                return true;
            }

            btnGuardar.Click += (_, _) => GuardarProducto();
            btnCancelar.Click += (_, _) => dlg.Close();
            dlg.Teclas[Keys.Enter] = () =>
            {
                // Enter in the code field only checks the code and moves on. Saving by keyboard
                // happens only from Existencia, the last field; any other field passes focus to
                // the next one.
                if (cId.Focused && agregar) VerificarCodigo();          // consultar_id — Enter en el campo Id
                else if (cExistencia.Focused) GuardarProducto();
                else
                {
                    int i = Array.FindIndex(todas, t => t.Focused);
                    if (i >= 0 && i + 1 < todas.Length) todas[i + 1].Focus();
                }
            };
            dlg.Teclas[Keys.Escape] = dlg.Close;

            // Enter en el campo Id al agregar: un QR se rechaza (sonido de error, se limpia el campo para reescanear); si ya existe
            // un producto con ese Id se avisa y se selecciona el texto; si no, el cursor pasa a Nombre. ConsultarId devuelve true
            // si el producto ya existe.
            bool ConsultarId(string id, out Producto? encontrado)
            {
                // A null Id in the loaded rows would throw here. The parameter id must already be
                // trimmed and upper-cased, as both callers do.
                encontrado = inventario.Datos.FirstOrDefault(p => p.Id.Trim().ToUpperInvariant() == id);
                return encontrado is not null;
            }
            void VerificarCodigo()
            {
                string id = cId.Text.Trim().ToUpperInvariant();
                if (id.Length == 0) return;
                if (Codigos.PareceQr(id))  // event_ventana_producto.py: código QR en el campo Id → error, se limpia y se reescanea
                {
                    Sonidos.Error();
                    Aviso.Advertencia(dlg, AvisoQr, "Código no reconocido");
                    cId.Clear(); cId.Focus();
                    return;
                }
                if (ConsultarId(id, out var encontrado))
                {
                    Aviso.Error(dlg, $"Ya existe un producto con el Sku/ID {id}:\n{encontrado!.Nombre}\n\n" +
                        "Puedes editarlo desde Inventario o escanear un código distinto.", "Producto ya registrado");
                    // The text is selected so that the next scan replaces the duplicate code.
                    cId.Focus(); cId.SelectAll();
                    return;
                }
                cNombre.Focus();
            }
            dlg.Apilar(Escala.E(dlg, 20), Escala.E(dlg, 20) - Escala.E(dlg, 10), anchoPanel, new (Control, int)[] { (panel, 0) });
            dlg.Shown += (_, _) => cId.Focus();

            // The inventory window is paused while the modal dialog is open. The finally block
            // resumes it even if the dialog throws.
            inventario.Pausar(true);
            try { dlg.MostrarSobre(inventario); }
            finally { inventario.Pausar(false); }
            inventario.EnfocarBuscador();
        }
        finally { dlg.Dispose(); }
    }
}
