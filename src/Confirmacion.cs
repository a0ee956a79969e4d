namespace ZalraFen
{
    /// <summary>
    /// Diálogo de confirmación propio de ZalraFen.
    /// El mensaje evita Yes/No en inglés y usa Cancelar/Sí según la acción.
    /// </summary>
    internal static class Confirmacion
    {
        /// <summary>Versión sencilla del diálogo, sin tarjeta de monto; usa la misma estampa visual.</summary>
        public static bool Pregunta(System.Windows.Forms.IWin32Window? padre, string mensaje, string titulo = "Confirmar", bool modoPeligro = true, bool centrarEnPadre = false, string textoCancelar = "Cancelar")
        {
            // The simple version passes an empty label and amount and hides the card. The accept
            // text is fixed to "Sí" and no code is requested.
            return Mostrar(
                padre,
                "",
                "",
                mensaje,
                "Sí",
                titulo,
                modoPeligro,
                ocultarTarjeta: true,
                centrarEnPadre: centrarEnPadre,
                codigoRequerido: null,
                textoCancelar: textoCancelar);
        }

        private static readonly System.Drawing.Color Verde = C("#1f9d70");
        private static readonly System.Drawing.Color VerdeHover = C("#178a61");
        private static readonly System.Drawing.Color Rojo = C("#d9534f");
        private static readonly System.Drawing.Color RojoHover = C("#c33c38");

        private static System.Drawing.Color C(string hex) =>
            System.Drawing.ColorTranslator.FromHtml(hex);

        /// <summary>
        /// Muestra el diálogo: el monto en grande (salvo con <paramref name="ocultarTarjeta"/>), la pregunta y los botones Cancelar/Aceptar.
        /// Si se indica <paramref name="codigoRequerido"/>, se pide escribirlo y el botón de aceptar sólo se habilita cuando coincide.
        /// Con <paramref name="modoPeligro"/> el acento pasa de verde a rojo y la selección inicial cae sobre Cancelar.
        /// El layout se mide con PreferredSize y se apila, así los textos largos no se salen del recuadro.
        /// La maquinaria común de fuente, posición, escala y tema vive en <see cref="DialogoBase"/>.
        /// </summary>
        public static bool Mostrar(System.Windows.Forms.IWin32Window? padre, string etiquetaMonto, string montoTexto, string subtitulo = "¿Deseas finalizar la venta?", string textoAceptar = "Sí, finalizar", string titulo = "Confirmar Venta", bool modoPeligro = false, bool ocultarTarjeta = false, bool centrarEnPadre = false, string? codigoRequerido = null, string etiquetaCodigo = "Introduce el código para eliminar el producto:", string textoCancelar = "Cancelar", System.Drawing.Color? fondo = null)
        {
            var fondoT = fondo ?? Colores.Ventana;                          // tela del recuadro
            // With a custom background, each element placed on top uses white. Otherwise it uses
            // the theme's soft tone, one step lighter than the box.
            var hueco = fondo != null ? System.Drawing.Color.White : Colores.VentanaSuave;        // cada hueco encima, siempre un paso más claro
            var texto = Colores.VentanaTexto;
            var tenue = Colores.VentanaTenue;
            // A null or whitespace-only code ends up as an empty string, and every later check
            // treats that as "no code required".
            codigoRequerido = (codigoRequerido ?? "").Trim();
            var acento = modoPeligro ? Rojo : Verde;
            var acentoHover = modoPeligro ? RojoHover : VerdeHover;
            var resultado = false;
            using var dlg = new DialogoBase(titulo, fondoT, acento);

            // The question's maximum width, scaled to the dialog's DPI.
            int anchoUtil = Escala.E(dlg, 430);
            var bloques = new System.Collections.Generic.List<(System.Windows.Forms.Control, int)>();

            PanelRedondo? tarjeta = null;
            System.Windows.Forms.Label? titM = null, monto = null;
            if (!ocultarTarjeta)
            {
                tarjeta = new PanelRedondo { Relleno = hueco, Radio = 12 };
                titM = new System.Windows.Forms.Label
                {
                    Text = etiquetaMonto,
                    Font = Escala.Letra(10, System.Drawing.FontStyle.Bold),
                    ForeColor = tenue, BackColor = hueco, AutoSize = true,
                    UseMnemonic = false, // evita que un `&` en los datos se interprete como mnemónico
                };
                int cant = montoTexto.Length;
                // The size steps down with the length of the text so the amount fits the card. For
                // example, "$1,234.50" (9 characters) uses 60 and "$12,345,678.90" (14) uses 44.
                float tam = cant <= 9 ? 60 : cant <= 14 ? 44 : cant <= 20 ? 32 : 24;
                monto = new System.Windows.Forms.Label
                {
                    Text = montoTexto,
                    Font = Escala.Letra(tam, System.Drawing.FontStyle.Bold),
                    BackColor = hueco,
                    ForeColor = modoPeligro ? Rojo : Colores.VentanaVerde,
                    AutoSize = true,
                    UseMnemonic = false,
                    MaximumSize = new System.Drawing.Size(Escala.E(dlg, 520), 0),
                    TextAlign = System.Drawing.ContentAlignment.TopCenter,
                };
                tarjeta.Controls.Add(titM); tarjeta.Controls.Add(monto);
                bloques.Add((tarjeta, 0));
            }

            // La pregunta: el objeto concreto de la confirmación, no la acción vaga.
            var pregunta = new System.Windows.Forms.Label
            {
                Text = subtitulo,
                Font = Escala.Letra(12, System.Drawing.FontStyle.Regular),
                ForeColor = texto,
                BackColor = fondoT,
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(anchoUtil, 0),
                TextAlign = System.Drawing.ContentAlignment.TopCenter,
                UseMnemonic = false, // evita que un `&` en el mensaje se interprete como mnemónico
            };
            // The 16 gap is used only when there is a card above. Without a card the question
            // opens the stack with no extra space.
            bloques.Add((pregunta, tarjeta != null ? Escala.E(dlg, 16) : 0));

            // Con código requerido se pide escribirlo; el botón de aceptar no se habilita hasta que coincide,
            // y el cursor arranca en el campo.
            CampoTexto? campoCodigo = null;
            System.Windows.Forms.Panel? codigoSeccion = null;
            if (codigoRequerido.Length > 0)
            {
                codigoSeccion = new System.Windows.Forms.Panel { BackColor = fondoT };
                var titCodigo = new System.Windows.Forms.Label
                {
                    Text = etiquetaCodigo,
                    Font = Escala.Letra(10, System.Drawing.FontStyle.Bold),
                    ForeColor = texto,
                    BackColor = fondoT,
                    AutoSize = true,
                    MaximumSize = new System.Drawing.Size(anchoUtil, 0),
                    TextAlign = System.Drawing.ContentAlignment.TopCenter,
                };
                campoCodigo = new CampoTexto(Escala.Letra(15, System.Drawing.FontStyle.Bold), System.Drawing.Color.White, C("#9aa0a6"), 8, 2)
                {
                    Size = new System.Drawing.Size(Escala.E(dlg, 150), Escala.E(dlg, 44)),
                };
                campoCodigo.Caja.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
                campoCodigo.Caja.PasswordChar = '•';   // el código no se lee por encima del hombro
                campoCodigo.Caja.ForeColor = texto;
                codigoSeccion.Controls.Add(titCodigo);
                codigoSeccion.Controls.Add(campoCodigo);
                // The tuple is unpacked later to measure and position after the final width is
                // known.
                codigoSeccion.Tag = (titCodigo, campoCodigo);
                bloques.Add((codigoSeccion, Escala.E(dlg, 18)));
            }

            // Cancelar is always red, in any mode. Only Aceptar takes the mode's accent.
            var btnCancelar = new BotonPlano(textoCancelar, Rojo, Rojo, System.Drawing.Color.White, 11f) { Radio = 10, ConMarco = true };
            var btnAceptar = new BotonPlano(textoAceptar, acento, acento, System.Drawing.Color.White, 11f) { Radio = 10, ConMarco = true };
            var botones = new System.Windows.Forms.Panel { BackColor = fondoT, Height = Escala.E(dlg, 48) };
            botones.Controls.Add(btnCancelar); botones.Controls.Add(btnAceptar);
            botones.Resize += (_, __) =>
            {
                int sep = Escala.E(dlg, 12);
                // Both buttons share the width minus the gap. If the division leaves a remainder,
                // the extra pixel goes to Aceptar: with 401 and a gap of 12, Cancelar gets 194 and
                // Aceptar 195.
                int mitad = (botones.Width - sep) / 2;
                btnCancelar.SetBounds(0, 0, mitad, botones.Height);
                btnAceptar.SetBounds(mitad + sep, 0, botones.Width - mitad - sep, botones.Height);
            };
            bloques.Add((botones, Escala.E(dlg, 18)));

            // Pista de teclas: flechas, Enter y Esc.
            var pista = new System.Windows.Forms.Label
            {
                Text = "← →  cambiar    ·    Enter  confirmar    ·    Esc  cancelar",
                Font = Escala.Letra(11, System.Drawing.FontStyle.Regular),
                ForeColor = tenue, BackColor = fondoT, AutoSize = true,
                Anchor = System.Windows.Forms.AnchorStyles.Top,
            };
            bloques.Add((pista, Escala.E(dlg, 12)));

            // With a code to type or in danger mode the initial selection is Cancelar (0);
            // otherwise it is Aceptar (1). Enter acts on whichever is selected, so a destructive
            // action is never confirmed by a hasty Enter.
            int seleccion = codigoRequerido.Length > 0 || modoPeligro ? 0 : 1;   // con código o en modo peligro arranca en Cancelar; si no, en Aceptar
            bool codigoEraValido = false;
            // The typed text is compared after Trim, just like the required code. With no code, or
            // with no field, it is always valid, so Aceptar is enabled from the start.
            bool CodigoValido() => codigoRequerido.Length == 0 || campoCodigo == null || campoCodigo.Caja.Text.Trim() == codigoRequerido;
            void Pintar()
            {
                bool codigoOk = CodigoValido();
                // Cancelar is always active. Only Aceptar depends on the code.
                foreach (var (b, idx, normal, hover, activo) in new[] { (btnCancelar, 0, Rojo, RojoHover, true), (btnAceptar, 1, acento, acentoHover, codigoOk) })
                {
                    // A disabled Aceptar is never shown as selected, even when seleccion points at
                    // it. In that case no button carries the outline.
                    bool encima = idx == seleccion && activo;
                    b.Habilitado = activo;
                    b.Fondo = b.Encima = encima ? hover : normal;
                    b.Contorno = encima ? texto : null; // el seleccionado se marca con contorno
                    b.Repintar();
                }
            }

            void Aceptar()
            {
                // This check repeats the one that greys out the button. Enter reaches this point
                // through Teclas without going through the button, so the check can't depend on
                // Habilitado alone.
                if (!CodigoValido()) return;   // sin el código bien escrito, ni Enter ni clic confirman
                // The result is set before closing because Mostrar returns resultado after
                // MostrarSobre returns. Any close that does not go through Aceptar leaves it
                // false.
                resultado = true; dlg.Close();
            }
            void Cancelar() { resultado = false; dlg.Close(); }

            btnCancelar.Click += (_, __) => Cancelar();
            btnAceptar.Click += (_, __) => Aceptar();
            Pintar();

            if (campoCodigo != null)
            {
                campoCodigo.Caja.KeyUp += (_, e) =>
                {
                    // KeyUp also fires for keys the dialog uses to navigate. Without this filter,
                    // pressing Left/Right would re-evaluate the code and could override the
                    // selection that Mover has just changed.
                    if (e.KeyCode == System.Windows.Forms.Keys.Tab || e.KeyCode == System.Windows.Forms.Keys.Enter
                        || e.KeyCode == System.Windows.Forms.Keys.Escape || e.KeyCode == System.Windows.Forms.Keys.Left
                        || e.KeyCode == System.Windows.Forms.Keys.Right || e.KeyCode == System.Windows.Forms.Keys.Home
                        || e.KeyCode == System.Windows.Forms.Keys.End || e.KeyCode == System.Windows.Forms.Keys.Up
                        || e.KeyCode == System.Windows.Forms.Keys.Down) return;   // las teclas de navegación no cuentan como edición
                    bool okAhora = CodigoValido();
                    // The selection changes only when validity flips, not on every keystroke. That
                    // way, typing more characters after the code is already correct does not undo
                    // a choice the cashier made with the arrows.
                    if (okAhora != codigoEraValido)
                    {
                        codigoEraValido = okAhora;
                        seleccion = okAhora ? 1 : 0; // bien escrito pasa a Aceptar; si deja de serlo, vuelve a Cancelar
                    }
                    Pintar();
                };
            }

            // The box takes the widest of the comfortable minimum and the question. The question
            // is already limited by its MaximumSize, so it cannot go past anchoUtil.
            int anchoCaja = System.Math.Max(Escala.E(dlg, 336) /* mínimo cómodo */, pregunta.PreferredSize.Width);

            if (tarjeta != null)
            {
                // The card grows to its widest text plus 48 of scaled margin, 24 on each side.
                anchoCaja = System.Math.Max(anchoCaja, System.Math.Max(titM!.PreferredSize.Width, monto!.PreferredSize.Width) + Escala.E(dlg, 48));
                tarjeta.Width = anchoCaja;
                titM!.Location = new System.Drawing.Point((anchoCaja - titM.PreferredSize.Width) / 2, Escala.E(dlg, 16));
                monto!.Location = new System.Drawing.Point((anchoCaja - monto.PreferredSize.Width) / 2, titM.Bottom + Escala.E(dlg, 2));
                // Adds 16 of bottom margin, matching the title's top margin.
                tarjeta.Height = monto.Top + monto.PreferredSize.Height + Escala.E(dlg, 16);
            }
            // The label and field are recovered from the Tag, where they were stored as a tuple
            // when the section was built.
            if (codigoSeccion != null && codigoSeccion.Tag is System.Runtime.CompilerServices.ITuple pareja && pareja.Length == 2
                && pareja[0] is System.Windows.Forms.Label titC && pareja[1] is CampoTexto caja)
            {
                anchoCaja = System.Math.Max(anchoCaja, titC.PreferredSize.Width);
                codigoSeccion.Width = anchoCaja;
                titC.Location = new System.Drawing.Point((anchoCaja - titC.PreferredSize.Width) / 2, 0);
                caja.Location = new System.Drawing.Point((anchoCaja - caja.Width) / 2, titC.Bottom + Escala.E(dlg, 8));
                // The section ends exactly at the bottom of the field; the space that follows
                // comes from the gap in bloques.
                codigoSeccion.Height = caja.Bottom;
            }

            pregunta.Anchor = System.Windows.Forms.AnchorStyles.Top;
            // Setting the width fires Resize, which is what places and sizes the two buttons.
            botones.Width = anchoCaja;

            dlg.Apilar(Escala.E(dlg, 32), Escala.E(dlg, 24), anchoCaja, bloques.ToArray());

            dlg.Teclas[System.Windows.Forms.Keys.Escape] = Cancelar;
            dlg.Teclas[System.Windows.Forms.Keys.Enter] = () => { if (seleccion == 0) Cancelar(); else Aceptar(); };
            // Toggles between 0 and 1 without looking at whether Aceptar is enabled. If it is not,
            // Enter lands on Aceptar and returns without closing.
            void Mover() { seleccion = 1 - seleccion; Pintar(); }
            dlg.Teclas[System.Windows.Forms.Keys.Left] = dlg.Teclas[System.Windows.Forms.Keys.Right] = Mover;
            if (campoCodigo != null)
            {
                // The field gets focus in Shown. Before the dialog is visible the focus would not
                // take.
                dlg.Shown += (_, __) => campoCodigo.Caja.Focus();
            }
            dlg.MostrarSobre(padre, centrarEnPadre);
            return resultado;
        }
    }
}
