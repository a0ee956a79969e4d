/*
 * Drives a SugerenciasCampo inside a real dialog, using a filter over three fixed products. Typing
 * is simulated by setting the text and raising key-up, and the arrows by raising key-down. The
 * test checks when the list opens, how the highlight moves, and that choosing hands over the key,
 * closes the list and clears the field.
 */
namespace ZalraFen.Pruebas;

/// La lista flotante de sugerencias bajo un campo, manejada por SugerenciasCampo.
public class SugerenciasTests
{
    [Fact]
    public void TextoConCandidatosAbreLaListaLasFlechasLaRecorrenYElegirEntregaLaClave()
    {
        Entorno.EnVentanas(() =>
        {
            using var dueno = new DialogoBase("Devolución / Cambio", Color.White, Color.White);
            var campo = new CampoTexto(Escala.Letra(12), Color.White, Color.Gray) { Size = new Size(320, 44) };
            dueno.Controls.Add(campo);
            string? elegido = null;
            // The filter keeps names that contain the typed text, ignoring case. The callback
            // stores the chosen key.
            var sugerencias = new SugerenciasCampo(dueno, campo,
                texto => new[] { ("A1", "Arroz blanco"), ("A2", "Arroz integral"), ("C1", "Café") }
                    .Where(p => p.Item2.ToLowerInvariant().Contains(texto.ToLowerInvariant())).ToList(),
                clave => elegido = clave);
            dueno.Show();
            campo.Caja.Focus();
            // The list is reached through its _lista field so its highlight index and screen
            // position can be checked.
            var lista = Entorno.Campo<ListaSugerencias>(sugerencias, "_lista");

            // Each write is followed by a key-up event, as real typing would produce.
            void Escribir(string texto)
            {
                campo.Caja.Text = texto;
                Entorno.Tecla(campo.Caja, "OnKeyUp", Keys.A);
            }

            // One letter keeps the list closed even though all three names contain "a".
            Escribir("a");
            Assert.False(sugerencias.Hay);
            Escribir("12 34");
            Assert.False(sugerencias.Hay);
            // "arroz" matches A1 and A2, and the list opens with nothing highlighted (-1).
            Escribir("arroz");
            Assert.True(sugerencias.Hay);
            Assert.Equal(-1, lista.Indice);
            Assert.True(lista.Left >= campo.RectangleToScreen(campo.ClientRectangle).Left);
            // Three Downs over two items end at 1: -1 to 0, 0 to 1, then it stays at 1. The Up at
            // 207 returns to 0, so Elegir delivers A1.
            Entorno.Tecla(campo.Caja, "OnKeyDown", Keys.Down);
            Entorno.Tecla(campo.Caja, "OnKeyDown", Keys.Down);
            Entorno.Tecla(campo.Caja, "OnKeyDown", Keys.Down);
            Assert.Equal(1, lista.Indice);
            Entorno.Tecla(campo.Caja, "OnKeyDown", Keys.Up);
            Assert.True(sugerencias.Elegir());
            Assert.Equal("A1", elegido);
            Assert.False(sugerencias.Hay);
            Assert.Equal("", campo.Caja.Text);
            Escribir("nada");
            Assert.False(sugerencias.Hay);
        });
    }
}
