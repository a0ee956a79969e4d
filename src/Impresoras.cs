using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalraFen;

/// <summary>
/// Las impresoras de tickets: la tabla de caracteres con que se codifica el texto, las columnas
/// de cada papel, la lista de impresoras instaladas y el envío de los bytes ESC/POS tal cual
/// (RAW) por la cola de impresión de Windows.
/// </summary>
internal static class Impresoras
{
    public const string SinImpresora = "(Sin impresora - no imprimir tickets)";

    /// <summary>Tabla de caracteres de la impresora: el n de ESC t n y la codificación del texto.</summary>
    public sealed record Tabla(byte Orden, Encoding Codificacion);

    /// <summary>Tablas con eñe y acentos; la 850 (ESC t 2, PC850 multilingüe) es la de todas.</summary>
    public static readonly Dictionary<string, Tabla> TablasEnyes = new()
    {
        ["850"] = new Tabla(2, Encoding.GetEncoding(850)),
    };

    /// <summary>Columnas por renglón según el papel: 58 mm da 32 y 80 mm da 42.</summary>
    public static readonly Dictionary<string, int> AnchosPapel = new()
    {
        ["58"] = 32,
        ["80"] = 42,
    };

    /// <summary>La tabla para la impresora configurada. Nada en el código distingue modelos: es la 850.</summary>
    public static Tabla TablaDeEnyes(string? impresora) => TablasEnyes["850"];

    private const int ImpresorasLocales = 2, ImpresorasConectadas = 4;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct InfoImpresora4
    {
        public nint Nombre;
        public nint Servidor;
        public int Atributos;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class InfoDocumento1
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string Nombre = "";
        [MarshalAs(UnmanagedType.LPWStr)] public string? ArchivoSalida;
        [MarshalAs(UnmanagedType.LPWStr)] public string TipoDatos = "RAW";
    }

    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(int banderas, string? nombre, int nivel, nint buffer, int tamano,
        out int necesario, out int cuantas);

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string nombre, out nint impresora, nint predeterminados);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(nint impresora, int nivel, [In] InfoDocumento1 documento);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(nint impresora);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(nint impresora, byte[] datos, int cuantos, out int escritos);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(nint impresora);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(nint impresora);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint impresora);

    /// <summary>Nombres de las impresoras instaladas; si la cola no responde, ninguna.</summary>
    public static List<string> Listar()
    {
        var nombres = new List<string>();
        try
        {
            const int banderas = ImpresorasLocales | ImpresorasConectadas;
            EnumPrinters(banderas, null, 4, 0, 0, out var necesario, out _);
            if (necesario <= 0) return nombres;
            var buffer = Marshal.AllocHGlobal(necesario);
            try
            {
                if (!EnumPrinters(banderas, null, 4, buffer, necesario, out _, out var cuantas)) return nombres;
                var tamano = Marshal.SizeOf<InfoImpresora4>();
                for (var i = 0; i < cuantas; i++)
                {
                    var info = Marshal.PtrToStructure<InfoImpresora4>(buffer + i * tamano);
                    if (Marshal.PtrToStringUni(info.Nombre) is { Length: > 0 } nombre) nombres.Add(nombre);
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
        return nombres;
    }

    /// <summary>
    /// Manda los bytes tal cual a la impresora. Sin impresora elegida devuelve false con el
    /// aviso que ImprimirTicket reconoce; con «(Sin impresora ...)» no imprime y no hay nada
    /// que avisar.
    /// </summary>
    public static (bool, string) Enviar(byte[] datos, string? impresora, string titulo)
    {
        if (string.IsNullOrWhiteSpace(impresora))
            return (false, "Todavía no se ha elegido la impresora de tickets.\n\nEntra a Configuración (F12) y escoge la tuya.\nSi no tienes impresora, escoge \"(Sin impresora - no imprimir tickets)\"\ny este aviso ya no te vuelve a salir.");
        if (impresora == SinImpresora) return (true, "");

        string Falla(string paso) =>
            $"{paso} «{impresora}»: {new Win32Exception(Marshal.GetLastWin32Error()).Message}";
        try
        {
            if (!OpenPrinter(impresora!, out var h, 0)) return (false, Falla("No se pudo abrir la impresora"));
            try
            {
                if (StartDocPrinter(h, 1, new InfoDocumento1 { Nombre = titulo }) == 0)
                    return (false, Falla("No se pudo empezar el documento en la impresora"));
                try
                {
                    if (!StartPagePrinter(h)) return (false, Falla("No se pudo empezar la página en la impresora"));
                    var escrito = WritePrinter(h, datos, datos.Length, out var escritos);
                    var cerrada = EndPagePrinter(h);
                    if (!escrito || escritos != datos.Length) return (false, Falla("No se pudo enviar el ticket completo a la impresora"));
                    if (!cerrada) return (false, Falla("No se pudo terminar la página en la impresora"));
                }
                finally
                {
                    EndDocPrinter(h);
                }
            }
            finally
            {
                ClosePrinter(h);
            }
            return (true, "");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return (false, "No está disponible la cola de impresión: " + ex.Message);
        }
    }
}
