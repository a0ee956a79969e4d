/*
 * Builds and shows a price-check dialog with a header holding the store name from configuration, a
 * central card of stacked labels, a scan field and a footer. Pressing Enter takes the trimmed
 * scanned text and rejects input that looks like a QR code. Otherwise it looks the code up in the
 * inventory table and passes the row, or null, to the local Mostrar, which fills the card and
 * calls Reacomodar to restack it. The closures share the state conIcono and indice, and two
 * timers: parpadeo blinks the price, and reinicio calls Esperar to restore the idle screen after a
 * result.
 */
using Microsoft.Data.Sqlite;

namespace ZalraFen;

/// <summary>
/// Consulta rápida de precios: el cliente pasa un producto por el lector y se le muestra su
/// precio en una tarjeta grande.
/// </summary>
internal static class Checador
{
    public static void Mostrar(IWin32Window padre)
    {
        Color panelColor = Colores.GrisSuave;
        Color acento = Colores.VentanaVerde;
        Color texto = Colores.VentanaTexto;
        Color tenue = Colores.VentanaTenue;
        Color error = Colores.VentanaRojo;

        using DialogoBase dlg = new("Verificación de Precios", Colores.GrisVentana, Colores.GrisVentana);
        dlg.QuitarFranja();

        // Every panel width derives from ancho, and the card, scan field and footer are narrower
        // by the two side margins.
        int ancho = Escala.E(dlg, 540);

        // --- Encabezado: nombre de la tienda ---
        Panel encabezado = new() { BackColor = panelColor, Size = new Size(ancho, Escala.E(dlg, 70)) };
        // A missing razon_social key, or a value that is blank after trimming, makes the header
        // fall back to the fixed title.
        string razon = (BaseDatos.CargarConfiguracion().GetValueOrDefault("razon_social") ?? "").Trim();
        // UseMnemonic is off so an ampersand in the store name is drawn literally instead of
        // underlining the next letter.
        Label lblTienda = new()
        {
            Text = razon.Length > 0 ? razon : "VERIFICADOR DE PRECIOS",
            Font = Escala.Letra(15, FontStyle.Bold), ForeColor = texto, BackColor = panelColor, AutoSize = true, UseMnemonic = false
        };
        Label lblTitulo = new()
        {
            Text = "CONSULTA DE PRECIOS",
            Font = Escala.Letra(10), ForeColor = tenue, BackColor = panelColor, AutoSize = true
        };
        encabezado.Controls.Add(lblTienda);
        encabezado.Controls.Add(lblTitulo);
        // Both header labels are centred by preferred width; for example, ancho 540 and width 200
        // give x = 170, and the subtitle starts right under the store name's preferred height.
        lblTienda.Location = new Point((ancho - lblTienda.PreferredWidth) / 2, Escala.E(dlg, 12));
        lblTitulo.Location = new Point((ancho - lblTitulo.PreferredWidth) / 2, Escala.E(dlg, 12) + lblTienda.PreferredHeight);

        // --- Franja de color de acento ---
        Panel franja = new() { BackColor = acento, Size = new Size(ancho, Math.Max(1, Escala.E(dlg, 3))) };

        // --- Tarjeta central con la información del producto ---
        int anchoTarjeta = ancho - 2 * Escala.E(dlg, 24);
        Panel bg = new()
        {
            BackColor = panelColor, Size = new Size(anchoTarjeta, Escala.E(dlg, 270)),
            Anchor = AnchorStyles.Top
        };

        // These labels share CrearEtiqueta, whose MaximumSize fixes the width and leaves the
        // height at 0, so long names wrap onto more lines instead of widening the card.
        Label lblIcono = CrearEtiqueta(Escala.Letra(42, FontStyle.Regular, "Segoe UI Emoji"), acento);
        Label lblNombre = CrearEtiqueta(Escala.Letra(15, FontStyle.Bold), texto);
        Label lblCodigo = CrearEtiqueta(Escala.Letra(11, FontStyle.Regular, "Consolas"), tenue);
        Label lblPrecio = CrearEtiqueta(Escala.Letra(62, FontStyle.Bold), acento);
        Label lblExistencia = CrearEtiqueta(Escala.Letra(12, FontStyle.Regular), tenue);
        bg.Controls.AddRange(new Control[] { lblIcono, lblNombre, lblCodigo, lblPrecio, lblExistencia });
        // conIcono decides whether Reacomodar shows the icon and reserves space for it; Esperar
        // and Mostrar set it before each restack.
        bool conIcono = true;
        // Reacomodar stacks the card labels top to bottom with a running y, resizing each to
        // PreferredSize and centring it in anchoTarjeta. When the icon is hidden, its 28 top
        // margin moves onto the name so the text does not touch the card edge. For example, an
        // icon 60 high sits at y = 28, and the name starts at 28 + 60 + 6 = 94.
        void Reacomodar()
        {
            int y = 0;
            lblIcono.Visible = conIcono;
            if (conIcono) Colocar(lblIcono, Escala.E(dlg, 28), Escala.E(dlg, 6));
            Colocar(lblNombre, conIcono ? 0 : Escala.E(dlg, 28), Escala.E(dlg, 4));
            Colocar(lblCodigo, 0, 0);
            Colocar(lblPrecio, Escala.E(dlg, 10), 0);
            Colocar(lblExistencia, 0, Escala.E(dlg, 20));
            void Colocar(Label l, int arriba, int abajo)
            {
                y += arriba;
                // The size must be set from PreferredSize before centring, because the x position
                // uses the new Width.
                l.Size = l.PreferredSize;
                l.Location = new Point((anchoTarjeta - l.Width) / 2, y);
                y += l.Height + abajo;
            }
        }

        // --- Campo de escaneo ---
        CampoTexto entrada = new(Escala.Letra(13, FontStyle.Regular, "Consolas"), panelColor, Colores.GrisBorde, radio: 8,
                                 borde: 1)
        {
            Size = new Size(anchoTarjeta, Escala.E(dlg, 52)),
            Anchor = AnchorStyles.Top
        };
        entrada.Caja.TextAlign = HorizontalAlignment.Center;
        entrada.Caja.ForeColor = texto;

        // --- Pie: instrucción + botón cerrar ---
        Panel pie = new() { BackColor = Colores.GrisVentana, Size = new Size(anchoTarjeta, Escala.E(dlg, 34)), Anchor = AnchorStyles.Top };
        Label lblEstado = new() { Text = "Listo para escanear", Font = Escala.Letra(10), ForeColor = tenue, BackColor = Colores.GrisVentana, AutoSize = true };
        BotonPlano btnCerrar = new("Cerrar", "rojo", 12) { Size = new Size(Escala.E(dlg, 108), Escala.E(dlg, 34)) };
        Label lblO = new() { Text = "o", Font = Escala.Letra(10), ForeColor = tenue, BackColor = Colores.GrisVentana, AutoSize = true };
        Label lblEsc = new() { Text = "ESC", Font = Escala.Letra(9, FontStyle.Bold), ForeColor = texto, BackColor = Colores.GrisVentana, AutoSize = true };
        pie.Controls.AddRange(new Control[] { lblEstado, btnCerrar, lblO, lblEsc });
        // The footer is laid out right to left: Cerrar flush right, "o" 8 to its left, "ESC" 16
        // further left, each centred vertically, with the status text at the left edge.
        btnCerrar.Location = new Point(anchoTarjeta - btnCerrar.Width, 0);
        lblO.Location = new Point(btnCerrar.Left - Escala.E(dlg, 8) - lblO.PreferredWidth, (pie.Height - lblO.PreferredHeight) / 2);
        lblEsc.Location = new Point(lblO.Left - Escala.E(dlg, 16) - lblEsc.PreferredWidth, (pie.Height - lblEsc.PreferredHeight) / 2);
        lblEstado.Location = new Point(0, (pie.Height - lblEstado.PreferredHeight) / 2);

        btnCerrar.Click += (_, _) => dlg.Close();

        // Parpadeo del precio.
        System.Windows.Forms.Timer parpadeo = new() { Interval = 300 };
        int indice = 0;
        // Odd values of indice paint the price in the card colour, making it invisible, and even
        // values paint it in the accent, so the price blinks every 300 ms.
        parpadeo.Tick += (_, _) => lblPrecio.ForeColor = (++indice % 2 == 0) ? acento : panelColor;

        // Tras 6 s sin escanear, vuelve a la pantalla de espera para el siguiente cliente.
        System.Windows.Forms.Timer reinicio = new() { Interval = 6000 };
        reinicio.Tick += (_, _) => Esperar();

        // Esperar stops both timers first so no pending tick can hide the price or reset the
        // screen again, then restores the idle prompt and returns focus to the scan box.
        void Esperar()
        {
            parpadeo.Stop();
            reinicio.Stop();
            conIcono = true;
            lblIcono.Text = "🔍";
            lblIcono.ForeColor = acento;
            lblNombre.Text = "PASE EL CÓDIGO DE BARRAS\nFRENTE AL LECTOR";
            lblNombre.ForeColor = texto;
            lblNombre.Font = Escala.Letra(15, FontStyle.Bold);
            // The emptied labels are still placed by Reacomodar, so their margins keep the card
            // layout the same height between scans.
            lblCodigo.Text = "";
            lblPrecio.Text = "";
            lblPrecio.ForeColor = acento;
            lblExistencia.Text = "";
            lblEstado.Text = "Listo para escanear";
            Reacomodar();
            entrada.Caja.Focus();
        }
        // Resultado de la consulta: (nombre, precio, existencia, unidad) o null si no existe.
        void Mostrar(string codigo, (string Nombre, double Precio, double Existencia, string Unidad)? resultado)
        {
            if (resultado is { } r)
            {
                conIcono = false;
                lblNombre.Text = r.Nombre.ToUpper();
                lblNombre.ForeColor = texto;
                lblNombre.Font = Escala.Letra(19, FontStyle.Bold);
                lblCodigo.Text = codigo;
                lblPrecio.Text = Dinero.Pesos(r.Precio);
                lblPrecio.ForeColor = acento;
                Sonidos.Ok();
                // Starting with indice 1 and a hidden price means the first tick raises indice to
                // 2 and shows the price in the accent colour 300 ms later.
                indice = 1;
                lblPrecio.ForeColor = panelColor;
                parpadeo.Start();
                // A stock of zero or below shows the red SIN EXISTENCIA text instead of a
                // quantity.
                if (r.Existencia > 0)
                {
                    // For units sold by weight, the line notes the price is per kilo and appends
                    // kg to the formatted quantity.
                    lblExistencia.Text = Unidades.SeVendePorPeso(r.Unidad)
                        ? $"Precio por kilo  ·  Disponibles: {Unidades.FormatearCantidad(r.Existencia, r.Unidad)} kg"
                        : $"Disponibles: {Unidades.FormatearCantidad(r.Existencia, r.Unidad)}";
                    lblExistencia.ForeColor = tenue;
                }
                else
                {
                    lblExistencia.Text = "SIN EXISTENCIA";
                    lblExistencia.ForeColor = error;
                }
                lblEstado.Text = "Producto encontrado";
            }
            else
            {
                conIcono = true;
                lblIcono.Text = "✕";
                lblIcono.ForeColor = error;
                lblNombre.Text = "PRODUCTO NO REGISTRADO";
                lblNombre.ForeColor = error;
                lblNombre.Font = Escala.Letra(17, FontStyle.Bold);
                Sonidos.Error();
                lblCodigo.Text = codigo;
                // The blink is stopped here because the not-found case has no price to show.
                parpadeo.Stop();
                lblPrecio.Text = "";
                lblExistencia.Text = "Consulte con el personal de la tienda";
                lblExistencia.ForeColor = tenue;
                lblEstado.Text = "No encontrado";
            }
            // Sizes depend on the new text and fonts, so the card is restacked after they change,
            // and reinicio is restarted so the 6 seconds count from this result.
            Reacomodar();
            reinicio.Stop();
            reinicio.Start();
        }

        // Etiqueta centrada de la tarjeta.
        Label CrearEtiqueta(Font letra, Color color) => new()
        {
            Font = letra, ForeColor = color, BackColor = panelColor, AutoSize = true, UseMnemonic = false,
            TextAlign = ContentAlignment.TopCenter, MaximumSize = new Size(Escala.E(dlg, 420), 0)
        };

        Esperar(); // arma los tamaños y márgenes iniciales antes de apilar

        dlg.Teclas[Keys.Enter] = () =>
        {
            string codigo = entrada.Caja.Text.Trim();
            // An empty scan is ignored and leaves the current screen and its timers untouched.
            if (codigo.Length == 0) return;
            // The box is cleared before the lookup so the next scan starts empty even if the query
            // fails.
            entrada.Caja.Clear();
            entrada.Caja.Focus();
            // Los productos se registran con código de barras (Code-128, EAN-13…); un QR es de link
            // de pago u otro flujo, así que aquí no aplica como precio.
            if (Codigos.PareceQr(codigo))
            {
                // A QR-like code returns early without touching the timers, so a result already on
                // screen still clears on schedule.
                Sonidos.Error();
                Aviso.Advertencia(dlg, "El código escaneado parece ser un código QR, no un código de barras de producto (puede que el lector haya leído por error un QR cercano). Vuelve a escanear el código de barras.", "Código no reconocido");
                return;
            }
            // Both timers stop before the query so an idle reset or blink tick cannot run on top
            // of the new result.
            reinicio.Stop();
            parpadeo.Stop();
            lblEstado.Text = "Buscando...";
            try
            {
                using var con = BaseDatos.Abrir();
                using var cmd = con.CreateCommand();
                // Applying UPPER to both sides makes the code match case-insensitively, and the
                // scanned text is bound as a parameter rather than spliced into the SQL.
                cmd.CommandText = "SELECT nombre, precio, existencia, unidad FROM inventory WHERE UPPER(id) = UPPER($c)";
                cmd.Parameters.AddWithValue("$c", codigo);
                using var reader = cmd.ExecuteReader();
                // Only the first matching row is read.
                if (reader.Read())
                {
                    // NULL columns become safe values: the unit is normalized from null, the price
                    // is 0, the name is "" and the stock is 0. The price is converted with the
                    // invariant culture so a stored decimal point is read the same way on any
                    // locale.
                    string unidad = Unidades.Normalizar(reader.IsDBNull(3) ? null : reader.GetValue(3)?.ToString());
                    double precio = reader.IsDBNull(1) ? 0 : Convert.ToDouble(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture);
                    Mostrar(codigo, (reader.IsDBNull(0) ? "" : reader.GetValue(0)?.ToString() ?? "",
                        precio, Unidades.CantidadANumero(reader.IsDBNull(2) ? (object)0 : reader.GetValue(2), unidad), unidad));
                }
                else
                {
                    Mostrar(codigo, null);
                }
            }
            catch (Exception ex)
            {
                // A database failure shows the message and then returns the card to the idle
                // screen.
                Aviso.Error(dlg, "Error de base de datos: " + ex.Message, "Error");
                Esperar();
            }
        };

        dlg.Teclas[Keys.Escape] = dlg.Close;

        dlg.Shown += (_, _) => entrada.Caja.Focus();
        // The timers are disposed when the dialog closes because they are not added to any
        // control's component list.
        dlg.FormClosed += (_, _) => { parpadeo.Dispose(); reinicio.Dispose(); };
        dlg.Apilar(0, 0, ancho,
            (encabezado, 0),
            (franja, 0),
            (bg, Escala.E(dlg, 20)),
            (entrada, Escala.E(dlg, 16)),
            (pie, Escala.E(dlg, 10)));
        // The client height is set after Apilar so it can read pie.Bottom, leaving a 16 margin
        // under the footer.
        dlg.ClientSize = new Size(ancho, pie.Bottom + Escala.E(dlg, 16));

        dlg.MostrarSobre(padre);
    }
}
