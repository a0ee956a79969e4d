/*
 * Starts the Windows Forms app: shows unexpected UI-thread exceptions as a message instead of
 * closing, prepares the database and image folder (reporting failures but continuing), and stops
 * before opening any window if the license check returns false. Otherwise it links the cart and
 * inventory windows, runs the cart as main form, and after it is shown runs the backup check once.
 */
namespace ZalraFen;

/// <summary>
/// Punto de entrada: prepara la base de datos, revisa la licencia y abre la
/// ventana del carrito.
/// </summary>
static class Program
    {
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            // This has to be set before any window is created, so UI-thread exceptions reach
            // ThreadException.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) =>
            {
                // The empty catch keeps a failure while showing the message from escaping the
                // handler.
                try { Aviso.Error(Form.ActiveForm, "Ocurrió un error inesperado. El programa sigue funcionando; si se repite, avisa al soporte.\n\nDetalle para el soporte: " + e.Exception.Message, "Error"); }
                catch (Exception) { }
            };
            var errorBD = BaseDatos.Preparar();
            if (errorBD != null)
                Aviso.Error(null, "Error al inicializar la base de datos. La aplicación puede no funcionar correctamente.\n\nDetalle para el soporte: " + errorBD, "Error de Base de Datos");
            if (!Directory.Exists(BaseDatos.CarpetaImagenes))
                try { Directory.CreateDirectory(BaseDatos.CarpetaImagenes); }
                catch (Exception ex) { Aviso.Error(null, "No se pudo crear la carpeta de imágenes: " + ex.Message, "Error"); }
            if (!Licencia.RequerirLicencia()) return;
            var ventaCarrito = new VentanaCarrito();
            var ventaInventario = new VentanaInventario { Carrito = ventaCarrito };
            ventaCarrito.Inventario = ventaInventario;
            var revisarRespaldo = new System.Windows.Forms.Timer { Interval = 900 };
            revisarRespaldo.Tick += (_, _) =>
            {
                // Disposing on the first tick makes the check run once, about 900 ms after the
                // cart window appears.
                revisarRespaldo.Dispose();
                Respaldo.RevisarAlArrancar(ventaCarrito);
            };
            ventaCarrito.Shown += (_, _) => revisarRespaldo.Start();
            Application.Run(ventaCarrito);
        }
    }
