namespace ZalraFen;

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>Botón con su icono a la izquierda y el texto a la derecha, que es como lo piden los botones del encabezado.</summary>
internal class BotonIcono : BotonPlano
{
    private readonly Action<Graphics, RectangleF, Color> _icono;

    public BotonIcono(string texto, Color fondo, Color encima, Action<Graphics, RectangleF, Color> icono,
                      float puntos = 13)
        : base(texto, fondo, encima, Color.White, puntos)
    {
        _icono = icono;
        // The radius is given in unscaled units. OnPaint scales it with Escala.E.
        Radio = 10;
    }

    /// <summary>Icono, aire, texto y el relleno de los lados: el ancho que necesita para no cortar la palabra.</summary>
    public int AnchoNecesario() =>
        TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding).Width + Escala.E(this, 88);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing with the parent's colour fills the corners outside the rounded shape so they
        // blend with what is behind the button.
        g.Clear(Parent?.BackColor ?? Color.White);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var ruta = Escala.Redondeado(new(0, 0, Width - 1, Height - 1), Escala.E(this, Radio)))
        using (var brocha = new SolidBrush(_encima ? Encima : Fondo))
            g.FillPath(brocha, ruta);

        var tamaño = Escala.E(this, 24);
        var hueco = Escala.E(this, 12);
        var medidaTexto = TextRenderer.MeasureText(g, Text, Font, Size.Empty,
            TextFormatFlags.NoPadding | TextFormatFlags.Left);
        // The icon, the gap and the text are centred together as one group, so the icon moves when
        // the text changes.
        var x0 = (Width - (tamaño + hueco + medidaTexto.Width)) / 2f;
        _icono(g, new(x0, (Height - tamaño) / 2f, tamaño, tamaño), Letra);
        TextRenderer.DrawText(g, Text, Font, new Point((int)(x0 + tamaño + hueco), (Height - medidaTexto.Height) / 2),
            Letra, TextFormatFlags.NoPadding | TextFormatFlags.Left);
    }
}
