using System.Drawing;
using System.Windows.Forms;
using Button = System.Windows.Forms.Button;

namespace ZalraFen;

/// <summary>
/// Los dos mensajes que ve quien no tiene una llave válida. No preguntan nada:
/// al primero le dices o que sigas o que escribas la llave, al segundo le pides
/// la llave y ya.
/// </summary>
internal static class DialogosLicencia
{
    private static readonly Color Bg = C("#EBEBEB");
    private static readonly Color PanelGris = C("#DBDBDB");
    private static readonly Color Verde = C("#22c55e");
    private static readonly Color VerdeHover = C("#16a34a");
    private static readonly Color Rojo = C("#ef4444");
    private static readonly Color RojoHover = C("#dc2626");
    private static readonly Color RojoTexto = C("#b32a26");
    private static readonly Color Azul = C("#3B8ED0");
    private static readonly Color AzulHover = C("#36719F");
    private static readonly Color Texto = C("#1A1A1A");
    private static readonly Color VerdeDato = C("#146024");
    private static readonly Color Enlace = C("#1d4ed8");
    // Azul claro de fondo y el azul suave de la tarjeta del aviso de prueba.
    private static readonly Color AzulFondo = C("#C5E3FD");
    private static readonly Color AzulTarjeta = C("#EFF5FC");
    private static readonly Color AzulBorde = C("#3B8ED0");

    private static Color C(string hex) => ColorTranslator.FromHtml(hex);

    private static Label Etiqueta(string texto, float puntos, Color fondo, Color color,
        FontStyle estilo = FontStyle.Regular, int anchoMaximo = 0, bool centrado = false,
        string familia = "Segoe UI")
    {
        var etiqueta = new Label
        {
            Text = texto,
            Font = Escala.Letra(puntos, estilo, familia),
            BackColor = fondo,
            ForeColor = color,
            AutoSize = true,
            UseMnemonic = false, // sin & como tecla de acceso
            TextAlign = centrado ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft
        };
        if (anchoMaximo > 0)
            etiqueta.MaximumSize = new Size(anchoMaximo, 0); // el texto se parte en varias líneas
        // The size is fixed at once, so callers can read Width and Height for layout before the
        // label is shown.
        etiqueta.Size = etiqueta.PreferredSize;
        return etiqueta;
    }

    // Dos botones a ancho parejo, medido contra la ventana.
    private static Panel FilaDeBotones(DialogoBase dlg, Color fondo, BotonPlano izquierdo, BotonPlano derecho)
    {
        var fila = new Panel { BackColor = fondo, Height = Escala.E(dlg, 44) };
        fila.Controls.Add(izquierdo);
        fila.Controls.Add(derecho);
        fila.Resize += (_, _) =>
        {
            int espacio = Escala.E(dlg, 12);
            // Any odd leftover pixel goes to the right button, so both buttons together always
            // fill the row exactly.
            int mitad = (fila.Width - espacio) / 2;
            izquierdo.SetBounds(0, 0, mitad, fila.Height);
            derecho.SetBounds(mitad + espacio, 0, fila.Width - mitad - espacio, fila.Height);
        };
        return fila;
    }

    private static BotonPlano BotonCuadrado(string texto, Color color, Color encima, Action accion)
    {
        var boton = new BotonPlano(texto, color, encima, Color.White) { Radio = 0, ConMarco = true };
        boton.Click += (_, _) => accion();
        return boton;
    }

    // ---------- vino a probar --------------------------------------------

    /// <summary>
    /// Aviso de la versión de prueba con el tiempo restante. Con
    /// <paramref name="recienIniciada"/> el texto lo presenta como una bienvenida
    /// a la prueba. Devuelve true si se queda, false si cierra; si pide escribir
    /// la clave, devuelve lo que resulte de la activación.
    /// </summary>
    public static bool Prueba(double segundosRestantes, bool recienIniciada = false)
    {
        bool seguir = false;
        bool abrirActivacion = false;

        Color fondo = AzulTarjeta;
        string titular, aviso;
        if (recienIniciada)
        {
            titular = "Bienvenido a tu periodo de prueba";
            aviso = "Cuando se acabe el plazo, el programa va a pedir la clave de activación " +
                    "de tu proveedor para poder abrirse.";
        }
        else
        {
            titular = "Estás usando la versión de prueba";
            aviso = "Al terminar el plazo, el programa pide la clave de activación para poder abrirse.";
        }

        using var dlg = new DialogoBase("Versión de prueba", AzulFondo, Verde);
        var titulo = Etiqueta(titular, 13, fondo, Texto, FontStyle.Bold);
        // Subtítulo «TIEMPO DE PRUEBA RESTANTE», la cifra grande en verde abajo
        // y el enlace «Ya tengo mi clave» debajo de los botones.
        var rotulo = Etiqueta("TIEMPO DE PRUEBA RESTANTE", 10, fondo, Texto, FontStyle.Bold);
        var tiempo = Etiqueta(Licencia.TextoRestante(segundosRestantes), 34, fondo, VerdeDato, FontStyle.Bold);
        var aviso2 = Etiqueta(aviso, 11, fondo, Texto, anchoMaximo: Escala.E(dlg, 380), centrado: true);

        // Seleccionado por defecto: Continuar; la selección resalta con un
        // recuadro oscuro fino.
        BotonPlano btnSalir = null!, btnContinuar = null!;
        int seleccion = 1;
        void Refrescar()
        {
            btnSalir.Contorno = seleccion == 0 ? Texto : null;
            btnContinuar.Contorno = seleccion == 1 ? Texto : null;
            btnSalir.Invalidate();
            btnContinuar.Invalidate();
        }
        btnSalir = BotonCuadrado("Salir", Rojo, RojoHover, () => { seguir = false; dlg.Close(); });
        btnContinuar = BotonCuadrado("Continuar", Verde, VerdeHover, () => { seguir = true; dlg.Close(); });
        var filaBotones = FilaDeBotones(dlg, fondo, btnSalir, btnContinuar);
        // Refrescar runs only after both buttons exist, because it reads both of them. Until then
        // they hold the null! placeholders.
        Refrescar();
        var enlace = Etiqueta("Ya tengo mi clave de activación", 9, fondo, Enlace, FontStyle.Underline);
        enlace.Cursor = Cursors.Hand;
        enlace.Click += (_, _) => { abrirActivacion = true; dlg.Close(); };
        var ayuda = Etiqueta("Flechas  cambiar        Enter  confirmar        Esc  salir", 8, fondo, Texto);

        // La tarjeta interna (fondo azul-blanco con borde).
        const int carta = 460; // ancho interior mínimo
        // The card grows past the minimum width when the big time figure needs it, leaving 90
        // scaled pixels of margin around it.
        int tarjetaAncho = Math.Max(Escala.E(dlg, carta), tiempo.Width + Escala.E(dlg, 90));
        int x = Escala.E(dlg, 12);
        int y = Escala.E(dlg, 20), rellenoLateral = Escala.E(dlg, 26);
        // anchoDentro is the card width minus the outer margin on both sides. anchoAdentro also
        // removes the side padding. Controls are centred in that inner width.
        int anchoDentro = tarjetaAncho - 2 * x;
        int anchoAdentro = anchoDentro - 2 * rellenoLateral;
        var tarjeta = new PanelRedondo { Relleno = fondo, Radio = 0, Borde = 2, ColorBorde = AzulBorde, Width = anchoDentro };
        void Poner(Control c, int espacio, bool llenar = false)
        {
            y += espacio;
            if (llenar) c.Width = anchoAdentro;
            // Each control is centred horizontally. If a control is wider than anchoAdentro, it
            // starts left of the padding.
            c.Location = new Point(rellenoLateral + (anchoAdentro - c.Width) / 2, y);
            tarjeta.Controls.Add(c);
            y += c.Height;
        }
        Poner(titulo, 0);
        Poner(rotulo, Escala.E(dlg, 16));
        Poner(tiempo, Escala.E(dlg, 2));
        Poner(aviso2, Escala.E(dlg, 12));
        Poner(filaBotones, Escala.E(dlg, 18), llenar: true);
        Poner(enlace, Escala.E(dlg, 14));
        Poner(ayuda, Escala.E(dlg, 10));
        // y ends at the bottom of the last control, so the card height is that plus a 20 scaled
        // pixel bottom margin.
        tarjeta.Height = y + Escala.E(dlg, 20);
        dlg.Apilar(x, x, anchoDentro, (tarjeta, 0));
        // Left and Right both flip the choice between 0 and 1, because there are just two buttons.
        dlg.Teclas[Keys.Left] = dlg.Teclas[Keys.Right] = () => { seleccion = 1 - seleccion; Refrescar(); };
        // Enter on Exit only closes the dialog, so seguir stays false and the method returns
        // false. Only Continue sets it to true.
        dlg.Teclas[Keys.Enter] = () => { if (seleccion == 1) seguir = true; dlg.Close(); };
        dlg.Teclas[Keys.Escape] = () => { seguir = false; dlg.Close(); };
        dlg.MostrarSobre();

        // The link wins over the buttons. When it was clicked, the result is whatever the
        // activation dialog returns, not seguir.
        return abrirActivacion ? Activacion() : seguir;
    }

    // ---------- vino activación ------------------------------------------

    /// <summary>
    /// Sin llave válida el programa no navega: el único camino es pegar una.
    /// Devuelve true si alguien llegó a instalarla (entonces el programa sigue).
    /// `motivo`, si llega, se muestra en rojo bajo el título.
    /// </summary>
    public static bool Activacion(string? motivo = null)
    {
        bool activado = false;
        using var dlg = new DialogoBase("Activación requerida", Bg,
            motivo != null ? Rojo : Verde);
        int carta = Escala.E(dlg, 380);

        Label titulo = Etiqueta("Este equipo no tiene una licencia activa",
            13, Bg, Texto, FontStyle.Bold);
        // El motivo, si lo hay, va en rojo bajo el título.
        Label? mensaje = motivo is null
            ? null : Etiqueta(motivo, 10, Bg, RojoTexto, anchoMaximo: carta);
        Label instrucciones = Etiqueta("Para comprar tu clave, entra a licencias-pos.example, " +
            "da clic en Comprar licencia y pega este ID de equipo:",
            10, Bg, Texto, anchoMaximo: carta);

        // El ID va dentro de una caja gris de sólo lectura, con el botón de
        // copiar a la derecha.
        string idEquipo = Licencia.ObtenerIdEquipo();
        var filaId = new Panel { BackColor = Bg };
        var campoId = new CampoTexto(Escala.Letra(14, FontStyle.Regular, "Consolas"), PanelGris, PanelGris);
        ((TextBox)campoId.Caja).Text = idEquipo;
        ((TextBox)campoId.Caja).ReadOnly = true;
        campoId.Caja.TextAlign = HorizontalAlignment.Center;
        campoId.Caja.ForeColor = Texto; // el ID en color normal, no gris de campo deshabilitado
        campoId.Height = campoId.Caja.Height + Escala.E(dlg, 12);
        var copiar = new BotonPlano("Copiar", Azul, AzulHover, Color.White, 10) { Radio = 0, ConMarco = false };
        // The width is measured on "Copiado", the longer text, so the button does not resize when
        // its label swaps.
        copiar.Size = new Size(TextRenderer.MeasureText("Copiado", copiar.Font).Width + Escala.E(dlg, 28), campoId.Height);
        var temporizador = new System.Windows.Forms.Timer { Interval = 1500 };
        temporizador.Tick += (_, _) => { temporizador.Stop(); copiar.Text = "Copiar"; };
        copiar.Click += (_, _) =>
        {
            // A clipboard failure is ignored. The button still shows "Copiado".
            try { Clipboard.SetText(idEquipo); } catch { }
            copiar.Text = "Copiado";
            // Stop then Start restarts the 1.5 s countdown, so repeated clicks keep "Copiado"
            // showing for a full interval after the last one.
            temporizador.Stop();
            temporizador.Start();
        };
        filaId.Controls.Add(campoId);
        filaId.Controls.Add(copiar);
        filaId.Height = campoId.Height;
        filaId.Resize += (_, _) =>
        {
            copiar.Left = filaId.Width - copiar.Width;
            // The ID box takes the width left over after the copy button, minus an 8 scaled pixel
            // gap.
            campoId.SetBounds(0, 0, copiar.Left - Escala.E(dlg, 8), filaId.Height);
        };

        // La clave se normaliza y se formatea con guiones mientras se escribe.
        Label instrClave = Etiqueta("Escribe aquí tu clave de activación:", 10, Bg, Texto);
        var campoClave = new CampoTexto(Escala.Letra(15, FontStyle.Bold, "Consolas"), Color.White, Color.White);
        campoClave.Caja.TextAlign = HorizontalAlignment.Center;
        campoClave.Caja.ForeColor = Texto;
        campoClave.Height = campoClave.Caja.Height + Escala.E(dlg, 16);
        campoClave.Caja.KeyUp += (_, e) =>
        {
            // Tab, the caret keys (End, Home, Left, Up) and Right are skipped, so moving through
            // the field never rewrites the text or jumps the caret to the end.
            if (e.KeyCode == Keys.Tab || (e.KeyCode >= Keys.End && e.KeyCode <= Keys.Left) || e.KeyCode == Keys.Right) return;
            string soloDigitos = Licencia.NormalizarClave(campoClave.Caja.Text);
            // The key holds at most 24 characters, so extra typed characters are dropped before
            // the dashes go back in.
            if (soloDigitos.Length > 24) soloDigitos = soloDigitos[..24];
            string formateada = Licencia.FormatearClave(soloDigitos);
            // Text is written back only when it changes, because each write moves the caret to the
            // end and would break editing in the middle.
            if (formateada != campoClave.Caja.Text)
            {
                campoClave.Caja.Text = formateada;
                campoClave.Caja.SelectionStart = formateada.Length;
            }
        };
        Label ayudaClave = Etiqueta("Son 24 caracteres, con este formato:  XXXXXX-XXXXXX-XXXXXX-XXXXXX",
            8, Bg, Texto);
        // La fila del error queda igual de alta esté o no puesto el texto.
        Label error = Etiqueta("", 9, Bg, RojoTexto, anchoMaximo: carta);
        // An empty label would measure near zero height. The minimum keeps one line of space
        // reserved, so the first error shown does not shift the layout.
        error.MinimumSize = new Size(0, error.Font.Height);

        void Activar()
        {
            var (ok, texto) = Licencia.GuardarLicencia(campoClave.Caja.Text);
            if (ok) { activado = true; dlg.Close(); return; }
            // El aviso puede partirse en dos líneas con el texto real: el diálogo
            // crece por su parte de abajo, no empuja lo de arriba hacia abajo.
            int altoPrevio = error.Height;
            error.Text = texto;
            error.Size = error.PreferredSize;
            // crecio is negative when a shorter message replaces a longer one. The dialog then
            // shrinks and the controls below move up.
            int crecio = error.Height - altoPrevio;
            if (crecio != 0)
            {
                // Only controls placed below the error row move. The rows above it keep their
                // positions.
                foreach (Control c in dlg.Controls)
                    if (c.Top > error.Top) c.Top += crecio;
                dlg.ClientSize = new Size(dlg.ClientSize.Width, dlg.ClientSize.Height + crecio);
            }
        }
        var salir = BotonCuadrado("Salir", Rojo, RojoHover, dlg.Close);
        var activar = BotonCuadrado("Activar", Verde, VerdeHover, Activar);
        var filaBotones = FilaDeBotones(dlg, Bg, salir, activar);
        var pie = Etiqueta("Enter  activar        Esc  salir", 8, Bg, Texto);
        pie.Anchor = AnchorStyles.Top;

        // Todo con el ancho de la tarjeta.
        int anchoTarjeta = Math.Max(Escala.E(dlg, 460), Math.Max(titulo.Width, ayudaClave.Width) + Escala.E(dlg, 80)) - 2 * Escala.E(dlg, 32);
        var centrables = new[] { titulo, mensaje, instrucciones, instrClave, ayudaClave, error };
        foreach (Control c in centrables)
            if (c != null) c.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        filaBotones.Width = anchoTarjeta;
        filaId.Width = campoClave.Width = anchoTarjeta;
        campoClave.Anchor = filaBotones.Anchor = filaId.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        // The order of this list is the top-to-bottom order. Each number is the gap above that
        // row.
        var filas = new List<(Control, int)> { (titulo, 0) };
        // The motive row is added only when a motive was passed, so the rows below sit higher
        // without one.
        if (mensaje != null) filas.Add((mensaje, Escala.E(dlg, 8)));
        filas.Add((instrucciones, Escala.E(dlg, 14)));
        filas.Add((filaId, Escala.E(dlg, 6)));
        filas.Add((instrClave, Escala.E(dlg, 16)));
        filas.Add((campoClave, Escala.E(dlg, 4)));
        filas.Add((ayudaClave, Escala.E(dlg, 4)));
        filas.Add((error, Escala.E(dlg, 6)));
        filas.Add((filaBotones, Escala.E(dlg, 18)));
        filas.Add((pie, Escala.E(dlg, 12)));
        dlg.Apilar(Escala.E(dlg, 32), Escala.E(dlg, 24), anchoTarjeta, filas.ToArray());

        // Enter runs the same check as the Activate button, so a failure shows the error and
        // leaves the dialog open.
        dlg.Teclas[Keys.Enter] = Activar;
        dlg.Teclas[Keys.Escape] = () => dlg.Close();
        // Focus is set once the dialog is shown, because it has no effect on a control that is not
        // yet visible.
        dlg.Shown += (_, _) => campoClave.Caja.Focus();
        dlg.MostrarSobre();
        // The timer is not added to the dialog's controls, so it is released here by hand after
        // the modal dialog closes.
        temporizador.Dispose();
        return activado;
    }
}
