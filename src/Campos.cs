namespace ZalraFen;

/// Ayudas de escritura compartidas por los formularios del sistema.
internal static class Campos
{
    /// Al teclear, la primera palabra empieza en mayúscula y el resto en minúscula, sin
    /// arrebatarle la posición al cursor.
    public static void Capitalizar(TextBox caja) => caja.TextChanged += (_, _) =>
    {
        // Setting Text below raises TextChanged again; the equality check on the next pass is what
        // ends that recursion.
        string original = caja.Text;
        if (original.Length == 0) return;
        // Only the first character is upper-cased, and the rest of the text is lowered, so "ACME
        // Cola" becomes "Acme cola".
        string normal = char.ToUpper(original[0]) + original[1..].ToLower();
        if (normal == original) return;
        int posicion = caja.SelectionStart;
        caja.Text = normal;
        // Reassigning Text moves the caret, so the old position is restored, clamped in case the
        // text got shorter.
        caja.SelectionStart = Math.Min(posicion, normal.Length);
    };

    /// Flecha abajo / arriba recorren los campos de captura (Nombre → Marca → …).
    public static void EnlazarFlechas(params TextBox[] campos)
    {
        for (int i = 0; i < campos.Length; i++)
        {
            // Copied per iteration so each handler keeps its own index instead of sharing the loop
            // variable.
            int indice = i;
            campos[i].KeyDown += (_, e) =>
            {
                // Handled is set only when focus actually moves, so arrows on the first and last
                // fields keep their default behaviour.
                if (e.KeyCode == Keys.Down && indice + 1 < campos.Length)
                { campos[indice + 1].Focus(); e.Handled = true; }
                else if (e.KeyCode == Keys.Up && indice > 0)
                { campos[indice - 1].Focus(); e.Handled = true; }
            };
        }
    }
}
