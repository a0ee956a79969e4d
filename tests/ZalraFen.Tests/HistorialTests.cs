/*
 * Exercises the sale history data layer directly, without windows. Sales are recorded through
 * VentaBD.CompletarVenta, then read back, partly returned with items exchanged, and deleted, with
 * stock checked after each step. Each test starts from an empty database seeded with a few
 * products, and the expected amounts follow from prices times quantities.
 */
namespace ZalraFen.Pruebas;

/// Las ventas ya cobradas: detalle, devoluciones con cambio, y borrado que repone existencia.
public class HistorialTests
{
    /// <summary>
    /// Builds the cart in argument order, keyed by SKU, and totals the line amounts, each one
    /// rounded. It records the sale as paid exactly, with no change and no discount, then looks up
    /// the numeric venta_id behind the returned folio.
    /// </summary>
    private static long Vender(params (string sku, string nombre, double precio, double cantidad, string unidad)[] renglones)
    {
        var carrito = new OrderedDictionary<string, RenglonCarrito>();
        foreach (var (sku, nombre, precio, cantidad, unidad) in renglones)
            carrito[sku] = new RenglonCarrito { Nombre = nombre, Precio = precio, Cantidad = cantidad, Unidad = unidad };
        var total = renglones.Sum(r => Dinero.RedondearImporte(r.precio * r.cantidad));
        var (folio, error) = VentaBD.CompletarVenta(carrito, total, Dinero.Pesos(total), "$0.00", 0);
        Assert.Null(error);
        return Entorno.Contar($"SELECT venta_id FROM ventas_encabezado WHERE id_venta = '{folio}'");
    }

    [Fact]
    public void VentaSeLeeCompletaYDevolucionConCambioMueveExistenciaEnAmbosSentidos()
    {
        Entorno.Preparar();
        Entorno.Producto("A1", "Arroz", 10, 10);
        Entorno.Producto("K1", "Queso", 200, 5.5, "KG");
        Entorno.Producto("C1", "Café", 15, 3);
        // Stock becomes 5.5 − 0.75 = 4.75 for K1 and 10 − 3 = 7 for A1. The total is 0.75 × 200 +
        // 3 × 10 = 180.
        var ventaId = Vender(("K1", "Queso", 200, 0.75, "KG"), ("A1", "Arroz", 10, 3, "PZA"));

        var venta = HistorialBD.ObtenerVentaCompleta(ventaId)!;
        // Lines come back in the order they were sold, K1 before A1.
        Assert.Equal(["K1", "A1"], venta.Carrito.Keys);
        Assert.Equal((0.75, "KG"), (venta.Carrito["K1"].Cantidad, venta.Carrito["K1"].Unidad));
        Assert.Equal(180, venta.Total);
        Assert.StartsWith("PC", venta.IdVenta);

        // Returning 2 A1 and 0.25 K1 brings them back to 9 and 5. Exchanging 2 C1 takes its stock
        // from 3 down to 1.
        var (nota, sinExistencia) = HistorialBD.AplicarDevolucion(ventaId, venta.IdVenta!,
            [("A1", "Arroz", 10, 2), ("K1", "Queso", 200, 0.25)],
            [new ProductoCambio { Sku = "C1", Nombre = "Café", Precio = 15, Cantidad = 2, Unidad = "PZA", Existencia = 3 }]);
        Assert.Empty(sinExistencia);
        Assert.Equal(9, Entorno.Existencia("A1"));
        Assert.Equal(5, Entorno.Existencia("K1"));
        Assert.Equal(1, Entorno.Existencia("C1"));
        Assert.Equal(new Dictionary<string, double> { ["A1"] = 2, ["K1"] = 0.25 }, HistorialBD.PiezasYaDevueltas(ventaId));

        var (folioVenta, devueltos, cambios, _) = HistorialBD.ObtenerDevolucion(nota);
        Assert.Equal(venta.IdVenta, folioVenta);
        Assert.Equal([new RenglonNota("Arroz", 10, 2, "PZA"), new RenglonNota("Queso", 200, 0.25, "KG")], devueltos);
        Assert.Equal([new RenglonNota("Café", 15, 2, "PZA")], cambios);
        Assert.Equal(nota, HistorialBD.DevolucionesDeVenta(ventaId).Single().Folio);
        // The returned value is 2 × 10 + 0.25 × 200 = 70, and the exchanged value is 2 × 15 = 30.
        Assert.Equal((70, 30), (HistorialBD.DevolucionesDeVenta(ventaId)[0].Devuelto, HistorialBD.DevolucionesDeVenta(ventaId)[0].Cambio));
        Assert.Equal((70, 30), HistorialBD.NetoDevueltoDeVentas([ventaId]));
    }

    [Fact]
    public void VentaConDevolucionNoSeBorraYOtraSeBorraReponiendoExistencia()
    {
        Entorno.Preparar();
        Entorno.Producto("A1", "Arroz", 10, 10);
        var conDevolucion = Vender(("A1", "Arroz", 10, 2, "PZA"));
        var otra = Vender(("A1", "Arroz", 10, 5, "PZA"));
        HistorialBD.AplicarDevolucion(conDevolucion, "x", [("A1", "Arroz", 10, 1)], []);
        // 10 − 2 − 5 + 1 = 4.
        Assert.Equal(4, Entorno.Existencia("A1"));

        Assert.Equal([conDevolucion], HistorialBD.VentasConDevoluciones([conDevolucion, otra]));
        HistorialBD.EliminarVentas([otra]);
        Assert.Null(HistorialBD.ObtenerVentaCompleta(otra));
        Assert.Equal(0, Entorno.Contar($"SELECT COUNT(*) FROM sales WHERE venta_id = {otra}"));
        // Deleting the other sale puts its 5 units back: 4 + 5 = 9.
        Assert.Equal(9, Entorno.Existencia("A1"));
    }

    [Fact]
    public void CambioSinExistenciaNoAplicaNadaYDevueltoFueraDelInventarioSeAvisa()
    {
        Entorno.Preparar();
        Entorno.Producto("A1", "Arroz", 10, 10);
        Entorno.Producto("C1", "Café", 15, 1);
        var ventaId = Vender(("A1", "Arroz", 10, 2, "PZA"));
        // The exchange asks for 2 C1 with only 1 in stock, so the whole return fails. No return is
        // recorded and A1 is not restocked.
        Assert.Throws<InvalidOperationException>(() => HistorialBD.AplicarDevolucion(ventaId, "x",
            [("A1", "Arroz", 10, 1)], [new ProductoCambio { Sku = "C1", Nombre = "Café", Precio = 15, Cantidad = 2 }]));
        Assert.Equal(0, Entorno.Contar("SELECT COUNT(*) FROM devoluciones"));
        Assert.Equal((8, 1), (Entorno.Existencia("A1"), Entorno.Existencia("C1")));

        InventarioBD.EliminarProducto("A1");
        // With A1 deleted from inventory, the return reports Arroz in its second result.
        var (_, sinExistencia) = HistorialBD.AplicarDevolucion(ventaId, "x", [("A1", "Arroz", 10, 1)], []);
        Assert.Equal(["Arroz"], sinExistencia);
    }
}
