/*
 * Shows a modal card for selling an item by weight and returns the kilos to add, or null if the
 * sale is cancelled. The kilos box and the amount box fill each other in. A shared flag stops the
 * box being written to from reacting to that write. PedidoValido is the single check that both the
 * enable state of the Agregar button and Aceptar rely on. Layout runs only after every control
 * exists, and the dialog is then stacked and shown.
 */
using System.Globalization;

namespace ZalraFen;

/// <summary>
/// Diálogo para vender un producto que se pesa: se sabe el precio del kilo y lo
/// que se lleva se puede escribir de dos maneras. Escribiendo los kilos se
/// calcula enseguida lo que cuesta; escribiendo lo que se va a pagar se calcula
/// cuántos kilos son. Es una tarjeta redondeada sobre la ventana de venta, con
/// un aviso propio para los mensajes y una leyenda con los atajos.
/// </summary>
internal static class DialogoPeso
{
    private static Color C(string hex) => ColorTranslator.FromHtml(hex);

    /// <summary>
    /// Pide cuántos kilos se llevan de un producto que se pesa y devuelve lo que
    /// pidió, o nada si se canceló. Los dos campos se calculan uno a partir del
    /// otro. Solo deja agregar una cantidad mayor que cero que no pase de lo que
    /// hay en existencia.
    /// </summary>
    public static double? Pedir(IWin32Window? padre, string nombre, double precioKilo, double stockDisponible)
    {
        Color bg = Colores.Ventana, bgCard = Colores.VentanaSuave,
            texto = Colores.VentanaTexto, tenue = Colores.VentanaTenue;
        Color verde = C("#1f9d70"), verdeHover = C("#178a61"), rojo = C("#d9534f"), rojoOscuro = C("#c33c38");

        // A non-finite price becomes 0. Typing kilos then gives an amount of 0, and typing an
        // amount fills nothing, because that path needs a price above zero.
        if (!double.IsFinite(precioKilo))
            precioKilo = 0;
        // The stock goes through the same weight conversion as the returned result, so that the
        // two can be compared on equal terms.
        stockDisponible = Unidades.CantidadANumero(stockDisponible, Unidades.Peso);

        // Stays null unless Aceptar sets it, so closing the window any other way also returns
        // null.
        double? resultado = null;
        using var dlg = new DialogoBase("Producto pesado", bg, bg);
        dlg.QuitarFranja();

        var tarjeta = new PanelRedondo { Relleno = bgCard, Radio = 12 };
        var titulo = Etiqueta(nombre.ToUpper(), 15f, FontStyle.Bold, texto,
            Escala.E(dlg, 380));
        var precio = Etiqueta(Dinero.Pesos(precioKilo) + " el kilo", 12f, FontStyle.Regular, texto, 0);
        var disponible = Etiqueta("Hay " + Unidades.FormatearCantidad(stockDisponible, Unidades.Peso) + " kg en existencia",
            10f, FontStyle.Regular, tenue, 0);
        tarjeta.Controls.AddRange(new Control[] { titulo, precio, disponible });

        var campos = new Panel { BackColor = bg };
        // Both row labels use this width, so the two boxes line up: at least 70 scaled pixels, or
        // the bold width of "Importe:" plus 4.
        int anchoEtiqueta = Math.Max(Escala.E(dlg, 70),
            TextRenderer.MeasureText("Importe:", Escala.Letra(11f, FontStyle.Bold)).Width + Escala.E(dlg, 4));
        (Label tKilos, CampoTexto fKilos, Label uKilos) = Linea("Kilos:", "kg");
        (Label tImporte, CampoTexto fImporte, Label uImporte) = Linea("Importe:", "pesos");
        int altoCampo = Escala.E(dlg, 60);
        // The second row sits altoCampo (60 scaled) below the first. The label, the box and the
        // unit are laid out left to right with gaps of 10 and 6.
        foreach ((Label et, CampoTexto caja, Label uni, int y) in new[]
                 {
                     (tKilos, fKilos, uKilos, Escala.E(dlg, 6)),
                     (tImporte, fImporte, uImporte, Escala.E(dlg, 6) + altoCampo),
                 })
        {
            et.Location = new Point(0, y);
            caja.Location = new Point(et.Right + Escala.E(dlg, 10), y);
            uni.Location = new Point(caja.Right + Escala.E(dlg, 6), y);
        }
        // Both rows have equal widths, so the right edge of the kilos row serves for both. The
        // height is the second row's top plus 54, which covers the 48-high box.
        campos.Size = new Size(uKilos.Right, Escala.E(dlg, 6) + altoCampo + Escala.E(dlg, 54));

        var aviso = new Label
        {
            Text = "",
            Font = Escala.Letra(10f, FontStyle.Bold),
            ForeColor = rojoOscuro,
            BackColor = bg,
            AutoSize = false,
            TextAlign = ContentAlignment.TopCenter,
            Height = TextRenderer.MeasureText("Ag", Escala.Letra(10f, FontStyle.Bold)).Height,
        };
        var botonCancelar = new BotonPlano("Cancelar", rojo, rojo, Color.White, 11f)
        { Radio = 10, ConMarco = true };
        var botonAgregar = new BotonPlano("Agregar", verde, verde, Color.White, 11f)
        { Radio = 10, ConMarco = true };
        var botones = new Panel { BackColor = bg, Height = Escala.E(dlg, 48) };
        botones.Controls.Add(botonCancelar);
        botones.Controls.Add(botonAgregar);
        // Splits the width between the two buttons with a 12 gap. For example, width 341 gives
        // Cancelar 164 and Agregar 165 starting at 176, so any odd pixel goes to Agregar.
        botones.Resize += (_, _) =>
        {
            int espacio = Escala.E(dlg, 12);
            int ancho = (botones.Width - espacio) / 2;
            botonCancelar.SetBounds(0, 0, ancho, botones.Height);
            botonAgregar.SetBounds(ancho + espacio, 0, botones.Width - ancho - espacio, botones.Height);
        };

        var leyenda = new Label
        {
            Text = "↑ ↓  cambiar de campo y limpiar    ·    Enter  agregar    ·    Esc  cancelar",
            Font = Escala.Letra(9f, FontStyle.Regular),
            ForeColor = tenue,
            BackColor = bg,
            AutoSize = true,
            Anchor = AnchorStyles.Top,
        };

        // --- Lógica de los dos campos: reacciona al teclear en cualquiera de los
        // dos y se queda sin reaccionar mientras pone en el otro lo que acaba de
        // calcular. ---
        bool escribiendo = false;

        // The stock check rounds the difference to three decimals, so tiny floating-point
        // leftovers in equal values don't reject an order that exactly empties the stock. Empty
        // and zero amounts are not valid.
        bool PedidoValido()
        {
            double? kg = LeerPositivo(fKilos);
            return kg.HasValue && kg.Value > 0 && PyMath.Round(stockDisponible - kg.Value, 3) >= 0;
        }

        void Actualizar()
        {
            double? kg = LeerPositivo(fKilos);
            bool pedido = PedidoValido();
            // The warning appears only when a positive amount exceeds the stock. An empty box or
            // zero just leaves Agregar disabled, with no message.
            aviso.Text = kg.HasValue && kg.Value > 0 && !pedido
                ? "No hay tantos kilos en existencia."
                : "";
            botonAgregar.Habilitado = pedido;
            // When the button is enabled, it gets the darker green and an outline in the text
            // color. When disabled, it is plain green with no outline.
            botonAgregar.Fondo = botonAgregar.Encima = pedido ? verdeHover : verde;
            botonAgregar.Contorno = pedido ? texto : null;
            botonAgregar.Repintar();
        }

        // Raising the flag makes the other box's TextChanged handler return at once. Without it,
        // each box would rewrite the other in a loop.
        void PonerTexto(CampoTexto c, string t)
        {
            escribiendo = true;
            c.Caja.Text = t;
            escribiendo = false;
        }

        fKilos.Caja.TextChanged += (_, _) =>
        {
            if (escribiendo)
                return;
            double? kg = LeerPositivo(fKilos);
            // For example, 0.5 kg at 120 per kilo gives 60, after the currency rounding.
            // Unreadable kilos empty the amount box.
            PonerTexto(fImporte, kg.HasValue ? Dinero.Simple(Dinero.RedondearImporte(kg.Value * precioKilo)) : "");
            Actualizar();
        };
        fImporte.Caja.TextChanged += (_, _) =>
        {
            if (escribiendo)
                return;
            double? importe = LeerPositivo(fImporte);
            // For example, an amount of 50 at 120 per kilo gives about 0.4167 kg, written as
            // "0.417". The invariant format keeps a dot, which LeerPositivo reads back.
            PonerTexto(fKilos,
                importe.HasValue && precioKilo > 0
                    ? Unidades.CantidadANumero(importe.Value / precioKilo, Unidades.Peso)
                        .ToString("F3", CultureInfo.InvariantCulture)
                    : "");
            Actualizar();
        };

        // Rereads the kilos box, so the returned weight is the three-decimal figure shown, not the
        // exact quotient from the amount.
        void Aceptar()
        {
            if (!PedidoValido())
                return;
            resultado = Unidades.CantidadANumero(LeerPositivo(fKilos), Unidades.Peso);
            dlg.Close();
        }

        void Cancelar()
        {
            resultado = null;
            dlg.Close();
        }

        // Clears both boxes, each through PonerTexto so neither triggers a recalculation, then
        // moves focus and refreshes the button and the warning.
        void RestablecerCampo(CampoTexto destino)
        {
            PonerTexto(fKilos, "");
            PonerTexto(fImporte, "");
            destino.Caja.Focus();
            Actualizar();
        }

        botonAgregar.Click += (_, _) => Aceptar();
        botonCancelar.Click += (_, _) => Cancelar();
        fKilos.Caja.KeyDown += (_, e) =>
        {
            // Marking the key as handled keeps the box from processing the arrow itself after the
            // move.
            if (e.KeyCode == Keys.Down) { RestablecerCampo(fImporte); e.Handled = true; }
        };
        fImporte.Caja.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Up) { RestablecerCampo(fKilos); e.Handled = true; }
        };

        int anchoCaja = Escala.E(dlg, 340);
        // The card is at least 340 scaled pixels wide, and widens for a long title (plus 40 of
        // margin) or for the rows of fields.
        int an = Math.Max(anchoCaja, Math.Max(titulo.PreferredSize.Width + Escala.E(dlg, 40), campos.Width));
        tarjeta.Width = an;
        int yT = Escala.E(dlg, 14);
        // Centers each label horizontally and stacks them from 14 down, with an extra 2 before the
        // stock line.
        foreach ((Label et, int sep) in new[] { (titulo, 0), (precio, 0), (disponible, Escala.E(dlg, 2)) })
        {
            yT += sep;
            et.Location = new Point((an - et.PreferredSize.Width) / 2, yT);
            yT += et.PreferredSize.Height;
        }
        tarjeta.Height = yT + Escala.E(dlg, 14);
        campos.Anchor = AnchorStyles.Top;
        aviso.Width = botones.Width = an;

        // Runs once before showing, with both boxes empty, so Agregar starts disabled.
        Actualizar();
        dlg.Apilar(Escala.E(dlg, 30), Escala.E(dlg, 22), an,
            (tarjeta, 0), (campos, Escala.E(dlg, 16)), (aviso, Escala.E(dlg, 10)),
            (botones, Escala.E(dlg, 16)), (leyenda, Escala.E(dlg, 12)));

        // Escape and Enter use the same paths as the buttons, so Enter also adds nothing while the
        // order is invalid.
        dlg.Teclas[Keys.Escape] = Cancelar;
        dlg.Teclas[Keys.Enter] = Aceptar;
        dlg.Shown += (_, _) => fKilos.Caja.Focus();
        dlg.MostrarSobre(padre, false);
        // Returns whatever Aceptar or Cancelar left in resultado by the time MostrarSobre returns.
        return resultado;

        Label Etiqueta(string contenido, float pt, FontStyle estilo, Color color, int ancho = 0)
        {
            var etiqueta = new Label
            {
                Text = contenido, AutoSize = true, UseMnemonic = false,
                Font = Escala.Letra(pt, estilo), ForeColor = color, BackColor = bgCard,
                TextAlign = ContentAlignment.TopCenter,
            };
            // A maximum height of 0 caps only the width, so an auto-sized label wraps long text,
            // such as the title at 380, instead of growing wider.
            if (ancho > 0)
                etiqueta.MaximumSize = new Size(ancho, 0);
            return etiqueta;
        }

        (Label titulo, CampoTexto caja, Label unidad) Linea(string etiqueta, string unidad)
        {
            // Each call adds its label, box and unit to campos itself. The caller only positions
            // the three.
            var t = new Label
            {
                Text = etiqueta, AutoSize = false,
                Font = Escala.Letra(11f, FontStyle.Bold), ForeColor = texto, TextAlign = ContentAlignment.MiddleRight,
                Size = new Size(anchoEtiqueta, Escala.E(dlg, 48)), BackColor = bg,
            };
            var fCampo = new CampoTexto(Escala.Letra(17f, FontStyle.Bold), Color.White, C("#9aa0a6"))
            {
                Size = new Size(Escala.E(dlg, 130), Escala.E(dlg, 48)),
            };
            fCampo.Caja.TextAlign = HorizontalAlignment.Center;
            fCampo.Caja.ForeColor = texto;
            var u = new Label
            {
                Text = unidad, AutoSize = false,
                Font = Escala.Letra(10f, FontStyle.Regular), ForeColor = texto, TextAlign = ContentAlignment.MiddleLeft,
                Size = new Size(Escala.E(dlg, 44), Escala.E(dlg, 48)), BackColor = bg,
            };
            campos.Controls.AddRange(new Control[] { t, fCampo, u });
            return (t, fCampo, u);
        }
    }

    /// <summary>Lo tecleado como cantidad no negativa (con lo que hay en la caja
    /// en el momento), o nada.</summary>
    internal static double? LeerPositivo(CampoTexto c)
    {
        // Trims the text, accepts a comma as the decimal point and drops "$", so "1,5" and "$120"
        // both parse. Empty, unparsable, non-finite or negative input gives null, while zero is
        // returned as zero.
        string texto = c.Caja.Text.Trim().Replace(',', '.').Replace("$", "");
        return texto.Length > 0 && Dinero.Leer(texto, out double valor) && double.IsFinite(valor) && valor >= 0
            ? valor
            : null;
    }
}
