using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ZalraFen;

/// <summary>Cálculos y consultas del corte de caja. Replica la parte de datos de info_corte.py del Python.</summary>
internal static class CorteBD
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Saca el número que trae un texto de pago, ej. "Efectivo MXN 500.00 Cambio $20.00".
    /// Replica extraer_numero_moneda.
    /// </summary>
    public static double ExtraerNumeroMoneda(object? texto)
    {
        string t = texto is null or DBNull ? "" : Convert.ToString(texto, Inv) ?? "";
        return Dinero.Leer(t.Replace("$", "").Replace(",", "").Replace("USD", "").Replace("MXN", "").Trim(), out double n) ? n : 0;
    }

    /// <summary>Convierte un valor de la DB a double, tolerando que guarden los montos como texto.</summary>
    private static double Flotante(object? v)
    {
        if (v is null or DBNull) return 0;
        if (v is string s) return Dinero.Leer(s, out double n) ? n : 0;
        return Convert.ToDouble(v, Inv);
    }

    /// <summary>Montos opcionales: null o texto vacío cuenta como no capturado.</summary>
    private static double? Opcional(object? v)
    {
        if (v is null or DBNull) return null;
        if (v is string s) return s.Trim().Length > 0 && Dinero.Leer(s, out double n) ? n : null;
        return Convert.ToDouble(v, Inv);
    }

    /// <summary>Texto con la forma del Python: un valor entero se ve como 1.0, no como 1.</summary>
    private static string TextoPython(object? v)
    {
        if (v is null or DBNull) return "0";
        if (v is double d && d == Math.Floor(d) && Math.Abs(d) < 1e16) return d.ToString("F1", Inv);
        if (v is double r) return r.ToString("R", Inv);
        return Convert.ToString(v, Inv) ?? "0";
    }

    /// <summary>Arma los datos del corte de un día. fecha es YYYY-MM-DD. Replica cargar_datos_corte.</summary>
    public static DatosCorte Cargar(string fecha, out string? error)
    {
        error = null;
        var d = new DatosCorte();
        var ventas = new List<(object Total, object? Efectivo, object? Cambio, object? Descuento)>();
        // Day range is [fecha, fechaSig), so any fecha_hora text starting with fecha falls inside;
        // a badly formed fecha throws FormatException here, before the try.
        string fechaSig = DateTime.ParseExact(fecha, "yyyy-MM-dd", Inv).AddDays(1).ToString("yyyy-MM-dd", Inv);

        try
        {
            using var con = BaseDatos.Abrir();

            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = @"SELECT fondo_inicial, efectivo_contado_mxn, efectivo_contado_usd, notas
                                    FROM fondo_caja WHERE fecha = $f";
                cmd.Parameters.AddWithValue("$f", fecha);
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    d.HayFondo = true;
                    d.Fondo = Flotante(r.GetValue(0));
                    d.ContadoMxn = Opcional(r.GetValue(1));
                    d.ContadoUsd = Opcional(r.GetValue(2));
                    d.Notas = r.IsDBNull(3) ? "" : Convert.ToString(r.GetValue(3), Inv) ?? "";
                }
            }

            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = @"SELECT total, efectivo, cambio, COALESCE(descuento, 0)
                                    FROM ventas_encabezado
                                    WHERE fecha_hora >= $a AND fecha_hora < $b";
                cmd.Parameters.AddWithValue("$a", fecha);
                cmd.Parameters.AddWithValue("$b", fechaSig);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    ventas.Add((r.GetValue(0), r.GetValue(1), r.GetValue(2), r.GetValue(3)));
            }

            // Artículos sumados entero, como hace el Python: kg pesa 1, las piezas su cantidad.
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = @"SELECT COALESCE(SUM(CASE
                                            WHEN UPPER(COALESCE(i.unidad, 'PZA')) = 'KG'
                                            THEN 1 ELSE s.cantidad_vendida END), 0)
                                    FROM sales s JOIN ventas_encabezado e ON s.venta_id = e.venta_id
                                    LEFT JOIN inventory i ON UPPER(i.id) = UPPER(s.sku)
                                    WHERE e.fecha_hora >= $a AND e.fecha_hora < $b";
                cmd.Parameters.AddWithValue("$a", fecha);
                cmd.Parameters.AddWithValue("$b", fechaSig);
                object? n = cmd.ExecuteScalar();
                // A zero sum prints as "0" rather than the "0.0" TextoPython would give.
                d.Articulos = n is double x && x == 0 ? "0" : TextoPython(n);
            }

            // Lo devuelto y los cambios aprobados de hoy, separados por lo que cada uno hizo con la caja: un
            // "CAMBIO" es mercancía que el cliente se lleva a cuenta de lo devuelto. Solo opera sobre la tabla devoluciones.
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = @"SELECT tipo, COALESCE(SUM(importe), 0) FROM devoluciones
                                    WHERE fecha_hora >= $a AND fecha_hora < $b
                                    GROUP BY tipo";
                cmd.Parameters.AddWithValue("$a", fecha);
                cmd.Parameters.AddWithValue("$b", fechaSig);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // Comparison ignores case; any tipo other than DEVUELTO or CAMBIO is left out
                    // of the totals.
                    string tipo = (Convert.ToString(r.GetValue(0), Inv) ?? "").ToUpperInvariant();
                    if (tipo == "DEVUELTO") d.Devuelto = Flotante(r.GetValue(1));
                    else if (tipo == "CAMBIO") d.CambioDevolucion = Flotante(r.GetValue(1));
                }
            }
        }
        catch (SqliteException ex)
        {
            // Only SQLite errors are caught; whatever was read before the failure stays, and the
            // totals below still get computed from it.
            error = "No se pudo cargar el corte: " + ex.Message;
        }

        // The returned value leaves the drawer less what was taken in exchange, and the customer pays
        // in any excess, as on the return note (Devolucion). Example: 30 - 120 = -90.00.
        d.NetoDevoluciones = PyMath.Round(d.CambioDevolucion - d.Devuelto, 2);

        d.NumVentas = ventas.Count;
        d.TotalVendido = PyMath.Suma(ventas.Select(v => Flotante(v.Total)));
        d.Descuentos = PyMath.Suma(ventas.Select(v => Flotante(v.Descuento)));

        foreach (var v in ventas)
        {
            string efRaw = v.Efectivo is null or DBNull ? "" : Convert.ToString(v.Efectivo, Inv) ?? "";
            double monto = ExtraerNumeroMoneda(efRaw);
            string tipo = efRaw.ToUpperInvariant();

            // A card payment counts the whole sale total, not the amount in the text, and adds
            // nothing to change.
            if (tipo.Contains("TARJETA")) d.Tarjeta += Flotante(v.Total);
            else if (tipo.Contains("USD"))
            {
                d.EfUsd += monto;
                d.Cambio += ExtraerNumeroMoneda(v.Cambio);
            }
            else
            {
                // Empty or unrecognized payment text lands here as MXN cash, adding 0 when there
                // is no number in it.
                d.EfMxn += monto;
                d.Cambio += ExtraerNumeroMoneda(v.Cambio);
            }
        }

        // Runs after every total is final, because the expected cash reads EfMxn, Cambio and
        // NetoDevoluciones.
        d.CalcularEsperado(d.Fondo);
        return d;
    }

    /// <summary>Guarda el corte del día, reemplazando lo que haya. Null si salió bien. Replica guardar_corte.</summary>
    public static string? Guardar(string fecha, double fondo, double? mxn, double? usd, string notas)
    {
        try
        {
            using var con = BaseDatos.Abrir();
            using var cmd = con.CreateCommand();
            // Upsert on fecha: a second save that day overwrites all four fields, so a null count
            // clears one saved before.
            cmd.CommandText = @"INSERT INTO fondo_caja
                                    (fecha, fondo_inicial, efectivo_contado_mxn, efectivo_contado_usd, notas)
                                VALUES ($f, $fondo, $mxn, $usd, $notas)
                                ON CONFLICT(fecha) DO UPDATE SET
                                    fondo_inicial = excluded.fondo_inicial,
                                    efectivo_contado_mxn = excluded.efectivo_contado_mxn,
                                    efectivo_contado_usd = excluded.efectivo_contado_usd,
                                    notas = excluded.notas";
            cmd.Parameters.AddWithValue("$f", fecha);
            cmd.Parameters.AddWithValue("$fondo", fondo);
            // A null count is stored as SQL NULL so Opcional reads it back as not captured.
            cmd.Parameters.AddWithValue("$mxn", (object?)mxn ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$usd", (object?)usd ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$notas", notas);
            cmd.ExecuteNonQuery();
            return null;
        }
        catch (SqliteException ex)
        {
            return "No se pudo guardar el corte: " + ex.Message;
        }
    }

    /// <summary>Línea de diferencia del conteo, igual que el Python: "Contado X: $1", "Diff X: CUADRA/+$1/-$1".</summary>
    private static void LineaDiferencia(Ticket.Reporte t, string moneda, double contado, double esperado)
    {
        double dif = contado - esperado;
        t.Txt("Contado " + moneda + ": " + Dinero.Pesos(contado));
        // Gaps under one cent count as balanced, which absorbs floating-point error from the
        // double sums.
        if (Math.Abs(dif) < 0.01) t.Txt("Diff " + moneda + ": CUADRA");
        else if (dif > 0) t.Txt("Diff " + moneda + ": +" + Dinero.Pesos(dif));
        else t.Txt("Diff " + moneda + ": -" + Dinero.Pesos(Math.Abs(dif)));
    }

    /// <summary>Arma el ticket del corte y devuelve los bytes. Replica imprimir_ticket_corte.</summary>
    /// <param name="tabla">Se le pasa tal cual al reporte.</param>
    public static byte[] Ticket(DatosCorte d, string fecha, string contadoMxn, string contadoUsd,
        string notas, Dictionary<string, string> config, DateTime? ahora = null, Impresoras.Tabla? tabla = null)
    {
        var t = ZalraFen.Ticket.ReporteSinEncabezado(config, tabla);
        // Width is capped at 42 columns even when the printer allows more; centered lines get cut
        // to fit.
        int ancho = Math.Min(t.Ancho, 42);
        string Centrado(string n) => TextoPy.Centrar(n.Length > ancho ? n[..ancho] : n, ancho);
        string linea = new('-', ancho);

        string fechaBonita = DateTime.ParseExact(fecha, "yyyy-MM-dd", Inv).ToString("dd/MM/yyyy", Inv);

        t.NegritaOn();
        t.Txt(Centrado("CORTE DE CAJA"));
        t.NegritaOff();
        string razon = ZalraFen.Ticket.RazonSocial(config);
        if (razon.Length > 0) t.Txt(Centrado(razon));
        t.Txt(linea);
        t.Txt("Fecha corte: " + fechaBonita);
        t.Txt("Impreso: " + (ahora ?? DateTime.Now).ToString("dd/MM/yyyy HH:mm", Inv));
        t.Txt(linea);
        t.Txt($"Ventas: {d.NumVentas}");
        t.Txt("Articulos: " + d.Articulos);
        t.Txt("Total vendido: " + Dinero.Pesos(d.TotalVendido));
        t.Txt(linea);
        t.Txt("Fondo inicial: " + Dinero.Pesos(d.Fondo));
        t.Txt("Tarjeta: " + Dinero.Pesos(d.Tarjeta));
        t.Txt("Efectivo: " + Dinero.Pesos(d.EfMxn));
        t.Txt("Dolares: " + Dinero.Pesos(d.EfUsd));
        t.Txt("Cambio: " + Dinero.Pesos(d.Cambio));
        t.Txt("Descuentos: " + Dinero.Pesos(d.Descuentos));

        if (d.Devuelto != 0 || d.CambioDevolucion != 0)
        {
            t.Txt("Devoluciones: " + Dinero.Pesos(d.Devuelto));
            t.Txt("Cambios entregados: " + Dinero.Pesos(d.CambioDevolucion));
            // The sign is written out separately because Dinero.Pesos gets the absolute value.
            t.Txt("Efecto en caja: " + (d.NetoDevoluciones < 0 ? "-" : "+") + Dinero.Pesos(Math.Abs(d.NetoDevoluciones)));
        }

        t.Txt("Esperado MXN: " + Dinero.Pesos(d.EspMxn));
        t.Txt("Esperado USD: " + Dinero.Pesos(d.EspUsd));

        // Diferencias: replica la comparación del Python. Null/vacío = no se contó ninguna moneda.
        string mxn = contadoMxn.Trim(), usd = contadoUsd.Trim();
        // The count section shows whenever either text is non-empty, but a value that won't parse
        // prints no line for that currency.
        if (mxn.Length > 0 || usd.Length > 0)
        {
            t.Txt(linea);
            t.NegritaOn();
            t.Txt("CONTEO FISICO");
            t.NegritaOff();
            if (mxn.Length > 0 && Dinero.Leer(Dinero.NormalizarMonto(mxn), out double n1))
                LineaDiferencia(t, "MXN", n1, d.EspMxn);
            if (usd.Length > 0 && Dinero.Leer(Dinero.NormalizarMonto(usd), out double n2))
                LineaDiferencia(t, "USD", n2, d.EspUsd);
        }

        if (notas.Trim().Length > 0)
        {
            t.Txt(linea);
            t.Txt("Notas:");
            foreach (var n in TextoPy.Envolver(notas.Trim(), ancho)) t.Txt(n);
        }

        t.Txt(linea);
        t.Txt(Centrado("Fin del corte"));
        return t.Terminar();
    }
}
