/*
 * Builds and runs a modal dialog that adds stock to an existing inventory product, found by its
 * scanned code. Pressing Enter in the code field looks the product up in the open inventory
 * window's data. It then shows the product's description and whole-number stock, or a blinking
 * not-found notice. Pressing Enter in the quantity field, or clicking Agregar, validates the input
 * and saves a new record with the summed stock. It then zeroes that code's pending order and
 * refreshes the inventory. Two timers share state with the local functions: one blinks the notice
 * label and one resets the form 2.5 seconds after a notice.
 */
using System.Globalization;

namespace ZalraFen;

/// <summary>
/// Ventana modal donde se agrega existencia a un producto ya registrado, a partir del código de barras de su sku.
/// Al buscar el sku se muestra la descripción y el stock actual del producto, o un aviso si no existe. Recibe la
/// ventana de inventario abierta, donde se busca el producto y se actualiza tras el cambio (pausando su buscador
/// mientras esta ventana esté abierta).
/// </summary>
internal static class VentanaExistencia
{
    /// <summary>Abre la ventana modal con sus campos "Código de barras" y "Cantidad a agregar".</summary>
    public static void Mostrar(VentanaInventario inventario)
    {
        Color bg = Colores.GrisVentana;
        Color fg = Colores.VentanaTexto;
        var dlg = new DialogoBase("Agregar Existencia", bg, bg);
        try
        {
            dlg.QuitarFranja();
            var f = Escala.Letra(10);
            string[] etiquetas = { "Código de barras:", "Cantidad a agregar:" };
            // The label column is as wide as the longer of the two label texts in this font plus a
            // small margin, so both fields start at the same x.
            int anchoEtiqueta = etiquetas.Max(t => TextRenderer.MeasureText(t, f).Width) + Escala.E(dlg, 4);
            int ancho = Escala.E(dlg, 380);
            int xCampo = Escala.E(dlg, 10) + anchoEtiqueta + Escala.E(dlg, 20);

            var panel = new Panel { BackColor = bg, Width = ancho };
            var lblSku = new Label
            {
                Text = "Código de barras:",
                Font = f,
                ForeColor = fg,
                BackColor = bg,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
            };
            lblSku.SetBounds(Escala.E(dlg, 10), Escala.E(dlg, 5), anchoEtiqueta, Escala.E(dlg, 36));
            var campoSku = new CampoTexto(f, Color.White, Colores.GrisBorde, 8);
            // The code field takes the width left after the margin, the label column and the gap,
            // but never less than 150 scaled units.
            campoSku.SetBounds(xCampo, Escala.E(dlg, 5), Math.Max(Escala.E(dlg, 150), ancho - xCampo - Escala.E(dlg, 10)), Escala.E(dlg, 36));
            campoSku.Caja.ForeColor = fg;
            var lblNombre = new Label
            {
                Text = " ",
                Font = Escala.Letra(11f, FontStyle.Bold),
                ForeColor = Colores.VentanaAmbar,
                BackColor = bg,
                AutoSize = true,
            };
            var lblStock = new Label
            {
                Text = "",
                Font = Escala.Letra(11f, FontStyle.Bold),
                ForeColor = Colores.VentanaAmbar,
                BackColor = bg,
                AutoSize = true,
            };
            var lblCantidad = new Label
            {
                Text = "Cantidad a agregar:",
                Font = f,
                ForeColor = fg,
                BackColor = bg,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
            };
            var campoCantidad = new CampoTexto(f, Color.White, Colores.GrisBorde, 8);
            campoCantidad.Caja.ForeColor = fg;
            panel.Controls.AddRange(new Control[] { lblSku, campoSku, lblNombre, lblStock, lblCantidad, campoCantidad });

            var aceptar = new BotonPlano("Agregar", "verde", 12f) { Size = new Size(Escala.E(dlg, 135), Escala.E(dlg, 34)) };
            var cancelar = new BotonPlano("Cancelar", "rojo", 12f) { Size = new Size(Escala.E(dlg, 135), Escala.E(dlg, 34)) };
            var botones = new Panel { BackColor = bg };
            // The width fits both buttons plus 10 units on the left, 20 between them and 10 on the
            // right.
            botones.Size = new Size(aceptar.Width * 2 + Escala.E(dlg, 40), Escala.E(dlg, 34));
            botones.Anchor = AnchorStyles.Top;
            aceptar.Location = new Point(Escala.E(dlg, 10), 0);
            cancelar.Location = new Point(aceptar.Right + Escala.E(dlg, 20), 0);
            botones.Controls.Add(aceptar);
            botones.Controls.Add(cancelar);

            void reacomodar()
            {
                // The stock label has text only after a product was found, so it serves as the
                // flag for whether the description shares the row with it.
                bool hayNombre = lblStock.Text.Length > 0;
                // A found product limits the description to 270 units so wrapped text stays left
                // of the right-aligned stock; a notice alone may use 340. Height 0 leaves the
                // height unlimited so the text wraps.
                lblNombre.MaximumSize = new Size(Escala.E(dlg, hayNombre ? 270 : 340), 0);
                int top = campoSku.Bottom + Escala.E(dlg, 5);
                lblNombre.Location = new Point(Escala.E(dlg, 10), top);
                lblStock.Location = new Point(ancho - Escala.E(dlg, 10) - lblStock.PreferredSize.Width, top);
                // The quantity row sits below whichever of the two labels is taller, so a
                // description wrapped onto several lines pushes it down.
                int topCantidad = top + Math.Max(lblNombre.PreferredSize.Height, lblStock.PreferredSize.Height) + Escala.E(dlg, 4) + Escala.E(dlg, 5);
                lblCantidad.SetBounds(Escala.E(dlg, 10), topCantidad, anchoEtiqueta, Escala.E(dlg, 36));
                campoCantidad.SetBounds(xCampo, topCantidad, Escala.E(dlg, 80), Escala.E(dlg, 36));
                panel.Height = campoCantidad.Bottom + Escala.E(dlg, 5);
                botones.Top = panel.Bottom + Escala.E(dlg, 10);
                // Before the handle exists the size is set once after Apilar below; afterwards
                // each relayout resizes the window to end 10 units under the buttons.
                if (dlg.IsHandleCreated) dlg.ClientSize = new Size(dlg.ClientSize.Width, botones.Bottom + Escala.E(dlg, 10));
            }

            // Parpadeo del aviso entre su color y el fondo.
            int indiceParpadeo = 0;
            Color colorParpadeo = Colores.VentanaRojo;
            var parpadeo = new System.Windows.Forms.Timer { Interval = 300 };
            // Each tick increments the counter, showing the color on even counts and the
            // background on odd ones. After buscar resets the counter to 0 and hides the label,
            // ticks at 300, 600 and 900 ms give hidden, red, hidden.
            parpadeo.Tick += (_, _) => lblNombre.ForeColor = (++indiceParpadeo % 2 == 0) ? colorParpadeo : bg;
            void detenerParpadeo()
            {
                parpadeo.Stop();
                lblStock.Text = "";
                lblNombre.Text = " ";
                reacomodar();
            }
            // A null stock empties the stock label, which also gives the message the wider area in
            // reacomodar.
            void mostrar(string t, Color color, string? stock)
            {
                parpadeo.Stop();
                lblNombre.Text = t;
                lblNombre.ForeColor = color;
                lblStock.Text = stock is null ? "" : "Stock: " + stock;
                lblStock.ForeColor = color;
                reacomodar();
            }

            // Limpia los campos y vuelve todo al estado inicial.
            var reinicio = new System.Windows.Forms.Timer { Interval = 2500 };
            // This flag is set while the code itself clears the fields. It keeps the TextChanged
            // handler below from cancelling the pending reset and wiping the notice just shown.
            bool poniendo = false;
            reinicio.Tick += (_, _) =>
            {
                // The timer stops itself first, so the reset runs once, 2500 ms after the notice.
                reinicio.Stop();
                poniendo = true;
                campoSku.Caja.Clear();
                campoCantidad.Caja.Clear();
                poniendo = false;
                detenerParpadeo();
                campoSku.Caja.Focus();
            };
            // Any user edit of the code discards the current result and cancels a pending reset.
            campoSku.Caja.TextChanged += (_, _) =>
            {
                if (poniendo) return;
                reinicio.Stop();
                detenerParpadeo();
            };

            void buscar()
            {
                // Codes are compared trimmed and upper-cased on both sides, so " abc12 " matches
                // an Id of "ABC12"; the first match wins.
                string sku = campoSku.Caja.Text.Trim().ToUpperInvariant();
                if (sku.Length == 0) { detenerParpadeo(); return; }
                var producto = inventario.Datos.FirstOrDefault(x => x.Id.Trim().ToUpperInvariant() == sku);
                if (producto is not null)
                {
                    // Falls back from description to name to a fixed placeholder, each trimmed and
                    // used only if non-empty.
                    string descripcion = producto.Descripcion.Trim().Length > 0 ? producto.Descripcion.Trim()
                        : producto.Nombre.Trim().Length > 0 ? producto.Nombre.Trim() : "(Producto sin descripción)";
                    // Stock is cast to long before formatting, which drops any fraction: 12.7 is
                    // shown as 12.
                    mostrar(descripcion, Colores.VentanaAmbar, ((long)producto.Existencia).ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    // mostrar sets the red color, then the label is hidden so the blink starts
                    // from the background.
                    mostrar("Producto no encontrado", Colores.VentanaRojo, null);
                    colorParpadeo = Colores.VentanaRojo;
                    indiceParpadeo = 0;
                    lblNombre.ForeColor = bg;
                    parpadeo.Start();
                    reinicio.Start();
                }
            }
            // Enter in the code field rejects a QR-shaped code by clearing and refocusing the
            // field; otherwise it looks the product up and moves focus to the quantity.
            void aceptarEnSku()
            {
                // Un código con forma de QR no se acepta como Sku.
                if (Codigos.PareceQr(campoSku.Caja.Text.Trim()))
                {
                    Sonidos.Error();
                    Aviso.Advertencia(dlg, "El Sku escaneado parece ser un código QR, no un código de barras de producto (puede que el lector haya leído por error un QR cercano). Vuelve a escanear el código de barras.", "Código no reconocido");
                    campoSku.Caja.Clear();
                    campoSku.Caja.Focus();
                    return;
                }
                buscar();
                campoCantidad.Caja.Focus();
            }
            // Each check shows a message and returns without saving: both fields present, code not
            // QR-shaped, quantity parsed, finite and positive, product found, converted quantity
            // still positive.
            void agregar()
            {
                string sku = campoSku.Caja.Text.Trim().ToUpperInvariant();
                string cantTexto = campoCantidad.Caja.Text.Trim();
                if (sku.Length == 0 || cantTexto.Length == 0)
                {
                    Aviso.Error(dlg, "Ingresa Sku y Cantidad.", "Error");
                    return;
                }
                if (Codigos.PareceQr(sku))
                {
                    Sonidos.Error();
                    Aviso.Advertencia(dlg, "El Sku escaneado parece ser un código QR, no un código de barras de producto (puede que el lector haya leído por error un QR cercano). Vuelve a escanear el código de barras.", "Código no reconocido");
                    campoSku.Caja.Clear();
                    campoSku.Caja.Focus();
                    return;
                }
                // A comma is turned into a point before parsing, so "2,5" is read as 2.5.
                if (!Dinero.Leer(cantTexto.Replace(',', '.'), out double cantAgregar)
                    || double.IsNaN(cantAgregar) || double.IsInfinity(cantAgregar) || cantAgregar <= 0)
                {
                    Aviso.Error(dlg, "Ingresa una cantidad numérica válida y positiva.", "Error");
                    return;
                }

                var producto = inventario.Datos.FirstOrDefault(x => x.Id.Trim().ToUpperInvariant() == sku);
                if (producto is null)
                {
                    Aviso.Error(dlg, $"No se encontró producto con Sku {sku}.", "Error");
                    return;
                }
                string unidad = Unidades.Normalizar(producto.Unidad);
                // The quantity is passed through the product's normalized unit and checked again
                // after that conversion.
                cantAgregar = Unidades.CantidadANumero(cantAgregar, unidad);
                if (cantAgregar <= 0)
                {
                    Aviso.Error(dlg, "Ingresa una cantidad numérica válida y positiva.", "Error");
                    return;
                }
                double existActual = Unidades.CantidadANumero(producto.Existencia, unidad);
                // The new record copies the identifying and price fields and stores the normalized
                // unit. Its stock is the converted current stock plus the added amount, converted
                // once more.
                var nuevo = new Producto
                {
                    Id = producto.Id,
                    Nombre = producto.Nombre,
                    Descripcion = producto.Descripcion,
                    Precio = producto.Precio,
                    Costo = producto.Costo,
                    Unidad = unidad,
                    Existencia = Unidades.CantidadANumero(existActual + cantAgregar, unidad),
                };
                // Only the ok flag of the result is used; on failure nothing else is changed.
                bool guardado = InventarioBD.GuardarProducto(nuevo).ok;
                if (!guardado)
                {
                    Aviso.Error(dlg, $"No se pudo actualizar el producto con Sku {sku}.", "Error");
                    return;
                }
                // Tras agregar existencia se pone en cero el pedido pendiente de surtir de ese Sku.
                InventarioBD.GuardarPedidosSurtir(new Dictionary<string, double> { [sku] = 0 });
                inventario.DespuesDeCambiar(sku);
                // The fields are cleared with the flag set, so the success notice below survives
                // the TextChanged events.
                poniendo = true;
                campoSku.Caja.Clear();
                campoCantidad.Caja.Clear();
                poniendo = false;
                campoSku.Caja.Focus();
                // The success notice is not hidden first: the label starts green and the first
                // tick hides it.
                mostrar("Agregado correctamente", Colores.VentanaVerde, null);
                colorParpadeo = Colores.VentanaVerde;
                indiceParpadeo = 0;
                parpadeo.Start();
                reinicio.Start();
            }

            // Runs once before stacking so the panel already has its final height.
            reacomodar();
            aceptar.Click += (_, _) => agregar();
            cancelar.Click += (_, _) => dlg.Close();

            Campos.EnlazarFlechas(campoSku.Caja, campoCantidad.Caja);
            // Enter acts on whichever field has focus and does nothing elsewhere.
            dlg.Teclas[Keys.Enter] = () =>
            {
                if (campoSku.Caja.Focused) aceptarEnSku();
                else if (campoCantidad.Caja.Focused) agregar();
            };
            dlg.Teclas[Keys.Escape] = dlg.Close;

            // Stacks the panel, then the buttons 10 units below it, starting at 20,20 at the fixed
            // width; the next line sizes the client area to end 10 units under the buttons.
            dlg.Apilar(Escala.E(dlg, 20), Escala.E(dlg, 20), ancho, (panel, 0), (botones, Escala.E(dlg, 10)));
            dlg.ClientSize = new Size(dlg.ClientSize.Width, panel.Bottom + Escala.E(dlg, 10) + botones.Height + Escala.E(dlg, 10));
            dlg.Shown += (_, _) => campoSku.Caja.Focus();
            // Both timers are released when the form closes; the dialog itself is disposed in the
            // outer finally.
            dlg.FormClosed += (_, _) => { parpadeo.Dispose(); reinicio.Dispose(); };

            // El buscador del inventario queda en pausa mientras esta ventana esté abierta.
            inventario.Pausar(true);
            // The finally resumes the inventory search even if showing the dialog throws; focus
            // then returns to the inventory search box.
            try { dlg.MostrarSobre(inventario); } finally { inventario.Pausar(false); }
            inventario.EnfocarBuscador();
        }
        finally { dlg.Dispose(); }
    }
}

/// <summary>Un formulario que muestra indicaciones en pantalla.</summary>
internal interface IConLetrero
{
    /// <summary>En qué parte de la pantalla van las indicaciones en este momento. Nulo si no hay qué mostrar.</summary>
    Rectangle? LetreroEnPantalla();
}
