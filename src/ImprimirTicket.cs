using System.Collections;

namespace ZalraFen;

/// <summary>
/// El ticket de venta se imprime aparte de la venta: la venta se cierra
/// y avisa ya, y el ticket llega despues sin bloquear la pantalla. Si
/// la impresora falla, la venta ya quedo guardada: solo se avisa que no
/// se pudo imprimir. El candado serializa los trabajos de impresion
/// para que los tickets no se mezclen entre si.
/// </summary>
internal static class ImprimirTicket
{
    /// <summary>
    /// Venta and Devolucion both take this lock, so two print jobs never interleave their bytes on
    /// the printer.
    /// </summary>
    private static readonly object CandadoImpresion = new();

    /// <summary>
    /// This removes "$" and thousands separators so it can reformat the amount. Text that cannot be
    /// read as money prints exactly as it was typed.
    /// </summary>
    private static string FormatoMoneda(string valor) =>
        Dinero.Leer(valor.Replace("$", "").Replace(",", "").Trim(), out var n)
            ? Dinero.Pesos(n)
            : valor;

    public static void Venta(System.Windows.Forms.Form padre,
        IEnumerable<KeyValuePair<string, RenglonCarrito>> carrito,
        double total, string efectivo, string cambio, string folio,
        double descuento, DateTime? fechaHora = null, Action<bool>? alTerminar = null)
    {
        var config = BaseDatos.CargarConfiguracion();
        // The ticket is built on the calling thread and the cart is copied with ToList before
        // Task.Run, so later changes to the cart do not affect the ticket.
        var ticket = Ticket.Venta(
            carrito.ToList(), total, FormatoMoneda(efectivo), FormatoMoneda(cambio),
            config, fechaHora: fechaHora, folio: folio, descuento: descuento);
        var impresora = config.GetValueOrDefault("impresora");
        Task.Run(() =>
        {
            (bool exito, string error) resultado;
            lock (CandadoImpresion)
                resultado = Impresoras.Enviar(ticket, impresora, "Ticket de Venta");
            // The result goes back to the form's UI thread. If the form has already closed,
            // BeginInvoke throws and the warning and alTerminar are skipped.
            try { padre.BeginInvoke(() => Avisar(padre, resultado.exito, resultado.error, alTerminar)); }
            catch (InvalidOperationException) { /* el formulario ya se cerro */ }
        });
    }

    /// <summary>
    /// Nota de devolucion: se imprime en el momento y devuelve si se
    /// pudo imprimir; si falla, avisa al usuario.
    /// </summary>
    public static bool Devolucion(System.Windows.Forms.IWin32Window padre, string folio, string folioVenta,
        IReadOnlyList<RenglonNota> devueltos, IReadOnlyList<RenglonNota> cambios, DateTime? fechaHora = null)
    {
        var config = BaseDatos.CargarConfiguracion();
        var ticket = Ticket.NotaDevolucion(folio, folioVenta, devueltos, cambios, config, fechaHora);
        (bool exito, string error) resultado;
        lock (CandadoImpresion)
            resultado = Impresoras.Enviar(ticket, config.GetValueOrDefault("impresora"), "Nota de Devolucion");
        if (!resultado.exito)
        {
            Sonidos.Atencion();
            ZalraFen.Aviso.Advertencia(padre,
                "La devolución quedó registrada, pero no se pudo imprimir la nota:\n" + resultado.error,
                "Error de impresión");
        }
        return resultado.exito;
    }

    private static void Avisar(System.Windows.Forms.Form padre, bool exito, string error, Action<bool>? alTerminar)
    {
        // Only this exact message from Impresoras.Enviar triggers the one-time question. Any
        // change to that text makes it fall through to the generic error warning.
        if (!exito && error == "Todavía no se ha elegido la impresora de tickets.\n\nEntra a Configuración (F12) y escoge la tuya.\nSi no tienes impresora, escoge \"(Sin impresora - no imprimir tickets)\"\ny este aviso ya no te vuelve a salir.")
            PreguntarImpresoraUnaVez(padre);
        else if (!exito)
        {
            Sonidos.Atencion();
            ZalraFen.Aviso.Advertencia(padre, "La venta se completó, pero no se pudo imprimir el ticket:\n" + error,
                "Error de impresión");
        }
        // alTerminar is called on the UI thread after any warning, and it receives whether
        // printing succeeded.
        alTerminar?.Invoke(exito);
    }

    private static void PreguntarImpresoraUnaVez(System.Windows.Forms.Form padre)
    {
        Sonidos.Atencion();
        if (ZalraFen.Confirmacion.Pregunta(padre,
            "La venta se guardó, pero no hay ninguna impresora elegida.\n\n" +
            "¿Deseas elegir una impresora de la lista para tu próxima venta?\n\n" +
            "Si contestas No, ya no se te vuelve a preguntar.",
            "Impresora de tickets", false,
            centrarEnPadre: false, textoCancelar: "No"))
            ConfigImpresora.Mostrar(padre);
        else
            BaseDatos.GuardarConfiguracion(new Dictionary<string, string>
            { ["impresora"] = Impresoras.SinImpresora });
    }
}
