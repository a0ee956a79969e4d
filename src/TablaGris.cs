using System.Drawing;
using System.Windows.Forms;

namespace ZalraFen;

/// <summary>
/// Tabla de solo lectura con el mismo aspecto del resto de la caja: fondo
/// gris, encabezado oscuro, selección azul.
/// </summary>
internal static class TablaGris
{
    /// <summary>
    /// `columnas` trae el nombre, el encabezado y el ancho relativo de
    /// cada columna; las que tienen `derecha` en true alinean su contenido
    /// a la izquierda y las demás al centro.
    /// </summary>
    public static DataGridView Crear(Control dueno, params (string nombre, string encabezado, int ancho, bool derecha)[] columnas)
    {
        var t = new DataGridView
        {
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BorderStyle = BorderStyle.FixedSingle,
            CellBorderStyle = DataGridViewCellBorderStyle.None,
            BackgroundColor = Colores.GrisTabla,
            EnableHeadersVisualStyles = false,
            StandardTab = true,
            ShowCellToolTips = false,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        // Row height goes through Escala.E with the owner control, so a 29-pixel row follows the
        // owner's scaling, and AltoParaRenglones reads this same value back.
        t.RowTemplate.Height = Escala.E(dueno, 29);
        t.DefaultCellStyle.Font = Escala.Letra(12F, FontStyle.Regular, "Segoe UI");
        t.DefaultCellStyle.ForeColor = Colores.VentanaTexto;
        t.DefaultCellStyle.BackColor = Colores.GrisTabla;
        t.DefaultCellStyle.SelectionBackColor = Colores.VentanaAzul;
        t.DefaultCellStyle.SelectionForeColor = Color.White;
        t.ColumnHeadersDefaultCellStyle.Font = Escala.Letra(11F, FontStyle.Bold, "Segoe UI");
        t.ColumnHeadersDefaultCellStyle.BackColor = Colores.TextoOscuro;
        t.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        t.ColumnHeadersDefaultCellStyle.SelectionBackColor = Colores.TextoOscuro;
        t.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        // With AutoSize header height, this vertical padding adds to the header's measured height,
        // and ColumnHeadersHeight, which AltoParaRenglones uses, includes it.
        t.ColumnHeadersDefaultCellStyle.Padding = new Padding(0, Escala.E(dueno, 4), 0, Escala.E(dueno, 4));

        foreach (var (nombre, encabezado, ancho, derecha) in columnas)
        {
            // FillWeight is relative under Fill mode, so weights 2 and 1 split the available width
            // two-thirds and one-third.
            var c = new DataGridViewTextBoxColumn
            {
                Name = nombre,
                HeaderText = encabezado,
                FillWeight = ancho,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            // Cells of columns flagged derecha are aligned MiddleLeft and all others MiddleCenter,
            // while headers are always centered.
            c.DefaultCellStyle.Alignment = derecha ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleCenter;
            t.Columns.Add(c);
        }
        // The grid is returned without being added to the owner; the owner is only used for
        // scaling.
        return t;
    }

    /// <summary>
    /// Alto, en píxeles, que conviene darle a la franja de una tabla para
    /// que quepa justo su encabezado más `renglones` filas.
    /// </summary>
    public static int AltoParaRenglones(DataGridView t, int renglones)
        => t.ColumnHeadersHeight + t.RowTemplate.Height * renglones + 2;
}
