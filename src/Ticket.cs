using System.Collections.Generic;
using System.Globalization;

namespace ZalraFen;

internal static class Ticket
{
    // Ticket de venta, devolucion y reportes en formato ESC/POS:
    // el que esperan las impresoras termicas (comandos ESC y GS) para
    // negritas, centrado y corte. El texto se codifica con la tabla de
    // caracteres de la impresora, que es lo que permite imprimir
    // acentos y enyes sin signos de interrogacion.
    private static readonly byte[] Izquierda = { Esc, 97, 0 }; // ESC a 0
    private static readonly byte[] NegritaOn = { Esc, 69, 1 }; // ESC E
    private static readonly byte[] NegritaOff = { Esc, 69, 0 }; // ESC E
    private static readonly byte[] GiganteOn = { Gs, 33, 17 }; // GS !
    private static readonly byte[] GiganteOff = { Gs, 33, 0 }; // GS !
    private static readonly byte[] Corte = { Gs, 86, 66, 0 }; // GS V B
    private const byte Esc = 27;
    private const byte Gs = 29;
    private const string CorteNombre = ".";
    private const int LineasAntesDelCorte = 5;
    private static byte[] Init(Impresoras.Tabla tabla) => new byte[] { Esc, 64, Esc, 116, tabla.Orden };

    private static string Pesos(double v) => Dinero.Pesos(v);

    /// <summary>
    /// Pads a short name out to exactly espacio columns. A long one is cut to espacio - 1
    /// characters plus a period, so the result is always espacio wide, e.g. "Refresco grande" in 10
    /// becomes "Refresco ." If espacio is zero or less, only the period is left.
    /// </summary>
    private static string Cortar(string nombre, int espacio) =>
        nombre.Length <= espacio ? nombre.PadRight(espacio) : nombre[..Math.Max(0, espacio - 1)] + CorteNombre;

    private static string LineaItem(string nombre, string desglose, string importe, int ancho)
    {
        // The amount column is at least 10 wide and the breakdown, when present, at least 14. The
        // name gets whatever is left, so on a 38-column line with no breakdown the name takes 28.
        var colImporte = importe.PadLeft(10);
        var colDesglose = desglose.Length > 0 ? desglose.PadLeft(14) : "";
        var anchoNombre = ancho - colImporte.Length - colDesglose.Length;
        return Cortar(nombre, anchoNombre) + colDesglose + colImporte;
    }

    // Una sola linea por articulo, para papeles anchos: cantidad,
    // articulo, precio unitario e importe. El articulo se trunca para
    // que las cuatro columnas siempre quepan.
    private static string LineaItem4Col(string cantidad, string nombre, string precio, string importe, int ancho)
    {
        // Price and amount keep minimum widths but grow for a longer value. The name never drops
        // below 8, so a very large amount can push the line past ancho.
        var anchoPrecio = Math.Max(9, precio.Length);
        var anchoImporte = Math.Max(10, importe.Length);
        // The 6 is the fixed quantity column. On 80 mm paper (anchoC 38 when the width is 42) the
        // name gets 38 - 6 - 9 - 10 = 13 columns.
        var anchoNombre = Math.Max(8, ancho - 6 - anchoPrecio - anchoImporte);
        return cantidad.PadRight(6)
            + Cortar(nombre, anchoNombre)
            + precio.PadLeft(anchoPrecio)
            + importe.PadLeft(anchoImporte);
    }

    // Folio, fecha y hora en un solo renglon. Devuelve null si no hay
    // folio o si no caben con al menos dos espacios entre ellos.
    private static string? LineaFolioFechaHora(string folio, string fecha, string hora, int anchoC)
    {
        if (string.IsNullOrEmpty(folio)) return null;
        var izq = "Folio: " + folio;
        // Whatever is left over is split into two gaps, with the odd space going to the gap before
        // the time. For example, with libre = 5 the gaps are 2 and 3.
        var libre = anchoC - izq.Length - fecha.Length - hora.Length;
        if (libre < 2) return null;
        var izqPad = libre / 2;
        return izq + new string(' ', izqPad) + fecha + new string(' ', libre - izqPad) + hora;
    }

    /// <summary>Parte la razón social en renglones de letra gigante: la primera palabra sola y el resto envuelto.</summary>
    private static List<string> LineasRazon(string razon, int anchoGigante)
    {
        // A name that fits in one giant line prints whole. Otherwise the first word always gets
        // its own line or lines, even if the rest would fit beside it.
        if (razon.Length <= anchoGigante) return new() { razon };
        var esp = razon.IndexOf(' ');
        var primera = esp >= 0 ? razon[..esp] : razon;
        var resto = esp >= 0 ? razon[(esp + 1)..].Trim() : "";
        var lineas = TextoPy.Envolver(primera, anchoGigante);
        // If wrapping gives back no lines, the first word is kept as is so the name never vanishes
        // from the header.
        if (lineas.Count == 0) lineas.Add(primera);
        if (resto.Length > 0) lineas.AddRange(TextoPy.Envolver(resto, anchoGigante));
        return lineas;
    }

    /// <summary>Razón social para la cabecera del ticket e informes; si está en blanco, "ZalraFen".</summary>
    public static string RazonSocial(Dictionary<string, string> config)
    {
        // A missing key and a blank value are treated the same, so RazonSocial never returns an
        // empty string.
        var razon = (config.GetValueOrDefault("razon_social") ?? "").Trim();
        return razon.Length > 0 ? razon : "ZalraFen";
    }

    /// <summary>
    /// Arma el ticket de una venta, ya en bytes ESC/POS con la tabla
    /// de caracteres de la impresora y el corte final. Si no se
    /// recibe una tabla se usa la de la impresora configurada.
    /// </summary>
    public static byte[] Venta(IEnumerable<KeyValuePair<string, RenglonCarrito>> carrito, double total,
        string efectivo, string cambio, Dictionary<string, string> config,
        DateTime? fechaHora = null, string? folio = null, double descuento = 0,
        Impresoras.Tabla? tabla = null)
    {
        // A paper key that is not known, or that is absent, falls back to 42 columns. anchoC
        // leaves 2 columns on each side, and pad supplies the left margin.
        var ancho = Impresoras.AnchosPapel.GetValueOrDefault(config.GetValueOrDefault("papel") ?? "80", 42);
        var anchoC = ancho - 4;
        var pad = new string(' ', 2);
        tabla ??= Impresoras.TablaDeEnyes(config.GetValueOrDefault("impresora"));
        var init = Init(tabla);
        var t = new List<byte>();
        var padGigante = new string(' ', 1);
        void B(byte[] b) => t.AddRange(b);
        void Txt(string s)
        {
            // Every line is encoded with the printer's own character table and then ends with a
            // line feed (byte 10). Text that bypasses Txt would print in the wrong code page.
            t.AddRange(tabla.Codificacion.GetBytes(s));
            t.Add(10);
        }
        void TxtIzq(string s) => Txt(pad + s);
        void TxtIzqGigante(string s) => Txt(padGigante + s);

        // Encabezado: la razon social en doble tamano para que se
        // reconozca de lejos, y debajo la direccion y el telefono
        // centrados. Si la razon social esta en blanco sale "ZalraFen".
        var direccion = config.GetValueOrDefault("direccion")?.Trim() ?? "";
        var telefono = config.GetValueOrDefault("telefono")?.Trim() ?? "";
        // La etiqueta y el valor en dos columnas; la de la etiqueta es
        // mas estrecha en papel angosto.
        var colIzq = anchoC <= 32 ? 12 : 20;
        var colDer = anchoC - colIzq;
        string EtiquetaFolio()
        {
            var s = "Folio: " + folio;
            // When folio is too long it is cut to anchoC - 1 characters plus a period, so it never
            // wraps.
            return s.Length <= anchoC ? s : s[..(anchoC - 1)] + '.';
        }
        var sep = pad + new string('-', anchoC);
        // La fecha y hora pueden venir de fuera para que el ticket lleve
        // la hora de la venta; si no, se usa la actual.
        var momento = fechaHora ?? DateTime.Now;
        var fecha = momento.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        var hora = momento.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        B(init);
        // init resets the printer (ESC @) and selects the character table (ESC t). GiganteOff only
        // clears the size, so init is sent again after each giant block to restore the printer's
        // state and table.
        B(init);
        B(Izquierda);
        var razonDelTicket = RazonSocial(config);
        if (razonDelTicket.Length > 0)
        {
            // Double-width characters take two columns each. Giant text therefore has half as many
            // columns, and its margin is one space instead of two.
            var anchoGigante = anchoC / 2; // mitad de renglon en doble tamano
            B(GiganteOn); // doble alto y ancho: que se alcance a leer de lejos
            foreach (var linea in LineasRazon(razonDelTicket, anchoGigante))
                TxtIzqGigante(TextoPy.Centrar(linea, anchoGigante));
            B(GiganteOff);
            B(init);
        }
        B(Izquierda);
        if (direccion.Length > 0)
            foreach (var linea in TextoPy.Envolver(direccion, anchoC))
                TxtIzq(TextoPy.Centrar(linea, anchoC));
        if (telefono.Length > 0)
        {
            var lineaTel = "Tel: " + telefono;
            TxtIzq(TextoPy.Centrar(lineaTel.Length <= anchoC ? lineaTel : lineaTel[..anchoC], anchoC));
        }
        Txt("");
        B(Izquierda);
        // En papel angosto folio, fecha y hora van en renglones aparte;
        // en el ancho, en uno solo si caben.
        if (ancho <= 32)
        {
            if (!string.IsNullOrEmpty(folio)) TxtIzq(EtiquetaFolio());
            TxtIzq("Fecha: " + fecha);
            TxtIzq("Hora:  " + hora);
        }
        else
        {
            // The non-null assertion is fine here because LineaFolioFechaHora returns null itself
            // when folio is null or empty. In that case the date and time are printed with labels
            // instead.
            var lineaTodo = LineaFolioFechaHora(folio!, fecha, hora, anchoC);
            if (lineaTodo != null) TxtIzq(lineaTodo);
            else if (!string.IsNullOrEmpty(folio))
            {
                TxtIzq(EtiquetaFolio());
                TxtIzq(fecha + "   " + hora);
            }
            else TxtIzq("Fecha: " + fecha + "   Hora: " + hora);
        }
        Txt(sep);
        B(NegritaOn);
        // En papel ancho, una sola linea por articulo con cantidad,
        // articulo, precio unitario e importe; en el angosto, el importe
        // junto al articulo y la cantidad por el precio debajo.
        if (ancho >= 48) TxtIzq(LineaItem4Col("CANT", "ARTICULOS", "PRECIO", "TOTAL", anchoC));
        else TxtIzq(LineaItem("ARTICULO", "", "IMPORTE", anchoC));
        B(NegritaOff);
        // Piezas vendidas: suma de cantidades; lo que se vende por peso
        // cuenta una pieza por renglon.
        var piezas = 0.0;
        var unaLinea = ancho >= 48;
        foreach (var (_, renglon) in carrito)
        {
            var nombre = renglon.Nombre;
            var unidad = Unidades.Normalizar(renglon.Unidad);
            var cantidad = Unidades.CantidadANumero(renglon.Cantidad, unidad);
            var importe = Dinero.RedondearImporte(renglon.Precio * cantidad);
            // Anything sold by weight adds one piece per line, whatever its kilos. Anything sold
            // by the piece adds its quantity, e.g. 2 kg of apples plus 3 cans gives 4.
            piezas += Unidades.SeVendePorPeso(unidad) ? 1 : cantidad;
            var cantidadTxt = Unidades.FormatearCantidad(cantidad, unidad);
            if (unaLinea)
            {
                TxtIzq(LineaItem4Col(cantidadTxt, nombre, Pesos(renglon.Precio), Pesos(importe), anchoC));
            }
            else
            {
                TxtIzq(LineaItem(nombre, "", Pesos(importe), anchoC));
                TxtIzq("     " + cantidadTxt + " x " + Pesos(renglon.Precio));
            }
        }
        Txt(sep);
        // Adding 0 turns a negative zero into positive zero, so it never prints as "-0". The
        // "0.###" format drops trailing zeros, e.g. 4.0 becomes "4".
        var piezasTxt = (piezas + 0).ToString("0.###", CultureInfo.InvariantCulture);
        var etiquetaPzs = "Articulos vendidos:";
        if (etiquetaPzs.Length + 1 + piezasTxt.Length <= anchoC) TxtIzq(etiquetaPzs.PadRight(anchoC - piezasTxt.Length) + piezasTxt);
        else
        {
            TxtIzq(etiquetaPzs);
            TxtIzq(piezasTxt.PadLeft(anchoC));
        }
        if (descuento > 0)
        {
            // total already has the discount taken off, so adding it back gives the subtotal. For
            // example, a total of 90 with a discount of 10 prints a subtotal of 100.
            var subtotal = total + descuento;
            TxtIzq("Subtotal:".PadRight(colIzq) + Pesos(subtotal).PadLeft(colDer));
            TxtIzq("Descuento:".PadRight(colIzq) + ("-" + Pesos(descuento)).PadLeft(colDer));
        }
        // El TOTAL a doble alto y ancho: que se vea desde medio metro.
        Txt("");
        B(GiganteOn);
        // The amount is padded to half the width minus the 7 characters of "TOTAL: ", so it ends
        // at the right edge of the giant line.
        TxtIzqGigante("TOTAL: " + Pesos(total).PadLeft(Math.Max(0, anchoC / 2 - 7)));
        B(GiganteOff);
        B(init);
        B(Izquierda);
        TxtIzq("Efectivo:".PadRight(colIzq) + efectivo.PadLeft(colDer));
        TxtIzq("Cambio:".PadRight(colIzq) + cambio.PadLeft(colDer));
        Txt("");
        B(Izquierda);
        B(NegritaOn);
        TxtIzq(TextoPy.Centrar("¡GRACIAS POR SU COMPRA!", anchoC));
        B(NegritaOff);
        foreach (var gracias in new[] { "Conserve su ticket para", "aclaraciones o devoluciones" })
            TxtIzq(TextoPy.Centrar(gracias, anchoC));
        // The extra line feeds move the last printed line past the cutter before the GS V cut
        // command.
        for (var i = 0; i < LineasAntesDelCorte; i++) t.Add(10);
        B(Corte);
        return t.ToArray();
    }

    /// <summary>Nota de devolución: articulos devueltos, los que se entregan como cambio, la cuenta final y el folio de la operación.</summary>
    public static byte[] NotaDevolucion(string folio, string folioVenta,
        IReadOnlyList<RenglonNota> devueltos, IReadOnlyList<RenglonNota> cambios,
        Dictionary<string, string> config, DateTime? fechaHora = null,
        Impresoras.Tabla? tabla = null)
    {
        // As with the sale ticket, adding 0 avoids printing "-0". A count with no decimals prints
        // without a decimal point.
        string Cuenta(double piezas) => (piezas + 0).ToString("0.###", CultureInfo.InvariantCulture);
        var ancho = Impresoras.AnchosPapel.GetValueOrDefault(config.GetValueOrDefault("papel") ?? "80", 42);
        var anchoC = ancho - 4;
        var pad = new string(' ', 2);
        tabla ??= Impresoras.TablaDeEnyes(config.GetValueOrDefault("impresora"));
        var init = Init(tabla);
        var t = new List<byte>();
        var padGigante = new string(' ', 1);
        var sep = pad + new string('-', anchoC);
        var colIzq = anchoC <= 32 ? 12 : 20;
        var colDer = anchoC - colIzq;
        var anchoGigante = anchoC / 2;

        var unaLinea = ancho >= 48;
        var momento = fechaHora ?? DateTime.Now;
        var fecha = momento.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        var hora = momento.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        // Unlike Venta, the note sends init only once at the start.
        B(init);

        B(Izquierda);
        var razon = RazonSocial(config);
        var direccion = config.GetValueOrDefault("direccion")?.Trim() ?? "";
        var telefono = config.GetValueOrDefault("telefono")?.Trim() ?? "";
        if (razon.Length > 0)
        {
            B(GiganteOn);
            foreach (var linea in LineasRazon(razon, anchoGigante))
                TxtIzqGigante(TextoPy.Centrar(linea, anchoGigante));
            B(GiganteOff);
            B(init);
        }
        B(Izquierda);
        if (direccion.Length > 0)
            foreach (var linea in TextoPy.Envolver(direccion, anchoC))
                TxtIzq(TextoPy.Centrar(linea, anchoC));
        if (telefono.Length > 0)
        {
            var lineaTel = "Tel: " + telefono;
            TxtIzq(TextoPy.Centrar(lineaTel.Length <= anchoC ? lineaTel : lineaTel[..anchoC], anchoC));
        }

        Txt("");
        B(NegritaOn);
        TxtIzq(TextoPy.Centrar("*** DEVOLUCION ***", anchoC));
        B(NegritaOff);
        Txt("");

        // If the folio is empty or the line does not fit, "Folio: " is printed with nothing after
        // it, and the date and time go on the next line.
        var devLinea = LineaFolioFechaHora(folio, fecha, hora, anchoC);
        if (devLinea != null) TxtIzq(devLinea);
        else
        {
            TxtIzq("Folio: " + folio);
            TxtIzq(fecha + "   " + hora);
        }
        if (folioVenta.Length > 0) TxtIzq("Venta original: " + folioVenta);
        Txt(sep);
        var (montoDevuelto, piezasDevueltas) = Seccion("DEVUELVE:", devueltos);

        Txt("");
        Valor("Articulos devueltos:", Cuenta(piezasDevueltas));
        Valor("Valor devuelto:", Pesos(montoDevuelto));

        double montoCambio = 0;
        if (cambios.Count > 0)
        {
            Txt(sep);
            (montoCambio, var piezasCambio) = Seccion("SE LLEVA A CAMBIO:", cambios);
            Txt("");
            Valor("Articulos entregados:", Cuenta(piezasCambio));
            Valor("Valor del cambio:", Pesos(montoCambio));
        }

        // La cuenta final: cero centavos de diferencia cuentan como que
        // queda a mano, para que el que recibe el ticket no la busque.
        var diferencia = PyMath.Round(montoCambio - montoDevuelto, 2);
        string etiquetaFinal, importeFinal;
        if (diferencia > 0)
        {
            etiquetaFinal = "A PAGAR:";
            importeFinal = Pesos(diferencia);
        }
        else if (diferencia < 0)
        {
            etiquetaFinal = "A DEVOLVER:";
            importeFinal = Pesos(Math.Abs(diferencia));
        }
        else
        {
            etiquetaFinal = "QUEDA A MANO:";
            importeFinal = "$0.00";
        }
        Txt(sep);
        B(GiganteOn);
        // The label and amount sit on one giant line when they fit with at least one space between
        // them. Otherwise they go on two lines, the label cut to fit and the amount aligned right.
        if (etiquetaFinal.Length + 1 + importeFinal.Length <= anchoGigante)
            TxtIzqGigante(etiquetaFinal + new string(' ', anchoGigante - etiquetaFinal.Length - importeFinal.Length) + importeFinal);
        else
        {
            TxtIzqGigante(etiquetaFinal.Length <= anchoGigante ? etiquetaFinal : etiquetaFinal[..anchoGigante]);
            TxtIzqGigante(importeFinal.PadLeft(anchoGigante));
        }
        B(GiganteOff);
        B(init);
        B(Izquierda);

        Txt("");
        B(NegritaOn);
        TxtIzq(TextoPy.Centrar("ESTA NOTA AMPARA LA DEVOLUCION", anchoC));
        B(NegritaOff);
        foreach (var gracias in new[] { "Conservela para cualquier", "aclaracion posterior" })
            TxtIzq(TextoPy.Centrar(gracias, anchoC));
        for (var i = 0; i < LineasAntesDelCorte; i++) t.Add(10);
        B(Corte);
        return t.ToArray();

        void B(byte[] b) => t.AddRange(b);
        void Txt(string s) { t.AddRange(tabla.Codificacion.GetBytes(s)); t.Add(10); }
        void TxtIzq(string s) => Txt(pad + s);
        void TxtIzqGigante(string s) => Txt(padGigante + s);

        (double monto, double piezas) Seccion(string titulo, IReadOnlyList<RenglonNota> renglones)
        {
            // Each section returns its own sum of rounded line amounts and its own piece count,
            // using the same weight rule as the sale ticket.
            double monto = 0, piezas = 0;
            B(NegritaOn);
            TxtIzq(titulo);
            TxtIzq(unaLinea ? LineaItem4Col("CANT", "ARTICULOS", "PRECIO", "TOTAL", anchoC)
                        : LineaItem("ARTICULO", "", "IMPORTE", anchoC));
            B(NegritaOff);
            foreach (var d in renglones)
            {
                var unidad = Unidades.Normalizar(d.Unidad);
                var cantidad = Unidades.CantidadANumero(d.Cantidad, unidad);
                var importe = Dinero.RedondearImporte(d.Precio * cantidad);
                monto += importe;
                piezas += Unidades.SeVendePorPeso(unidad) ? 1 : cantidad;
                var cantidadTxt = Unidades.FormatearCantidad(cantidad, unidad);
                if (unaLinea) TxtIzq(LineaItem4Col(cantidadTxt, d.Nombre, Pesos(d.Precio), Pesos(importe), anchoC));
                else
                {
                    TxtIzq(LineaItem(d.Nombre, "", Pesos(importe), anchoC));
                    TxtIzq("     " + cantidadTxt + " x " + Pesos(d.Precio));
                }
            }
            return (monto, piezas);
        }

        // Etiqueta y valor en un renglon sin rebasar el ancho; si no
        // caben juntos, el valor va debajo alineado a la derecha.
        void Valor(string etiqueta, string valor)
        {
            if (etiqueta.Length + 1 + valor.Length <= anchoC)
            {
                // A short label uses the fixed two-column layout. A longer label that still fits
                // is followed directly by the value, which is pushed to the right edge.
                if (etiqueta.Length <= colIzq) TxtIzq(etiqueta.PadRight(colIzq) + valor.PadLeft(colDer));
                else TxtIzq(etiqueta + new string(' ', anchoC - etiqueta.Length - valor.Length) + valor);
            }
            else
            {
                TxtIzq(etiqueta);
                TxtIzq(valor.PadLeft(anchoC));
            }
        }
    }

    /// <summary>Un reporte para imprimir: se le agregan renglones y al final se obtienen los bytes con <see cref="Reporte.Terminar"/>.</summary>
    public class Reporte
    {
        public int Ancho;
        public readonly List<byte> Bytes = new();
        /// <summary>
        /// Table "850" is used when an object initializer does not set Tabla. IniciarReporte and
        /// ReporteSinEncabezado always replace it with the printer's table.
        /// </summary>
        public Impresoras.Tabla Tabla = Impresoras.TablasEnyes["850"];
        public void Txt(string s)
        {
            Bytes.AddRange(Tabla.Codificacion.GetBytes(s));
            Bytes.Add(10);
        }
        public void NegritaOn() => Bytes.AddRange(Ticket.NegritaOn);
        public void NegritaOff() => Bytes.AddRange(Ticket.NegritaOff);
        public byte[] Terminar()
        {
            for (var i = 0; i < LineasAntesDelCorte; i++) Bytes.Add(10);
            Bytes.AddRange(Corte);
            return Bytes.ToArray();
        }
    }

    /// <summary>Reporte con encabezado de negocio.</summary>
    /// <param name="tabla">
    /// La tabla en la que se va a imprimir, para escribir los acentos con
    /// exactitud. Si no se indica, la de la impresora general de tickets.
    /// </param>
    public static Reporte IniciarReporte(Dictionary<string, string> config, string titulo,
        IEnumerable<string>? lineasExtra = null, DateTime? ahora = null,
        Impresoras.Tabla? tabla = null)
    {
        var r = new Reporte
        {
            Ancho = Impresoras.AnchosPapel.GetValueOrDefault(
                config.GetValueOrDefault("papel") ?? "80", 42),
            Tabla = tabla ?? Impresoras.TablaDeEnyes(config.GetValueOrDefault("impresora")),
        };
        var init = Init(r.Tabla);
        var momento = ahora ?? DateTime.Now;
        // The hour is on a 12-hour clock, and AM/PM is added by hand from Hour. This avoids the
        // format's "tt", which InvariantCulture would also print in English.
        var d = momento.ToString("dd/MM/yyyy hh:mm ", CultureInfo.InvariantCulture) + (momento.Hour < 12 ? "AM" : "PM");
        r.Bytes.AddRange(init);
        r.Bytes.AddRange(Izquierda);
        var razon = RazonSocial(config);
        if (razon.Length > 0)
        {
            // Reports use the full Ancho without side margins, unlike tickets, which use anchoC.
            var anchoGigante = r.Ancho / 2;
            r.Bytes.AddRange(GiganteOn);
            foreach (var linea in LineasRazon(razon, anchoGigante))
                r.Txt(TextoPy.Centrar(linea, anchoGigante));
            r.Bytes.AddRange(GiganteOff);
            r.Bytes.AddRange(init);
            r.Bytes.AddRange(Izquierda);
        }
        r.NegritaOn();
        // A title longer than the width is cut to exactly Ancho characters before it is centered.
        r.Txt(TextoPy.Centrar(titulo.Length <= r.Ancho ? titulo : titulo[..r.Ancho], r.Ancho));
        r.NegritaOff();
        r.Txt(new string('-', r.Ancho));
        r.Txt("Impreso: " + d);
        foreach (var l in lineasExtra ?? Array.Empty<string>()) r.Txt(l);
        r.Txt(new string('-', r.Ancho));
        return r;
    }

    /// <summary>Reporte sin encabezado de negocio.</summary>
    public static Reporte ReporteSinEncabezado(Dictionary<string, string> config, Impresoras.Tabla? tabla = null)
    {
        var r = new Reporte
        {
            Ancho = Impresoras.AnchosPapel.GetValueOrDefault(
                config.GetValueOrDefault("papel") ?? "80", 42),
            Tabla = tabla ?? Impresoras.TablaDeEnyes(config.GetValueOrDefault("impresora")),
        };
        r.Bytes.AddRange(Init(r.Tabla));
        r.Bytes.AddRange(Izquierda);
        return r;
    }
}
