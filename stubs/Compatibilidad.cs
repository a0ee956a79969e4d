// Sustitutos para net48 / Mono: piezas de .NET más nuevo que el código usa y que ningún
// paquete sirve para .NET Framework 4.8 (double.IsFinite, HMACSHA256.HashData estático,
// OrderedDictionary<TKey,TValue> genérico de .NET 9, HighDpiMode, Application.SetHighDpiMode y
// FolderBrowserDialog.UseDescriptionForTitle).
// Solo los miembros que el programa llama.

namespace System
{
    static class DoubleCompatibilidad
    {
        extension(double)
        {
            /// <summary>Ni NaN ni infinito.</summary>
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }
    }
}

namespace System.Security.Cryptography
{
    static class HmacCompatibilidad
    {
        extension(HMACSHA256)
        {
            /// <summary>HMAC-SHA256 de los datos con la clave dada.</summary>
            public static byte[] HashData(byte[] key, byte[] source)
            {
                using var hmac = new HMACSHA256(key);
                return hmac.ComputeHash(source);
            }
        }
    }
}

namespace System.Windows.Forms
{
    /// <summary>Modo de DPI; en Mono no hay nada que ajustar.</summary>
    enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    static class ApplicationCompatibilidad
    {
        extension(Application)
        {
            /// <summary>Mono no escala por monitor: se acepta el modo y no se hace nada.</summary>
            public static bool SetHighDpiMode(HighDpiMode modo) => false;
        }

        extension(FolderBrowserDialog dialogo)
        {
            /// <summary>El diálogo de carpetas de .NET Framework no tiene título propio: no cambia nada.</summary>
            public bool UseDescriptionForTitle { get => false; set { } }
        }
    }
}

namespace System.Collections.Generic
{
    /// <summary>
    /// Diccionario que recuerda el orden en que se agregaron las claves; al quitar una, las
    /// demás conservan su orden.
    /// </summary>
    class OrderedDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>
        where TKey : notnull
    {
        readonly Dictionary<TKey, TValue> _valores = new();
        readonly List<TKey> _orden = new();

        public TValue this[TKey key]
        {
            get => _valores[key];
            set
            {
                if (!_valores.ContainsKey(key)) _orden.Add(key);
                _valores[key] = value;
            }
        }

        public ICollection<TKey> Keys => _orden.AsReadOnly();
        public ICollection<TValue> Values => _orden.Select(k => _valores[k]).ToList();
        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => Keys;
        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => Values;
        public int Count => _orden.Count;
        bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly => false;

        public void Add(TKey key, TValue value)
        {
            _valores.Add(key, value);
            _orden.Add(key);
        }

        public bool Remove(TKey key) => _valores.Remove(key) && _orden.Remove(key);
        public bool ContainsKey(TKey key) => _valores.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => _valores.TryGetValue(key, out value!);

        public void Clear()
        {
            _valores.Clear();
            _orden.Clear();
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() =>
            _orden.Select(k => new KeyValuePair<TKey, TValue>(k, _valores[k])).ToList().GetEnumerator();

        Collections.IEnumerator Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> par) => Add(par.Key, par.Value);
        bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> par) =>
            _valores.TryGetValue(par.Key, out var v) && EqualityComparer<TValue>.Default.Equals(v, par.Value);
        bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> par) =>
            ((ICollection<KeyValuePair<TKey, TValue>>)this).Contains(par) && Remove(par.Key);
        void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] destino, int desde)
        {
            foreach (var par in this) destino[desde++] = par;
        }
    }
}
