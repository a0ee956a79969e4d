/*
 * Reads the whole inventory table into a dictionary keyed by upper-cased SKU, and records a sale
 * against the database. CompletarVenta works inside one transaction. It inserts a sale header with
 * a random short id, then checks each cart line for a matching SKU and enough stock. For each line
 * it lowers the stock and adds a sales row linked to the header's rowid. It commits only after
 * every line passes, and it reports any problem as a title and message pair instead of throwing.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using static System.Math;

namespace ZalraFen;

/// <summary>
/// One inventory row as CargarInventario loads it; the unit defaults to piece when nothing else is
/// set.
/// </summary>
internal class ProductoVenta
{
    public string Nombre = "";
    public string Descripcion = "";
    public double Precio;
    public double Stock;
    public string Unidad = Unidades.Pieza;  // PZA / KG / M
}

internal class RenglonCarrito
{
    public string Nombre = "";
    public string Descripcion = "";
    public double Precio;
    public double Cantidad;
    public string Unidad = Unidades.Pieza;

    /// <summary>
    /// Every field is a string or a double, so the shallow MemberwiseClone gives a copy whose later
    /// field changes do not touch the original.
    /// </summary>
    public RenglonCarrito Copia() => (RenglonCarrito)MemberwiseClone();
}

/// Carga de inventario y cierre de venta contra la base.
internal static class VentaBD
{
    /// `inventory` COMPLETO para la consulta de productos.
    /// Tolerante a bases viejas, en las que `unidad` podía venir vacía.
    public static Dictionary<string, ProductoVenta> CargarInventario()
    {
        // Keys are upper-cased when stored, so lookups ignore case, matching the UPPER(id)
        // comparisons used when the sale is recorded.
        var inventario = new Dictionary<string, ProductoVenta>();

        using var con = BaseDatos.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT id, nombre, descripcion, precio, existencia, unidad FROM inventory";
        using var lector = cmd.ExecuteReader();
        while (lector.Read())
        {
            // SKU vacío: el renglón se salta; precio ilegible: queda en 0.
            if (lector.IsDBNull(0)) continue;
            // The unit is resolved first because the stock conversion below depends on it.
            var unidad = Unidades.Normalizar(lector.IsDBNull(5) ? null : lector.GetValue(5)?.ToString());
            var precio = lector.IsDBNull(3) ? 0 : lector.GetValue(3);
            double precioNum;
            // The raw value is turned into invariant-culture text so Dinero.Leer sees the same
            // digits whatever the machine's culture; if it rejects them, the price becomes 0.
            if (!Dinero.Leer(Convert.ToString(precio, CultureInfo.InvariantCulture) ?? "0", out precioNum))
                precioNum = 0;

            // Two rows whose ids differ only in case land on the same key, and the later one read
            // replaces the earlier.
            inventario[(lector.GetValue(0)?.ToString() ?? "").ToUpper()] = new ProductoVenta
            {
                Nombre = lector.IsDBNull(1) ? "" : lector.GetValue(1)?.ToString() ?? "",
                Descripcion = lector.IsDBNull(2) ? "" : lector.GetValue(2)?.ToString() ?? "",
                Precio = precioNum,
                Stock = Unidades.CantidadANumero(lector.IsDBNull(4) ? 0 : lector.GetValue(4), unidad),
                Unidad = unidad
            };
        }
        return inventario;
    }

    /// <summary>
    /// One shared generator is used for every sale id.
    /// </summary>
    private static readonly Random Azar = new();

    // Identificador corto de la venta; puede repetirse, y entonces el encabezado
    // se intenta con otro.
    private static string GenerarIdVenta() =>
        "PC" + new string(Enumerable.Range(0, 6)
            .Select(_ => "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"[Azar.Next(36)]).ToArray());

    /// Inserta el encabezado y devuelve su `last_insert_rowid()`.
    /// Algo que no sea choque de `id_venta` se relanza: no es reintentable.
    private static (long VentaId, string IdVenta) CrearVentaEncabezado(
        SqliteConnection con, SqliteTransaction tx, double total, string efectivo,
        string cambio, string fechaHora, double descuento)
    {
        // Each of the ten attempts draws a fresh six-character id from 36 symbols; only constraint
        // errors lead to another attempt.
        for (var intento = 0; intento < 10; intento++)
        {
            var idVenta = GenerarIdVenta();
            try
            {
                using var comando = con.CreateCommand();
                comando.Transaction = tx;
                comando.CommandText = """
                    INSERT INTO ventas_encabezado (fecha_hora, total, efectivo, cambio, id_venta, descuento)
                                    VALUES ($f, $t, $e, $c, $i, $d)
                    """;
                comando.Parameters.AddWithValue("$f", fechaHora);
                comando.Parameters.AddWithValue("$t", total);
                comando.Parameters.AddWithValue("$e", efectivo);
                comando.Parameters.AddWithValue("$c", cambio);
                comando.Parameters.AddWithValue("$i", idVenta);
                comando.Parameters.AddWithValue("$d", descuento);
                comando.ExecuteNonQuery();

                using var id = con.CreateCommand();
                id.Transaction = tx;
                id.CommandText = "SELECT last_insert_rowid()";
                // last_insert_rowid on this same connection gives the header just inserted, and
                // that number becomes venta_id on every sales row.
                return ((long)id.ExecuteScalar()!, idVenta);
            }
            catch (SqliteException e) when (e.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)  // UNIQUE
            {
                // El `id_venta` ya existe: se intenta con otro en lugar de
                // dejar morir toda la venta.
            }
        }
        // Reached only after ten constraint failures in a row; CompletarVenta's catch turns it
        // into an error message.
        throw new InvalidOperationException("No se pudo generar un identificador único para la venta");
    }

    /// Descuenta el inventario completo (transaccional) y registra la venta.
    /// Devuelve `(idVenta, null)` si todo salio bien o `(null, (título, mensaje))`
    /// con el problema.
    public static (string? IdVenta, (string Titulo, string Mensaje)? Error) CompletarVenta(
        IReadOnlyDictionary<string, RenglonCarrito> carrito, double total, string efectivo,
        string cambio, double descuento)
    {
        try
        {
            // Taken once, so the header and all its sales rows carry the identical timestamp.
            var fechaHora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            using var con = BaseDatos.Abrir();
            // Nothing written below is kept unless the loop finishes and Commit runs.
            using var tx = con.BeginTransaction();

            // Un id para la venta: los renglones se ligan al encabezado.
            var (ventaId, idVenta) = CrearVentaEncabezado(con, tx, total, efectivo, cambio, fechaHora, descuento);

            foreach (var (sku, item) in carrito)
            {
                var unidad = Unidades.Normalizar(item.Unidad);
                // Both the sold quantity and the stored stock pass through CantidadANumero with
                // the same unit, so the two are compared on the same scale.
                var cantidadVendida = Unidades.CantidadANumero(item.Cantidad, unidad);

                using var buscar = con.CreateCommand();
                buscar.Transaction = tx;
                buscar.CommandText = "SELECT existencia FROM inventory WHERE UPPER(id) = UPPER($s)";
                buscar.Parameters.AddWithValue("$s", sku);
                var existencia = buscar.ExecuteScalar();

                // One unknown SKU cancels the whole sale, including the header already inserted.
                if (existencia is null)
                {
                    tx.Rollback();
                    return (null, ("Error de Inventario", $"Producto con SKU '{sku}' no encontrado en el inventario."));
                }

                var stock = Unidades.CantidadANumero(existencia is DBNull ? 0 : existencia, unidad);
                // The difference is rounded to three places before the sign test, so stock 1.2
                // against a sale of 1.2000000001 rounds to 0 and is accepted.
                if (PyMath.Round(stock - cantidadVendida, 3) < 0)
                {
                    tx.Rollback();
                    return (null, ("Error de Stock", $"Stock insuficiente para '{(item.Nombre.Length > 0 ? item.Nombre : sku)}'. " +
                                          $"Disponible: {Unidades.FormatearCantidad(stock, unidad)}, " +
                                          $"Solicitado: {Unidades.FormatearCantidad(cantidadVendida, unidad)}"));
                }

                // The remaining stock goes back through the unit conversion before being written.
                var nuevoStock = Unidades.CantidadANumero(stock - cantidadVendida, unidad);

                using (var actualizar = con.CreateCommand())
                {
                    actualizar.Transaction = tx;
                    actualizar.CommandText = "UPDATE inventory SET existencia = $e WHERE UPPER(id) = UPPER($s)";
                    // ValorCantidad decides whether the value is stored as a whole number or a
                    // decimal.
                    actualizar.Parameters.AddWithValue("$e", ValorCantidad(nuevoStock, unidad));
                    actualizar.Parameters.AddWithValue("$s", sku);
                    actualizar.ExecuteNonQuery();
                }

                using var insertar = con.CreateCommand();
                insertar.Transaction = tx;
                insertar.CommandText = """
                INSERT INTO sales (sku, nombre, descripcion, precio_venta, cantidad_vendida, fecha_hora_venta, venta_id)
                   VALUES ($s, $n, $d, $p, $c, $f, $v)
                """;
                insertar.Parameters.AddWithValue("$s", sku);
                insertar.Parameters.AddWithValue("$n", item.Nombre);
                insertar.Parameters.AddWithValue("$d", item.Descripcion);
                insertar.Parameters.AddWithValue("$p", item.Precio);
                insertar.Parameters.AddWithValue("$c", ValorCantidad(cantidadVendida, unidad));
                insertar.Parameters.AddWithValue("$f", fechaHora);
                insertar.Parameters.AddWithValue("$v", ventaId);
                insertar.ExecuteNonQuery();
            }

            // Reached only when every cart line found its SKU and had enough stock.
            tx.Commit();
            return (idVenta, null);
        }
        catch (Exception e)
        {
            // Any exception, including the failed id generation, ends here; disposing the
            // uncommitted transaction rolls back the header and any rows already written.
            return (null, ("Error de Base de Datos", $"Error inesperado al finalizar la venta: {e.Message}"));
        }
    }

    /// Unidad pieza va entera; kg o m, fracción decimal.
    internal static object ValorCantidad(double cantidad, string unidad) =>
        Unidades.SeVendePorPeso(unidad) ? cantidad : (long)cantidad;
}
