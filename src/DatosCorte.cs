namespace ZalraFen;

/// <summary>Todos los datos para armar el corte de caja de un día. Replica DatosCorte del Python.</summary>
internal class DatosCorte
{
    /// <summary>
    /// Amount stays at zero when no row exists for the day; HayFondo is what tells an unset fund
    /// apart from a real zero.
    /// </summary>
    public double Fondo;
    /// <summary>Se registró un fondo (aunque sea de monto cero). Distingue "sin capturar" de "$0.00", como hace el Python.</summary>
    public bool HayFondo;
    /// <summary>Efectivo contado físicamente en MXN. Null = no se capturó.</summary>
    public double? ContadoMxn;
    /// <summary>Efectivo contado físicamente en USD. Null = no se capturó.</summary>
    public double? ContadoUsd;
    public int NumVentas;
    public double TotalVendido;
    public double Tarjeta;
    public double EfMxn;
    public double EfUsd;
    public double Cambio;
    public double Descuentos;
    /// <summary>Efectivo que se regresó al cliente en cancelaciones aprobadas. Reduce lo esperado en caja.</summary>
    public double Devuelto;
    /// <summary>Valor de lo que el cliente se llevó a cambio en devoluciones aprobadas (tipo "CAMBIO"). Se descuenta de lo devuelto.</summary>
    public double CambioDevolucion;
    /// <summary>Efecto neto de las cancelaciones en el efectivo de caja: lo cambiado menos lo devuelto. Negativo si salió efectivo.</summary>
    public double NetoDevoluciones;
    public double EspMxn;
    public double EspUsd;

    /// <summary>True si había algo que mostrar del día, aunque no hubiera ventas: se capturó fondo, o se hicieron devoluciones o cambios.</summary>
    public bool HayDatos => HayFondo || NumVentas > 0 || Devuelto > 0 || CambioDevolucion > 0;

    public string Notas = "";
    public string Articulos = "0";

    /// <summary>Calcula el efectivo esperado en caja a partir del fondo. Replica calcular_esperado del Python.</summary>
    public void CalcularEsperado(double fondo)
    {
        Fondo = fondo;
        // MXN expected cash: fund plus MXN received, minus change handed back, plus the refund net
        // (negative when cash went out). Example: 500 + 1200 - 80 - 150 = 1470.
        EspMxn = fondo + EfMxn - Cambio + NetoDevoluciones;
        // Change is always subtracted from MXN, so USD expected is just the dollars received.
        EspUsd = EfUsd;
    }
}
