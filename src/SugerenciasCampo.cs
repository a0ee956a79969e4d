using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZalraFen;

/// <summary>
/// Sugerencias bajo un campo (cliente, producto) en los modales de escritura.
/// Soporta selección con las flechas: el campo conserva el foco y la
/// lista flotante se mueve aparte.
/// </summary>
internal class SugerenciasCampo
{
    private readonly TextBox _caja;
    private readonly Control _marco;
    private readonly ListaSugerencias _lista;
    private readonly Func<string, List<(string Key, string Mostrar)>> _candidatos;
    private readonly Action<string> _alElegir;
    private List<(string Key, string Mostrar)> _datos = new();

    public SugerenciasCampo(Form dueno, CampoTexto campo,
        Func<string, List<(string Key, string Mostrar)>> candidatos,
        Action<string> alElegir)
    {
        _caja = campo.Caja;
        _marco = campo;
        _candidatos = candidatos;
        _alElegir = alElegir;
        _lista = new ListaSugerencias(dueno);
        _lista.Elegido += _ => Elegir();

        // KeyUp refilters after the text has already changed, so the lookup always sees the
        // current text.
        _caja.KeyUp += (_, e) =>
        {
            // Las flechas las maneja KeyDown; Tab, Enter y Escape no
            // refiltran. Acá solo se refiltra ante texto nuevo.
            if (e.KeyCode is Keys.Tab or Keys.Enter or Keys.Escape
                or Keys.Up or Keys.Down) return;
            Filtrar();
        };
        _caja.KeyDown += (_, e) =>
        {
            // Arrows are only consumed while the list is visible; otherwise they keep their normal
            // behaviour in the text box.
            if (!Hay) return;
            if (e.KeyCode == Keys.Up) { _lista.Mover(-1); e.Handled = true; }
            else if (e.KeyCode == Keys.Down) { _lista.Mover(1); e.Handled = true; }
        };
        // La lista se cierra cuando el foco se va del campo (salvo que lo
        // recupere enseguida) o cuando la ventana deja de estar activa.
        _caja.LostFocus += (_, _) => dueno.BeginInvoke(() =>
        {
            if (!_caja.Focused) Cerrar();
        });
        dueno.Deactivate += (_, _) => Cerrar();
        // The list is a separate floating window created against the owner, so it is disposed when
        // the owner closes.
        dueno.FormClosed += (_, _) => _lista.Dispose();
    }

    /// <summary>Si la lista de sugerencias está visible.</summary>
    public bool Hay => _lista.Visible;

    public void Cerrar()
    {
        _lista.Ocultar();
        // Clearing the data keeps a stale Indice from matching an entry after the list is hidden.
        _datos = new();
    }

    /// <summary>
    /// Elige la sugerencia seleccionada y se la entrega al `_alElegir`.
    /// Devuelve si había algo para elegir. El campo se limpia antes de
    /// avisar.
    /// </summary>
    public bool Elegir()
    {
        // Indice is read before the Hay check, but it is only used when the list is visible and it
        // falls within _datos.
        var indice = _lista.Indice;
        if (!Hay || indice < 0 || indice >= _datos.Count) return false;
        var key = _datos[indice].Key;
        // The list is closed and the field cleared before the callback runs, so the callback can
        // fill or refocus the field without an old list reappearing.
        Cerrar();
        _caja.Clear();
        _alElegir(key);
        return true;
    }

    private void Filtrar()
    {
        var texto = _caja.Text.Trim();
        // Text under two characters, or only digits once spaces are removed, such as "77 12",
        // closes the list instead of suggesting.
        if (texto.Length < 2 || Codigos.SonDigitos(texto.Replace(" ", "")))
        {
            Cerrar();
            return;
        }
        // At most eight candidates are kept, and their order is what the candidate function
        // returns.
        _datos = _candidatos(texto).Take(8).ToList();
        if (_datos.Count == 0)
        {
            Cerrar();
            return;
        }
        var b = _marco.RectangleToScreen(_marco.ClientRectangle);
        // The list opens at the field's bottom-left corner in screen coordinates and is at least
        // the field's width, or at least 420 scaled pixels if the field is narrower.
        _lista.Mostrar(_datos.Select(d => d.Mostrar).ToList(), new Point(b.Left, b.Bottom),
            Math.Max(_marco.Width, Escala.E(_marco, 420)));
    }
}
