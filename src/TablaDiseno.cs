/*
 * A read-only, full-row-select grid that paints its own header and body cells and draws a thin
 * outline around the body with rounded bottom corners. OnCellPainting sends header cells to
 * PintarEncabezado and body cells to PintarCelda, then marks each cell handled. OnPaint adds the
 * outline after the base paint. The header colour is kept in a field that the header painter
 * reads, and the header font belongs to the grid and is disposed with it.
 */
namespace ZalraFen;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// La tabla del diseño: encabezado en color con la misma redondez que la tarjeta de
/// alrededor, y lo seleccionado con una marca a la izquierda.
/// </summary>
internal class TablaDiseno : DataGridView
{
    /// <summary>
    /// Protected and static, so a subclass that overrides PintarCelda can reuse the same accent.
    /// </summary>
    protected static readonly Color AcentoMarcado = ColorTranslator.FromHtml("#3B82F6");
    private Color _colorEncabezado;
    private readonly Font _letraEncabezado = Escala.Letra(12.5f, FontStyle.Regular, "Segoe UI Semibold");

    /// <summary>
    /// A plain field that is read on every header paint; assigning it does not repaint the grid by
    /// itself.
    /// </summary>
    public Color RayaEncabezado = Colores.MarinoRaya;

    public TablaDiseno()
    {
        DoubleBuffered = true;
        ReadOnly = true;
        AllowUserToAddRows = AllowUserToDeleteRows = AllowUserToResizeRows = AllowUserToResizeColumns =
            AllowUserToOrderColumns = false;
        RowHeadersVisible = false;
        MultiSelect = false;
        SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Sin marco propio: la tarjeta que la rodea ya lo pone.
        BorderStyle = BorderStyle.None;
        CellBorderStyle = DataGridViewCellBorderStyle.None;
        BackgroundColor = Color.White;
        // Los encabezados se pintan a mano; si no, toman el estilo visual del sistema.
        EnableHeadersVisualStyles = false;
        StandardTab = true;
        ShowCellToolTips = false;
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        ColumnHeadersHeight = Escala.E(this, 48);
        ColorEncabezado = Colores.Marino;
        Disposed += (_, _) => _letraEncabezado.Dispose();
    }

    public Color ColorEncabezado
    {
        get => _colorEncabezado;
        set
        {
            _colorEncabezado = value;
            // The field feeds the custom header painter, and the default header style gets the
            // same colour for both normal and selected states; Invalidate repaints with the new
            // value.
            ColumnHeadersDefaultCellStyle.BackColor = ColumnHeadersDefaultCellStyle.SelectionBackColor = value;
            Invalidate();
        }
    }

    /// <summary>Las celdas y el encabezado se pintan a mano.</summary>
    protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e)
    {
        base.OnCellPainting(e);
        // This skips cells a CellPainting handler already took, and the row-header column
        // (ColumnIndex below zero). A RowIndex of -1 is the column-header row.
        if (e.Handled || e.ColumnIndex < 0 || e.Graphics is null) return;
        if (e.RowIndex < 0) PintarEncabezado(e.Graphics, e.CellBounds, e.ColumnIndex);
        else PintarCelda(e);
        e.Handled = true;
    }

    protected virtual void PintarCelda(DataGridViewCellPaintingEventArgs e)
    {
        var g = e.Graphics!;
        var r = e.CellBounds;
        // Base painting draws everything except the focus rectangle, so no dotted outline appears
        // on the current cell.
        e.Paint(r, DataGridViewPaintParts.All & ~DataGridViewPaintParts.Focus);
        g.SmoothingMode = SmoothingMode.None;
        // The last column gets no separator; its right edge is left to the outline that OnPaint
        // draws.
        if (e.ColumnIndex < ColumnCount - 1)
            using (var lapiz = new Pen(Colores.Raya))
                g.DrawLine(lapiz, r.Right - 1, r.Top, r.Right - 1, r.Bottom - 1);
        // Only the first cell of a selected row draws the accent bar, so it shows once at the
        // row's left edge.
        if (e.ColumnIndex == 0 && Rows[e.RowIndex].Selected)
            using (var brocha = new SolidBrush(AcentoMarcado))
                g.FillRectangle(brocha, r.Left, r.Top, Escala.E(this, 4), r.Height);
    }

    private void PintarEncabezado(Graphics g, Rectangle r, int columna)
    {
        int radio;
        g.SmoothingMode = SmoothingMode.None;
        var fondo = new SolidBrush(_colorEncabezado);
        // Covers a radio-by-radio square with the background colour, then refills one quarter of a
        // circle of diameter 2*radio inside that square. For example, with radio 9 on the left,
        // the square and the circle both start at r.Left, so the top-left quarter rounds the
        // corner. The clip is saved and restored so later drawing is not cut.
        void Esquina(int x, int xCirculo)
        {
            using (var sobre = new SolidBrush(BackgroundColor))
                g.FillRectangle(sobre, x, r.Top, radio, radio);
            using var clip = g.Clip;
            g.SetClip(new Rectangle(x, r.Top, radio, radio), CombineMode.Intersect);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillEllipse(fondo, xCirculo, r.Top, 2 * radio, 2 * radio);
            g.SmoothingMode = SmoothingMode.None;
            g.Clip = clip;
        }

        try
        {
            g.FillRectangle(fondo, r);
            // Esquina reads radio, so it must be assigned here before either corner call.
            radio = Escala.E(this, 9);
            var ultima = columna == ColumnCount - 1;
            // Un redondel en cada punta, como la tarjeta que la rodea.
            if (columna == 0) Esquina(r.Left, r.Left);
            if (ultima) Esquina(r.Right - radio, r.Right - 2 * radio);
            if (!ultima)
                using (var lapiz = new Pen(RayaEncabezado))
                    g.DrawLine(lapiz, r.Right - 1, r.Top, r.Right - 1, r.Bottom - 1);
            var columnaW = Columns[columna];
            var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
            // Only MiddleLeft headers get the indent; every other alignment is centred
            // horizontally, and long text ends in an ellipsis.
            if (columnaW.HeaderCell.Style.Alignment == DataGridViewContentAlignment.MiddleLeft)
                // Alineado a la izquierda, con una sangría desde el borde de la celda.
                TextRenderer.DrawText(g, columnaW.HeaderText, _letraEncabezado,
                    Rectangle.FromLTRB(r.Left + Escala.E(this, 22), r.Top, r.Right, r.Bottom), Color.White,
                    flags);
            else TextRenderer.DrawText(g, columnaW.HeaderText, _letraEncabezado, r, Color.White,
                    flags | TextFormatFlags.HorizontalCenter);
        }
        finally
        {
            // The brush is disposed in finally because Esquina also fills with it.
            fondo.Dispose();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The outline starts at the header's bottom edge, since the header draws its own rounded
        // top corners.
        var cabecera = ColumnHeadersHeight;
        var diametro = 2 * Escala.E(this, 9);
        float izq = 0;
        float der = Width - 1;
        float aba = Height - 1;
        using var camino = new GraphicsPath();
        camino.AddLine(izq, cabecera, izq, aba - diametro / 2f);
        // Each arc uses the same diameter as the header corners, so the top and bottom corners of
        // the grid match.
        camino.AddArc(izq, aba - diametro, diametro, diametro, 180, -90);
        camino.AddLine(izq + diametro / 2f, aba, der - diametro / 2f, aba);
        camino.AddArc(der - diametro, aba - diametro, diametro, diametro, 90, -90);
        camino.AddLine(der, aba - diametro / 2f, der, cabecera);
        using var lapiz = new Pen(Colores.BordeTarjeta);
        g.DrawPath(lapiz, camino);
    }
}
