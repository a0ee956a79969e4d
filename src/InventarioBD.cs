/*
 * Reads and writes inventory rows, pending restock orders and a few stock settings in the SQLite
 * database opened by BaseDatos.Abrir, each method on its own connection. Products are matched by
 * their exact id, while restock orders are keyed by the canonical SKU from ClaveSku, so order
 * lookups and the order cleanup on delete depend on that normalisation. Multi-row writes run
 * inside one transaction, so a batch is applied entirely or not at all. GuardarProducto,
 * CargarPedidosSurtir, GuardarPedidosSurtir and GuardarCostos catch every exception and report a
 * message, a partial result or false; EliminarProducto lets exceptions escape.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ZalraFen;

internal static class InventarioBD
{
    // Clave canónica de SKU: sin espacios a los lados y en mayúsculas.
    public static string ClaveSku(string? valor) => (valor ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Units sold by weight keep the decimal value. Any other unit is cast to long, which truncates
    /// toward zero, so 3.9 pieces is stored as 3.
    /// </summary>
    private static object ValorExistencia(double existencia, string unidad) =>
        Unidades.SeVendePorPeso(unidad) ? existencia : (long)existencia;

    /// <summary>Guarda la existencia como entero o decimal según la unidad del producto.</summary>
    public static (bool ok, string detalle) GuardarProducto(Producto p)
    {
        try
        {
            using var cn = BaseDatos.Abrir();
            using var chk = cn.CreateCommand();
            chk.CommandText = "SELECT COUNT(*) FROM inventory WHERE id = $i";
            chk.Parameters.AddWithValue("$i", p.Id);
            // Upsert by exact id: the count decides between UPDATE and INSERT on the same
            // connection, with no transaction around the check and the write.
            bool existe = (long)chk.ExecuteScalar()! > 0;
            using var cmd = cn.CreateCommand();
            cmd.CommandText = existe
                ? "UPDATE inventory SET nombre = $n, descripcion = $d, precio = $p, existencia = $e, costo = $c, unidad = $u WHERE id = $i"
                : "INSERT INTO inventory (id, nombre, descripcion, precio, existencia, costo, unidad) VALUES ($i, $n, $d, $p, $e, $c, $u)";
            // The unit is normalised once and used both to convert the stock and as the stored
            // value, so the two agree.
            var unidad = Unidades.Normalizar(p.Unidad);
            cmd.Parameters.AddWithValue("$i", p.Id);
            cmd.Parameters.AddWithValue("$n", p.Nombre);
            cmd.Parameters.AddWithValue("$d", p.Descripcion);
            cmd.Parameters.AddWithValue("$p", p.Precio);
            cmd.Parameters.AddWithValue("$e", ValorExistencia(Unidades.CantidadANumero(p.Existencia, unidad), unidad));
            cmd.Parameters.AddWithValue("$c", p.Costo);
            cmd.Parameters.AddWithValue("$u", unidad);
            cmd.ExecuteNonQuery();
            return (true, "");
        }
        catch (Exception ex)
        {
            // Database errors come back as a message string from BaseDatos.AvisoDeBase instead of
            // propagating to the caller.
            return (false, BaseDatos.AvisoDeBase(ex));
        }
    }

    public static bool EliminarProducto(string id)
    {
        using var cn = BaseDatos.Abrir();
        using var chk = cn.CreateCommand();
        chk.CommandText = "SELECT COUNT(*) FROM inventory WHERE id = $i";
        chk.Parameters.AddWithValue("$i", id);
        // False means no row has exactly this id, and nothing is deleted in that case.
        if ((long)chk.ExecuteScalar()! == 0) return false;
        // Both deletes share one transaction, so the product and its order go together. If either
        // throws before Commit, disposing the uncommitted transaction rolls it back.
        using var tx = cn.BeginTransaction();
        // El pedido del SKU borrado se elimina junto con el producto.
        foreach (var (sql, valor) in new[]
        {
            ("DELETE FROM inventory WHERE id = $v", id),
            ("DELETE FROM pedidos_surtir WHERE sku = $v", ClaveSku(id)),
        })
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("$v", valor);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        return true;
    }

    /// <summary>SKU → cantidad pedida para surtir.</summary>
    public static Dictionary<string, double> CargarPedidosSurtir()
    {
        var pedidos = new Dictionary<string, double>();
        try
        {
            using var cn = BaseDatos.Abrir();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT sku, cantidad FROM pedidos_surtir";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Quantities are converted with the weight unit, the same one GuardarPedidosSurtir
                // uses when writing.
                double cantidad = Unidades.CantidadANumero(r.IsDBNull(1) ? 0 : r.GetValue(1), Unidades.Peso);
                // Only positive quantities are kept. A null SKU becomes the empty key, and rows
                // whose SKUs collapse to the same canonical key overwrite each other, so the last
                // one read wins.
                if (cantidad > 0) pedidos[ClaveSku(r.IsDBNull(0) ? "" : r.GetValue(0)?.ToString())] = cantidad;
            }
        }
        catch (Exception)
        {
        }
        // Any read error is swallowed, so the caller gets the orders read before the failure, or
        // an empty dictionary.
        return pedidos;
    }

    /// <summary>SKU → cantidad. Cantidad 0 borra el pedido.</summary>
    public static bool GuardarPedidosSurtir(IReadOnlyDictionary<string, double> pedidos)
    {
        try
        {
            // One timestamp is taken for the whole batch, so every order written in this call
            // shares it.
            string ahora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            using var cn = BaseDatos.Abrir();
            using var tx = cn.BeginTransaction();
            foreach (var (sku, cantidadRaw) in pedidos)
            {
                string skuKey = ClaveSku(sku);
                // Keys that are empty after trimming are skipped rather than stored.
                if (skuKey.Length == 0) continue;
                double cantidad = Unidades.CantidadANumero(cantidadRaw, Unidades.Peso);
                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                if (cantidad > 0)
                {
                    // SQLite accepts ON CONFLICT(sku) only with a unique key on sku. An existing
                    // order gets the new quantity and timestamp.
                    cmd.CommandText = @"INSERT INTO pedidos_surtir (sku, cantidad, fecha_actualizacion) VALUES ($s, $c, $f)
                                        ON CONFLICT(sku) DO UPDATE SET cantidad = excluded.cantidad,
                                                                       fecha_actualizacion = excluded.fecha_actualizacion";
                    cmd.Parameters.AddWithValue("$c", cantidad);
                    cmd.Parameters.AddWithValue("$f", ahora);
                }
                else
                {
                    cmd.CommandText = "DELETE FROM pedidos_surtir WHERE sku = $s";
                }
                // $s is bound after the branch because both the upsert and the delete use it.
                cmd.Parameters.AddWithValue("$s", skuKey);
                cmd.ExecuteNonQuery();
            }
            // Commit is reached only if every row succeeded. An exception skips it, and the
            // disposed transaction rolls back every row of the batch.
            tx.Commit();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Actualiza el campo costo por SKU (comparación canónica).</summary>
    public static bool GuardarCostos(IReadOnlyDictionary<string, double> costos)
    {
        try
        {
            using var cn = BaseDatos.Abrir();
            using var tx = cn.BeginTransaction();
            foreach (var (sku, costo) in costos)
            {
                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                // The stored id is trimmed and uppercased in SQL, but the key is bound as given,
                // so keys must already be in ClaveSku form to match. A key that matches nothing
                // updates zero rows without error.
                cmd.CommandText = "UPDATE inventory SET costo = $c WHERE UPPER(TRIM(id)) = $s";
                cmd.Parameters.AddWithValue("$c", costo);
                cmd.Parameters.AddWithValue("$s", sku);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool EstablecerUmbral(string valor)
    {
        // After trimming, only an optional sign and digits are accepted, and both limits are
        // inclusive: "+5" parses, while "5.0" or "1,000" is rejected. Rejected input saves
        // nothing.
        if (!int.TryParse(valor.Trim(), NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out int umbral) || umbral < BaseDatos.UmbralStockMinimo || umbral > BaseDatos.UmbralStockMaximo)
            return false;
        return BaseDatos.GuardarConfiguracion(new Dictionary<string, string>
        {
            ["stock_bajo_umbral"] = umbral.ToString(CultureInfo.InvariantCulture),
        });
    }

    public static bool SeVendenProductosPesados()
    {
        // The stored mode is trimmed and uppercased before the comparison, and a missing key
        // yields the empty string.
        string modo = (BaseDatos.CargarConfiguracion().GetValueOrDefault("modo_venta") ?? "").Trim().ToUpperInvariant();
        return modo == BaseDatos.ModoAbarrotes;
    }

    /// <summary>Código para eliminar productos; "0000" si no hay.</summary>
    public static string CodigoEliminar()
    {
        string c = (BaseDatos.CargarConfiguracion().GetValueOrDefault("codigo_eliminar") ?? "").Trim();
        // A missing or blank code falls back to BaseDatos.CodigoEliminarDefault.
        return c.Length > 0 ? c : BaseDatos.CodigoEliminarDefault;
    }
}
