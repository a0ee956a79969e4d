using System.Drawing;
using System.Windows.Forms;

namespace ZalraFen
{
    /// <summary>Etiqueta cuyo mensaje parpadea y se oculta tras unos segundos.</summary>
    internal class MensajeParpadeante : Label
    {
        private readonly Color _color;
        private readonly System.Windows.Forms.Timer _parpadeo = new() { Interval = 300 };
        private readonly System.Windows.Forms.Timer _ocultar = new() { Interval = 2000 };
        private int _indice;

        /// <summary>Se dispara tras cada cambio del mensaje para que el contenedor lo recentre.</summary>
        public event Action? CambioDeTamano;

        public MensajeParpadeante(Color color, Color fondo)
        {
            _color = color;
            ForeColor = color;
            BackColor = fondo;
            Font = Escala.Letra(13, FontStyle.Bold);
            AutoSize = true;
            Visible = false;
            // Even counts use the message color and odd counts use the background color, making
            // the text invisible on every other tick.
            _parpadeo.Tick += (_, _) => ForeColor = (++_indice % 2 == 0) ? _color : BackColor;
            _ocultar.Tick += (_, _) => Ocultar();
            // Los Timer también derivan de Component: liberarlos junto con el control.
            Disposed += (_, _) => { _parpadeo.Dispose(); _ocultar.Dispose(); };
        }

        public void Mostrar(string texto)
        {
            Text = texto;
            ForeColor = _color;
            // The count restarts at 0 so every new message begins its blink cycle visible.
            _indice = 0;
            Visible = true;
            _parpadeo.Stop();
            // Stop then Start restarts both intervals, so a new message gets the full 2 s before
            // it hides, even if one was already showing.
            _parpadeo.Start();
            _ocultar.Stop();
            _ocultar.Start();
            // The event fires after the text changes so AutoSize has already given the new size
            // when the container recenters it.
            CambioDeTamano?.Invoke();
        }

        public void Ocultar()
        {
            _parpadeo.Stop();
            _ocultar.Stop();
            // The text is emptied so a later AutoSize layout does not reserve room for the hidden
            // message.
            Text = "";
            Visible = false;
            CambioDeTamano?.Invoke();
        }
    }
}
