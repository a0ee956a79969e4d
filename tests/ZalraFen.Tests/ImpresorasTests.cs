/*
 * Tests raw ticket printing with the printer list redirected to a temporary folder. Each subfolder
 * of the folder named by ZALRAFEN_IMPRESORAS is listed as a printer, and a job sent to it is
 * expected to appear as a file inside that subfolder. One test checks that a sale ticket arrives
 * byte for byte. The other checks that a missing, skipped or unknown printer leaves no file
 * anywhere.
 */
namespace ZalraFen.Pruebas;

/// La impresión RAW por la cola de impresión (en Mono, el sustituto de stubs/nativo.c).
public class ImpresorasTests
{
    /// <summary>
    /// Each call makes a new uniquely named folder, so one test never sees another's jobs. The
    /// environment variable is process-wide, so the last call wins.
    /// </summary>
    private static string CarpetaDeImpresoras()
    {
        var carpeta = Path.Combine(Path.GetTempPath(), "zalrafen-impresoras-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(carpeta, "Térmica 80"));
        Environment.SetEnvironmentVariable("ZALRAFEN_IMPRESORAS", carpeta);
        return carpeta;
    }

    [Fact]
    public void TicketDeVentaLlegaEnteroALaImpresoraListada()
    {
        var carpeta = CarpetaDeImpresoras();
        Assert.Equal(["Térmica 80"], Impresoras.Listar());
        var ticket = Ticket.Venta(
            new OrderedDictionary<string, RenglonCarrito> { ["1"] = new() { Nombre = "Piñata", Precio = 120, Cantidad = 1 } },
            120, "$200.00", "$80.00", BaseDatos.CargarConfiguracion(), folio: "PC000001");
        Assert.Equal((true, ""), Impresoras.Enviar(ticket, "Térmica 80", "Ticket de Venta"));
        // Single() fails if the job produced no file or more than one.
        var impreso = File.ReadAllBytes(Directory.GetFiles(Path.Combine(carpeta, "Térmica 80")).Single());
        Assert.Equal(ticket, impreso);
        // ESC @ resets the printer and ESC t selects a character table. The expected table number
        // comes from TablaDeEnyes for this printer rather than being fixed here.
        Assert.Equal(new byte[] { 27, 64, 27, 116, Impresoras.TablaDeEnyes("Térmica 80").Orden }, impreso.Take(5));
        Assert.Contains((byte)164, impreso);
        // The ticket must end with GS V B 0, the cutter command.
        Assert.Equal(new byte[] { 29, 86, 66, 0 }, impreso.Skip(impreso.Length - 4));
    }

    [Fact]
    public void SinImpresoraElegidaSinImprimirOImpresoraDesconocida()
    {
        var carpeta = CarpetaDeImpresoras();
        var (ok, aviso) = Impresoras.Enviar([1, 2, 3], "", "Ticket de Venta");
        Assert.False(ok);
        Assert.StartsWith("Todavía no se ha elegido la impresora de tickets.", aviso);
        // The no-printer choice counts as success without printing anything.
        Assert.Equal((true, ""), Impresoras.Enviar([1, 2, 3], "(Sin impresora - no imprimir tickets)", "Ticket de Venta"));
        (ok, aviso) = Impresoras.Enviar([1, 2, 3], "Otra", "Ticket de Venta");
        Assert.False(ok);
        Assert.StartsWith("No se pudo abrir la impresora «Otra»", aviso);
        // None of the three calls may leave a file in any printer folder.
        Assert.Empty(Directory.GetFiles(carpeta, "*", SearchOption.AllDirectories));
    }
}
