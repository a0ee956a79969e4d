/*
 * Drives the sales cart window through the same paths a cashier uses: a code typed into the search
 * box and confirmed with Enter, simulated clicks on the grid's minus, plus and remove parts, and
 * direct calls to complete a sale or convert the total to dollars. Each test starts from a fresh
 * database seeded through Entorno, runs on the STA window thread, collects the text of any notice
 * that opens, and checks totals, grid rows and the stock stored in the database.
 */
using System.Reflection;

namespace ZalraFen.Pruebas;

/// El carrito tal como lo arma Program.Main: venta por código, cantidades, existencia y cobro.
public class CarritoTests
{
    /// <summary>
    /// Links the cart and inventory windows to each other before showing the cart. Showing it lays
    /// out the grid, so GetCellDisplayRectangle in Boton returns real rectangles. The search box
    /// and grid are private fields read by reflection.
    /// </summary>
    private static (VentanaCarrito carrito, CampoBusqueda caja, TablaCarrito tabla) Abrir()
    {
        var carrito = new VentanaCarrito();
        var inventario = new VentanaInventario { Carrito = carrito };
        carrito.Inventario = inventario;
        carrito.Show();
        return (carrito, Entorno.Campo<CampoBusqueda>(carrito, "_sku"), Entorno.Campo<TablaCarrito>(carrito, "_tabla"));
    }

    /// <summary>
    /// Sets the text and presses Enter as a user would. The list holds the text of each notice
    /// closed meanwhile, so an empty list means the code was accepted without complaint.
    /// </summary>
    private static List<string> Escribir(CampoBusqueda caja, string texto) => Entorno.CerrandoAvisos(() =>
    {
        caja.Caja.Text = texto;
        Entorno.Tecla(caja.Caja, "OnKeyDown", Keys.Enter);
    });

    /// Un clic en el "−", el "+" o el bote del renglón, como lo entrega el sistema a la tabla.
    private static void Boton(TablaCarrito tabla, int fila, string parte)
    {
        // Column 2 holds the quantity with its minus and plus parts. The remove button is in the
        // last column.
        int columna = parte == "quitar" ? tabla.ColumnCount - 1 : 2;
        var celda = tabla.GetCellDisplayRectangle(columna, fila, false);
        // For the remove column the target is the cell narrowed by the vertical scroll bar width,
        // and its centre is clicked.
        var boton = new Rectangle(celda.X, celda.Y, celda.Width - SystemInformation.VerticalScrollBarWidth, celda.Height);
        if (columna == 2)
        {
            // The grid's private Partes splits the quantity cell, given its formatted text, into
            // minus, middle and plus rectangles. The middle one is discarded.
            var (menos, _, mas) = ((Rectangle, Rectangle, Rectangle))typeof(TablaCarrito)
                .GetMethod("Partes", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(tabla, [celda, tabla.Rows[fila].Cells[2].FormattedValue?.ToString() ?? ""])!;
            boton = parte == "mas" ? mas : menos;
        }
        var clic = new MouseEventArgs(MouseButtons.Left, 1, boton.X + boton.Width / 2, boton.Y + boton.Height / 2, 0);
        // OnMouseClick is protected, so it is invoked by reflection. The short wait lets messages
        // posted by the click handler run before the caller asserts.
        typeof(DataGridView).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(tabla, [clic]);
        Entorno.Esperar(50);
    }

    [Fact]
    public void CodigoEnLaCajaLlenaElCarritoYSusBotonesLoCambian()
    {
        Entorno.Preparar();
        Entorno.Producto("7501", "Refresco", 18.5, 4);
        Entorno.EnVentanas(() =>
        {
            var (carrito, caja, tabla) = Abrir();
            // 3x7501 means three units at 18.5, so 55.5. The box is emptied once the line is
            // added.
            Assert.Empty(Escribir(caja, "3x7501"));
            Assert.True(carrito.HayCarrito);
            Assert.Equal(55.5, carrito.TotalVenta);
            Assert.Equal("7501", tabla.Rows[0].Tag);
            Assert.Equal("", caja.Caja.Text);

            Boton(tabla, 0, "mas");
            // A fourth unit: 4 × 18.5 = 74.
            Assert.Equal(74, carrito.TotalVenta);
            // Solo hay 4: el quinto se rechaza y el renglón se queda como estaba.
            var avisos = Entorno.CerrandoAvisos(() => Boton(tabla, 0, "mas"));
            Assert.Contains(avisos, a => a.Contains("solo hay 4"));
            Assert.Equal(74, carrito.TotalVenta);
            Boton(tabla, 0, "menos");
            Assert.Equal(55.5, carrito.TotalVenta);
            Boton(tabla, 0, "quitar");
            Assert.False(carrito.HayCarrito);
            Assert.Equal(0, tabla.Rows.Count);
            carrito.Close();
        });
    }

    [Fact]
    public void CodigoDesconocidoOQrNoAgreganNada()
    {
        Entorno.Preparar();
        Entorno.Producto("7501", "Refresco", 18.5, 4);
        Entorno.EnVentanas(() =>
        {
            var (carrito, caja, _) = Abrir();
            // An unknown code, a URL-shaped text and a quantity above the stock of 4 each raise a
            // notice and add nothing.
            Assert.Contains(Escribir(caja, "9999"), a => a.Contains("No hay ningún producto"));
            Assert.Contains(Escribir(caja, "https://ejemplo.mx/x"), a => a.Contains("código QR"));
            Assert.Contains(Escribir(caja, "5x7501"), a => a.Contains("solo hay 4"));
            Assert.False(carrito.HayCarrito);
            // Por nombre también se encuentra, si solo uno lo contiene.
            Escribir(caja, "refres");
            Assert.Equal(18.5, carrito.TotalVenta);
            carrito.Close();
        });
    }

    [Fact]
    public void CompletarVentaLaGuardaYVaciaElCarrito_UnaFallidaLoConserva()
    {
        Entorno.Preparar();
        Entorno.Producto("7501", "Refresco", 18.5, 4);
        Entorno.Producto("200", "Jamón", 160, 2.5, "KG");
        // With the no-printer option selected, completing the sale does not print a ticket.
        BaseDatos.GuardarConfiguracion(new() { ["impresora"] = "(Sin impresora - no imprimir tickets)" });
        Entorno.EnVentanas(() =>
        {
            var (carrito, caja, _) = Abrir();
            Escribir(caja, "2x7501");
            Escribir(caja, "0.5x200");
            // 2 × 18.5 + 0.5 × 160 = 37 + 80 = 117. A 10% discount is 11.7, so the stored total is
            // 105.3, and the change from $200 is $94.70.
            Assert.Equal(117, carrito.TotalVenta);
            carrito.DescuentoEntrada = "10%";
            carrito.CompletarVenta("$200.00", "$94.70", 11.7);
            // Lets work posted by CompletarVenta run before the test checks that the cart and
            // discount were reset.
            Entorno.Esperar(300);
            Assert.False(carrito.HayCarrito);
            Assert.Equal("", carrito.DescuentoEntrada);
            // Stock falls from 4 to 2 and from 2.5 to 2. One header row and one sales row per line
            // are stored.
            Assert.Equal(2, Entorno.Existencia("7501"));
            Assert.Equal(2, Entorno.Existencia("200"));
            Assert.Equal(1, Entorno.Contar("SELECT COUNT(*) FROM ventas_encabezado WHERE total = 105.3 AND descuento = 11.7"));
            Assert.Equal(2, Entorno.Contar("SELECT COUNT(*) FROM sales"));

            // Otra caja vendió lo último: la base rechaza la venta y el carrito se queda igual.
            Escribir(caja, "2x7501");
            // Overwrites the stock with 1 while the cart still holds 2 units, so the database
            // rejects the sale.
            Entorno.Producto("7501", "Refresco", 18.5, 1);
            var avisos = Entorno.CerrandoAvisos(() => carrito.CompletarVenta("$50.00", "$13.00", 0));
            Assert.Contains(avisos, a => a.Contains("Stock insuficiente"));
            Assert.True(carrito.HayCarrito);
            Assert.Equal(1, Entorno.Contar("SELECT COUNT(*) FROM ventas_encabezado"));
            carrito.Close();
        });
    }

    [Fact]
    public void TotalEnDolaresEsLoQueSePagaConElDescuento()
    {
        Entorno.Preparar();
        Entorno.Producto("7501", "Despensa", 99, 4);
        // At 20 pesos per dollar, 99 pesos is 4.95, shown as 5.
        BaseDatos.GuardarConfiguracion(new() { ["tipo_cambio"] = "20.00" });
        Entorno.EnVentanas(() =>
        {
            var (carrito, caja, _) = Abrir();
            Escribir(caja, "7501");
            using var calculadora = new CalculadoraCambio(carrito);
            var totalUsd = Entorno.Campo<Label>(calculadora, "_totalUsd");
            void Llamar(string metodo, params object[] argumentos) => typeof(CalculadoraCambio)
                .GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(calculadora, argumentos);

            Llamar("ElegirMoneda", "USD");
            Assert.Equal("Total en USD ( 5 )", totalUsd.Text);
            // $20 de descuento con dólares ya elegidos, como lo aplica su ventana: $79 son 4 dólares.
            carrito.DescuentoEntrada = "20";
            Llamar("Recalcular");
            // After a 20 peso discount, 79 / 20 = 3.95, shown as 4.
            Assert.Equal("Total en USD ( 4 )", totalUsd.Text);
            // Y con el descuento puesto antes de elegir dólares.
            Llamar("ElegirMoneda", "MXN");
            // Switching back to pesos empties the dollar label. Choosing USD again must still
            // apply the discount that was already entered.
            Assert.Equal("", totalUsd.Text);
            Llamar("ElegirMoneda", "USD");
            Assert.Equal("Total en USD ( 4 )", totalUsd.Text);
            carrito.Close();
        });
    }
}
