/*
 * Builds and runs a modal dialog for returning or exchanging items from an earlier sale. One
 * search field and table collect items from that sale to be returned, and a second search field
 * and table collect items from the inventory to be taken in exchange. Nested functions share two
 * collections: devolver maps each Sku to the quantity being returned, and llevar holds the
 * exchange lines. Every edit updates the matching table row and then calls Recalcular to refresh
 * the totals and the difference. Aplicar asks for a code, sends both lists to
 * HistorialBD.AplicarDevolucion, and on success records the ticket lines that Mostrar prints after
 * the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZalraFen;

/// <summary>
/// Diálogo para procesar la devolución (o cambio) de una venta anterior.
///
/// La cajera escribe el Sku o el nombre y el producto pasa a la tabla, listo para ponerle la cantidad.
/// No se puede devolver más de lo que esa venta registró, menos lo que ya se había devuelto antes.
/// </summary>
internal static class Devolucion
{
    /// <summary>
    /// Shared background: Etiqueta paints every label with it, and Mostrar uses it for the dialog
    /// and the row panels, so every piece blends into one surface.
    /// </summary>
    static readonly System.Drawing.Color Bg = Colores.GrisVentana;

    /// <summary>
    /// Abre el diálogo. Devuelve true si la devolución se aplicó, para que quien llama refresque la venta.
    /// Al aplicarla, imprime el ticket de devolución con lo devuelto y lo que se lleva a cambio.</summary>
    public static bool Mostrar(
        Form padre,
        long ventaId,
        string folioVenta,
        VentaGuardada venta,
        OrderedDictionary<string, RenglonCarrito> pendientes,
        Dictionary<string, double> yaDevuelto)
    {
        // pendientes: lo que la venta registró.
        // yaDevuelto: lo que ya se había regresado antes, con clave InventarioBD.ClaveSku.
        var texto = Colores.VentanaTexto;
        // These four values are written only by Aplicar after AplicarDevolucion succeeds. Mostrar
        // reads them after ShowDialog returns, to choose its return value and to decide whether to
        // print the ticket.
        var aplicada = false;
        string? folioNota = null;
        var notaDevueltos = new List<RenglonNota>();
        var notaCambios = new List<RenglonNota>();

        // The dialog is created before the try, so the finally disposes it on every path out of
        // Mostrar, including the early returns inside.
        var dlg = new DialogoBase("Devolución / Cambio", Bg, Bg);
        try
        {
            dlg.QuitarFranja();
            // This is the common width for every row, table, summary and button row. If E returns
            // its argument unchanged, this gives max(870, 792) = 870.
            var ancho = Math.Max(Escala.E(dlg, 870), Escala.E(dlg, 790) + 2);

            var titulo = Etiqueta("Devolución de la venta " + folioVenta, 13, FontStyle.Bold, texto, centrado: true);
            var subtitulo = Etiqueta(Fechas.Legible(venta.FechaHora), 11, FontStyle.Regular, texto, centrado: true);
            var tituloDev = Etiqueta("1. ¿Qué devuelve el cliente?", 11, FontStyle.Bold, Colores.VentanaAmbar);

            (Panel fila, CampoTexto campo) CrearCampo()
            {
                // CrearCampo is called twice, so both sections get the same label-plus-field row.
                // The label is centred vertically against the taller field, and the field starts 8
                // scaled pixels after the label's preferred width.
                var fila = new Panel { BackColor = Bg, Width = ancho };
                var etiqueta = Etiqueta("Sku o nombre:", 10, FontStyle.Regular, texto);
                var campo = new CampoTexto(Escala.Letra(12, FontStyle.Regular, "Consolas"), Color.White, Colores.GrisBorde, 8, 1)
                {
                    Size = new Size(Escala.E(dlg, 320), Escala.E(dlg, 44))
                };
                campo.Caja.ForeColor = texto;
                fila.Controls.Add(etiqueta);
                fila.Controls.Add(campo);
                etiqueta.Location = new Point(0, (campo.Height - etiqueta.PreferredHeight) / 2);
                campo.Location = new Point(etiqueta.PreferredWidth + Escala.E(dlg, 8), 0);
                fila.Height = campo.Height;
                return (fila, campo);
            }

            var (pDev, campoDev) = CrearCampo();
            // This text is computed once, when the dialog is built, from DisponiblePara. It does
            // not shrink as lines are added to devolver; the suggestions and the checks use the
            // live amounts instead.
            var enVenta = Etiqueta("En esta venta: " + string.Join("  ·  ",
                pendientes.Select(p => p.Value.Nombre + " (" + DisponiblePara(p.Key, p.Value) + ")")),
                11, FontStyle.Regular, texto, max: Escala.E(dlg, 740));

            // Each row's Tag holds its Sku, and FilaDe, Seleccionar and ElegidoEn depend on that.
            // The four values written by ActualizarFilaDev follow this column order.
            var tablaDev = TablaGris.Crear(dlg,
            [
                ("Producto", "Producto", 420, true), ("Precio", "Precio", 120, false),
                ("Cantidad", "Cantidad", 120, false), ("Subtotal", "Subtotal", 130, false)
            ]);
            // The table starts tall enough for five rows. The fitting loop near the end can take
            // up to three rows back on small screens.
            tablaDev.Size = new Size(ancho, TablaGris.AltoParaRenglones(tablaDev, 5));
            var ayudaDev = Etiqueta("↑↓ Navegar • + / − Cantidad • Supr Quitar", 11, FontStyle.Regular, texto);

            var tituloCam = Etiqueta("2. ¿Qué se lleva a cambio? (opcional)", 11, FontStyle.Bold, Colores.VentanaAmbar);
            var (pCam, campoCam) = CrearCampo();

            var tablaCam = TablaGris.Crear(dlg,
            [
                ("Producto", "Producto", 420, true), ("Precio", "Precio", 120, false),
                ("Cantidad", "Cantidad", 120, false), ("Subtotal", "Subtotal", 130, false)
            ]);
            tablaCam.Size = new Size(ancho, TablaGris.AltoParaRenglones(tablaCam, 4));
            var ayudaCam = Etiqueta("↑↓ Navegar • + / − Cantidad • Supr Quitar", 11, FontStyle.Regular, texto);

            // El resumen es un panel de ancho fijo con la diferencia justificada a la derecha.
            var resumenFila = new Panel { BackColor = Bg, Width = ancho };
            // The text is filled in by Recalcular. The row height is measured from the font while
            // the text is still empty.
            var resumen = Etiqueta("", 12, FontStyle.Bold, Colores.VentanaVerde);
            var diferenciaLbl = Etiqueta("", 12, FontStyle.Bold, Colores.VentanaAmbar);
            resumenFila.Controls.Add(resumen);
            resumenFila.Controls.Add(diferenciaLbl);
            resumenFila.Height = resumen.PreferredHeight;

            var filaBotones = new Panel { BackColor = Bg, Width = ancho, Height = Escala.E(dlg, 34) };
            var btnCancelar = new BotonPlano("Cancelar", "naranja", 12) { Size = new Size(Escala.E(dlg, 126), Escala.E(dlg, 34)) };
            var btnAplicar = new BotonPlano("Aplicar devolución", "verde", 12) { Size = new Size(Escala.E(dlg, 180), Escala.E(dlg, 34)) };
            // Cancelar sits flush with the right edge, and Aplicar sits 8 scaled pixels to its
            // left.
            btnCancelar.Location = new Point(ancho - btnCancelar.Width, 0);
            btnAplicar.Location = new Point(btnCancelar.Left - Escala.E(dlg, 8) - btnAplicar.Width, 0);
            filaBotones.Controls.Add(btnAplicar);
            filaBotones.Controls.Add(btnCancelar);

            // devolver holds only Skus taken from pendientes, with their quantities in the sale's
            // unit. ActualizarFilaDev removes an entry once its quantity drops to zero or below.
            // llevar keeps insertion order, so the ticket lists exchange items in the order they
            // were added.
            var devolver = new Dictionary<string, double>();
            var llevar = new OrderedDictionary<string, ProductoCambio>();

            var sugerenciasDev = new SugerenciasCampo(dlg, campoDev, SugerirDevolucion, AgregarADevolucion);
            // SugerirParaCambio fills this cache on every call. The pick callback then turns the
            // chosen Sku back into the full product without a second lookup.
            var sugeridosCambio = new Dictionary<string, ProductoCambio>();
            var sugerenciasCam = new SugerenciasCampo(dlg, campoCam, SugerirParaCambio, AgregarCambioElegido);

            // Solo se devuelve lo que falta: lo ya devuelto antes se cuenta para no pasarse.
            // Se cuenta en la misma presentación del detalle, así la comparación da la misma pieza.
            string DisponiblePara(string sku, RenglonCarrito det) =>
                Unidades.FormatearCantidad(
                    Unidades.CantidadANumero(det.Cantidad, det.Unidad)
                        - yaDevuelto.GetValueOrDefault(InventarioBD.ClaveSku(sku)), det.Unidad);

            // Every caller passes a key that came from pendientes, directly or through devolver or
            // a row Tag.
            string Unidad(string sku) => Unidades.Normalizar(pendientes[sku].Unidad);

            // The result is rounded to 3 decimals. For example, 2.5 kg sold and 1.2 kg already
            // returned gives 1.2999999999999998 before rounding and 1.3 after. The lookup in
            // yaDevuelto goes through ClaveSku, as its keys do.
            double Disponible(string sku) => PyMath.Round(
                Unidades.CantidadANumero(pendientes[sku].Cantidad, Unidad(sku))
                    - yaDevuelto.GetValueOrDefault(InventarioBD.ClaveSku(sku)), 3);

            // ActualizarFilaDev keeps one row in step with devolver. It adds a new row tagged with
            // the Sku, rewrites an existing row in place, or removes both the entry and the row.
            void ActualizarFilaDev(string sku)
            {
                var cantidad = devolver.GetValueOrDefault(sku);
                var fila = FilaDe(tablaDev, sku);
                // Ya no queda nada por devolver: la línea sale de la tabla.
                if (cantidad <= 0) { devolver.Remove(sku); if (fila != null) tablaDev.Rows.Remove(fila); return; }
                var r = pendientes[sku];
                var valores = new object[] { r.Nombre, Dinero.Pesos(r.Precio), Unidades.FormatearCantidad(cantidad, Unidad(sku)), Dinero.Pesos(Dinero.RedondearImporte(r.Precio * cantidad)) };
                if (fila == null) tablaDev.Rows[tablaDev.Rows.Add(valores)].Tag = sku;
                else fila.SetValues(valores);
            }

            // Unlike the return table, this one never removes rows here. CambiarCam and QuitarCam
            // remove the line and its row themselves.
            void ActualizarFilaCam(string sku)
            {
                var p = llevar[sku];
                var fila = FilaDe(tablaCam, sku);
                var valores = new object[] { p.Nombre, Dinero.Pesos(p.Precio), Unidades.FormatearCantidad(p.Cantidad, p.Unidad), Dinero.Pesos(Dinero.RedondearImporte(p.Precio * p.Cantidad)) };
                if (fila == null) tablaCam.Rows[tablaCam.Rows.Add(valores)].Tag = sku;
                else fila.SetValues(valores);
            }

            (double devuelve, double cambio) Totales()
            {
                // Each line is rounded before the sum, and the sum is rounded again, so the totals
                // agree with the subtotals shown in the tables.
                var devuelve = PyMath.Suma(devolver.Select(p => Dinero.RedondearImporte(pendientes[p.Key].Precio * p.Value)));
                var cambio = PyMath.Suma(llevar.Values.Select(i => Dinero.RedondearImporte(i.Precio * i.Cantidad)));
                return (Dinero.RedondearImporte(devuelve), Dinero.RedondearImporte(cambio));
            }

            void Recalcular()
            {
                var (devuelve, cambio) = Totales();
                resumen.Text = "Devuelve: " + Dinero.Pesos(devuelve) + "     A cambio: " + Dinero.Pesos(cambio);
                // A positive result means the customer pays. For example, 100 returned and 130
                // taken gives 30 to pay. 100 returned and 80 taken gives −20, shown as 20 handed
                // back. Exactly zero turns the label green.
                var dif = PyMath.Round(cambio - devuelve, 2);
                if (dif > 0) { diferenciaLbl.Text = "El cliente paga: " + Dinero.Pesos(dif); diferenciaLbl.ForeColor = Colores.VentanaAmbar; }
                else if (dif < 0) { diferenciaLbl.Text = "Se le devuelven: " + Dinero.Pesos(Math.Abs(dif)); diferenciaLbl.ForeColor = Colores.VentanaAmbar; }
                else { diferenciaLbl.Text = "Queda a mano"; diferenciaLbl.ForeColor = Colores.VentanaVerde; }
                // The width changes with the text, so the difference label is placed again each
                // time to stay flush with the right edge.
                resumen.Size = resumen.PreferredSize;
                diferenciaLbl.Size = diferenciaLbl.PreferredSize;
                resumen.Location = new Point(0, 0);
                diferenciaLbl.Location = new Point(ancho - diferenciaLbl.Width, 0);
            }

            // The field is cleared and refocused so that the next scan or search goes into the
            // same field.
            void LimpiarCampoDev() { campoDev.Caja.Clear(); campoDev.Caja.Focus(); }
            void LimpiarCampoCam() { campoCam.Caja.Clear(); campoCam.Caja.Focus(); }

            // Pasa un producto de la venta a la tabla de devolución.
            // En producto de peso pregunta primero cuánto regresa, con el mismo diálogo del carrito.
            void AgregarADevolucion(string sku)
            {
                var unidad = Unidad(sku);
                var nombre = pendientes[sku].Nombre;

                // This subtracts what an earlier return took and what this dialog already holds.
                // For example, 3 sold, 1 returned before and 2 already in the table gives 0, which
                // triggers the warning.
                var disponible = PyMath.Round(Disponible(sku) - devolver.GetValueOrDefault(sku), 3);
                if (disponible <= 0)
                {
                    Sonidos.Atencion();
                    Aviso.Advertencia(dlg, $"De «{nombre}» esta venta ya no tiene nada por devolver.", "Ya está completo");
                    LimpiarCampoDev();
                    return;
                }

                double cuanto;
                if (Unidades.SeVendePorPeso(unidad))
                {
                    // The remaining amount is passed to the weight dialog. Null or 0 is treated as
                    // a cancel, and nothing is added.
                    var pedido = DialogoPeso.Pedir(dlg, nombre, pendientes[sku].Precio, disponible);
                    if (pedido is null or 0) { LimpiarCampoDev(); return; }
                    cuanto = Unidades.CantidadANumero(pedido.Value, unidad);
                }
                else
                {
                    // A piece item always adds one. disponible is already above 0, so this branch
                    // fails only when less than one piece remains, such as 0.5.
                    cuanto = 1;
                    if (cuanto > disponible)
                    {
                        Sonidos.Atencion();
                        Aviso.Advertencia(dlg, $"De «{nombre}» esta venta solo tiene {Unidades.FormatearCantidad(disponible, unidad)} por devolver.", "Ya está completo");
                        LimpiarCampoDev();
                        return;
                    }
                }

                // The sum goes back through CantidadANumero with the line's unit, so the stored
                // quantity follows that unit.
                devolver[sku] = Unidades.CantidadANumero(devolver.GetValueOrDefault(sku) + cuanto, unidad);
                ActualizarFilaDev(sku);
                // Selecting the new line lets the + and − keys act on it at once.
                Seleccionar(tablaDev, sku);
                Sonidos.Ok();
                LimpiarCampoDev();
                Recalcular();
            }

            // candidatos son los productos pendientes cuyo nombre tiene el texto, en el orden en que vienen en la venta.
            (string? sku, List<string> candidatos) BuscarEnDevolucion(string texto)
            {
                // An exact Sku match, compared through ClaveSku on both sides, wins over any name
                // match. Names match by case-insensitive substring. Remaining quantity is not
                // checked here; AgregarADevolucion warns when an item is already fully returned.
                texto = texto.Trim();
                if (texto.Length == 0) return (null, new List<string>());
                foreach (var sku in pendientes.Keys)
                    if (InventarioBD.ClaveSku(sku) == InventarioBD.ClaveSku(texto)) return (sku, new List<string>());
                var candidatos = pendientes
                    .Where(p => p.Value.Nombre.ToLowerInvariant().Contains(texto.ToLowerInvariant()))
                    .Select(p => p.Key).ToList();
                if (candidatos.Count == 1) return (candidatos[0], new List<string>());
                // A null Sku with names means the text is ambiguous. A null Sku with an empty list
                // means nothing matched.
                return (null, candidatos.Select(s => pendientes[s].Nombre).ToList());
            }

            // Las sugerencias solo muestran lo que la venta tiene pendiente de devolver.
            List<(string Sku, string Texto)> SugerirDevolucion(string texto)
            {
                var lista = new List<(string, string)>();
                foreach (var (sku, det) in pendientes)
                {
                    // This uses the same remaining-amount rule as AgregarADevolucion, so fully
                    // returned items never appear. Empty text matches every name.
                    var pen = PyMath.Round(Disponible(sku) - devolver.GetValueOrDefault(sku), 3);
                    if (pen <= 0) continue;
                    if (!det.Nombre.ToLowerInvariant().Contains(texto.ToLowerInvariant())) continue;
                    lista.Add((sku,
                        det.Nombre + "   (" + Unidades.FormatearCantidad(pen, Unidad(sku)) + " por devolver)"));
                }
                return lista;
            }

            void BuscarDev()
            {
                // When the suggestion list is open and a suggestion is taken, Enter adds that
                // suggestion instead of searching the typed text.
                if (sugerenciasDev is { Hay: true } s && s.Elegir()) return;
                var texto = campoDev.Caja.Text.Trim();
                if (texto.Length == 0) return;
                var (sku, candidatos) = BuscarEnDevolucion(texto);
                if (sku == null)
                {
                    Sonidos.Error();
                    if (candidatos.Count > 0)
                        Aviso.Advertencia(dlg, "Escribe el Sku o un nombre más completo. En esta venta se parecen:\n\n• " + string.Join("\n• ", candidatos), "Hay varios productos");
                    else
                        Aviso.Advertencia(dlg, $"«{texto}» no aparece en la venta {folioVenta}, o ya se devolvió completo.", "No es de esta venta");
                    LimpiarCampoDev();
                    return;
                }
                AgregarADevolucion(sku);
            }

            // + y − cambian de a una pieza (o de a 0.1 en producto de peso) en la línea que esté elegida.
            // El tope es lo que la venta registró menos lo ya devuelto.
            void CambiarDev(int delta)
            {
                // The step is ±1 piece or ±0.1 for weight: 2 pieces become 3 with +, and 0.4 kg
                // becomes 0.3 with −. Going above the cap only beeps. Reaching 0 makes
                // ActualizarFilaDev remove the line, so the line is reselected only if it still
                // exists.
                var sku = ElegidoEn(tablaDev);
                if (sku == null) return;
                var unidad = Unidad(sku);
                var nueva = devolver.GetValueOrDefault(sku) + delta * PasoDePieza(unidad);
                if (PyMath.Round(Unidades.CantidadANumero(nueva, unidad) - Disponible(sku), 3) > 0)
                { Sonidos.Atencion(); return; }
                devolver[sku] = Unidades.CantidadANumero(nueva, unidad);
                ActualizarFilaDev(sku);
                if (devolver.ContainsKey(sku)) Seleccionar(tablaDev, sku);
                Recalcular();
            }

            // Supr quita la línea elegida de la devolución.
            void QuitarDev()
            {
                var sku = ElegidoEn(tablaDev);
                if (sku == null) return;
                // Setting the quantity to 0 lets ActualizarFilaDev remove both the entry and the
                // row in one place.
                devolver[sku] = 0;
                ActualizarFilaDev(sku);
                Recalcular();
            }

            void AgregarACambio(ProductoCambio producto)
            {
                var sku = producto.Sku;
                var unidad = Unidades.Normalizar(producto.Unidad);

                // La resta se redondea a 3 decimales: la suma de decimales puede quedar en 0,30000000000000004.
                double ya;
                if (llevar.TryGetValue(sku, out var linea)) ya = linea.Cantidad;
                else ya = 0;

                // The cap is the product's stock minus what the exchange list already holds for
                // that Sku.
                var disponible = PyMath.Round(producto.Existencia - ya, 3);
                // The same message serves both rejection paths below.
                var pasado = $"De «{producto.Nombre}» solo hay {Unidades.FormatearCantidad(producto.Existencia, unidad)} en el inventario.";
                if (disponible <= 0)
                {
                    Sonidos.Atencion();
                    Aviso.Advertencia(dlg, pasado, "Sin existencia");
                    LimpiarCampoCam();
                    return;
                }

                double cuanto;
                if (Unidades.SeVendePorPeso(unidad))
                {
                    var pedido = DialogoPeso.Pedir(dlg, producto.Nombre, producto.Precio, disponible);
                    if (pedido is null or 0) { LimpiarCampoCam(); return; }
                    cuanto = Unidades.CantidadANumero(pedido.Value, unidad);
                }
                else
                {
                    cuanto = 1;
                    if (cuanto > disponible)
                    {
                        Sonidos.Atencion();
                        Aviso.Advertencia(dlg, pasado, "Sin existencia");
                        LimpiarCampoCam();
                        return;
                    }
                }

                // An existing line has the new amount added to it and normalized. A new line
                // copies the product with its unit normalized, and keeps the Existencia that
                // CambiarCam later uses as its cap.
                if (linea is not null)
                    linea.Cantidad = Unidades.CantidadANumero(linea.Cantidad + cuanto, unidad);
                else
                    llevar[sku] = new ProductoCambio
                    {
                        Sku = sku, Nombre = producto.Nombre, Precio = producto.Precio,
                        Cantidad = cuanto, Existencia = producto.Existencia, Unidad = unidad
                    };
                ActualizarFilaCam(sku);
                Seleccionar(tablaCam, sku);
                Sonidos.Ok();
                LimpiarCampoCam();
                Recalcular();
            }

            // En el cambio sí se busca en todo el inventario, no solo en la venta. La lista se
            // guarda para saber qué llevaba la fila al elegirla.
            List<(string Valor, string Texto)> SugerirParaCambio(string texto)
            {
                // The cache is cleared on each call, so only the suggestions currently shown can
                // be picked. At most 8 are requested.
                sugeridosCambio.Clear();
                var lista = new List<(string, string)>();
                foreach (var p in HistorialBD.SugerirProductosPorNombre(texto, 8))
                {
                    sugeridosCambio[p.Sku] = p;
                    lista.Add((p.Sku, $"{p.Nombre}   {Dinero.Pesos(p.Precio)}   (quedan {Unidades.FormatearCantidad(p.Existencia, p.Unidad)})"));
                }
                return lista;
            }

            void AgregarCambioElegido(string sku)
            {
                // A Sku that is not among the current suggestions is ignored without a message.
                if (sugeridosCambio.TryGetValue(sku, out var p)) AgregarACambio(p);
            }

            void BuscarCam()
            {
                if (sugerenciasCam is { Hay: true } s && s.Elegir()) return;
                var texto = campoCam.Caja.Text.Trim();
                if (texto.Length == 0) return;
                // BuscarProductoParaCambio returns either a product or the names that partly
                // match. Only the first 8 names are shown.
                var (producto, candidatos) = HistorialBD.BuscarProductoParaCambio(texto);
                if (producto == null)
                {
                    Sonidos.Error();
                    if (candidatos.Count > 0)
                        Aviso.Advertencia(dlg, "Escribe el Sku o un nombre más completo. Se parecen:\n\n• " + string.Join("\n• ", candidatos.Take(8)), "Hay varios productos");
                    else
                        Aviso.Advertencia(dlg, $"No hay ningún producto con «{texto}».", "Sin resultados");
                    LimpiarCampoCam();
                    return;
                }
                AgregarACambio(producto);
            }

            void CambiarCam(int delta)
            {
                var sku = ElegidoEn(tablaCam);
                if (sku == null) return;
                var p = llevar[sku];
                // The new amount is normalized before it is compared with the stored Existencia. A
                // line that reaches 0 or less, such as 1 piece with −, is dropped with its row.
                var nueva = Unidades.CantidadANumero(p.Cantidad + delta * PasoDePieza(p.Unidad), p.Unidad);
                if (PyMath.Round(nueva - p.Existencia, 3) > 0)
                {
                    Sonidos.Atencion(); Aviso.Advertencia(dlg, $"De «{p.Nombre}» solo hay {Unidades.FormatearCantidad(p.Existencia, p.Unidad)} en el inventario.", "Sin existencia"); return;
                }
                if (nueva <= 0)
                {
                    llevar.Remove(sku);
                    var fila = FilaDe(tablaCam, sku); if (fila != null) tablaCam.Rows.Remove(fila);
                }
                else { p.Cantidad = nueva; ActualizarFilaCam(sku); Seleccionar(tablaCam, sku); }
                Recalcular();
            }

            void QuitarCam()
            {
                var sku = ElegidoEn(tablaCam);
                if (sku == null) return;
                // The line and its row are removed here because ActualizarFilaCam never deletes.
                llevar.Remove(sku);
                var fila = FilaDe(tablaCam, sku); if (fila != null) tablaCam.Rows.Remove(fila);
                Recalcular();
            }

            // In a search field, +, − and Delete act on the table only while the field is empty.
            // Once text is typed, those keys edit the text.
            bool SoloSiCampoVacio(System.Windows.Forms.Control c) => c.Text.Length == 0;

            Atajos(campoDev.Caja, () => SoloSiCampoVacio(campoDev.Caja), CambiarDev, QuitarDev);
            Atajos(tablaDev, () => true, CambiarDev, QuitarDev);
            Atajos(campoCam.Caja, () => SoloSiCampoVacio(campoCam.Caja), CambiarCam, QuitarCam);
            Atajos(tablaCam, () => true, CambiarCam, QuitarCam);

            btnAplicar.Click += (_, _) => Aplicar();
            btnCancelar.Click += (_, _) => dlg.Close();

            void Aplicar()
            {
                // Only positive quantities count. An exchange with nothing returned is refused.
                var aplicados = devolver.Where(p => p.Value > 0).ToList();
                if (aplicados.Count == 0)
                {
                    Sonidos.Atencion();
                    Aviso.Advertencia(dlg, "Marca cuántas piezas devuelve el cliente.", "Nada que devolver");
                    return;
                }
                // The totals are computed again from the collections rather than read from the
                // labels.
                var (devuelve, cambio) = Totales();
                var dif = PyMath.Round(cambio - devuelve, 2);
                var desglose = dif > 0 ? "El cliente paga la diferencia: " + Dinero.Pesos(dif)
                    : dif < 0 ? "Se le devuelven de la caja: " + Dinero.Pesos(Math.Abs(dif))
                    : "No hay diferencia que cobrar ni devolver.";
                var regresan = string.Join(", ", aplicados.Select(p => Unidades.FormatearCantidad(p.Value, Unidad(p.Key)) + " " + pendientes[p.Key].Nombre));

                // La devolución se autoriza con el código.
                var confirma = Confirmacion.Mostrar(dlg, "", "",
                    $"Devolución de la venta {folioVenta}\n\n" +
                    $"Regresan al inventario: {regresan} por {Dinero.Pesos(devuelve)}\n" +
                    $"Se lleva a cambio: {Dinero.Pesos(cambio)}\n{desglose}",
                    "Sí, aplicar", "Confirmar Devolución", true, true, true,
                    InventarioBD.CodigoEliminar(), "Introduce el código para autorizar la devolución:", "Cancelar");
                // Declining or failing the code leaves the dialog open with both lists untouched.
                if (!confirma) return;

                IReadOnlyList<string> sinExistencia;
                // If AplicarDevolucion throws, folioNota is not assigned, aplicada stays false and
                // the dialog stays open for another try.
                try
                {
                    (folioNota, sinExistencia) = HistorialBD.AplicarDevolucion(ventaId, folioVenta,
                        aplicados.Select(p => (p.Key, pendientes[p.Key].Nombre, pendientes[p.Key].Precio, p.Value)).ToList(),
                        llevar.Values.ToList());
                }
                catch (Exception ex)
                {
                    Sonidos.Error();
                    Aviso.Error(dlg, ex.Message, "No se aplicó la devolución");
                    return;
                }

                // The return is already recorded at this point, so this is only a warning and the
                // flow still closes the dialog.
                if (sinExistencia.Count > 0)
                {
                    Sonidos.Atencion();
                    Aviso.Advertencia(dlg, "La devolución quedó registrada, pero estos productos ya no están en el inventario y no se les pudo sumar existencia:\n\n• " + string.Join("\n• ", sinExistencia), "Producto fuera del inventario");
                }

                // The ticket lines take the name, price and unit from the original sale and the
                // quantity from devolver.
                notaDevueltos = aplicados.Select(p => new RenglonNota(pendientes[p.Key].Nombre, pendientes[p.Key].Precio, p.Value, Unidad(p.Key))).ToList();
                notaCambios = llevar.Values.Select(i => new RenglonNota(i.Nombre, i.Precio, i.Cantidad, i.Unidad)).ToList();
                aplicada = true;
                // Closing ends ShowDialog, and Mostrar prints the ticket only after that.
                dlg.Close();
            }
            void Buscar()
            {
                // Enter searches in whichever field has focus. With focus on a table, it does
                // nothing.
                if (campoDev.Caja.Focused) BuscarDev();
                else if (campoCam.Caja.Focused) BuscarCam();
            }
            // Esc primero cierra la lista de sugerencias que aparezca; otro Esc sí cierra el diálogo.
            void CerrarCapa()
            {
                if (sugerenciasDev is { Hay: true }) sugerenciasDev.Cerrar();
                else if (sugerenciasCam is { Hay: true }) sugerenciasCam.Cerrar();
                else dlg.Close();
            }
            dlg.Teclas[Keys.Return] = Buscar;
            dlg.Teclas[Keys.Escape] = CerrarCapa;

            // The first call shows zero totals and "Queda a mano", and sizes the summary labels
            // before the layout is stacked.
            Recalcular();
            // Focus is set on Shown because a control cannot take focus before the form is
            // visible.
            dlg.Shown += (_, _) => campoDev.Caja.Focus();

            // encabezado → devolución → cambio → resumen → botones
            var controles = new List<(Control c, int gap)>
            {
                (titulo, 0), (subtitulo, 0),
                (tituloDev, Escala.E(dlg, 12)), (pDev, Escala.E(dlg, 4)), (enVenta, Escala.E(dlg, 4)),
                (tablaDev, Escala.E(dlg, 4)), (ayudaDev, Escala.E(dlg, 3)),
                (tituloCam, Escala.E(dlg, 14)), (pCam, Escala.E(dlg, 4)), (tablaCam, Escala.E(dlg, 6)), (ayudaCam, Escala.E(dlg, 3)),
                (resumenFila, Escala.E(dlg, 14)),
                (filaBotones, Escala.E(dlg, 16))
            };
            dlg.Apilar(Escala.E(dlg, 15), Escala.E(dlg, 14), ancho, controles.ToArray());

            // When there is no primary screen, a 1366 by 768 area is assumed.
            var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1366, 768);

            int enDevueltas;
            // While the dialog is taller than the work area minus 10 scaled pixels, each table
            // loses one row, at most three times (5 down to 2). tablaCam and the controls between
            // the two tables move up one row. The controls below tablaCam move up two rows. For
            // example, with 30-pixel rows the dialog shrinks by 60.
            for (enDevueltas = 5; dlg.Height > area.Height - Escala.E(dlg, 10) && enDevueltas > 2; enDevueltas--)
            {
                var renglon = tablaDev.RowTemplate.Height;
                var quite = renglon * 2;
                tablaDev.Height -= renglon;
                tablaCam.Height -= tablaCam.RowTemplate.Height;
                foreach (Control c in dlg.Controls)
                    if (c.Top > tablaDev.Top) c.Top -= c.Top > tablaCam.Top ? quite : renglon;
                dlg.ClientSize = new Size(dlg.ClientSize.Width, dlg.ClientSize.Height - quite);
            }

            // Arriba y centrado.
            dlg.StartPosition = FormStartPosition.Manual;
            // The dialog is centred horizontally and placed at the top of the work area.
            dlg.Location = new Point(area.Left + (area.Width - dlg.Width) / 2, area.Top);

            // ShowDialog blocks until Aplicar or a Cancel or Escape path closes the dialog.
            dlg.ShowDialog(padre);
            if (aplicada && folioNota != null)
                ImprimirTicket.Devolucion(padre, folioNota, folioVenta, notaDevueltos, notaCambios);
            return aplicada;
        }
        finally
        {
            dlg.Dispose();
        }
    }

    /// <summary>
    /// UseMnemonic false makes an &amp; in a product name display literally. centrado sets the
    /// anchor to Top alone, dropping the default Left. A max above 0 caps the width, so the
    /// auto-sized text wraps at that width.
    /// </summary>
    internal static Label Etiqueta(string t, float pt, FontStyle e, Color color, bool centrado = false, int max = 0)
    {
        var l = new Label { Text = t, Font = Escala.Letra(pt, e, "Segoe UI"), ForeColor = color, BackColor = Bg, AutoSize = true, UseMnemonic = false };
        if (centrado) l.Anchor = AnchorStyles.Top;
        if (max > 0) l.MaximumSize = new Size(max, 0);
        return l;
    }

    // Lo que cambian + y −: una pieza, o 0.1 en producto de peso.
    internal static double PasoDePieza(string unidad) => Unidades.SeVendePorPeso(unidad) ? 0.1 : 1;

    // La fila guarda su Sku en Tag, así se encuentra aunque cambie de índice.
    internal static DataGridViewRow? FilaDe(DataGridView t, string sku) =>
        t.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (string?)r.Tag == sku);

    /// <summary>
    /// The selection is cleared first so that only this row is selected, because ElegidoEn reads
    /// SelectedRows[0]. Setting CurrentCell also scrolls the row into view.
    /// </summary>
    internal static void Seleccionar(DataGridView t, string sku)
    {
        var fila = FilaDe(t, sku);
        if (fila == null) return;
        t.ClearSelection();
        fila.Selected = true;
        t.CurrentCell = fila.Cells[0];
    }

    /// <summary>
    /// Returns null when no row is selected, and otherwise the Sku stored in the row's Tag.
    /// </summary>
    internal static string? ElegidoEn(DataGridView t) =>
        t.SelectedRows.Count <= 0 ? null : (string?)t.SelectedRows[0].Tag;

    // Engancha + y − y Supr a un campo o una tabla.
    internal static void Atajos(Control c, Func<bool> soloSiVacio, Action<int> cambiar, Action quitar)
    {
        // KeyPress works on characters, so both the main-keyboard and the keypad + and − work.
        // Handled stops the character from being typed into a field.
        c.KeyPress += (_, e) =>
        {
            if (!soloSiVacio()) return;
            if (e.KeyChar == '+') { cambiar(1); e.Handled = true; }
            else if (e.KeyChar == '-') { cambiar(-1); e.Handled = true; }
        };
        // Delete produces no KeyPress character, so it is caught in KeyDown and runs under the
        // same empty-field condition.
        c.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete && soloSiVacio()) { quitar(); e.Handled = true; } };
    }
}
