using System.Globalization;
using System.Text;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;

namespace ZalraFen;

/// <summary>
/// Respaldo automático en un pendrive identificado por un archivo de identidad
/// (marcador). No guarda en la memoria interna: si no hay ningún pendrive con
/// nuestro marcador, no se hace nada. El respaldo no puede ser la causa de que
/// una venta se pierda.
/// </summary>
internal static class Respaldo
{
    /// <summary>
    /// Every folder name below is relative to the root of a drive, so the same layout is found
    /// whatever letter the stick gets.
    /// </summary>
    public const string CarpetaRespaldo = "PuntoVentaRespaldo";
    public const string ArchivoMarcador = "respaldo.id";
    public const string ArchivoInstrucciones = "COMO_RESTAURAR.txt";
    public const string NombreActual = "Datos_actual.db";
    private const string Prefijo = "Datos_";
    private const string NombreCarpetaImagenes = "imagenes";
    private static readonly string[] ExtensionesImagen = [".png", ".jpg", ".jpeg", ".gif"];

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Serializes the background backup and the backup on close, so two copies never write the same
    /// files on the stick at once.
    /// </summary>
    private static readonly object Candado = new();
    private static readonly List<(Control control, Action funcion)> Observadores = [];
    /// <summary>
    /// 0 means idle and 1 means a background backup is running. It is only changed through
    /// Interlocked, so two quick requests cannot both start one.
    /// </summary>
    private static int _enCurso;

    /// <summary>Carpeta del respaldo usada por última vez (para mostrarla en configuración).</summary>
    public static string? Carpeta;
    /// <summary>Hora del último respaldo hecho en esta sesión.</summary>
    public static DateTime? UltimoOk;
    /// <summary>Último error, o null si el último respaldo salió bien.</summary>
    public static string? UltimoError;
    public static bool Restaurado;

    /// <summary>
    /// Registra una ventana a la que se avisa cuando termina un respaldo.
    /// El respaldo corre en segundo plano, y en WinForms tocar un control desde
    /// otro hilo lanza InvalidOperationException.
    /// </summary>
    public static void RegistrarObservador(Control control, Action funcion)
    {
        lock (Observadores) Observadores.Add((control, funcion));
        // Una ventana cerrada ya no recibe avisos: sale de la lista.
        control.Disposed += (_, _) => { lock (Observadores) Observadores.RemoveAll(o => o.control == control); };
    }

    public static void AvisarObservadores()
    {
        // Iterates over a snapshot copy, so the list is not read directly while notifications are
        // being queued. The copy is taken under the lock, since windows register on the UI thread.
        List<(Control control, Action funcion)> copia;
        lock (Observadores) copia = Observadores.ToList();
        foreach (var (control, funcion) in copia)
        {
            EnVentana(control, funcion);
        }
    }

    private static void EnVentana(Control control, Action funcion)
    {
        try
        {
            // BeginInvoke needs a live window handle. Without this check a closed or not yet shown
            // window would throw instead of being skipped.
            if (!control.IsDisposed && control.IsHandleCreated)
            {
                // BeginInvoke queues the action on the window's UI thread and returns at once, so
                // the backup thread never waits on the UI.
                control.BeginInvoke(funcion);
            }
        }
        catch (InvalidOperationException)
        {
            // La ventana se cerró mientras terminaba el respaldo: no hay a quién avisar.
        }
    }

    /// <summary>El respaldo automático está prendido en la configuración?</summary>
    public static bool Activo(Dictionary<string, string?> config)
    {
        var valor = config.GetValueOrDefault("respaldo_activo");
        // A missing or empty value counts as "0". Only the exact text "1" turns the backup on.
        return (valor is { Length: > 0 } ? valor : "0") == "1";
    }


    private static SqliteConnection Conexion(string ruta)
    {
        // With pooling off, disposing the connection releases the file. The temporary copy can
        // then be moved or deleted right after the using block.
        return new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = ruta, Pooling = false, ForeignKeys = false,
        }.ToString());
    }

    private static List<string> UnidadesDelSistema()
    {
        try { return DriveInfo.GetDrives().Select(d => d.Name).ToList(); }
        catch (IOException) { return []; }
    }

    private static string GenerarId()
    {
        const string letras = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        // The result is "POS" plus 10 characters drawn from 36 letters and digits, 13 characters
        // in all.
        return "POS" + new string(Enumerable.Range(0, 10).Select(_ => letras[Random.Shared.Next(letras.Length)]).ToArray());
    }

    private static string? LeerMarcador(string carpeta)
    {
        var archivo = Path.Combine(carpeta, ArchivoMarcador);
        // Trim lets a marker edited by hand, with a trailing newline, still match the stored id.
        // An unreadable marker counts as having none.
        try { return File.Exists(archivo) ? File.ReadAllText(archivo, Encoding.UTF8).Trim() : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Busca el pendrive de respaldo en cualquier unidad. No usa letras fijas a
    /// propósito: el pendrive puede llegar como E:\ o F:\, depende de la PC.
    /// </summary>
    public static string? BuscarPendrive(Dictionary<string, string?>? config = null)
    {
        config ??= BaseDatos.CargarConfiguracion();
        // A null or blank id means no stick has been linked, so no drive is scanned.
        var id = (config.GetValueOrDefault("respaldo_id") ?? "").Trim();
        if (id.Length == 0)
        {
            return null; // sin pendrive vinculado: no hay nada que buscar
        }

        foreach (var unidad in UnidadesDelSistema())
        {
            var carpeta = Path.Combine(unidad, CarpetaRespaldo);
            // A stick is ours only if its marker text equals the stored id exactly. A stick linked
            // on another PC has a different id and is ignored here.
            if (LeerMarcador(carpeta) == id)
            {
                return carpeta; // la carpeta donde está identifica al pendrive
            }
        }
        return null;
    }

    /// <summary>Para la restauración: encuentra pendrives de respaldo en cualquier PC, sin filtrar por dueño.</summary>
    public static List<string> BuscarRespaldosEnUnidades()
    {
        var encontradas = new List<string>();
        foreach (var unidad in UnidadesDelSistema())
        {
            var carpeta = Path.Combine(unidad, CarpetaRespaldo);
            try
            {
                // Any marker counts here, whatever its id, so a stick from another machine can be
                // offered for restore.
                if (File.Exists(Path.Combine(carpeta, ArchivoMarcador)))
                {
                    encontradas.Add(carpeta);
                }
            }
            catch (IOException)
            {
                // esa unidad no se pudo leer: se omite
            }
        }
        return encontradas;
    }

    private static void EscribirInstrucciones(string carpeta)
    {
        try
        {
            // The text uses \n internally and is written with CRLF line endings for Windows
            // editors.
            var texto = TextoInstrucciones.Replace("\n", "\r\n");
            File.WriteAllText(Path.Combine(carpeta, ArchivoInstrucciones),
                texto, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)); // BOM: el Bloc de notas lo abre bien
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // las instrucciones son un extra: si el pendrive no deja escribir, no pasa nada
        }
    }

    /// <summary>Crea la carpeta del respaldo en el pendrive elegido y le estampa su identidad.</summary>
    public static (bool ok, string mensaje) VincularPendrive(string rutaElegida)
    {
        try
        {
            // Only the drive root of the chosen path is kept. For example, "F:\algo\otra" gives
            // "F:\", so the backup folder always sits at the top of the stick.
            var raiz = Path.GetPathRoot(Path.GetFullPath(rutaElegida)) ?? "";
            if (raiz.Length == 0)
            {
                return (false, "No se pudo identificar la unidad elegida.");
            }

            var carpeta = Path.Combine(raiz, CarpetaRespaldo);
            Directory.CreateDirectory(carpeta);

            // An existing marker is reused, so linking the same stick again, or a stick from
            // another PC, keeps its id and its copies. A new id is written only when there is
            // none.
            var id = LeerMarcador(carpeta) ?? "";
            if (id.Length == 0)
            {
                id = GenerarId();
                File.WriteAllText(Path.Combine(carpeta, ArchivoMarcador), id);
            }
            EscribirInstrucciones(carpeta);

            // Activation, id and folder are saved together, so the stick is found again on the
            // next start.
            BaseDatos.GuardarConfiguracion(new Dictionary<string, string?>
            {
                ["respaldo_activo"] = "1",
                ["respaldo_id"] = id,
                ["respaldo_ruta"] = carpeta,
            });
            Carpeta = carpeta;
            return (true, carpeta);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return (false, ex.Message);
        }
    }

    // ----- La base y sus respaldos diarios -----

    /// <summary>
    /// Cuantos productos y cuantas ventas tiene esa base, para mostrarlo en la
    /// lista de copias. Null si el archivo no se puede leer.
    /// </summary>
    public static (int productos, int ventas)? ResumenBase(string ruta)
    {
        if (!File.Exists(ruta))
        {
            return null;
        }
        try
        {
            using var con = Conexion(ruta);
            con.Open();

            int Contar(string tabla)
            {
                using var cmd = con.CreateCommand();
                // Table names come only from the fixed literals below, never from input.
                cmd.CommandText = "SELECT COUNT(*) FROM " + tabla;
                return Convert.ToInt32(cmd.ExecuteScalar(), Inv);
            }

            // A file without these tables raises SqliteException and gives null.
            return (Contar("inventory"), Contar("ventas_encabezado"));
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    // ----- Las imágenes de publicidad -----

    private static List<string> ListarImagenes(string carpeta)
    {
        try
        {
            // The extension test is case-insensitive, so "FOTO.JPG" counts. Ordinal ordering keeps
            // the list the same on any culture.
            return Directory.GetFiles(carpeta)
                .Select(Path.GetFileName)
                .OfType<string>()
                .Where(n => ExtensionesImagen.Any(x => n.ToLowerInvariant().EndsWith(x, StringComparison.Ordinal)))
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>Fecha de modificación del archivo, en segundos Unix.</summary>
    private static long SegundosDeModificacion(string ruta)
    {
        // Whole seconds only. Two times that differ by less than a second compare equal.
        return new DateTimeOffset(File.GetLastWriteTimeUtc(ruta)).ToUnixTimeSeconds();
    }

    /// <summary>Copia las imágenes de la tienda a la subcarpeta del respaldo, sin tocar el resto del pendrive.</summary>
    private static void RespaldarImagenes(string carpeta)
    {
        var destino = Path.Combine(carpeta, NombreCarpetaImagenes);
        var locales = ListarImagenes(BaseDatos.CarpetaImagenes);
        var respaldadas = ListarImagenes(destino);

        // Sin imágenes locales pero con copias guardadas: no se vacía la copia buena.
        if (locales.Count == 0 && respaldadas.Count > 0)
        {
            return;
        }

        // If the folder cannot be created, images are skipped and the database copy still counts
        // as done.
        try { Directory.CreateDirectory(destino); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }

        foreach (var nombre in locales)
        {
            var origen = Path.Combine(BaseDatos.CarpetaImagenes, nombre);
            var dst = Path.Combine(destino, nombre);
            try
            {
                // El nombre no dice si la foto cambió: se comparan el tamaño y la
                // fecha de modificación.
                if (File.Exists(dst)
                    && new FileInfo(dst).Length == new FileInfo(origen).Length
                    && SegundosDeModificacion(dst) == SegundosDeModificacion(origen))
                {
                    continue;
                }
                File.Copy(origen, dst, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Una imagen que no se copie no debe tirar todo el respaldo.
            }
        }

        // Las que ya no están en la tienda se quitan del respaldo.
        foreach (var nombre in respaldadas.Where(n => !locales.Contains(n)))
        {
            try { File.Delete(Path.Combine(destino, nombre)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Copia las imágenes del respaldo a la tienda. Devuelve cuántas se restauraron.</summary>
    private static int RestaurarImagenes(string carpetaOrigen)
    {
        var origen = Path.Combine(carpetaOrigen, NombreCarpetaImagenes);
        var nombres = ListarImagenes(origen);
        if (nombres.Count == 0)
        {
            return 0;
        }
        try { Directory.CreateDirectory(BaseDatos.CarpetaImagenes); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }

        var restauradas = 0;
        foreach (var nombre in nombres)
        {
            try
            {
                // Overwrites same-named local images with the stick's version.
                File.Copy(Path.Combine(origen, nombre), Path.Combine(BaseDatos.CarpetaImagenes, nombre), overwrite: true);
                restauradas++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return restauradas;
    }

    /// <summary>Copia la base a la carpeta del pendrive con SQLite (sin cerrar la app ni tocar el WAL).</summary>
    public static (bool ok, string error) RespaldarBase(string carpeta)
    {
        // The backup goes to a temporary file first. Datos_actual.db is replaced only after a
        // complete copy exists, so a pulled stick never leaves a half-written current copy.
        var tmp = Path.Combine(carpeta, NombreActual + ".tmp");
        var actual = Path.Combine(carpeta, NombreActual);
        try
        {
            Directory.CreateDirectory(carpeta);

            // Una base local sin productos no debe pisar un respaldo que sí tiene información.
            var local = ResumenBase(BaseDatos.ArchivoBase);
            var pendrive = ResumenBase(actual);
            if (local?.productos == 0 && pendrive is { productos: > 0 })
            {
                return (false,
                    "La base de esta computadora no tiene productos y el pendrive sí tiene información guardada.\n\n" +
                    "No se respaldó, para no borrar la copia buena. Si perdiste tus datos, usa «Restaurar respaldo».");
            }

            // A leftover temporary file from an interrupted run is removed, so the backup starts
            // from an empty file.
            if (File.Exists(tmp))
            {
                File.Delete(tmp);
            }
            using (var origen = Conexion(BaseDatos.ArchivoBase))
            using (var destino = Conexion(tmp))
            {
                origen.Open();
                destino.Open();
                // SQLite's online backup API copies a consistent snapshot while the app keeps its
                // own connection open.
                origen.BackupDatabase(destino);
            }
            // overwrite: true replaces the previous current copy in one step.
            File.Move(tmp, actual, overwrite: true);
            // Rotation runs after the move, so today's daily file is taken from the copy just
            // made.
            RotarRespaldosDiarios(carpeta, actual);
            // Las imágenes son un extra: si alguna falta, la copia de la base ya quedó hecha.
            try { RespaldarImagenes(carpeta); } catch (Exception) { }
            return (true, "");
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            return (false, ex.Message);
        }
        finally
        {
            // Runs whether the copy worked or failed, so no temporary file is left on the stick.
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch (Exception) { }
        }
    }

    /// <summary>Guarda una copia diaria de la base y borra las más viejas según la retención.</summary>
    private static void RotarRespaldosDiarios(string carpeta, string actual)
    {
        // Uses the local date, so there is at most one daily file per calendar day. The first
        // backup of the day is the one kept.
        var hoy = Path.Combine(carpeta, Prefijo + DateTime.Now.ToString("yyyy-MM-dd", Inv) + ".db");
        try
        {
            if (!File.Exists(hoy)) // si ya hay una copia de hoy, no se repite en cada cambio
            {
                File.Copy(actual, hoy);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }

        try
        {
            var config = BaseDatos.CargarConfiguracion();
            var texto = (config.GetValueOrDefault("respaldo_dias") ?? "").Trim();
            int dias;
            if (texto.Length == 0)
            {
                dias = 30;
            }
            else
            {
                // A blank or unparseable value gives 30 days. Values below 1 become 1, so today's
                // copy is never rotated away.
                dias = int.TryParse(texto, NumberStyles.AllowLeadingSign, Inv, out var d) ? Math.Max(1, d) : 30;
            }

            var copias = Directory.GetFiles(carpeta)
                .Select(Path.GetFileName)
                .OfType<string>()
                .Where(x => x.StartsWith(Prefijo, StringComparison.Ordinal)
                            && x.EndsWith(".db", StringComparison.Ordinal)
                            && x != NombreActual)
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToList();
            // Deletes the oldest files beyond the limit. For example, with 32 daily files and 30
            // days kept, the first 2 are deleted. With fewer files than the limit, none are
            // deleted.
            foreach (var sobra in copias.Take(Math.Max(0, copias.Count - dias)))
            {
                try { File.Delete(Path.Combine(carpeta, sobra)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Quitar copias viejas del pendrive no es crítico.
        }
    }

    /// <summary>
    /// Hace el respaldo en segundo plano si está activo y el pendrive está
    /// conectado. Devuelve true si lo empezó. Nunca lanza y nunca deja colgada
    /// la ventana.
    /// </summary>
    public static bool Solicitar(Control? ventana = null, Action<bool, string>? alTerminar = null, bool forzar = false)
    {
        var config = BaseDatos.CargarConfiguracion();
        if (!forzar && !Activo(config))
        {
            return false;
        }
        // This check runs even when forzar is true. Without a linked stick nothing is started.
        if ((config.GetValueOrDefault("respaldo_id") ?? "").Trim().Length == 0)
        {
            return false; // respaldo manual todavía no elegido: no adivinar una carpeta
        }
        // Exchange sets the flag and returns the old value in one step. A 1 means another backup
        // already holds it.
        if (Interlocked.Exchange(ref _enCurso, 1) == 1)
        {
            return false; // ya hay uno corriendo
        }

        _ = Task.Run(() =>
        {
            var exito = false;
            var error = "";
            try
            {
                string? carpeta;
                // The lock also covers the stick search, so a backup on close cannot run in
                // between.
                lock (Candado)
                {
                    // Uses the configuration read when the request was made, not a fresh one.
                    carpeta = BuscarPendrive(config);
                    if (carpeta == null)
                    {
                        error = "No se encontró el pendrive de respaldo."; // no se guarda en la memoria interna del equipo
                    }
                    else
                    {
                        (exito, error) = RespaldarBase(carpeta);
                    }
                }
                // Set even when the stick was not found, which makes it null in that case.
                Carpeta = carpeta;
                if (exito)
                {
                    UltimoOk = DateTime.Now;
                    UltimoError = null;
                }
                else
                {
                    UltimoError = error;
                }
            }
            finally
            {
                // The flag is cleared in finally, even if the backup throws, and before anyone is
                // notified. A window reacting to the notice can then start a new backup.
                Interlocked.Exchange(ref _enCurso, 0);
            }

            AvisarObservadores();
            // The result is delivered only when both a window and a callback were given. It runs
            // on that window's thread.
            if (alTerminar != null && ventana != null)
            {
                EnVentana(ventana, () => alTerminar(exito, error));
            }
        });
        return true;
    }

    /// <summary>
    /// Respaldo al cerrar el programa, en el mismo hilo, si está activo y el
    /// pendrive está conectado. Si algo falla no se pide nada. NUNCA lanza.
    /// </summary>
    public static void RespaldarAlCerrar()
    {
        try
        {
            var config = BaseDatos.CargarConfiguracion();
            if (!Activo(config))
            {
                return;
            }
            var carpeta = BuscarPendrive(config);
            if (carpeta == null)
            {
                return;
            }
            lock (Candado)
            {
                RespaldarBase(carpeta);
            }
        }
        catch (Exception)
        {
            // Cerrar no debe fallar por el respaldo.
        }
    }

    // ----- Restaurar (el programa arranca igual aunque el pendrive falte) -----


    /// <summary>Lista las copias que hay en la carpeta, con resumen de productos y ventas; la más reciente primero.</summary>
    public static List<CopiaRespaldo> ListarRespaldos(string carpeta)
    {
        var encontradas = new List<CopiaRespaldo>();
        try
        {
            foreach (var ruta in Directory.GetFiles(carpeta))
            {
                var nombre = Path.GetFileName(ruta);
                if (!(nombre.StartsWith(Prefijo, StringComparison.Ordinal) && nombre.EndsWith(".db", StringComparison.Ordinal)))
                {
                    continue;
                }
                FileInfo info;
                try
                {
                    info = new FileInfo(ruta);
                    // Reading Length touches the file, so an unreadable one is skipped before it
                    // is listed.
                    _ = info.Length;
                }
                catch (IOException)
                {
                    continue; // un archivo que no se deja leer se salta
                }
                // The summary is null for a copy that cannot be opened. It still appears in the
                // list.
                encontradas.Add(new CopiaRespaldo(nombre, ruta, info.LastWriteTime, info.Length, ResumenBase(ruta)));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
        // Sorted by file modification time, newest first. The first element is therefore the most
        // recent copy.
        return encontradas.OrderByDescending(c => c.Fecha).ToList();
    }

    private static (bool ok, string mensaje) VerificarBase(string ruta)
    {
        try
        {
            using var con = Conexion(ruta);
            con.Open();

            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = "PRAGMA integrity_check";
                // integrity_check returns a single row "ok" when the file is sound. Anything else
                // means damage.
                if (!string.Equals(Convert.ToString(cmd.ExecuteScalar(), Inv), "ok", StringComparison.OrdinalIgnoreCase))
                {
                    return (false, "El archivo de respaldo está dañado.");
                }
            }

            var tablas = new HashSet<string>();
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    tablas.Add(reader.GetString(0));
                }
            }
            // Both tables must exist. Any other SQLite file is rejected even if it is intact.
            if (!(tablas.Contains("inventory") && tablas.Contains("ventas_encabezado")))
            {
                return (false, "El archivo no parece una base del punto de venta.");
            }
            return (true, "");
        }
        catch (SqliteException ex)
        {
            return (false, "No se pudo leer el respaldo: " + ex.Message);
        }
    }

    /// <summary>
    /// Pone en lugar de la base actual la copia elegida: primero revisa que sea una base sana de
    /// este programa, guarda aparte la base en uso y después trae también las imágenes guardadas
    /// junto a la copia. Devuelve si se pudo y, si no, el motivo; si sí, dónde quedó la base
    /// anterior (vacío si no había).
    /// </summary>
    public static (bool exito, string respaldoPrevio) RestaurarRespaldo(string ruta)
    {
        var (ok, mensaje) = VerificarBase(ruta);
        if (!ok)
        {
            return (false, mensaje);
        }
        try
        {
            var previo = "";
            if (File.Exists(BaseDatos.ArchivoBase))
            {
                previo = Path.Combine(BaseDatos.DirectorioApp,
                    "Datos_antes_de_restaurar_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss", Inv) + ".db");
                using var actual = Conexion(BaseDatos.ArchivoBase);
                using var aparte = Conexion(previo);
                actual.Open();
                aparte.Open();
                actual.BackupDatabase(aparte);
            }
            // Con la API de respaldo de SQLite la copia reemplaza el contenido de Datos.db aunque
            // el programa tenga conexiones abiertas.
            using (var copia = Conexion(ruta))
            using (var destino = Conexion(BaseDatos.ArchivoBase))
            {
                copia.Open();
                destino.Open();
                copia.BackupDatabase(destino);
            }
            RestaurarImagenes(Path.GetDirectoryName(Path.GetFullPath(ruta)) ?? "");
            return (true, previo);
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Al arrancar: si la base local no tiene productos y un pendrive tiene un
    /// respaldo con productos, ofrece recuperarlo. Si no, con el respaldo activo
    /// lo hace en el pendrive o avisa que el pendrive no está conectado.
    /// </summary>
    public static void RevisarAlArrancar(VentanaCarrito padre)
    {
        var config = BaseDatos.CargarConfiguracion();

        var locales = ResumenBase(BaseDatos.ArchivoBase);
        // Restore is offered only when the local base is readable and empty. A missing or
        // unreadable base gives null and skips this.
        if (locales is { productos: 0 })
        {
            foreach (var carpeta in BuscarRespaldosEnUnidades())
            {
                // Only copies with at least one product count. Element 0 is the newest of those.
                var copias = ListarRespaldos(carpeta).Where(c => c.Resumen is { productos: > 0 }).ToList();
                if (copias.Count == 0)
                {
                    continue;
                }
                var copia = copias[0];
                if (Confirmacion.Pregunta(padre,
                    "Este equipo no tiene información cargada.\n\n" +
                    "El pendrive conectado sí tiene un respaldo:\n\n" +
                    copia.Fecha.ToString("dd/MM/yyyy", Inv) + "  a las  " + copia.Fecha.ToString("HH:mm", Inv) + "\n" +
                    $"{copia.Resumen!.Value.productos} productos  ·  {copia.Resumen.Value.ventas} ventas\n\n" +
                    "¿Quieres recuperarlo ahora?", "Se encontró un respaldo"))
                {
                    // This only opens the backup settings page. The restore itself happens there.
                    padre.AbrirConfiguracion("respaldo");
                }
                // Stops after the first stick with usable copies, whether or not the user
                // accepted. No automatic backup runs in this start.
                return;
            }
        }

        if (!Activo(config))
        {
            return; // respaldo apagado: nada que revisar
        }
        // Checked here so a missing stick is reported once at start, instead of through a
        // background error.
        if (BuscarPendrive(config) != null)
        {
            Solicitar(ventana: padre, forzar: false);
        }
        else
        {
            // Recorded and sent to observers, so the settings page shows the missing stick as the
            // last error.
            UltimoError = "No se encontró el pendrive de respaldo.";
            AvisarObservadores();
            Aviso.Advertencia(padre,
                "No se encontró el pendrive de respaldo.\n\n" +
                "El programa va a funcionar normal y tus ventas se guardan igual, pero NO se está haciendo " +
                "copia de seguridad.\n\n" +
                "Conecta el pendrive de siempre.", "Respaldo");
        }
    }

    // Las instrucciones para otra PC. El texto vive en el código porque vuelve
    // a escribirse cada vez que se vincula el pendrive.
    private const string TextoInstrucciones =
        "COMO RESTAURAR TU PUNTO DE VENTA\n" +
        "================================\n" +
        "\n" +
        "Este pendrive guarda copias automaticas de la base de datos del punto\n" +
        "de venta: productos, ventas, cortes de caja y los datos del negocio.\n" +
        "Tambien guarda las imagenes publicitarias.\n" +
        "\n" +
        "QUE ARCHIVO USAR\n" +
        "----------------\n" +
        "  Datos_actual.db       La copia mas reciente. Usa esta.\n" +
        "  Datos_AAAA-MM-DD.db   Una copia por dia, por si necesitas regresar\n" +
        "                        a como estaba en un dia anterior.\n" +
        "  carpeta imagenes\\     Los anuncios que se ven en pantalla.\n" +
        "\n" +
        "PASOS EN LA PC NUEVA\n" +
        "--------------------\n" +
        "  1. Instala el punto de venta como siempre.\n" +
        "  2. Abrelo una vez y cierralo, para que cree sus carpetas.\n" +
        "  3. Copia de este pendrive el archivo Datos_actual.db a la carpeta\n" +
        "     donde quedo instalado el programa.\n" +
        "  4. Renombra esa copia como:  Datos.db\n" +
        "     (reemplaza el archivo que ya estuviera ahi)\n" +
        "  5. Abre el programa. Tus productos y ventas deben aparecer.\n" +
        "\n" +
        "  Tambien puedes hacerlo desde el programa, en:\n" +
        "  Configuracion (F12) -> Respaldo -> Restaurar respaldo\n" +
        "\n" +
        "IMPORTANTE: LA LICENCIA ES APARTE\n" +
        "---------------------------------\n" +
        "La activacion del programa esta ligada a cada equipo. En una PC nueva\n" +
        "el programa te va a pedir una CLAVE DE ACTIVACION DISTINTA, aunque\n" +
        "ya hayas restaurado la base de datos.\n" +
        "\n" +
        "Al abrirlo te va a mostrar un ID de equipo. Enviale ese ID a tu\n" +
        "proveedor para que te genere la clave nueva.\n" +
        "\n" +
        "Restaurar la base de datos NO restaura la licencia. Son dos cosas\n" +
        "distintas y las dos hacen falta.\n";
}
