using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Almerio.Lanzador
{
    /// <summary>El lanzador: baja el juego, lo deja al día y lo abre.
    /// <para>Dos instancias no se pisan: con un mutex, la segunda trae al
    /// frente la que estuviera abierta y se cierra.</para>
    ///
    /// <para>Comandos: <c>--prueba</c> (sin ventana), con <c>--reparar</c>
    /// para volver a comprobar todos los archivos.</para></summary>
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            var ajustes = Ajustes.Leer(args);
            Directory.CreateDirectory(ajustes.Datos);
            Registro.Ruta = Path.Combine(ajustes.Datos, "launcher.log");
            // Logs the first 12 hex characters of the exe's own hash to tell launcher builds
            // apart.
            Registro.Escribir("Lanzador " + Hash.DeArchivo(ajustes.Exe).Substring(0, 12) +
                " · servidor " + ajustes.Servidor + " · juego " + ajustes.Juego);

            // Test mode is handled before the mutex, so it can run while a windowed instance is
            // open and never brings it to the front. Without the mutex it leaves the .nuevo alone.
            if (args.Contains("--prueba"))
            {
                return PruebaSinVentana.Ejecutar(ajustes, args.Contains("--reparar"));
            }

            using (var mutex = new Mutex(false, "Local\\AlmerioLauncher"))
            {
                bool propietario;
                // After a self-update the new process waits up to 10 s for the old one to release
                // the mutex. Otherwise it gives up at once.
                try { propietario = mutex.WaitOne(args.Contains("--actualizado") ? 10000 : 0); }
                catch (AbandonedMutexException) { propietario = true; }
                if (!propietario) { Ventana.TraerAlFrente(); return 0; }
                try
                {
                    // Cleanup of the new exe happens only once ownership is held, so it never
                    // competes with another running instance.
                    Autoactualizacion.LimpiarNuevo(ajustes.Exe);
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new Ventana(ajustes));
                    return 0;
                }
                finally { mutex.ReleaseMutex(); }
            }
        }
    }
}
