/*
 * Draws a large clickable action card. Each paint first draws the shadowed card, then lays out
 * everything from the current client size: a tinted rounded tile holding an icon drawn by the
 * caller's delegate, an arrow at the right, and a title above a badge showing the key. When the
 * pointer is over the card, the fill and border colors change. A click clears that hover look and
 * then runs the command.
 */
using System.Drawing.Drawing2D;

namespace ZalraFen;
/// Una tarjeta grande: icono + título + tecla, con sombra.
sealed class TarjetaAccion : Control
{
    /// <summary>
    /// Shadow size in 96-ppi units. AreaTarjeta keeps this margin free so the shadow rings stay
    /// inside the control.
    /// </summary>
    public const int Sombra = 6;
    private readonly string _titulo, _tecla;
    private readonly Action<Graphics, RectangleF, Color> _icono;
    private readonly Color _colorIcono, _fondoIcono;
    private bool _encima;

    public TarjetaAccion(string titulo, string tecla, Action<Graphics, RectangleF, Color> icono,
        Color colorIcono, Color fondoIcono, Action comando)
    {
        _titulo = titulo; _tecla = tecla; _icono = icono; _colorIcono = colorIcono; _fondoIcono = fondoIcono;
        Cursor = Cursors.Hand;
        Margin = Padding.Empty;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);   // no toma el foco
        // Hover is cleared and the card repainted before the command runs, so it is not left
        // highlighted when the command takes over.
        Click += (_, _) => { _encima = false; Invalidate(); comando(); };
    }

    protected override void OnMouseEnter(EventArgs e) { _encima = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _encima = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Colores.Fondo);
        RectangleF area = Escala.AreaTarjeta(ClientSize, Escala.E(this, Sombra));
        Escala.Tarjeta(g, area, Escala.E(this, 14),
            _encima ? Color.FromArgb(247, 250, 255) : Color.White, Escala.E(this, Sombra),
            _encima ? ColorTranslator.FromHtml("#b9d3f2") : null);

        // El icono: un cuadro redondeado con color suave y el trazo adentro
        float lado = Math.Clamp(area.Height - 2 * Escala.E(this, 14), Escala.E(this, 36), Escala.E(this, 86));
        // The tile side is the card height minus two 14-unit margins, clamped to 36–86. At 96 ppi,
        // a 100-pixel area gives 72, and a 60-pixel area gives 32, which becomes 36.
        RectangleF cuadro = new(area.X + Escala.E(this, 16), area.Y + (area.Height - lado) / 2f, lado, lado);
        using (GraphicsPath p = Escala.Redondeado(cuadro, lado * 0.2f))
        { using SolidBrush b = new(_fondoIcono); g.FillPath(b, p); }
        // Iconos.Fondo is shared static state. It is set to this card's tile color just before the
        // delegate draws.
        Iconos.Fondo = _fondoIcono;
        // The icon is inset by 23% of the side on each edge, so it uses the middle 54% of the
        // tile.
        _icono(g, RectangleF.Inflate(cuadro, -lado * 0.23f, -lado * 0.23f), _colorIcono);
        float flecha = Escala.E(this, 16);
        RectangleF fl = new(area.Right - Escala.E(this, 12) - flecha, area.Y + (area.Height - flecha) / 2f, flecha, flecha);
        Iconos.Flecha(g, fl, Colores.FlechaTarjeta);

        // Título que se acomoda solo si es largo, y debajo la insignia con la tecla
        int left = (int)(cuadro.Right + Escala.E(this, 14)), ancho = Math.Max(10, (int)fl.Left - Escala.E(this, 4) - left);
        TextFormatFlags sinMarca = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
        Font fuenteTitulo = null!; Size tam = Size.Empty;
        // Steps the bold font down from 13 to 8 points in half-point steps. It stops at the first
        // size whose wrapped title fits the width in at most two lines. If none fits, the 8-point
        // font stays and the ellipsis trims the text. Each earlier font is disposed.
        for (float punto = 13f; punto >= 8f; punto -= 0.5f)
        {
            fuenteTitulo?.Dispose();
            fuenteTitulo = Escala.Letra(punto, FontStyle.Bold, "Segoe UI");
            tam = TextRenderer.MeasureText(g, _titulo, fuenteTitulo, new Size(ancho, 0), sinMarca);
            int altoL = TextRenderer.MeasureText(g, "Ag", fuenteTitulo, Size.Empty, sinMarca).Height;
            if (tam.Height <= altoL * 2 && tam.Width <= ancho) break;
        }
        using Font fuenteTecla = Escala.Letra(9.5f, FontStyle.Regular, "Segoe UI");
        Size medidaTecla = TextRenderer.MeasureText(g, _tecla, fuenteTecla, Size.Empty,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
        Rectangle insignia = new(0, 0, medidaTecla.Width + Escala.E(this, 18), medidaTecla.Height + Escala.E(this, 8));
        int hueco = Escala.E(this, 8);
        // The title, the gap and the badge are centered vertically together as one block.
        int top = (int)(area.Y + (area.Height - (tam.Height + hueco + insignia.Height)) / 2f);
        TextRenderer.DrawText(g, _titulo, fuenteTitulo, new Rectangle(left, top, ancho, tam.Height),
            Colores.Tinta, TextFormatFlags.Top | sinMarca);
        // The title font is not held in a using, so it is disposed here after its last use.
        fuenteTitulo.Dispose();
        insignia.Location = new Point(left, top + tam.Height + hueco);
        using (GraphicsPath p = Escala.Redondeado(insignia, Escala.E(this, 6)))
        { using SolidBrush b = new(Colores.Insignia); g.FillPath(b, p); }
        TextRenderer.DrawText(g, _tecla, fuenteTecla, insignia, Colores.Tinta,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter
            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }
}
