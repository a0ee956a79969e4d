/*
 * Builds one fixed sale, with a long item name and a weighed item, on 80 mm and 58 mm paper. It
 * strips the ESC/GS commands and checks the printed text line by line. It also checks the TextoPy
 * wrap and center helpers on their own.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ZalraFen.Pruebas;

/// El ticket de venta en ESC/POS, con la razón social y la dirección envueltas y centradas.
public class TicketTests
{
    /// <summary>
    /// The totals are 3 × 18.50 = 55.50 plus 0.255 × 160 = 40.80, which gives 96.30. Paying 100.00
    /// leaves 3.70 change. A discount is subtracted from the total that is passed in.
    /// </summary>
    private static byte[] Venta(string papel, double descuento = 0) => Ticket.Venta(
        new OrderedDictionary<string, RenglonCarrito>
        {
            ["7501"] = new() { Nombre = "Piña de oro grande y dulce", Precio = 18.5, Cantidad = 3 },
            ["200"] = new() { Nombre = "Jamón", Precio = 160, Cantidad = 0.255, Unidad = "KG" },
        },
        96.3 - descuento, "$100.00", "$3.70",
        new Dictionary<string, string>
        {
            ["papel"] = papel, ["razon_social"] = "ABARROTES LA ESPERANZA DEL NORTE",
            ["direccion"] = "Av. Revolución 1234, Col. Centro, Monterrey", ["telefono"] = "8112345678",
        },
        new DateTime(2026, 12, 14, 9, 5, 7), "PC12AB34", descuento);

    // Los renglones impresos, sin los comandos ESC/GS que van delante.
    private static string[] Renglones(byte[] ticket) =>
        Regex.Replace(Encoding.GetEncoding(850).GetString(ticket), "\u001b@|\u001b[taE].|\u001d!.|\u001dVB.", "").Split('\n');

    [Fact]
    public void TicketDe80mmLlevaTablaCorteYRenglonesDe42()
    {
        var ticket = Venta("80");
        // On 80 mm paper the selected character table is 2.
        Assert.Equal(new byte[] { 27, 64, 27, 116, 2 }, ticket.Take(5));
        Assert.Equal(new byte[] { 29, 86, 66, 0 }, ticket.Skip(ticket.Length - 4));
        Assert.Contains((byte)164, ticket);   // la ñ en la tabla 850
        var texto = Renglones(ticket);
        // Razón social en doble tamaño (19 columnas): la primera palabra sola, el resto envuelto.
        Assert.Contains("      ABARROTES     ", texto);
        // The expected lines match one leading space plus centering in 19 columns. "LA ESPERANZA
        // DEL" is 16 wide and leaves 3 spare. Because 3 and 19 are both odd, 2 go left and 1 goes
        // right.
        Assert.Contains("   LA ESPERANZA DEL ", texto);
        Assert.Contains("        NORTE       ", texto);
        Assert.Contains("    Av. Revolución 1234, Col. Centro,   ", texto);
        Assert.Contains("                Monterrey               ", texto);
        // On 80 mm, the folio, date and time share one line.
        Assert.Contains("  Folio: PC12AB34  14/12/2026   09:05:07", texto);
        Assert.Contains("  Piña de oro grande y dulce      $55.50", texto);
        // The weighed line shows a three-decimal quantity times the unit price.
        Assert.Contains("       0.255 x $160.00", texto);
        // The count is 4, not 3.255, so the 0.255 KG line is not added as-is.
        Assert.Contains("  Articulos vendidos:                  4", texto);
        // No line may exceed 42 columns.
        Assert.DoesNotContain(texto, l => l.Length > 42);
    }

    [Fact]
    public void TicketDe58mmPoneFolioYFechaAparteCortaNombresYDesgloseDescuento()
    {
        // 9.63 is 10% of 96.30, so the total passed in becomes 86.67.
        var texto = Renglones(Venta("58", descuento: 9.63));
        Assert.Contains("  Folio: PC12AB34", texto);
        Assert.Contains("  Fecha: 14/12/2026", texto);
        Assert.Contains("  Hora:  09:05:07", texto);
        // On 58 mm, the long name is cut and marked with a period to leave room for the amount.
        Assert.Contains("  Piña de oro grand.    $55.50", texto);
        // With a discount, the subtotal is printed before it and the discount as a negative
        // amount.
        Assert.Contains("  Subtotal:             $96.30", texto);
        Assert.Contains("  Descuento:            -$9.63", texto);
    }

    [Fact]
    public void EnvolverYCentrarComoPython()
    {
        // Leading spaces on the first line are kept, runs of spaces between words collapse, and
        // trailing space is dropped.
        Assert.Equal(["  uno", "dos", "tres"], TextoPy.Envolver("  uno dos   tres ", 8));
        Assert.Empty(TextoPy.Envolver("   ", 10));
        // A word longer than the width is split into width-sized pieces.
        Assert.Equal(["abcde", "fghij", "k"], TextoPy.Envolver("abcdefghijk", 5));
        // A hyphen is a break point, and "texto-" (6) fits in 7.
        Assert.Equal(["un", "texto-", "largo", "de", "prueba"], TextoPy.Envolver("un texto-largo de prueba", 7));
        // El espacio impar va a la izquierda solo si el ancho es impar.
        Assert.Equal("  ab ", TextoPy.Centrar("ab", 5));
        Assert.Equal(" abc  ", TextoPy.Centrar("abc", 6));
        // Text wider than the width comes back unchanged.
        Assert.Equal("demasiado", TextoPy.Centrar("demasiado", 4));
    }
}
