namespace ZalraFen;

/// Lo que Cambios necesita de un producto: precio, existencia y las unidades que se llevan.
internal class ProductoCambio
{
    public string Sku = "";
    public string Nombre = "";
    public double Precio;
    public double Existencia;
    /// <summary>
    /// Defaults to "PZA" when no unit is given.
    /// </summary>
    public string Unidad = Unidades.Pieza;
    public double Cantidad;
}
