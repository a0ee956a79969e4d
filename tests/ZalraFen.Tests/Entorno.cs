using System.Reflection;
using Microsoft.Data.Sqlite;

// Todas las pruebas comparten el Datos.db de la carpeta de salida: una a la vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalraFen.Pruebas;

/// Lo que las pruebas preparan igual que el programa al arrancar.
internal static class Entorno
{
    /// <summary>
    /// Base nueva y vacía, detrás de la licencia: como Licencia.RequerirLicencia, una prueba que
    /// no empezó se empieza, y solo con la prueba activa (o una licencia) se sigue.
    /// </summary>
    public static void Preparar()
    {
        var (estado, _) = Licencia.EstadoPrueba();
        if (estado == "nueva") Licencia.IniciarPrueba();
        Assert.True(Licencia.VerificarLicencia() || Licencia.EstadoPrueba().Item1 == "activa",
            "Sin licencia ni periodo de prueba activo no se prueba nada.");
        SqliteConnection.ClearAllPools();
        File.Delete(BaseDatos.ArchivoBase);
        Assert.Null(BaseDatos.Preparar());
    }

    public static void Producto(string id, string nombre, double precio, double existencia, string unidad = "PZA") =>
        Assert.True(InventarioBD.GuardarProducto(new Producto
        {
            Id = id, Nombre = nombre, Precio = precio, Existencia = existencia, Unidad = unidad,
        }).ok);

    public static double Existencia(string id) =>
        BaseDatos.CargarInventario().Single(p => p.Id == id).Existencia;

    public static long Contar(string sql)
    {
        using var con = BaseDatos.Abrir();
        using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// Corre la prueba en un hilo STA propio, como el hilo de ventanas del programa.
    public static void EnVentanas(Action prueba)
    {
        Exception? error = null;
        var hilo = new Thread(() =>
        {
            try { prueba(); }
            catch (Exception ex) { error = ex; }
        });
        hilo.SetApartmentState(ApartmentState.STA);
        hilo.Start();
        hilo.Join();
        if (error != null) throw new Exception("Falló en el hilo de ventanas", error);
    }

    /// <summary>
    /// Hace la acción cerrando cada aviso o confirmación que abra (como si se pulsara Esc) y
    /// devuelve sus textos.
    /// </summary>
    public static List<string> CerrandoAvisos(Action accion)
    {
        var textos = new List<string>();
        using var reloj = new System.Windows.Forms.Timer { Interval = 30 };
        reloj.Tick += (_, _) =>
        {
            foreach (var dlg in Application.OpenForms.OfType<DialogoBase>().Where(d => d.Visible).ToList())
            {
                textos.Add(string.Join(" | ", Textos(dlg)));
                dlg.Close();
            }
        };
        reloj.Start();
        accion();
        return textos;
    }

    private static IEnumerable<string> Textos(Control c) =>
        c.Controls.Cast<Control>().SelectMany(h => (h is Label l ? new[] { l.Text } : []).Concat(Textos(h)));

    /// Deja correr los mensajes pendientes de la ventana (lo que llega con BeginInvoke).
    public static void Esperar(int milisegundos)
    {
        var fin = DateTime.Now.AddMilliseconds(milisegundos);
        while (DateTime.Now < fin) { Application.DoEvents(); Thread.Sleep(10); }
    }

    public static T Campo<T>(object dueno, string nombre) =>
        (T)dueno.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dueno)!;

    /// Una tecla como la manda Windows al control que tiene el foco.
    public static void Tecla(Control c, string evento, Keys tecla) =>
        typeof(Control).GetMethod(evento, BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(c, [new KeyEventArgs(tecla)]);
}
