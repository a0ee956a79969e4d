namespace ZalraFen.Pruebas;

/// Las reglas del dinero, de lo que llega del lector y de la clave de activación.
public class ReglasTests
{
    [Fact]
    public void DescuentoEnMontoOPorcentajeDentroDelTotal()
    {
        Assert.Equal(25, Dinero.CalcularDescuento("10%", 250));
        Assert.Equal(50, Dinero.CalcularDescuento("$50", 250));
        Assert.Equal(0, Dinero.CalcularDescuento("", 250));
        Assert.Null(Dinero.CalcularDescuento("101%", 250));
        Assert.Null(Dinero.CalcularDescuento("300", 250));
        Assert.Null(Dinero.CalcularDescuento("-5", 250));
        Assert.Null(Dinero.CalcularDescuento("diez", 250));
    }

    [Fact]
    public void MontosEscritosYRedondeoDeImportes()
    {
        Assert.Equal("1000.50", Dinero.NormalizarMonto("$ 1,000.50"));
        Assert.Equal("1000", Dinero.NormalizarMonto("1,000"));
        Assert.Equal("10.5", Dinero.NormalizarMonto("10,5"));
        Assert.Equal(1.01, Dinero.RedondearImporte(1.005));
        Assert.Equal(0, Dinero.RedondearImporte(double.NaN));
        Assert.Equal("$1,234.50", Dinero.Pesos(1234.5));
    }

    [Fact]
    public void CantidadYCodigoDelLector()
    {
        var inventario = new Dictionary<string, ProductoVenta>
        {
            ["7501"] = new(), ["EC 100"] = new(), ["BOX"] = new(), ["5"] = new(), ["12"] = new(),
        };
        Assert.Equal((3, "7501", true), Codigos.LeerCantidadYCodigo("3x7501", inventario));
        Assert.Equal((0.5, "7501", true), Codigos.LeerCantidadYCodigo("7501 x 0.5", inventario));
        Assert.Equal((12, "EC 100", true), Codigos.LeerCantidadYCodigo("EC 100x12", inventario));
        // Un código que es producto, aunque tenga x, es el producto.
        Assert.Equal((1, "box", false), Codigos.LeerCantidadYCodigo("box", inventario));
        // Los dos lados son producto: gana la cantidad más chica.
        Assert.Equal((5, "12", true), Codigos.LeerCantidadYCodigo("5x12", inventario));
        Assert.Equal((1, "2x3x4", false), Codigos.LeerCantidadYCodigo("2x3x4", inventario));
        Assert.Equal((1, "1.2.3x3", false), Codigos.LeerCantidadYCodigo("1.2.3x3", inventario));
        Assert.True(Codigos.PareceQr("https://x.mx"));
        Assert.True(Codigos.PareceQr("COCA COLA"));
        Assert.False(Codigos.PareceQr("COCA COLA", permitirEspacios: true));
    }

    [Fact]
    public void ClaveVaciaCortaOMalEscritaSeRechazaConSuMotivo()
    {
        Assert.Equal((false, "Escribe la clave que te dio tu proveedor."), Licencia.RevisarClave("  --  ", "EQUIPO"));
        Assert.Contains("debe tener 24 caracteres y esta tiene 6", Licencia.RevisarClave("ABCDEF", "EQUIPO").Item2);
        // De las 31 terminaciones posibles de un mismo cuerpo solo una pasa el símbolo
        // verificador, y aun así no es la clave de este equipo.
        var motivos = Licencia.AlfabetoClave.Select(c => Licencia.RevisarClave(new string('2', 23) + c, "EQUIPO")).ToList();
        Assert.Equal(30, motivos.Count(m => m == (false, "La clave está mal escrita. Revisa carácter por carácter.")));
        Assert.Single(motivos, m => m == (false, "Esa clave está bien escrita, pero es de otro equipo."));
    }
}
