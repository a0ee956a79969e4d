using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ZalraFen;

/// Ventas ya cobradas contra la base: el detalle, las devoluciones y cambios, y el borrado.
internal static class HistorialBD
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private const string Devuelto = "DEVUELTO";
    private const string Cambio = "CAMBIO";

    /// Los ids van como un solo parámetro: un arreglo JSON que SQLite abre con json_each.
    private static string ListaJson(IEnumerable<long> ids) =>
        "[" + string.Join(",", ids.Select(i => i.ToString(Inv))) + "]";

    private static SqliteCommand Comando(SqliteConnection con, string sql, params (string, object)[] valores)
    {
        var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (nombre, valor) in valores) cmd.Parameters.AddWithValue(nombre, valor);
        return cmd;
    }

    private static string Texto(SqliteDataReader r, int i) => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), Inv) ?? "";

    private static double Numero(SqliteDataReader r, int i) =>
        r.IsDBNull(i) || !Dinero.Leer(Texto(r, i), out var n) || !double.IsFinite(n) ? 0 : n;

    /// La venta con sus renglones en el orden en que se vendieron, o null si ya no existe.
    public static VentaGuardada? ObtenerVentaCompleta(long ventaId)
    {
        using var con = BaseDatos.Abrir();
        VentaGuardada venta;
        using (var cmd = Comando(con, """
            SELECT fecha_hora, total, efectivo, cambio, id_venta, descuento
            FROM ventas_encabezado WHERE venta_id = $v
            """, ("$v", ventaId)))
        using (var r = cmd.ExecuteReader())
        {
            if (!r.Read()) return null;
            venta = new VentaGuardada
            {
                FechaHora = Texto(r, 0), Total = Numero(r, 1), Efectivo = Texto(r, 2), Cambio = Texto(r, 3),
                IdVenta = r.IsDBNull(4) ? null : Texto(r, 4), Descuento = Numero(r, 5),
            };
        }
        // La unidad no se guarda en la venta: se toma del inventario (pieza si ya no existe).
        using (var cmd = Comando(con, """
            SELECT s.sku, s.nombre, s.descripcion, s.precio_venta, s.cantidad_vendida, i.unidad
            FROM sales s LEFT JOIN inventory i ON UPPER(i.id) = UPPER(s.sku)
            WHERE s.venta_id = $v ORDER BY s.sale_id
            """, ("$v", ventaId)))
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
            {
                var sku = Texto(r, 0);
                var unidad = Unidades.Normalizar(r.IsDBNull(5) ? null : Texto(r, 5));
                var cantidad = Unidades.CantidadANumero(r.IsDBNull(4) ? 0 : r.GetValue(4), unidad);
                if (venta.Carrito.TryGetValue(sku, out var ya))
                    ya.Cantidad = Unidades.CantidadANumero(ya.Cantidad + cantidad, unidad);
                else
                    venta.Carrito[sku] = new RenglonCarrito
                    {
                        Nombre = Texto(r, 1), Descripcion = Texto(r, 2), Precio = Numero(r, 3),
                        Cantidad = cantidad, Unidad = unidad,
                    };
            }
        }
        return venta;
    }

    /// Lo que ya se devolvió de cada producto de la venta, con clave InventarioBD.ClaveSku.
    public static Dictionary<string, double> PiezasYaDevueltas(long ventaId)
    {
        var devueltas = new Dictionary<string, double>();
        using var con = BaseDatos.Abrir();
        using var cmd = Comando(con, "SELECT sku, cantidad FROM devoluciones WHERE venta_id = $v AND UPPER(tipo) = $t",
            ("$v", ventaId), ("$t", Devuelto));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var clave = InventarioBD.ClaveSku(Texto(r, 0));
            devueltas[clave] = PyMath.Round(devueltas.GetValueOrDefault(clave) + Numero(r, 1), 3);
        }
        return devueltas;
    }

    /// De esas ventas, las que tienen alguna devolución registrada.
    public static HashSet<long> VentasConDevoluciones(IEnumerable<long> ids)
    {
        var conDevolucion = new HashSet<long>();
        using var con = BaseDatos.Abrir();
        using var cmd = Comando(con, "SELECT DISTINCT venta_id FROM devoluciones WHERE venta_id IN (SELECT value FROM json_each($ids))",
            ("$ids", ListaJson(ids)));
        using var r = cmd.ExecuteReader();
        while (r.Read()) conDevolucion.Add(r.GetInt64(0));
        return conDevolucion;
    }

    /// <summary>
    /// Borra las ventas y regresa al inventario lo que se vendió en ellas, todo en una sola
    /// transacción. Un producto que ya no está en el inventario no se repone.
    /// </summary>
    public static void EliminarVentas(IEnumerable<long> ids)
    {
        using var con = BaseDatos.Abrir();
        using var tx = con.BeginTransaction();
        foreach (var id in ids)
        {
            var vendidos = new List<(string sku, object cantidad)>();
            using (var cmd = Comando(con, "SELECT sku, cantidad_vendida FROM sales WHERE venta_id = $v", ("$v", id)))
            {
                cmd.Transaction = tx;
                using var r = cmd.ExecuteReader();
                while (r.Read()) vendidos.Add((Texto(r, 0), r.IsDBNull(1) ? 0 : r.GetValue(1)));
            }
            foreach (var (sku, cantidad) in vendidos)
                MoverExistencia(con, tx, sku, cantidad, +1);
            foreach (var sql in new[] { "DELETE FROM sales WHERE venta_id = $v", "DELETE FROM ventas_encabezado WHERE venta_id = $v" })
            {
                using var cmd = Comando(con, sql, ("$v", id));
                cmd.Transaction = tx;
                cmd.ExecuteNonQuery();
            }
        }
        tx.Commit();
    }

    /// <summary>
    /// Suma (signo +1) o resta (-1) la cantidad a la existencia del producto, en su unidad.
    /// Devuelve false si el producto ya no está en el inventario; si restar lo deja en
    /// negativo, lanza y la transacción no se aplica.
    /// </summary>
    private static bool MoverExistencia(SqliteConnection con, SqliteTransaction tx, string sku, object cantidad, int signo)
    {
        object? existencia;
        string unidad;
        using (var cmd = Comando(con, "SELECT existencia, unidad FROM inventory WHERE UPPER(id) = UPPER($s)", ("$s", sku)))
        {
            cmd.Transaction = tx;
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return false;
            existencia = r.IsDBNull(0) ? 0 : r.GetValue(0);
            unidad = Unidades.Normalizar(r.IsDBNull(1) ? null : Texto(r, 1));
        }
        var stock = Unidades.CantidadANumero(existencia, unidad);
        var nuevo = Unidades.CantidadANumero(stock + signo * Unidades.CantidadANumero(cantidad, unidad), unidad);
        if (PyMath.Round(nuevo, 3) < 0)
            throw new InvalidOperationException($"Stock insuficiente para '{sku}'. Disponible: {Unidades.FormatearCantidad(stock, unidad)}");
        using (var cmd = Comando(con, "UPDATE inventory SET existencia = $e WHERE UPPER(id) = UPPER($s)",
                   ("$e", VentaBD.ValorCantidad(nuevo, unidad)), ("$s", sku)))
        {
            cmd.Transaction = tx;
            cmd.ExecuteNonQuery();
        }
        return true;
    }

    /// Las notas de devolución de la venta: folio, fecha, lo devuelto y lo que se llevó a cambio.
    public static List<(string Folio, string Fecha, double Devuelto, double Cambio)> DevolucionesDeVenta(long ventaId)
    {
        var notas = new List<(string, string, double, double)>();
        using var con = BaseDatos.Abrir();
        using var cmd = Comando(con, """
            SELECT folio, MIN(fecha_hora),
                   COALESCE(SUM(CASE WHEN UPPER(tipo) = $d THEN importe END), 0),
                   COALESCE(SUM(CASE WHEN UPPER(tipo) = $c THEN importe END), 0)
            FROM devoluciones WHERE venta_id = $v GROUP BY folio ORDER BY MIN(devolucion_id)
            """, ("$v", ventaId), ("$d", Devuelto), ("$c", Cambio));
        using var r = cmd.ExecuteReader();
        while (r.Read()) notas.Add((Texto(r, 0), Texto(r, 1), Numero(r, 2), Numero(r, 3)));
        return notas;
    }

    /// La nota con ese folio: folio de la venta, renglones devueltos, renglones a cambio y fecha.
    public static (string FolioVenta, List<RenglonNota> Devueltos, List<RenglonNota> Cambios, string Fecha) ObtenerDevolucion(string folio)
    {
        var devueltos = new List<RenglonNota>();
        var cambios = new List<RenglonNota>();
        string folioVenta = "", fecha = "";
        using var con = BaseDatos.Abrir();
        using var cmd = Comando(con, """
            SELECT d.folio_venta, d.fecha_hora, d.tipo, d.nombre, d.precio, d.cantidad, i.unidad
            FROM devoluciones d LEFT JOIN inventory i ON UPPER(i.id) = UPPER(d.sku)
            WHERE d.folio = $f ORDER BY d.devolucion_id
            """, ("$f", folio));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            (folioVenta, fecha) = (Texto(r, 0), Texto(r, 1));
            var unidad = Unidades.Normalizar(r.IsDBNull(6) ? null : Texto(r, 6));
            var renglon = new RenglonNota(Texto(r, 3), Numero(r, 4), Unidades.CantidadANumero(Numero(r, 5), unidad), unidad);
            var tipo = Texto(r, 2).ToUpperInvariant();
            if (tipo == Devuelto) devueltos.Add(renglon);
            else if (tipo == Cambio) cambios.Add(renglon);
        }
        return (folioVenta, devueltos, cambios, fecha);
    }

    /// <summary>
    /// Lo devuelto y lo entregado a cambio en esas ventas: la diferencia es lo
    /// que las devoluciones le quitan a lo vendido.
    /// </summary>
    public static (double Devuelto, double Cambio) NetoDevueltoDeVentas(IEnumerable<long> ids)
    {
        using var con = BaseDatos.Abrir();
        using var cmd = Comando(con, """
            SELECT COALESCE(SUM(CASE WHEN UPPER(tipo) = $d THEN importe END), 0),
                   COALESCE(SUM(CASE WHEN UPPER(tipo) = $c THEN importe END), 0)
            FROM devoluciones WHERE venta_id IN (SELECT value FROM json_each($ids))
            """, ("$ids", ListaJson(ids)), ("$d", Devuelto), ("$c", Cambio));
        using var r = cmd.ExecuteReader();
        r.Read();
        return (PyMath.Round(Numero(r, 0), 2), PyMath.Round(Numero(r, 1), 2));
    }

    private static List<ProductoCambio> ProductosParaCambio() =>
        BaseDatos.CargarInventario().Select(p => new ProductoCambio
        {
            Sku = p.Id, Nombre = p.Nombre, Precio = p.Precio, Existencia = p.Existencia, Unidad = p.Unidad,
        }).ToList();

    /// Hasta <paramref name="limite"/> productos del inventario cuyo nombre tiene el texto.
    public static List<ProductoCambio> SugerirProductosPorNombre(string texto, int limite)
    {
        var buscado = texto.Trim().ToLowerInvariant();
        return ProductosParaCambio().Where(p => p.Nombre.ToLowerInvariant().Contains(buscado)).Take(limite).ToList();
    }

    /// <summary>
    /// El producto del inventario con ese Sku o, si no, el único cuyo nombre tiene el texto.
    /// Si hay varios, ninguno, con los nombres que se parecen.
    /// </summary>
    public static (ProductoCambio? Producto, List<string> Candidatos) BuscarProductoParaCambio(string texto)
    {
        var productos = ProductosParaCambio();
        if (productos.FirstOrDefault(p => InventarioBD.ClaveSku(p.Sku) == InventarioBD.ClaveSku(texto)) is { } porSku)
            return (porSku, new List<string>());
        var buscado = texto.Trim().ToLowerInvariant();
        var parecidos = productos.Where(p => p.Nombre.ToLowerInvariant().Contains(buscado)).ToList();
        if (parecidos.Count == 1) return (parecidos[0], new List<string>());
        return (null, parecidos.Select(p => p.Nombre).ToList());
    }

    private static readonly Random Azar = new();

    /// <summary>
    /// Registra la nota en una sola transacción: los renglones devueltos (DEVUELTO) regresan al
    /// inventario y los que se llevan a cambio (CAMBIO) salen de él. Devuelve el folio de la nota
    /// y los nombres de lo devuelto que ya no está en el inventario.
    /// </summary>
    public static (string Folio, IReadOnlyList<string> SinExistencia) AplicarDevolucion(long ventaId, string folioVenta,
        List<(string Sku, string Nombre, double Precio, double Cantidad)> devueltos, List<ProductoCambio> cambios)
    {
        using var con = BaseDatos.Abrir();
        using var tx = con.BeginTransaction();
        var fecha = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv);
        string folio;
        do
        {
            folio = "DV" + new string(Enumerable.Range(0, 6)
                .Select(_ => "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"[Azar.Next(36)]).ToArray());
            using var existe = Comando(con, "SELECT COUNT(*) FROM devoluciones WHERE folio = $f", ("$f", folio));
            existe.Transaction = tx;
            if (Convert.ToInt64(existe.ExecuteScalar(), Inv) == 0) break;
        } while (true);

        var sinExistencia = new List<string>();
        var renglones = devueltos.Select(d => (Devuelto, d.Sku, d.Nombre, d.Precio, d.Cantidad))
            .Concat(cambios.Select(c => (Cambio, c.Sku, c.Nombre, c.Precio, c.Cantidad)));
        foreach (var (tipo, sku, nombre, precio, cantidad) in renglones)
        {
            using (var cmd = Comando(con, """
                INSERT INTO devoluciones (folio, venta_id, folio_venta, fecha_hora, tipo, sku, nombre, precio, cantidad, importe)
                VALUES ($f, $v, $fv, $fh, $t, $s, $n, $p, $c, $i)
                """, ("$f", folio), ("$v", ventaId), ("$fv", folioVenta), ("$fh", fecha), ("$t", tipo), ("$s", sku),
                ("$n", nombre), ("$p", precio), ("$c", cantidad), ("$i", Dinero.RedondearImporte(precio * cantidad))))
            {
                cmd.Transaction = tx;
                cmd.ExecuteNonQuery();
            }
            if (tipo == Devuelto)
            {
                if (!MoverExistencia(con, tx, sku, cantidad, +1)) sinExistencia.Add(nombre);
            }
            else if (!MoverExistencia(con, tx, sku, cantidad, -1))
                throw new InvalidOperationException($"El producto «{nombre}» ya no está en el inventario.");
        }
        tx.Commit();
        return (folio, sinExistencia);
    }
}
