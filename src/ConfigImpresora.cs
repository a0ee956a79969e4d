/*
 * Shows a dialog for the ticket printer, the paper width and the dollar exchange rate. It loads
 * the current values from BaseDatos.CargarConfiguracion and writes all three back together through
 * BaseDatos.GuardarConfiguracion. The fields sit on one panel, laid out by a running vertical
 * cursor y that the local helpers read and advance, so the order of the placement statements is
 * the order on screen. Saving runs from the Guardar button or from Enter in the rate box. It
 * validates the rate first and closes the dialog only after a successful write; Escape and Cerrar
 * close without saving.
 */
using System.Globalization;
using System.Linq;

namespace ZalraFen;

internal static class ConfigImpresora
{
    /// <summary>Ventana de impresora de tickets: impresora, tamaño de papel y tipo de cambio.</summary>
    public static void Mostrar(IWin32Window padre)
    {
        // The configuration is read once when the dialog opens, and every control below is
        // initialised from this snapshot.
        var config = BaseDatos.CargarConfiguracion();
        var bg = Colores.GrisVentana;
        var texto = Colores.VentanaTexto;
        // The dialog is disposed in the finally block, so it is released even if building the
        // layout throws.
        var dlg = new DialogoBase("Impresora de tickets", bg, bg);
        try
        {
            dlg.QuitarFranja();
            int ancho = Escala.E(dlg, 420);

            // Builds the shared label style. UseMnemonic is off so an ampersand in the text shows
            // literally. A positive max caps the width, and a height of 0 means unlimited, so the
            // auto-sized label wraps instead of growing wider.
            Label Etiqueta(string t, float pt, FontStyle e = FontStyle.Regular, int max = 0)
            {
                var lb = new Label
                {
                    Text = t, Font = Escala.Letra(pt, e), ForeColor = texto, BackColor = bg,
                    AutoSize = true, UseMnemonic = false,
                };
                if (max > 0) lb.MaximumSize = new Size(max, 0);
                return lb;
            }

            var lblTitulo = Etiqueta("Impresora de tickets", 14f, FontStyle.Bold);
            lblTitulo.Anchor = AnchorStyles.Top;

            var lblSubtitulo = Etiqueta("Impresora y tamaño de papel para los tickets.", 11f);
            lblSubtitulo.Anchor = AnchorStyles.Top;

            var campos = new Panel { BackColor = bg, Width = ancho };
            // Vertical cursor inside campos. Colocar places a control at y without moving it,
            // while Separador moves it, so each row must add its own height to y after placing its
            // controls.
            int y = 0;
            void Separador()
            {
                y += Escala.E(dlg, 14);
                campos.Controls.Add(new Panel
                {
                    BackColor = ColorTranslator.FromHtml("#d0d5db"),
                    Bounds = new Rectangle(0, y, ancho, Math.Max(1, Escala.E(dlg, 2))),
                });
                y += Math.Max(1, Escala.E(dlg, 2)) + Escala.E(dlg, 4);
            }
            void Colocar(Control c, int x, int espacioArriba = 0)
            {
                c.Location = new Point(x, y + espacioArriba);
                campos.Controls.Add(c);
            }

            var secImprimir = Etiqueta("Impresora de tickets", 12f, FontStyle.Bold);
            Colocar(secImprimir, 0, 0);
            y += secImprimir.PreferredHeight + Escala.E(dlg, 4);
            // The input column starts at the widest of the three row captions plus two gaps, so
            // the combo, the radio buttons and the rate box all line up at the same x whatever the
            // font.
            int ancho_etq = new[] { "Impresora:", "Tamaño papel:", "1 USD equivale a (MXN):" }
                .Max(t => TextRenderer.MeasureText(t, Escala.Letra(11f)).Width)
                + Escala.E(dlg, 6) + Escala.E(dlg, 10);
            var lblImp = Etiqueta("Impresora:", 11f);
            var combo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList, Font = Escala.Letra(10f),
                Width = ancho - ancho_etq,
            };
            combo.Items.Add(Impresoras.SinImpresora);
            var impresoras = Impresoras.Listar();
            foreach (var p in impresoras) combo.Items.Add(p);
            var guardada = config.GetValueOrDefault("impresora") ?? "";
            // The saved printer is restored only if it is non-empty and still in the installed
            // list. Otherwise the selection falls back to the first item, the no-printer entry
            // added above.
            combo.SelectedItem = guardada.Length > 0 && impresoras.Contains(guardada) ? guardada
                                                  : combo.Items[0];
            // The row height is the larger of the minimum and the combo's own height. The label
            // and the combo are each centred within it by (altoImp - height) / 2.
            int altoImp = Math.Max(Escala.E(dlg, 36), combo.PreferredHeight);
            Colocar(lblImp, 0, (altoImp - lblImp.PreferredHeight) / 2 + Escala.E(dlg, 6));
            Colocar(combo, ancho_etq, (altoImp - combo.PreferredHeight) / 2 + Escala.E(dlg, 6));
            y += altoImp + Escala.E(dlg, 12);

            var lblPapel = Etiqueta("Tamaño papel:", 11f);
            // Exactly one option starts checked: 58 mm only when the stored value is exactly "58",
            // and 80 mm for anything else, including a missing key.
            var r58 = new RadioButton
            {
                Text = "58 mm", Font = Escala.Letra(11f), ForeColor = texto, BackColor = bg,
                AutoSize = true, Checked = config.GetValueOrDefault("papel") == "58",
            };
            var r80 = new RadioButton
            {
                Text = "80 mm", Font = Escala.Letra(11f), ForeColor = texto, BackColor = bg,
                AutoSize = true, Checked = config.GetValueOrDefault("papel") != "58",
            };
            Colocar(lblPapel, 0, Escala.E(dlg, 6));
            Colocar(r58, ancho_etq, Escala.E(dlg, 4));
            Colocar(r80, ancho_etq + r58.PreferredSize.Width + Escala.E(dlg, 20), Escala.E(dlg, 4));
            y += Math.Max(lblPapel.PreferredHeight, r58.PreferredSize.Height) + Escala.E(dlg, 12);
            Separador();

            var secTipoCambio = Etiqueta("Tipo de Cambio", 12f, FontStyle.Bold);
            Colocar(secTipoCambio, 0, 0);
            y += secTipoCambio.PreferredHeight + Escala.E(dlg, 4);
            var lblTC = Etiqueta("1 USD equivale a (MXN):", 11f);
            var tipoCambio = new CampoTexto(Escala.Letra(11f), Color.White, Colores.GrisBorde, 8, 1)
            {
                Size = new Size(ancho - ancho_etq, Escala.E(dlg, 36)),
            };
            tipoCambio.Caja.ForeColor = texto;
            // The 18.50 default applies only when the key is absent. A stored empty string is
            // shown as empty and fails validation on save.
            tipoCambio.Caja.Text = config.GetValueOrDefault("tipo_cambio") ?? "18.50";
            Colocar(lblTC, 0, Escala.E(dlg, 6) + (Escala.E(dlg, 36) - lblTC.PreferredHeight) / 2);
            Colocar(tipoCambio, ancho_etq, Escala.E(dlg, 6));
            y += Escala.E(dlg, 48);
            var lblAyuda = Etiqueta("Se usa para calcular el cambio cuando el cliente paga en dólares.", 11f,
                              max: Escala.E(dlg, 380));
            Colocar(lblAyuda, 0);
            y += lblAyuda.PreferredHeight;
            // Sizing the panel from the final cursor keeps every placed control inside it, so a
            // row added after this line would fall outside the panel's height.
            campos.Height = y;

            // Validates before saving: the text is normalised and parsed, and NaN, infinity, zero
            // or negative values are rejected with focus returned to the box and nothing written.
            void Guardar()
            {
                if (!Dinero.Leer(Dinero.NormalizarMonto(tipoCambio.Caja.Text), out var tipo)
                    || !double.IsFinite(tipo) || tipo <= 0)
                {
                    Aviso.Error(dlg, "El tipo de cambio debe ser un número mayor a cero.", "Error");
                    tipoCambio.Caja.Focus();
                    return;
                }
                // The three keys go in a single call. The rate is stored with two decimals in
                // invariant culture, so 17.456 becomes "17.46" whatever the machine's decimal
                // separator.
                var ok = BaseDatos.GuardarConfiguracion(new Dictionary<string, string>
                {
                    ["impresora"] = combo.SelectedItem as string ?? Impresoras.SinImpresora,
                    ["papel"] = r58.Checked ? "58" : "80",
                    ["tipo_cambio"] = tipo.ToString("F2", CultureInfo.InvariantCulture),
                });
                // The dialog closes only on success, so after a failed write the user can retry
                // with the values still filled in.
                if (ok)
                {
                    Aviso.Info(dlg, "Datos guardados correctamente.", "Configuración");
                    dlg.Close();
                }
                else
                    Aviso.Error(dlg, "No se pudieron guardar los datos.", "Error");
            }

            var btnGuardar = new BotonPlano("Guardar", "acento", 12f)
            {
                Size = new Size(Escala.E(dlg, 126), Escala.E(dlg, 34)),
            };
            var btnCerrar = new BotonPlano("Cerrar", "rojo", 12f)
            {
                Size = new Size(Escala.E(dlg, 126), Escala.E(dlg, 34)),
            };
            btnGuardar.Click += (_, _) => Guardar();
            btnCerrar.Click += (_, _) => dlg.Close();
            var botones = new Panel
            {
                BackColor = bg, Width = ancho, Height = Escala.E(dlg, 34),
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
            };
            btnGuardar.Location = new Point(0, 0);
            btnCerrar.Location = new Point(btnGuardar.Right + Escala.E(dlg, 16), 0);
            botones.Controls.Add(btnGuardar);
            botones.Controls.Add(btnCerrar);

            // The blocks are passed in top-to-bottom order, each paired with the gap above it.
            dlg.Apilar(Escala.E(dlg, 30), Escala.E(dlg, 18), ancho,
                (lblTitulo, 0), (lblSubtitulo, Escala.E(dlg, 4)), (campos, Escala.E(dlg, 10)),
                (botones, Escala.E(dlg, 14)));
            dlg.Teclas[Keys.Escape] = dlg.Close;
            // Enter in the rate box saves, and SuppressKeyPress keeps the key from reaching the
            // text box.
            tipoCambio.Caja.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    Guardar();
                }
            };
            // Initial focus goes to the printer list once the dialog is on screen.
            dlg.Shown += (_, __) => combo.Focus();
            dlg.MostrarSobre(padre, false);
        }
        finally
        {
            dlg.Dispose();
        }
    }
}
