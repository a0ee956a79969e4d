namespace ZalraFen;

using System.Collections.Generic;
using System.Drawing;

/// <summary>
/// Todos los colores de la pantalla viven aquí, a mano, para que la paleta pueda
/// cambiarse de un solo lugar.
/// </summary>
internal static class Colores
{
    /// <summary>
    /// Accepts anything ColorTranslator.FromHtml understands, so both upper and lower case hex
    /// codes work.
    /// </summary>
    private static Color C(string hex) => ColorTranslator.FromHtml(hex);

    // ---- La ventana ----
    public static readonly Color Ventana = C("#C5E3FD");
    public static readonly Color VentanaSuave = C("#EFF5FC");
    public static readonly Color VentanaMarcado = C("#B7D9F6");
    public static readonly Color VentanaTexto = C("#1A1A1A");
    public static readonly Color VentanaTenue = C("#333333");
    public static readonly Color VentanaBorde = C("#8BA9C2");
    public static readonly Color VentanaVerde = C("#146024");
    public static readonly Color VentanaRojo = C("#b32a26");
    public static readonly Color VentanaAzul = C("#3B8ED0");
    public static readonly Color VentanaAmbar = C("#8a5200");

    public static readonly Color TablaClara = C("#F7FBFF");
    public static readonly Color TablaClaraZebra = C("#EDF4FB");
    public static readonly Color GrisVentana = C("#EBEBEB");
    public static readonly Color GrisSuave = C("#DBDBDB");
    public static readonly Color GrisMarcado = C("#CFCFCF");
    public static readonly Color GrisBorde = C("#979DA2");
    public static readonly Color GrisTabla = C("#f9f0e5");
    public static readonly Color TextoOscuro = C("#2b4335");
    public static readonly Color StockBajo = C("#f3c6c2");

    /// <summary>El violeta del precio y del total de la pantalla de venta.</summary>
    public static readonly Color Morado = C("#7124A2");

    /// <summary>El violeta de la logo (ZalraFen): un poco más vivo que el del total.</summary>
    public static readonly Color MoradoLogo = C("#7B22C0");

    // ---- Pantalla ----
    /// <summary>El lienzo de las pantallas: un celeste pálido.</summary>
    public static readonly Color Fondo = C("#EAF4FD");
    public static readonly Color FondoClaro = C("#F3F9FE");

    /// <summary>Encabezados de las tablas.</summary>
    public static readonly Color Marino = C("#2E445A");
    public static readonly Color MarinoRaya = C("#435A72");
    public static readonly Color Tinta = C("#0D1A4F");
    public static readonly Color TintaSuave = C("#45597E");
    public static readonly Color TintaTenue = C("#6A7BA0");

    /// <summary>Filetes finos de las tarjetas.</summary>
    public static readonly Color BordeTarjeta = C("#DCE7F3");

    /// <summary>Filetes de las casillas de texto.</summary>
    public static readonly Color BordeCampo = C("#4B83DB");

    /// <summary>La raya entre las columnas de las tablas.</summary>
    public static readonly Color Raya = C("#E8EEF5");

    /// <summary>
    /// The light blue used for badges.
    /// </summary>
    public static readonly Color Insignia = C("#DFEBFF");

    /// <summary>La flechita de la tarjeta de la fecha y la hora.</summary>
    public static readonly Color FlechaTarjeta = C("#1E7BED");

    /// <summary>El verde del total.</summary>
    public static readonly Color VerdeTotal = C("#07704F");

    /// <summary>El fondo verdoso de la tarjeta del total.</summary>
    public static readonly Color FondoTotal = C("#EAFBF3");

    /// <summary>El rojo del botón de borrar producto de la tabla.</summary>
    public static readonly Color RojoBasura = C("#E5261F");

    /// <summary>
    /// Los colores de un botón: el fondo, el de tener el ratón encima y el del texto.
    /// </summary>
    public static readonly Dictionary<string, (Color Fondo, Color Encima, Color Letra)> Boton = new()
    {
        ["acento"] = (C("#3B8ED0"), C("#36719F"), C("#DCE4EE")),
        ["verde"] = (C("#22c55e"), C("#16a34a"), Color.White),
        ["rojo"] = (C("#ef4444"), C("#dc2626"), Color.White),
        ["azul"] = (C("#3B8ED0"), C("#36719F"), C("#DCE4EE")),
        ["naranja"] = (C("#d97706"), C("#b45309"), Color.White),
        ["amarillo"] = (C("#eab308"), C("#ca8a04"), Color.Black),
        ["gris"] = (C("#9e9e9e"), C("#7e7e7e"), Color.Black),
        ["oscuro"] = (C("#26313f"), C("#2f7a82"), Color.White),
    };
}
