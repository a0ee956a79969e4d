using System.Drawing.Drawing2D;

namespace ZalraFen;

// Tabla del carrito. La celda se pinta a mano y el clic se resuelve midiendo dónde cayó,
// que es exactamente lo que se ve.
internal class TablaCarrito : TablaDiseno
    {
        /// <summary>
        /// The three colours are used only for the marked row and for the quantity control; the
        /// other colours come from Colores.
        /// </summary>
        private static readonly Color FondoMarcado = ColorTranslator.FromHtml("#EAF2FD");
        private static readonly Color FondoBotones = ColorTranslator.FromHtml("#F3F8FD");
        private static readonly Color OrillaCantidad = ColorTranslator.FromHtml("#D5DEEA");

        private const TextFormatFlags Centro = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
            | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;

        private readonly Font _letra;
        private readonly Font _letraNegrita;
        private readonly Font _letraCodigo;
        private readonly Font _letraCantidad;

        // La barra se dibuja sobre la tabla (no dentro de ella) y no admite el foco, así
        // que el control no roba el teclado a las cajas de texto.
        private readonly VScrollBar _barra = new() { TabStop = false, Enabled = false, Cursor = Cursors.Default };
        /// <summary>
        /// Sum of wheel deltas not yet turned into whole rows. It carries small touchpad deltas
        /// over to later events so they are not lost.
        /// </summary>
        private int _rueda;

        // Se avisa con el renglón y la parte a la que se le dio clic; el formulario decide qué hace.
        public event Action<int, string>? Boton;

        public TablaCarrito()
        {
            // Letras del tamaño justo para la altura de la fila. Se crean una vez y no se
            // tocan sueltas por ahí: las usa también la rutina de pintado.
            _letra = Escala.Letra(12.5f);
            _letraNegrita = Escala.Letra(12.5f, FontStyle.Bold);
            _letraCodigo = Escala.Letra(10.5f);
            _letraCantidad = Escala.Letra(12.5f, FontStyle.Regular, "Segoe UI Semibold");
            TabStop = false;
            ScrollBars = ScrollBars.None;
            // The bar is placed over the right edge of the grid, so the last column is widened by
            // this same width to hold it.
            _barra.Width = SystemInformation.VerticalScrollBarWidth;
            _barra.Scroll += (_, e) =>
            {
                // Setting FirstDisplayedScrollingRowIndex with no rows throws, so an empty cart
                // ignores the bar.
                if (Rows.Count > 0) FirstDisplayedScrollingRowIndex = e.NewValue;
            };
            Controls.Add(_barra);
            RowTemplate.Height = Escala.E(this, 86);
            DefaultCellStyle.Font = _letra;
            foreach (var (nombre, encabezado, peso) in new[]
                     {
                         ("Nombre", "Producto", 288f), ("Precio", "Precio", 149f),
                         ("Cantidad", "Cantidad", 174f), ("Subtotal", "Importe", 200f),
                     })
            {
                // Quantity needs room for two buttons plus the number box, so its minimum is wider
                // than the other columns.
                var minimo = nombre == "Cantidad" ? 130 : 70;
                Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = nombre, HeaderText = encabezado, FillWeight = peso,
                    MinimumWidth = Escala.E(this, minimo), SortMode = DataGridViewColumnSortMode.NotSortable
                });
            }
            // Its width adds the bar's width because the bar covers that strip. The trash icon and
            // its hit box both subtract it to stay centred in the visible part.
            Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Quitar", HeaderText = "", AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = Escala.E(this, 58) + _barra.Width, Resizable = DataGridViewTriState.False,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            Columns[0].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleLeft;
            // The fonts are owned by this control and released with it. Nothing else may dispose
            // them.
            Disposed += (_, _) => { foreach (var letra in new[] { _letra, _letraNegrita, _letraCodigo, _letraCantidad }) letra.Dispose(); };
        }

        protected override void PintarCelda(DataGridViewCellPaintingEventArgs e)
        {
            var g = e.Graphics!;
            var celda = e.CellBounds;
            var row = Rows[e.RowIndex];
            g.SmoothingMode = SmoothingMode.None;
            using (var fondo = new SolidBrush(row.Selected ? FondoMarcado : Color.White)) g.FillRectangle(fondo, celda);
            // Raya de separación entre renglones, y otra entre columnas, salvo en la última.
            using (var raya = new Pen(Colores.Raya))
            {
                g.DrawLine(raya, celda.Left, celda.Bottom - 1, celda.Right, celda.Bottom - 1);
                if (e.ColumnIndex < ColumnCount - 1)
                    g.DrawLine(raya, celda.Right - 1, celda.Top, celda.Right - 1, celda.Bottom - 1);
            }
            // Barra de acento a la izquierda del renglón marcado (solo en el producto).
            if (row.Selected && e.ColumnIndex == 0)
                using (var acento = new SolidBrush(AcentoMarcado))
                    g.FillRectangle(acento, celda.Left, celda.Top, Escala.E(this, 4), celda.Height - 1);
            var texto = e.FormattedValue?.ToString() ?? "";
            // The case numbers follow the order in which the columns are added in the constructor.
            // Reordering the columns needs these cases changed too.
            switch (e.ColumnIndex)
            {
                case 0:
                    // The row's Tag holds the product code shown under the name. A row without a
                    // string Tag shows an empty code line.
                    PintarProducto(g, celda, texto, row.Tag as string ?? "");
                    break;
                case 1:
                    TextRenderer.DrawText(g, texto, _letra, celda, Colores.Tinta, Centro);
                    break;
                case 2:
                    PintarCantidad(g, celda, texto);
                    break;
                case 3:
                    TextRenderer.DrawText(g, texto, _letraNegrita, celda, Colores.Tinta, Centro);
                    break;
                default:
                    // The icon is drawn 24 units wide, but the click box in ParteEn is 36 so the
                    // target is larger than the picture.
                    var lado = Escala.E(this, 24);
                    Iconos.Basura(g, new RectangleF(celda.Left + (celda.Width - _barra.Width - lado) / 2f,
                        celda.Top + (celda.Height - lado) / 2f, lado, lado), Colores.RojoBasura);
                    break;
            }
        }

        // Nombre en negritas y, debajo, la clave más chica y en gris.
        private void PintarProducto(Graphics g, Rectangle r, string nombre, string codigo)
        {
            const TextFormatFlags cuerpo = TextFormatFlags.Left | TextFormatFlags.SingleLine
                | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
            var x = r.Left + Escala.E(this, 22);
            // Never narrower than 10 pixels, so a squeezed column still gets a rectangle to draw
            // into.
            var ancho = Math.Max(10, r.Width - Escala.E(this, 30));
            var altoNombre = TextRenderer.MeasureText(g, "Ag", _letraNegrita, Size.Empty, cuerpo).Height;
            var altoCodigo = TextRenderer.MeasureText(g, "0", _letraCodigo, Size.Empty, cuerpo).Height;
            var hueco = Escala.E(this, 3);
            // Centres the name, gap and code as a block. For example, a height of 86 with a name
            // 22 high, a gap of 3 and a code 17 high puts the top at 22.
            var top = r.Top + (r.Height - altoNombre - hueco - altoCodigo) / 2;
            TextRenderer.DrawText(g, nombre, _letraNegrita, new Rectangle(x, top, ancho, altoNombre), Colores.Tinta, cuerpo);
            TextRenderer.DrawText(g, codigo, _letraCodigo, new Rectangle(x, top + altoNombre + hueco, ancho, altoCodigo), Colores.TintaTenue, cuerpo);
        }

        // Tamaño y lugar del botón "−", del recuadro de la cantidad y del "+". Lo usan
        // tanto el pintado como la medición del clic, para que coincidan siempre.
        private (Rectangle menos, Rectangle caja, Rectangle mas) Partes(Rectangle celda, string texto)
        {
            var boton = Escala.E(this, 34);
            // At least 10 units shorter than the cell, so the control never touches the row lines.
            var alto = Math.Min(Escala.E(this, 40), celda.Height - Escala.E(this, 10));
            var caja = Math.Max(Escala.E(this, 56), TextRenderer.MeasureText(texto, _letraCantidad).Width + Escala.E(this, 10));
            // The number box shrinks so both buttons still fit, but never below 30. For example, a
            // 174-wide cell with 34-wide buttons caps the box at 174−10−68 = 96. A 56 box then
            // starts at (174−68−56)/2 = 25 from the left.
            caja = Math.Max(Escala.E(this, 30), Math.Min(caja, celda.Width - Escala.E(this, 10) - 2 * boton));
            var x = celda.Left + (celda.Width - 2 * boton - caja) / 2;
            var y = celda.Top + (celda.Height - alto) / 2;
            return (new Rectangle(x, y, boton, alto), new Rectangle(x + boton, y, caja, alto), new Rectangle(x + boton + caja, y, boton, alto));
        }

        private void PintarCantidad(Graphics g, Rectangle r, string texto)
        {
            var (menos, caja, mas) = Partes(r, texto);
            // Anti-aliasing is turned on here only and reset at the start of each cell, so
            // straight grid lines stay sharp.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var camino = Escala.Redondeado(Rectangle.FromLTRB(menos.Left, menos.Top, mas.Right, mas.Bottom), Escala.E(this, 7));
            using (var fondo = new SolidBrush(FondoBotones)) g.FillPath(fondo, camino);
            g.FillRectangle(Brushes.White, caja);
            using (var orilla = new Pen(OrillaCantidad))
            {
                g.DrawLine(orilla, caja.Left, caja.Top, caja.Left, caja.Bottom);
                g.DrawLine(orilla, caja.Right, caja.Top, caja.Right, caja.Bottom);
                g.DrawPath(orilla, camino);
            }
            using var trazo = new Pen(Colores.Tinta, Math.Max(1.5f, Escala.E(this, 2))) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            float radio = Escala.E(this, 6.5);
            var centroY = menos.Top + menos.Height / 2f;
            var centroMenos = menos.Left + menos.Width / 2f;
            var centroMas = mas.Left + mas.Width / 2f;
            g.DrawLine(trazo, centroMenos - radio, centroY, centroMenos + radio, centroY);
            g.DrawLine(trazo, centroMas - radio, centroY, centroMas + radio, centroY);
            g.DrawLine(trazo, centroMas, centroY - radio, centroMas, centroY + radio);
            TextRenderer.DrawText(g, texto, _letraCantidad, caja, Colores.Tinta, Centro);
        }

        // Devuelve a qué botón cayó un clic dentro de la celda, midiendo con la misma
        // rutina de pintado para que el área activa sea exactamente la que se ve.
        private string? ParteEn(int fila, int columna, Point enCelda)
        {
            // Header clicks arrive with row −1 and must not raise Boton.
            if (fila < 0 || fila >= Rows.Count || columna < 0) return null;
            var celda = GetCellDisplayRectangle(columna, fila, false);
            var p = new Point(celda.X + enCelda.X, celda.Y + enCelda.Y);
            if (columna == 2)
            {
                // Geometry is recomputed from the current text, so a wider number moves the
                // buttons and the hit test follows.
                var (menos, _, mas) = Partes(celda, Rows[fila].Cells[2].FormattedValue?.ToString() ?? "");
                if (menos.Contains(p)) return "menos";
                if (mas.Contains(p)) return "mas";
            }
            if (columna == ColumnCount - 1)
            {
                var lado = Escala.E(this, 36);
                var caja = new Rectangle(celda.Left + (celda.Width - _barra.Width - lado) / 2, celda.Top + (celda.Height - lado) / 2, lado, lado);
                if (caja.Contains(p)) return "quitar";
            }
            return null;
        }

        protected override void OnCellMouseClick(DataGridViewCellMouseEventArgs e)
        {
            base.OnCellMouseClick(e);
            if (e.Button != MouseButtons.Left) return;
            var quien = ParteEn(e.RowIndex, e.ColumnIndex, e.Location);
            if (quien != null) Boton?.Invoke(e.RowIndex, quien);
        }

        // Doble clic en el "+" o el "−": el segundo clic también cuenta.
        protected override void OnCellMouseDoubleClick(DataGridViewCellMouseEventArgs e)
        {
            base.OnCellMouseDoubleClick(e);
            if (e.Button != MouseButtons.Left) return;
            var quien = ParteEn(e.RowIndex, e.ColumnIndex, e.Location);
            // The first click already raised its event. The double-click adds the second press for
            // "−" and "+" only, so a double click on the trash never asks to remove twice.
            if (quien is "menos" or "mas") Boton?.Invoke(e.RowIndex, quien);
        }

        protected override void OnCellMouseMove(DataGridViewCellMouseEventArgs e)
        {
            base.OnCellMouseMove(e);
            Cursor = ParteEn(e.RowIndex, e.ColumnIndex, e.Location) != null ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Without this the hand cursor stays after leaving over a button.
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Never less than 1, so LargeChange and the page size used by the wheel are never zero.
        /// </summary>
        private int Caben() => Math.Max(1, (ClientSize.Height - ColumnHeadersHeight) / RowTemplate.Height);

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            _barra.SetBounds(ClientSize.Width - _barra.Width, 0, _barra.Width, ClientSize.Height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var caben = Caben();
            var hayScroll = Rows.Count > caben;
            _barra.Enabled = hayScroll;
            // With LargeChange equal to the visible rows, the largest reachable value is Count −
            // caben, which matches the clamp below.
            _barra.Maximum = Math.Max(0, Rows.Count - 1);
            _barra.LargeChange = caben;
            // The bar is synced on every paint, so scrolling by wheel, keyboard or code keeps it
            // in step.
            _barra.Value = hayScroll ? Math.Clamp(FirstDisplayedScrollingRowIndex, 0, Rows.Count - caben) : 0;
        }

        // Rueda del mouse: un "clic" de la rueda son 120; tantas filas por clic como diga el sistema, o una página si así está configurado.
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            var lineas = SystemInformation.MouseWheelScrollLines;
            _rueda += e.Delta;
            // MouseWheelScrollLines is negative when the system is set to scroll a page, so the
            // page size is used instead. For example, a delta of 40 with 1 line gives 0 steps and
            // is kept; after 120 in total it gives 1.
            var pasos = _rueda * (lineas > 0 ? lineas : Caben()) / 120;
            if (pasos == 0) return;
            // The remainder is dropped once a step happens, so partial leftovers don't drift.
            _rueda = 0;
            if (Rows.Count > Caben())
                FirstDisplayedScrollingRowIndex = Math.Clamp(FirstDisplayedScrollingRowIndex - pasos, 0, Rows.Count - Caben());
        }
    }
