using Microsoft.Data.Sqlite;

namespace ZalraFen;

static class BaseDatos
{
    // Rutas relativas al directorio de la aplicación.
    public static readonly string DirectorioApp = AppContext.BaseDirectory;
    public static readonly string ArchivoBase = Path.Combine(DirectorioApp, "Datos.db");
    public static readonly string CarpetaImagenes = Path.Combine(DirectorioApp, "imagenes");

    // Umbral por defecto de "stock bajo" (existencia menor o igual a este número
    // cuenta como bajo). Puede cambiarse en Configuración y guardarse en la tabla
    // configuracion (clave "stock_bajo_umbral").
    public const int StockBajoUmbral = 5;

    // Límites seguros para el umbral de stock bajo.
    public const int UmbralStockMinimo = 1;
    public const int UmbralStockMaximo = 999;

    // Valores de la clave "modo_venta" de la tabla configuracion.
    public const string ModoMostrador = "MOSTRADOR";
    public const string ModoAbarrotes = "ABARROTES";
    public const string CodigoEliminarDefault = "0000";
    public const string NombreDelPrograma = "ZalraFen";

    /// <summary>
    /// Every caller gets its own connection and must dispose it. Foreign keys stay off, so sales
    /// rows may reference SKUs that are no longer in inventory.
    /// </summary>
    public static SqliteConnection Abrir()
    {
        var con = new SqliteConnection($"Data Source={ArchivoBase};Foreign Keys=False");
        con.Open();
        return con;
    }

    static void Ejecutar(SqliteConnection con, string sql)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The table name is interpolated rather than bound, so it must be a fixed internal name, never
    /// user text.
    /// </summary>
    static List<string> Columnas(SqliteConnection con, string tabla)
    {
        var lista = new List<string>();
        using var cmd = con.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({tabla})"; // la columna 1 es "name"
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) lista.Add(rd.GetString(1));
        return lista;
    }

    // Crea la base de datos y las tablas si no existen. Devuelve null si todo va
    // bien, o el mensaje de error si falla.
    public static string? Preparar()
    {
        // Each step is idempotent (IF NOT EXISTS, or a column check before ALTER), so this can run
        // on every start against old or new files.
        try
        {
            using var con = Abrir();

            Ejecutar(con, @"
                CREATE TABLE IF NOT EXISTS inventory (
                    id TEXT PRIMARY KEY,
                    nombre TEXT NOT NULL,
                    descripcion TEXT,
                    precio REAL DEFAULT 0.0,
                    existencia INTEGER DEFAULT 0
                )");

            Ejecutar(con, @"
                CREATE TABLE IF NOT EXISTS sales (
                    sale_id INTEGER PRIMARY KEY AUTOINCREMENT,
                    sku TEXT NOT NULL,
                    nombre TEXT NOT NULL,
                    descripcion TEXT,
                    precio_venta REAL DEFAULT 0.0,
                    cantidad_vendida INTEGER DEFAULT 0,
                    fecha_hora_venta TEXT,
                    FOREIGN KEY (sku) REFERENCES inventory(id)
                )");

            // Encabezado de cada venta: similar a una cabecera de factura. Los renglones
            // detallados de la misma venta se enlazan por venta_id.
            Ejecutar(con, @"
                CREATE TABLE IF NOT EXISTS ventas_encabezado (
                    venta_id INTEGER PRIMARY KEY AUTOINCREMENT,
                    fecha_hora TEXT,
                    total REAL DEFAULT 0.0,
                    efectivo TEXT,
                    cambio TEXT
                )");

            // Compatibilidad: si las filas de la misma venta aún no están enlazadas por
            // venta_id, se añade la columna. Los datos existentes no se pierden.
            if (!Columnas(con, "sales").Contains("venta_id"))
                Ejecutar(con, "ALTER TABLE sales ADD COLUMN venta_id INTEGER");

            // Compatibilidad: folio legible y descuento aplicado a la venta completa.
            var ventasCols = Columnas(con, "ventas_encabezado");
            // The column check must come before ALTER: SQLite has no ADD COLUMN IF NOT EXISTS, and
            // a repeated ALTER fails with a duplicate-column error.
            if (!ventasCols.Contains("id_venta"))
                Ejecutar(con, "ALTER TABLE ventas_encabezado ADD COLUMN id_venta TEXT");
            if (!ventasCols.Contains("descuento"))
                Ejecutar(con, "ALTER TABLE ventas_encabezado ADD COLUMN descuento REAL DEFAULT 0");

            // Índice único sobre id_venta que IGNORA los valores NULL, para que nunca
            // puedan repetirse dos folios.
            Ejecutar(con, @"CREATE UNIQUE INDEX IF NOT EXISTS idx_ventas_id_venta
                            ON ventas_encabezado(id_venta)
                            WHERE id_venta IS NOT NULL");

            // Compatibilidad: columna de costo en la tabla inventory. Las bases antiguas
            // se actualizan con ALTER TABLE y el costo empieza en 0.0 para todos los
            // productos existentes.
            var inventoryCols = Columnas(con, "inventory");
            // The column list is read once and reused for both inventory checks; that is valid
            // only while neither check adds a column the other one looks for.
            if (!inventoryCols.Contains("costo"))
                Ejecutar(con, "ALTER TABLE inventory ADD COLUMN costo REAL DEFAULT 0.0");

            // Compatibilidad: unidad de venta del inventario. Los productos existentes
            // quedan como PZA.
            if (!inventoryCols.Contains("unidad"))
            {
                // The DEFAULT fills existing rows on ADD COLUMN; the UPDATE also covers rows that
                // are null or blank.
                Ejecutar(con, "ALTER TABLE inventory ADD COLUMN unidad TEXT DEFAULT 'PZA'");
                Ejecutar(con, "UPDATE inventory SET unidad = 'PZA' WHERE unidad IS NULL OR TRIM(unidad) = ''");
            }

            // Fondo inicial y efectivo contado al cerrar el día, uno por fecha.
            Ejecutar(con, @"
                CREATE TABLE IF NOT EXISTS fondo_caja (
                    fecha TEXT PRIMARY KEY,
                    fondo_inicial REAL DEFAULT 0.0,
                    efectivo_contado_mxn REAL,
                    efectivo_contado_usd REAL,
                    notas TEXT
                )");

            // Índices para que las consultas por venta y por fecha sean rápidas.
            Ejecutar(con, "CREATE INDEX IF NOT EXISTS idx_sales_venta_id ON sales(venta_id)");
            // Runs after the venta_id column is guaranteed, so the index above it never refers to
            // a missing column.
            Ejecutar(con, "CREATE INDEX IF NOT EXISTS idx_ventas_fecha_hora ON ventas_encabezado(fecha_hora)");

            // Compatibilidad: columna de notas en la tabla fondo_caja.
            if (!Columnas(con, "fondo_caja").Contains("notas"))
                Ejecutar(con, "ALTER TABLE fondo_caja ADD COLUMN notas TEXT");

            // Configuración general del negocio (clave/valor).
            Ejecutar(con, @"
                CREATE TABLE IF NOT EXISTS configuracion (
                    clave TEXT PRIMARY KEY,
                    valor TEXT
                )");

            Ejecutar(con, @"
                CREATE TABLE IF NOT EXISTS pedidos_surtir (
                    sku TEXT PRIMARY KEY,
                    cantidad INTEGER DEFAULT 0,
                    fecha_actualizacion TEXT
                )");

            // Devoluciones. No modifica sales ni ventas_encabezado.
            Ejecutar(con, @"
                CREATE TABLE IF NOT EXISTS devoluciones (
                    devolucion_id INTEGER PRIMARY KEY AUTOINCREMENT,
                    folio TEXT,
                    venta_id INTEGER,
                    folio_venta TEXT,
                    fecha_hora TEXT,
                    tipo TEXT,
                    sku TEXT,
                    nombre TEXT,
                    precio REAL DEFAULT 0.0,
                    cantidad INTEGER DEFAULT 0,
                    importe REAL DEFAULT 0.0
                )");
            Ejecutar(con, "CREATE INDEX IF NOT EXISTS idx_devoluciones_venta ON devoluciones(venta_id)");
            Ejecutar(con, "CREATE INDEX IF NOT EXISTS idx_devoluciones_fecha ON devoluciones(fecha_hora)");
            // Null means success; any failure stops the remaining steps, and earlier statements
            // stay applied because there is no transaction.
            return null;
        }
        catch (Exception ex)
        {
            // Only the raw message is returned; callers decide how to show it.
            return ex.Message;
        }
    }

    // Convierte un fallo de la base de datos en un mensaje útil para el operador,
    // en vez del texto crudo de SQLite. Usa los patrones en inglés con los que
    // Microsoft.Data.Sqlite reporta cada causa; si no reconoce el fallo, devuelve
    // un aviso genérico y conserva el detalle original.
    public static string AvisoDeBase(Exception error, bool guardando = false)
    {
        // Matching is done on the lowercased text, so "Database is Locked" and "database is
        // locked" are treated alike.
        var mensajeOriginal = error.Message.Trim();
        var detalle = mensajeOriginal.ToLowerInvariant();

        string aviso;
        // The order matters: a message that matches several patterns gets the first aviso.
        // Storage-level causes are checked before the generic save or read text.
        if (detalle.Contains("no such table") || detalle.Contains("no such column"))
        {
            aviso =
                "La base de datos del negocio está incompleta o dañada: le falta una de sus tablas.\n\n" +
                "Revisa que el archivo Datos.db siga junto al programa. Si no aparece o quedó vacío, restaura el último respaldo.";
        }
        else if (detalle.Contains("unable to open database") || detalle.Contains("disk i/o"))
        {
            aviso =
                "No se pudo abrir la base de datos del negocio (Datos.db).\n\n" +
                "Revisa que el archivo siga junto al programa y que el disco o la memoria donde está no se haya desconectado.";
        }
        else if (detalle.Contains("locked") || detalle.Contains("busy"))
        {
            aviso = "La base de datos está ocupada por otra copia del programa.\n\nCierra las demás ventanas de ZalraFen y vuelve a intentarlo.";
        }
        else if (detalle.Contains("readonly"))
        {
            aviso = "La base de datos está protegida contra escritura, así que no se pudo guardar.\n\nRevisa los permisos de la carpeta donde está Datos.db.";
        }
        else if (guardando)
        {
            aviso = "No se pudo guardar en la base de datos del negocio.\n\nVuelve a intentarlo. Si sigue igual, avisa al soporte.";
        }
        else
        {
            aviso = "No se pudo leer la base de datos del negocio.\n\nVuelve a intentarlo. Si sigue igual, avisa al soporte.";
        }

        // The untouched original text is always appended, even when a pattern matched.
        return $"{aviso}\n\nDetalle para el soporte: {mensajeOriginal}";
    }

    // Lee la tabla configuracion y devuelve los pares clave/valor con los valores
    // por defecto aplicados si alguna clave no existe.
    public static Dictionary<string, string> CargarConfiguracion()
    {
        // Defaults are filled first so every key exists even when the table is empty, missing or
        // unreadable; stored rows overwrite them.
        var config = new Dictionary<string, string>
        {
            ["razon_social"] = "",
            ["telefono"] = "",
            ["direccion"] = "",
            ["impresora"] = "",
            ["papel"] = "80",
            ["tipo_cambio"] = "18.50",
            ["texto_deslizante"] = "BIENVENIDO A TU SOFTWARE PUNTO DE VENTA",
            ["respaldo_activo"] = "0",
            ["respaldo_id"] = "",
            ["respaldo_ruta"] = "",
            ["respaldo_dias"] = "30",
            ["stock_bajo_umbral"] = StockBajoUmbral.ToString(),
            ["codigo_eliminar"] = CodigoEliminarDefault,
            ["modo_venta"] = ModoMostrador,
        };

        // Any read error is swallowed and the defaults are returned, so a damaged database still
        // lets settings load.
        try
        {
            using var con = Abrir();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT clave, valor FROM configuracion";
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                config[dr.GetString(0)] = dr.IsDBNull(1) ? "" : (dr.GetValue(1).ToString() ?? "");
        }
        catch (Exception) { }

        // Only the two paper widths 58 and 80 are accepted; anything else falls back to 80.
        if (config["papel"] != "58" && config["papel"] != "80") config["papel"] = "80";
        return config;
    }

    // Guarda el diccionario completo en la tabla configuracion (upsert por clave).
    public static bool GuardarConfiguracion(Dictionary<string, string> config)
    {
        // All keys go in one transaction: either every value is saved or, on error, none is, and
        // false is returned.
        try
        {
            using var con = Abrir();
            using var tx = con.BeginTransaction();
            foreach (var (clave, valor) in config)
            {
                using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO configuracion (clave, valor) VALUES ($c, $v)
                                    ON CONFLICT(clave) DO UPDATE SET valor = excluded.valor";
                cmd.Parameters.AddWithValue("$c", clave);
                cmd.Parameters.AddWithValue("$v", valor);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return true;
        }
        catch (Exception) { return false; }
    }

    // Umbral actual de alerta de stock bajo, guardado en configuracion como
    // "stock_bajo_umbral". Los valores fuera de rango o inválidos regresan al
    // umbral por defecto.
    public static int UmbralStockBajo()
    {
        var config = CargarConfiguracion();
        var valor = (config.GetValueOrDefault("stock_bajo_umbral") ?? "").Trim();
        // The range is inclusive, 1 to 999; "0", "1000" or "abc" all give the default 5.
        if (int.TryParse(valor, out var n) && n >= UmbralStockMinimo && n <= UmbralStockMaximo) return n;
        return StockBajoUmbral;
    }

    // Carga todo el inventario en memoria, ordenado por nombre.
    public static List<Producto> CargarInventario()
    {
        // Unlike the settings reader, errors here are not caught and reach the caller.
        var inv = new List<Producto>();
        using var con = Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT id, nombre, descripcion, precio, existencia, costo, unidad FROM inventory";
        using var dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            var unidad = Unidades.Normalizar(dr.IsDBNull(6) ? null : dr.GetValue(6)?.ToString());
            inv.Add(new Producto
            {
                Id = dr.IsDBNull(0) ? "" : (dr.GetValue(0)?.ToString() ?? ""),
                Nombre = dr.IsDBNull(1) ? "" : (dr.GetValue(1)?.ToString() ?? ""),
                Descripcion = dr.IsDBNull(2) ? "" : (dr.GetValue(2)?.ToString() ?? ""),
                // Lectura tolerante de los valores numéricos: SQLite acepta un texto
                // no numérico en una columna REAL e INTEGER, así que un "Precio" o
                // "Existencia" escrito mal por fuera del programa llegaría aquí como
                // cadena.
                Precio = ANumero(dr.IsDBNull(3) ? null : dr.GetValue(3)),
                Existencia = Unidades.CantidadANumero(dr.IsDBNull(4) ? null : dr.GetValue(4), unidad),
                Costo = ANumero(dr.IsDBNull(5) ? null : dr.GetValue(5)),
                Unidad = unidad
            });
        }
        // Sorting happens in memory on the accent-free key, so "Ébano" sorts as "ebano", among the
        // e's.
        return inv.OrderBy(p => ClaveOrdenAlfabetico(p.Nombre), StringComparer.Ordinal).ToList();
    }

    // Conversión tolerante de valores de base SQLite hacia double finito. Ningún
    // dato corrupto debe reventar la carga del inventario ni las consultas numéricas.
    static double ANumero(object? valor)
    {
        // Null, non-numeric text, NaN and infinities all become 0 rather than throwing.
        if (valor == null) return 0;
        if (!double.TryParse(
                Convert.ToString(valor, System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var numero))
            return 0;
        return double.IsFinite(numero) ? numero : 0;
    }

    // Clave determinista para ordenar por Nombre del producto sin depender de los
    // acentos ni de la cultura del equipo. Descompone acentos, conserva solo los
    // caracteres ASCII y pasa a minúsculas; se compara en orden ordinal.
    public static string ClaveOrdenAlfabetico(string? texto)
    {
        // FormKD splits "é" into "e" plus a combining mark; the mark is above 127 and is dropped.
        // Characters with no ASCII base disappear entirely, so such names may share a key.
        var builder = new System.Text.StringBuilder();
        var normalizado = (texto ?? "").Normalize(System.Text.NormalizationForm.FormKD);
        foreach (var ch in normalizado)
            if (ch < 128) builder.Append(ch);

        return builder.ToString().ToLowerInvariant();
    }
}
