namespace ZalraFen;

/// Una venta ya cobrada, tal como se guarda.
internal class VentaGuardada
{
    public string? IdVenta;
    public string FechaHora = "";
    /// <summary>
    /// Keeps the order in which lines were added to the cart.
    /// </summary>
    public OrderedDictionary<string, RenglonCarrito> Carrito = new();
    public double Total;
    public double Descuento;
    /// <summary>
    /// Stored as text rather than numbers, unlike Total and Descuento.
    /// </summary>
    public string Efectivo = "";
    public string Cambio = "";
}
