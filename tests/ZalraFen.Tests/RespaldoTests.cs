/*
 * Tests restoring a database backup. A good copy brings back its products and images, and the
 * database it replaces is kept as a separate file whose path is returned. A damaged or foreign
 * file is rejected and the live data is left as it was. Each test starts from Entorno.Preparar and
 * one product, A1.
 */
namespace ZalraFen.Pruebas;

/// Restaurar una copia del respaldo: la base vuelve, la anterior queda aparte.
public class RespaldoTests
{
    /// <summary>
    /// A unique folder per call keeps backups from different runs from colliding.
    /// </summary>
    private static string CarpetaNueva()
    {
        var carpeta = Path.Combine(Path.GetTempPath(), "zalrafen-respaldo-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(carpeta);
        return carpeta;
    }

    [Fact]
    public void CopiaRestauradaDevuelveLosDatosYGuardaLaBaseAnterior()
    {
        Entorno.Preparar();
        Entorno.Producto("A1", "Arroz", 10, 10);
        var pendrive = CarpetaNueva();
        Directory.CreateDirectory(BaseDatos.CarpetaImagenes);
        // The image exists only at backup time and is deleted at 129, so finding it at 138 shows
        // the restore brought images back too.
        File.WriteAllBytes(Path.Combine(BaseDatos.CarpetaImagenes, "oferta.png"), [1, 2, 3]);
        Assert.Equal((true, ""), Respaldo.RespaldarBase(pendrive));
        File.Delete(Path.Combine(BaseDatos.CarpetaImagenes, "oferta.png"));
        // After the backup, A1 is saved again with 1 instead of 10 and B1 is added, so the live
        // base differs from the copy in two ways the asserts can see.
        Entorno.Producto("A1", "Arroz", 10, 1);
        Entorno.Producto("B1", "Frijol", 20, 5);

        // On success the second value is the path of the set-aside previous base. On failure it is
        // a message, which is why it is passed as the assertion message.
        var (exito, previo) = Respaldo.RestaurarRespaldo(Path.Combine(pendrive, Respaldo.NombreActual));
        Assert.True(exito, previo);
        Assert.Equal(["A1"], BaseDatos.CargarInventario().Select(p => p.Id));
        Assert.Equal(10, Entorno.Existencia("A1"));
        // The first count, 2, matches the products A1 and B1 that existed just before restoring.
        Assert.Equal((2, 0), Respaldo.ResumenBase(previo));
        Assert.True(File.Exists(Path.Combine(BaseDatos.CarpetaImagenes, "oferta.png")));
        File.Delete(previo);
    }

    [Fact]
    public void ArchivoDanadoOAjenoSeRechazaSinTocarLaBase()
    {
        Entorno.Preparar();
        Entorno.Producto("A1", "Arroz", 10, 10);
        var carpeta = CarpetaNueva();
        var danado = Path.Combine(carpeta, "Datos_danado.db");
        // Plain text cannot be opened as SQLite, so this gives the "could not read" message.
        File.WriteAllText(danado, "esto no es una base de datos, solo texto cualquiera que no sirve");
        var ajeno = Path.Combine(carpeta, "Datos_ajeno.db");
        // This is a valid SQLite file with only a clientes table. Pooling=False releases the file
        // when the connection closes, before the restore opens it.
        using (var con = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + ajeno + ";Pooling=False"))
        {
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "CREATE TABLE clientes (id INTEGER)";
            cmd.ExecuteNonQuery();
        }

        var (exito, motivo) = Respaldo.RestaurarRespaldo(danado);
        Assert.False(exito);
        Assert.StartsWith("No se pudo leer el respaldo", motivo);
        Assert.Equal((false, "El archivo no parece una base del punto de venta."), Respaldo.RestaurarRespaldo(ajeno));
        // Stock still at 10 shows that neither rejected file touched the live base.
        Assert.Equal(10, Entorno.Existencia("A1"));
    }
}
