namespace ZalraFen;

// Forma de un producto del inventario en memoria.
class Producto
{
    public string Id = "";
    public string Nombre = "";
    public string Descripcion = "";
    public string Unidad = Unidades.Pieza;
    public double Precio;
    public double Existencia;
    public double Costo;

    // Compara SOLO los datos guardados en la tabla inventory. No se usan referencias
    // de objetos porque la carga a memoria puede crear nuevas instancias con los
    // mismos datos después de editar o eliminar productos.
    public bool MismosDatos(Producto o) =>
        Id == o.Id && Nombre == o.Nombre && Descripcion == o.Descripcion &&
        Precio == o.Precio && Existencia == o.Existencia && Costo == o.Costo &&
        Unidad == o.Unidad;
}
