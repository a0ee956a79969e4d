namespace ZalraFen;

/// Señales sonoras de punto de venta, generadas al instante y a la carta. Un tono pasa
/// sobre un hilo propio: así no se cuelga la ventana mientras suena, y si la tarjeta de
/// sonido falla, la venta sigue igual.
internal static class Sonidos
{
    /// <summary>
    /// Task.Run keeps the beep off the UI thread, and the empty catch drops any failure so a sound
    /// problem never reaches the sale.
    /// </summary>
    private static void Tocar(Action a) =>
        Task.Run(() => { try { a(); } catch (Exception) { } });

    /// Cobro confirmado o producto escaneado: el "pip" corto de la caja.
    public static void Ok() => Tocar(() => Console.Beep(1200, 60));

    /// Alto doble: código inexistente, efectivo que no alcanza.
    public static void Error() =>
        Tocar(() => { Console.Beep(1000, 130); Thread.Sleep(80); Console.Beep(1000, 130); });

    /// Tono largo: stock insuficiente y similares.
    public static void Atencion() => Tocar(() => Console.Beep(800, 400));
}
