/*
 * Shows the .png, .jpg and .jpeg files of the image folder as a maximized grid of square
 * thumbnails, each with a shortened name and its own delete button, plus a counter and a button
 * that deletes every image. Refrescar rebuilds the grid on Shown and after each deletion: it reads
 * the folder through Archivos and gets each thumbnail from Miniatura, which crops and caches
 * bitmaps. Deletions ask for confirmation first, then refresh the grid and call the constructor's
 * callback so the caller can react. Cached bitmaps are disposed only when the form closes.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace ZalraFen;

/// <summary>Ventana "Ver Imágenes" con las miniaturas de las imágenes publicitarias y su botón Eliminar.</summary>
internal class VisorImagenes : Form
{
    readonly FlowLayoutPanel _cuadricula;
    readonly Label _contador;
    readonly Action _alCambiar;          // Se invoca al eliminar imágenes
    readonly int _tam;                   // Lado de cada miniatura
    /// <summary>
    /// The key includes last-write time and length, so a file replaced under the same name gets a
    /// new thumbnail. Entries for changed or deleted files stay here until FormClosed disposes
    /// them.
    /// </summary>
    readonly Dictionary<(string archivo, DateTime modificado, long tamano), Image> _miniaturas = new();

    public VisorImagenes(Action alCambiar)
    {
        _alCambiar = alCambiar;
        Text = "Ver Imágenes";
        BackColor = Colores.GrisVentana;
        if (Escala.Icono is { } ic) Icon = ic;
        ShowInTaskbar = false;
        MinimizeBox = false;
        KeyPreview = true;
        StartPosition = FormStartPosition.Manual;
        Location = new Point(40, 40);
        Size = new Size(1024, 768);
        WindowState = FormWindowState.Maximized;
        // Thumbnail side scaled once from 130; the picture boxes, placeholders and name-label
        // width all derive from it.
        _tam = Escala.E(this, 130);

        var titulo = new Label
        {
            Text = "Imágenes Publicitarias Cargadas",
            Font = Escala.Letra(14, FontStyle.Bold), ForeColor = Colores.VentanaTexto,
            AutoSize = true, Anchor = AnchorStyles.Top,
        };
        _contador = new Label
        {
            Font = Escala.Letra(11), ForeColor = Colores.VentanaTexto, AutoSize = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
        };

        var btnEliminarTodas = new BotonPlano("Eliminar Todas", "rojo", 12)
        { Size = new Size(Escala.E(this, 126), Escala.E(this, 34)), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        var btnCerrar = new BotonPlano("Cerrar", "azul", 12)
        { Size = new Size(Escala.E(this, 126), Escala.E(this, 34)), Anchor = AnchorStyles.Top | AnchorStyles.Right };

        var marcoCuadricula = new Panel { BackColor = ColorTranslator.FromHtml("#cccccc"), Padding = new Padding(1), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        _cuadricula = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, AutoScroll = true };
        marcoCuadricula.Controls.Add(_cuadricula);
        Controls.AddRange(new Control[] { titulo, _contador, btnEliminarTodas, btnCerrar, marcoCuadricula });

        var margen = Escala.E(this, 30);
        // Positions are computed once from the ClientSize at construction; the anchors then keep
        // the buttons on the right and stretch the grid frame when the window is maximized.
        titulo.Location = new Point((ClientSize.Width - titulo.PreferredWidth) / 2, Escala.E(this, 16));
        var fila = titulo.Top + titulo.PreferredHeight + Escala.E(this, 4);
        btnEliminarTodas.Location = new Point(ClientSize.Width - margen - btnEliminarTodas.Width, fila);
        btnCerrar.Location = new Point(btnEliminarTodas.Left - Escala.E(this, 8) - btnCerrar.Width, fila);
        _contador.Location = new Point(margen, fila + (btnCerrar.Height - _contador.PreferredHeight) / 2);
        var inicio = fila + btnCerrar.Height + Escala.E(this, 8);
        marcoCuadricula.Bounds = new Rectangle(margen, inicio, ClientSize.Width - 2 * margen, ClientSize.Height - inicio - Escala.E(this, 16));

        btnCerrar.Click += (_, _) => Close();
        btnEliminarTodas.Click += (_, _) => EliminarTodas();
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        Shown += (_, _) => Refrescar();
        FormClosed += (_, _) => { foreach (var img in _miniaturas.Values) img.Dispose(); };
    }

    /// <summary>
    /// Returns bare file names, filtered by extension regardless of case and sorted
    /// case-insensitively. A missing folder or any I/O error yields an empty list, so the grid
    /// shows its empty message.
    /// </summary>
    static List<string> Archivos()
    {
        try
        {
            if (!Directory.Exists(BaseDatos.CarpetaImagenes)) return new List<string>();
            var exts = new[] { ".png", ".jpg", ".jpeg" };
            return Directory.GetFiles(BaseDatos.CarpetaImagenes)
                .Select(Path.GetFileName).OfType<string>()
                .Where(f => exts.Any(x => f.ToLowerInvariant().EndsWith(x, StringComparison.Ordinal)))
                .OrderBy(f => f.ToLowerInvariant(), StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception) { return new List<string>(); }
    }

    Image Miniatura(string nombre)
    {
        var ruta = Path.Combine(BaseDatos.CarpetaImagenes, nombre);
        var info = new FileInfo(ruta);
        var clave = (nombre, info.LastWriteTimeUtc, info.Length);
        if (_miniaturas.TryGetValue(clave, out var cacheada)) return cacheada;

        // The file is read fully into memory so no handle on it stays open. The decoded image is
        // disposed after drawing, and only the new bitmap is kept.
        using var ms = new MemoryStream(File.ReadAllBytes(ruta));
        using var img = Image.FromStream(ms);
        // Recortar al cuadrado centrado (como object-fit: cover).
        var escala = Math.Max((double)_tam / img.Width, (double)_tam / img.Height);
        // Keeps at least one pixel when truncation of a very thin image would give zero.
        var ancho = Math.Max(1, (int)(img.Width * escala));
        var alto = Math.Max(1, (int)(img.Height * escala));
        var x = (int)Math.Floor((ancho - _tam) / 2.0);
        var y = (int)Math.Floor((alto - _tam) / 2.0);

        var bmp = new Bitmap(_tam, _tam, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(img, new Rectangle(-x, -y, ancho, alto));
        }
        // If reading or decoding throws, nothing is cached and the exception reaches Refrescar,
        // which shows a placeholder instead.
        _miniaturas[clave] = bmp;
        return bmp;
    }

    public void Refrescar()
    {
        _cuadricula.SuspendLayout();
        // The old panels are disposed, not just removed. Their bitmaps belong to the cache and are
        // reused on the next pass.
        foreach (var c in _cuadricula.Controls.Cast<Control>().ToList()) c.Dispose();

        var nombres = Archivos();
        _contador.Text = $"{nombres.Count} imagen(es)";

        if (nombres.Count == 0)
        {
            _cuadricula.Controls.Add(new Label
            {
                Text = "No hay imágenes cargadas.", Font = Escala.Letra(11), ForeColor = Colores.VentanaTenue,
                AutoSize = true, Margin = new Padding(Escala.E(this, 20)),
            });
        }

        foreach (var nombre in nombres)
        {
            var panel = new Panel { BackColor = Color.White, Margin = new Padding(Escala.E(this, 10)) };

            Control visual;
            try
            {
                visual = new PictureBox
                {
                    Image = Miniatura(nombre), Size = new Size(_tam + 2, _tam + 2), Padding = new Padding(1), BackColor = Colores.GrisBorde,
                };
            }
            catch (Exception)
            {
                visual = new Label
                {
                    Text = "⚠", ForeColor = Colores.VentanaTenue, Size = new Size(_tam, _tam), TextAlign = ContentAlignment.MiddleCenter,
                    Font = Escala.Letra(12),
                };
            }

            // Names longer than 18 characters keep their first 15 plus "...", so a 20-character
            // name shows as 18.
            var nombreCorto = nombre.Length > 18 ? nombre[..15] + "..." : nombre;
            var etiqueta = new Label
            {
                Text = nombreCorto, Font = Escala.Letra(11), ForeColor = Colores.VentanaTexto, AutoSize = true,
                UseMnemonic = false, MaximumSize = new Size(_tam, 0),
            };
            var btnEliminar = new BotonPlano("Eliminar", "rojo", 12) { Size = new Size(Escala.E(this, 100), Escala.E(this, 34)) };
            // Each button captures its own file name, because the foreach variable is fresh on
            // every iteration.
            btnEliminar.Click += (_, _) => Eliminar(nombre);

            // The column is as wide as the wider of the thumbnail (_tam + 2) and the button, and
            // all three controls are centred in it.
            var ancho = Math.Max(visual.Width, btnEliminar.Width);
            visual.Location = new Point((ancho - visual.Width) / 2, 0);
            etiqueta.Size = etiqueta.PreferredSize;
            etiqueta.Location = new Point((ancho - etiqueta.Width) / 2, visual.Bottom + Escala.E(this, 4));
            btnEliminar.Location = new Point((ancho - btnEliminar.Width) / 2, etiqueta.Bottom + Escala.E(this, 2));
            panel.Controls.AddRange(new[] { visual, etiqueta, btnEliminar });
            // The panel ends at the button's bottom edge; the spacing between cards comes from its
            // margin.
            panel.Size = new Size(ancho, btnEliminar.Bottom);
            _cuadricula.Controls.Add(panel);
        }
        _cuadricula.ResumeLayout();
    }

    void Eliminar(string nombre)
    {
        // If the delete fails, an error is shown and the method returns before the refresh and the
        // callback.
        if (!Confirmacion.Pregunta(this, $"¿Eliminar la imagen \"{nombre}\"?", "Eliminar Imagen")) return;
        try { File.Delete(Path.Combine(BaseDatos.CarpetaImagenes, nombre)); }
        catch (Exception ex) { Aviso.Error(this, "No se pudo eliminar la imagen: " + ex.Message, "Error"); return; }
        Refrescar();
        _alCambiar();
    }

    void EliminarTodas()
    {
        // Re-reads the folder rather than the grid, so the confirmation count reflects the files
        // present now. An empty folder returns without asking.
        var nombres = Archivos();
        if (nombres.Count == 0) return;
        if (!Confirmacion.Pregunta(this, $"¿Eliminar las {nombres.Count} imágenes cargadas? Esta acción no se puede deshacer.", "Eliminar Todas")) return;

        var fallidas = new List<string>();
        foreach (var nombre in nombres)
        {
            try { File.Delete(Path.Combine(BaseDatos.CarpetaImagenes, nombre)); }
            catch (Exception ex) { fallidas.Add(nombre + ": " + ex.Message); }
        }
        Refrescar();
        _alCambiar();
        // The grid and callback are updated first; the warning then lists at most the first five
        // failures.
        if (fallidas.Count > 0) Aviso.Advertencia(this, "Se eliminaron con algunos problemas:\n" + string.Join("\n", fallidas.Take(5)), "Eliminar Todas");
    }
}
