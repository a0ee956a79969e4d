/*
 * Decides at startup whether the program may run, either from a stored key tied to this machine or
 * from a trial period. Keys are an HMAC of a machine identifier, written as 23 symbols from a
 * 31-letter alphabet plus a check symbol that catches typos before the machine comparison. Trial
 * records hold a start time and a last-seen time and are signed with a second secret. They are
 * kept both in a file under the user's data folder and in the current user's registry. Reading
 * merges every valid copy, and each status check that passes the clock test writes both copies
 * again. RequerirLicencia ties these together and chooses between continuing, the trial dialog and
 * the activation dialog.
 */
namespace ZalraFen
{
    using System.Drawing.Drawing2D;
    using System.Drawing.Text;
    using System.Globalization;
    using System.IO.Compression;
    using System.Media;
    using System.Net.NetworkInformation;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json;
    using Microsoft.Data.Sqlite;
    using Microsoft.Win32;

    // Licencia, activación por equipo y periodo de prueba.

    static class Licencia
    {
        /// <summary>
        /// Used in the registry path, the data folder name and as a prefix inside every HMAC and
        /// hash input. Changing it invalidates all existing keys and trial records and moves the
        /// stored files.
        /// </summary>
        public const string NombreApp = "ZalraFen";

        // Alfabeto sin caracteres ambiguos (sin I, L, O, 0, 1).
        public const string AlfabetoClave = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
        /// <summary>
        /// 23 derived symbols plus one check symbol.
        /// </summary>
        public const int LargoClave = 24;
        /// <summary>
        /// Display grouping only: 24 symbols become four groups of six joined by dashes.
        /// </summary>
        public const int TamanoGrupo = 6;
        public const int DiasPrueba = 30;
        /// <summary>
        /// 30 days is 2,592,000 seconds.
        /// </summary>
        const double SegundosPrueba = DiasPrueba * 24 * 3600;
        const string ClaveRegistro = @"Software\" + NombreApp;
        const string ValorRegistro = "pdc";
        /// <summary>
        /// One hour of slack before a clock earlier than the last-seen time counts as moved back.
        /// </summary>
        const double ToleranciaReloj = 3600;

        // Secretos: solo criptografía simétrica. La clave no contiene dato del comprador.
        static readonly byte[] SecretoClave = Encoding.ASCII.GetBytes("SECRETO_CLAVE_AQUI");
        /// <summary>
        /// Signs trial records only, separately from the secret used for keys.
        /// </summary>
        static readonly byte[] SecretoPrueba = Encoding.ASCII.GetBytes("SECRETO_PRUEBA_AQUI");

        static byte[] Hmac(byte[] secreto, string texto)
        {
            return HMACSHA256.HashData(secreto, Encoding.UTF8.GetBytes(texto));
        }

        /// <summary>
        /// Check symbol: the first HMAC byte modulo 31 picks a letter. For example, byte 200 gives
        /// 200 % 31 = 14, which is 'G'.
        /// </summary>
        static char SimboloVerificador(string cuerpo)
        {
            var h = Hmac(SecretoClave, "verificador:" + cuerpo);
            return AlfabetoClave[h[0] % AlfabetoClave.Length];
        }

        public static string ClaveParaEquipo(string idEquipo)
        {
            // Trimming and uppercasing make the key independent of case and surrounding spaces in
            // the identifier.
            idEquipo = idEquipo.Trim().ToUpperInvariant();
            var h = Hmac(SecretoClave, NombreApp + ":" + idEquipo);
            // Reversing the hash and adding a zero byte makes the little-endian, signed BigInteger
            // constructor read it as an unsigned big-endian number.
            var n = new System.Numerics.BigInteger(Enumerable.Reverse(h).Append((byte)0).ToArray());
            var sb = new StringBuilder();
            // Takes 23 base-31 digits, least significant first, which use only about 114 of the
            // hash's 256 bits.
            for (var i = 0; i < LargoClave - 1; i++)
            {
                n = System.Numerics.BigInteger.DivRem(n, AlfabetoClave.Length, out var resto);
                sb.Append(AlfabetoClave[(int)resto]);
            }
            var cuerpo = sb.ToString();
            return cuerpo + SimboloVerificador(cuerpo);
        }

        public static string FormatearClave(string clave)
        {
            clave = NormalizarClave(clave);
            var partes = new List<string>();
            // The last group is shorter when the length is not a multiple of six; an empty key
            // gives an empty string.
            for (var i = 0; i < clave.Length; i += TamanoGrupo)
                partes.Add(clave.Substring(i, Math.Min(TamanoGrupo, clave.Length - i)));
            return string.Join("-", partes);
        }

        public static string NormalizarClave(string texto)
        {
            // Drops every character outside the alphabet, including dashes, spaces and the
            // excluded I, L, O, 0 and 1. Those are removed rather than mapped, so a key typed with
            // them comes out shorter and fails the length check.
            return new string(texto.ToUpperInvariant().Where(AlfabetoClave.Contains).ToArray());
        }

        public static (bool, string) RevisarClave(string clave, string idEquipo = null)
        {
            // The checks run in order (empty, length, check symbol, machine), so the message names
            // the first problem found; the text is empty on success.
            clave = NormalizarClave(clave);
            if (clave.Length == 0)
                return (false, "Escribe la clave que te dio tu proveedor.");
            if (clave.Length != LargoClave)
                return (false, $"La clave debe tener {LargoClave} caracteres y esta tiene {clave.Length}. "
                               + "Revisa que no falte ni sobre nada.");
            if (clave[clave.Length - 1] != SimboloVerificador(clave.Substring(0, clave.Length - 1)))
                return (false, "La clave está mal escrita. Revisa carácter por carácter.");
            idEquipo ??= ObtenerIdEquipo();
            // Both sides are 24 ASCII bytes, so the comparison takes the same time whichever
            // symbol differs.
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(clave),
                    Encoding.ASCII.GetBytes(ClaveParaEquipo(idEquipo))))
                return (false, "Esa clave está bien escrita, pero es de otro equipo.");
            return (true, "");
        }

        // IDENTIFICADOR DE EQUIPO (Windows): toma la máquina exacta.

        static string MachineGuidWindows()
        {
            try
            {
                // Opening the 64-bit view makes a 32-bit process read the same MachineGuid. Any
                // failure or missing value returns null, which switches to the network fallback.
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var cryptoKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return cryptoKey?.GetValue("MachineGuid") as string;
            }
            catch (Exception)
            {
                return null;
            }
        }

        static string MacRespaldo()
        {
            // Respaldo cuando no hay MachineGuid: la primera dirección física de 6 bytes.
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    var mac = nic.GetPhysicalAddress().GetAddressBytes();
                    if (mac.Length == 6)
                    {
                        ulong v = 0;
                        // Packs the six bytes big-endian into an integer printed in decimal; for
                        // example, 00-00-00-00-01-02 gives "258".
                        foreach (var b in mac) v = (v << 8) | b;
                        return v.ToString(CultureInfo.InvariantCulture);
                    }
                }
            }
            catch (Exception)
            {
            }
            // With no six-byte address, or on any error, the fixed text "0" is used, which still
            // produces a well-formed identifier.
            return "0";
        }

        /// <summary>
        /// Cached after the first call, so the registry and network are queried once per process.
        /// </summary>
        static string _idEquipo;

        public static string ObtenerIdEquipo()
        {
            if (_idEquipo != null) return _idEquipo;
            var crudo = MachineGuidWindows() ?? MacRespaldo();
            var origen = NombreApp + ":" + crudo + ":Windows";
            var huella = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(origen)));
            // Keeps the first 16 uppercase hex characters of the SHA-256 and splits them into four
            // dash-joined blocks, for example "1A2B-3C4D-5E6F-7081".
            string recorte = huella.Substring(0, 16);
            _idEquipo = string.Join("-", Enumerable.Range(0, 4).Select(i => recorte.Substring(i * 4, 4)));
            return _idEquipo;
        }

        // Almacenamiento del estado de licencia/prueba (debe ser la misma ruta siempre).

        static string CarpetaDatos()
        {
            // Uses the first defined of LOCALAPPDATA, APPDATA and the user profile, then the app
            // name. The folder is created on every call, so callers can write at once.
            var ruta = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA")
                ?? Environment.GetEnvironmentVariable("APPDATA")
                ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), NombreApp);
            Directory.CreateDirectory(ruta);
            return ruta;
        }

        static string ArchivoLicencia() => Path.Combine(CarpetaDatos(), "clave.dat");
        static string ArchivoPrueba() => Path.Combine(CarpetaDatos(), "prueba_clave.dat");

        // --- La prueba: firmada y verificada al leer ----------------------

        static string NumeroComoPython(double n)
        {
            // Número JSON con ".0" cuando el valor es entero.
            var s = n.ToString("R", CultureInfo.InvariantCulture);
            // For example, 1700000005 becomes "1700000005.0", while 1700000000.5 and exponent
            // forms stay as they are.
            if (!s.Contains('.') && !s.Contains('E'))
                s += ".0";
            return s;
        }

        static string EmpaquetarPrueba(double inicio, double visto)
        {
            // Cuerpo: {"id":"...","inicio":1700000000.123456,"visto":1700000005.0}
            var cuerpo = "{\"id\":\"" + ObtenerIdEquipo() + "\",\"inicio\":" + NumeroComoPython(inicio)
                         + ",\"visto\":" + NumeroComoPython(visto) + "}";
            var bytes = Encoding.UTF8.GetBytes(cuerpo);
            // The signature is lowercase hex HMAC over the exact UTF-8 body bytes.
            var firma = Convert.ToHexString(HMACSHA256.HashData(SecretoPrueba, bytes)).ToLowerInvariant();
            // Base64url body, keeping its '=' padding, then a dot and the signature.
            return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_') + "." + firma;
        }

        /// <summary>
        /// Visto is null when the record has no numeric "visto" field.
        /// </summary>
        record Prueba(double Inicio, double? Visto);

        static Prueba DesempaquetarPrueba(string texto)
        {
            try
            {
                // Any failure returns null, so callers treat a broken, re-signed or foreign record
                // the same as a missing one.
                if (texto == null)
                    return null;
                var partes = texto.Trim().Split('.', 2);
                if (partes.Length != 2)
                    return null;
                // Base64 url-safe → estándar.
                var b64 = partes[0].Replace('-', '+').Replace('_', '/');
                // Restores padding to a multiple of four; for example, length 10 gains two '='
                // signs.
                b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
                var cuerpo = Convert.FromBase64String(b64);
                var firma = Convert.ToHexString(HMACSHA256.HashData(SecretoPrueba, cuerpo)).ToLowerInvariant();
                // The expected signature is lowercase, so a record signed in uppercase hex is
                // rejected.
                if (!CryptographicOperations.FixedTimeEquals(
                        Encoding.ASCII.GetBytes(firma), Encoding.ASCII.GetBytes(partes[1])))
                    return null;
                using var doc = JsonDocument.Parse(cuerpo);
                var raiz = doc.RootElement;
                if (raiz.ValueKind != JsonValueKind.Object)
                    return null;
                // The identifier must match this machine, so a record copied from another computer
                // is ignored.
                if (!raiz.TryGetProperty("id", out var jId) || jId.ValueKind != JsonValueKind.String
                    || jId.GetString() != ObtenerIdEquipo())
                    return null;
                if (!raiz.TryGetProperty("inicio", out var jInicio) || jInicio.ValueKind != JsonValueKind.Number)
                    return null;
                double? visto = raiz.TryGetProperty("visto", out var jVisto)
                    && jVisto.ValueKind == JsonValueKind.Number ? jVisto.GetDouble() : null;
                return new Prueba(jInicio.GetDouble(), visto);
            }
            catch (Exception)
            {
                return null;
            }
        }

        static Prueba LeerPruebaArchivo()
        {
            try
            {
                var ruta = ArchivoPrueba();
                return File.Exists(ruta) ? DesempaquetarPrueba(File.ReadAllText(ruta, Encoding.UTF8)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        static Prueba LeerPruebaRegistro()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(ClaveRegistro);
                // A missing key gives a null value, which DesempaquetarPrueba turns into null.
                return DesempaquetarPrueba(key?.GetValue(ValorRegistro) as string);
            }
            catch (Exception)
            {
                return null;
            }
        }

        static void GuardarPrueba(double inicio, double visto)
        {
            var texto = EmpaquetarPrueba(inicio, visto);
            try
            {
                // Each store's write error is ignored on its own, so one copy can still be saved
                // when the other fails.
                File.WriteAllText(ArchivoPrueba(), texto, Utf8SinBom);
            }
            catch (Exception)
            {
            }
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(ClaveRegistro);
                key.SetValue(ValorRegistro, texto, RegistryValueKind.String);
            }
            catch (Exception)
            {
            }
        }

        static readonly System.Text.UTF8Encoding Utf8SinBom = new System.Text.UTF8Encoding(false);

        /// <summary>
        /// Unix time in seconds, with milliseconds as the fraction.
        /// </summary>
        static double Ahora() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

        public static (string, double) EstadoPrueba()
        {
            // Vuelve ("nueva", SegundosPrueba) | ("activa", segundos) | ("expirada", 0) | ("reloj", 0)
            var registros = new[] { LeerPruebaArchivo(), LeerPruebaRegistro() }
                .Where(r => r != null).Select(r => r).ToList();
            if (registros.Count == 0)
                return ("nueva", SegundosPrueba);

            // When the copies differ, the earlier start and the later seen time win. A missing or
            // zero seen time counts as the record's start.
            var inicio = registros.Min(r => r.Inicio);
            var visto = registros.Max(r => r.Visto is double v && v != 0 ? v : r.Inicio);
            var ahora = Ahora();
            // For example, seen 1,000,000 and now 996,000 is below 996,400, so the result is
            // "reloj".
            if (ahora < visto - ToleranciaReloj)
                return ("reloj", 0);                     // el reloj se movió hacia atrás
            // Saving happens before the expiry test, so an expired trial is also re-anchored, and
            // Max keeps the seen time from moving backwards within the tolerance.
            GuardarPrueba(inicio, Math.Max(ahora, visto));   // anclar el nuevo "visto"
            // Truncated to whole seconds; 0.4 seconds left truncates to 0 and counts as expired.
            var restante = Math.Truncate(inicio + SegundosPrueba - ahora);
            if (restante <= 0)
                return ("expirada", 0);
            return ("activa", restante);
        }

        public static double IniciarPrueba()
        {
            var a = Ahora();
            // Start and seen are both set to now, and the full duration is returned.
            GuardarPrueba(a, a);
            return SegundosPrueba;
        }

        public static string TextoRestante(double segundosDouble)
        {
            // Negative input clamps to zero, which still shows as "1 minuto".
            var segundos = Math.Max(0L, (long)segundosDouble);
            if (segundos < 3600)
            {
                // Under an hour, minutes round up with a minimum of one.
                var minutos = Math.Max(1, (segundos + 59) / 60);
                return $"{minutos} minuto{(minutos != 1 ? "s" : "")}";
            }
            // Otherwise rounds up to whole hours; for example, 90,061 seconds gives 26 hours,
            // shown as "1 día y 2 horas".
            var horasTotales = (segundos + 3599) / 3600;
            var dias = horasTotales / 24;
            var horas = horasTotales % 24;
            var partes = new List<string>();
            if (dias != 0) partes.Add($"{dias} día{(dias != 1 ? "s" : "")}");
            if (horas != 0) partes.Add($"{horas} hora{(horas != 1 ? "s" : "")}");
            return string.Join(" y ", partes);
        }

        public static bool VerificarLicencia()
        {
            try
            {
                var ruta = ArchivoLicencia();
                if (!File.Exists(ruta))
                    return false;
                // The stored key is checked again against this machine on every start; a missing
                // file or any error means no licence.
                return RevisarClave(File.ReadAllText(ruta, Encoding.UTF8).Trim()).Item1;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static (bool, string) GuardarLicencia(string clave)
        {
            var (ok, motivo) = RevisarClave(clave);
            if (!ok)
                return (false, motivo);
            try
            {
                // The normalized form is stored, without dashes or spaces.
                File.WriteAllText(ArchivoLicencia(), NormalizarClave(clave), Utf8SinBom);
            }
            catch (Exception ex)
            {
                // The key was valid; the message adds the exception text from the failed write.
                return (false, "La clave es correcta, pero no se pudo guardar:\n" + ex.Message);
            }
            return (true, "");
        }

        public static bool RequerirLicencia()
        {
            // Si hay licencia válida, sigue. Si no, muestra el estado de la prueba / activación.
            if (VerificarLicencia()) return true;
            // A new trial is saved before its first dialog is shown, and the dialog's return value
            // becomes this method's result. "reloj" and "expirada" both lead to activation, each
            // with its own reason.
            var (estado, restante) = EstadoPrueba();
            if (estado == "nueva")
            {
                var segundos = IniciarPrueba();
                return DialogosLicencia.Prueba(segundos, true);
            }
            if (estado == "activa")
                return DialogosLicencia.Prueba(restante, false);
            var razon = estado == "reloj"
                ? "La fecha del equipo está antes del último uso registrado. Corrige la fecha o activa el programa con tu clave."
                : $"El periodo de prueba de {DiasPrueba} días ya terminó.";
            return DialogosLicencia.Activacion(razon);
        }
    }
}
