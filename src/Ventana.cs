/*
 * Shows news, server status and update progress in a fixed-size window, and runs the whole update
 * check when the window is first shown. OnShown starts three async tasks without awaiting them.
 * They share the one Red client and the cancellation token that OnFormClosed cancels.
 * ComprobarAsync builds an Actualizador for the chosen folder, recovers, fetches the manifest
 * (falling back to offline play on network errors), may swap in a new launcher and close, then
 * plans and applies the update and enables Play. Progress comes in through Informar on any thread
 * and is copied and queued to the UI thread for Mostrar. A named auto-reset event lets a second
 * instance bring this window to the front.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Almerio.Lanzador
{
    /// <summary>La ventana: noticias, estado del servidor, el progreso de la
    /// actualización y el botón de jugar.</summary>
    internal sealed class Ventana : Form
    {
        // Con este nombre una segunda instancia pide a la abierta que salga al frente.
        const string NombreAviso = "Local\\AlmerioLauncherFrente";

        readonly Ajustes _ajustes;
        readonly Red _red = new Red("AlmerioLauncher/1");
        /// <summary>
        /// Creates the named event, or opens it if it already exists. Auto-reset means each Set
        /// releases the registered wait exactly once.
        /// </summary>
        readonly EventWaitHandle _aviso = new EventWaitHandle(false, EventResetMode.AutoReset, NombreAviso);
        readonly CancellationTokenSource _cancelar = new CancellationTokenSource();
        readonly TextBox _noticias = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Bounds = new Rectangle(12, 12, 616, 190) };
        readonly Label _servidor = new Label { Bounds = new Rectangle(12, 210, 616, 20) };
        readonly Label _carpetaJuego = new Label { Bounds = new Rectangle(12, 232, 616, 20) };
        readonly Label _estado = new Label { Bounds = new Rectangle(12, 258, 616, 20), Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
        readonly Label _detalle = new Label { Bounds = new Rectangle(12, 280, 616, 20) };
        readonly ProgressBar _barra = new ProgressBar { Bounds = new Rectangle(12, 304, 616, 22), Maximum = 1000 };
        readonly Button _carpeta = new Button { Text = "Game folder...", Bounds = new Rectangle(12, 340, 120, 32), Enabled = false };
        readonly Button _jugar = new Button { Text = "Play", Bounds = new Rectangle(508, 340, 120, 32), Enabled = false };
        /// <summary>
        /// Kept so OnFormClosed can unregister the wait before the event it watches is disposed.
        /// </summary>
        readonly RegisteredWaitHandle _esperaAviso;
        /// <summary>
        /// Replaced on every ComprobarAsync, so a folder change gets a fresh updater bound to the
        /// new root.
        /// </summary>
        Actualizador _actualizador;
        Manifiesto _manifiesto;
        /// <summary>
        /// Set by Jugar and read by the JuegoAbierto callback given to the updater.
        /// </summary>
        Process _juego;
        /// <summary>
        /// Ensures a screenshot is started at most once, even though Mostrar runs for every
        /// progress report.
        /// </summary>
        bool _capturando;

        /// <summary>
        /// Fase.Nada has no entry, so Mostrar shows an empty status for it.
        /// </summary>
        static readonly Dictionary<Fase, string> TextosFase = new Dictionary<Fase, string>
        {
            { Fase.Conectando, "Connecting..." }, { Fase.Comprobando, "Checking files..." },
            { Fase.Descargando, "Downloading..." }, { Fase.Verificando, "Verifying..." },
            { Fase.Instalando, "Installing..." }, { Fase.Listo, "Ready." }
        };

        sealed class Noticia
        {
            public string Titulo = "";
            public string Texto = "";
        }

        public Ventana(Ajustes ajustes)
        {
            _ajustes = ajustes;
            Text = "Almerio Launcher";
            ClientSize = new Size(640, 384);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            _carpeta.Visible = !ajustes.JuegoFijado;
            Controls.AddRange(new Control[] { _noticias, _servidor, _carpetaJuego, _estado, _detalle, _barra, _carpeta, _jugar });
            _jugar.Click += (s, e) => Jugar();
            _carpeta.Click += (s, e) => ElegirCarpeta();
            // A timeout of -1 waits forever, and false keeps the wait registered so every later
            // signal is handled. The callback runs on a pool thread, which is why it marshals to
            // the UI thread with BeginInvoke.
            _esperaAviso = ThreadPool.RegisterWaitForSingleObject(_aviso, (s, t) => BeginInvoke((Action)SalirAlFrente), null, -1, false);
        }

        /// <summary>Lo llama una segunda instancia: la ventana abierta sale al frente.</summary>
        public static void TraerAlFrente()
        {
            try
            {
                // OpenExisting throws WaitHandleCannotBeOpenedException when no window has created
                // the event; that is swallowed, so the call then does nothing.
                using (var aviso = EventWaitHandle.OpenExisting(NombreAviso)) aviso.Set();
            }
            catch (WaitHandleCannotBeOpenedException) { }
        }

        void SalirAlFrente()
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The three tasks run concurrently. Their awaits resume on the UI context, so they can
            // set control text directly. Each one catches its own exceptions, so discarding the
            // tasks loses no error.
            _ = CargarNoticiasAsync();
            _ = CargarEstadoAsync();
            _ = ComprobarAsync();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Cancelling stops any download still in flight. The wait is unregistered before the
            // event is disposed so its callback cannot fire on a closed handle.
            _cancelar.Cancel();
            _esperaAviso.Unregister(null);
            _aviso.Dispose();
            base.OnFormClosed(e);
        }

        async Task CargarNoticiasAsync()
        {
            try
            {
                // Capped at 1 MiB. A 404 returns null, which becomes an empty list and shows "No
                // news.".
                var datos = await _red.BajarAsync(_ajustes.UrlNoticias, _cancelar.Token, 1 << 20);
                var noticias = datos == null ? new List<Noticia>() : Json.Leer<List<Noticia>>(datos);
                _noticias.Text = noticias.Count == 0 ? "No news."
                    : string.Join(Environment.NewLine + Environment.NewLine, noticias.Select(n => n.Titulo + Environment.NewLine + n.Texto));
            }
            catch (Exception e)
            {
                Registro.Escribir("Sin noticias: " + e.GetBaseException().Message);
                _noticias.Text = "News are not available right now.";
            }
        }

        async Task CargarEstadoAsync()
        {
            try
            {
                // Capped at 64 KiB. The body is shown as trimmed UTF-8 text.
                var datos = await _red.BajarAsync(_ajustes.UrlEstado, _cancelar.Token, 64 << 10);
                _servidor.Text = datos == null ? "Server status not available." : "Server: " + Encoding.UTF8.GetString(datos).Trim();
            }
            catch (Exception e)
            {
                Registro.Escribir("Sin estado del servidor: " + e.GetBaseException().Message);
                _servidor.Text = "Server status not available.";
            }
        }

        // Como PruebaSinVentana: recuperar, manifiesto, lanzador, plan y aplicar.
        async Task ComprobarAsync()
        {
            _jugar.Enabled = false;
            _carpeta.Enabled = false;
            _carpetaJuego.Text = "Game folder: " + _ajustes.Juego;
            // Informar is the progress callback; JuegoAbierto reports true only while the process
            // started by Jugar is still running.
            _actualizador = new Actualizador(_ajustes.Juego, _ajustes.UrlManifiesto, _red, Informar)
            {
                ClavePublica = _ajustes.ClavePublica,
                JuegoAbierto = () => _juego != null && !_juego.HasExited
            };
            var ct = _cancelar.Token;
            try
            {
                // Recuperar does its file work on a pool thread. The token only stops the task if
                // it has not started yet.
                await Task.Run(() => _actualizador.Recuperar(), ct);
                try
                {
                    _manifiesto = await _actualizador.ObtenerManifiestoAsync(ct);
                }
                catch (Exception e) when (e is IOException || e is HttpRequestException)
                {
                    bool podria = _actualizador.PuedeJugarSinRed(out string porque);
                    Registro.Escribir("SIN RED (" + e.Message + "): " + (podria ? "se puede jugar con lo instalado" : "no se puede jugar: " + porque));
                    // The saved manifest gives Jugar the executable path when offline; null leaves
                    // Play disabled.
                    _manifiesto = podria ? _actualizador.ManifiestoGuardado() : null;
                    _jugar.Enabled = podria;
                    Estado(podria ? "Can't reach the server: you can play offline." : "Can't reach the server. " + porque);
                    return;
                }
                // Compares the hash of the running launcher with the one the manifest names.
                if (!_ajustes.SinAutoactualizar && Autoactualizacion.HaceFalta(_manifiesto, _ajustes.Exe))
                {
                    try
                    {
                        Estado("Updating the launcher...");
                        await Autoactualizacion.ActualizarAsync(_actualizador, _red, _manifiesto, _ajustes.Exe, ct);
                        // The new launcher has already been started, so this instance closes to
                        // leave it the mutex.
                        Close();
                        return;
                    }
                    catch (Exception e) when (!(e is OperationCanceledException))
                    {
                        Registro.Escribir("No se pudo actualizar el lanzador: " + e.GetBaseException().Message);
                    }
                }
                var plan = await _actualizador.PlanificarAsync(_manifiesto, false, ct);
                Registro.Escribir($"Plan: {plan.Tareas.Count} archivos que poner, {plan.BytesBajar / 1048576.0:0.0} MB que bajar, {plan.Borrar.Count} que borrar");
                await _actualizador.AplicarAsync(plan, ct);
                Registro.Escribir("LISTO: versión " + _manifiesto.Version);
                // The .viejo copy is removed only now, once the game is up to date.
                Autoactualizacion.Limpiar(_ajustes.Exe);
                Estado("Version " + _manifiesto.Version + " is ready to play.");
                _jugar.Enabled = true;
                if (_ajustes.InstalarSolo) Close();
            }
            catch (Exception e)
            {
                // After the window closes, cancellation lands here; touching disposed controls
                // would throw.
                if (IsDisposed) return;
                var b = e.GetBaseException();
                Registro.Escribir("FALLO: " + b.GetType().Name + ": " + b.Message);
                // GetBaseException unwraps wrapped errors, so the innermost message is what the
                // user sees.
                Estado(b is OperationCanceledException ? "Cancelled." : b.Message);
            }
            finally
            {
                // The folder button stays disabled while a check runs, so the folder cannot change
                // mid-update. It is re-enabled on every outcome, including the offline early
                // return.
                if (!IsDisposed) _carpeta.Enabled = true;
            }
        }

        void Estado(string texto)
        {
            _estado.Text = texto;
            // Clears the last progress detail so it doesn't linger under a final status.
            _detalle.Text = "";
        }

        // Llega desde cualquier hilo; se copia porque el actualizador sigue cambiando el mismo objeto.
        void Informar(Progreso p)
        {
            // BeginInvoke only queues the call, and the updater may mutate p before Mostrar runs,
            // so Mostrar gets a snapshot.
            var copia = new Progreso { Fase = p.Fase, Hecho = p.Hecho, Total = p.Total, Velocidad = p.Velocidad, Queda = p.Queda, Archivo = p.Archivo };
            // BeginInvoke needs a window handle, so reports that arrive before the handle exists
            // or after disposal are dropped.
            if (IsHandleCreated && !IsDisposed) BeginInvoke((Action)(() => Mostrar(copia)));
        }

        void Mostrar(Progreso p)
        {
            if (IsDisposed) return;
            _estado.Text = TextosFase.TryGetValue(p.Fase, out var texto) ? texto : "";
            // Fraccion is scaled to the 0–1000 range. For example, 0.4235 gives 423. Listo always
            // fills the bar.
            _barra.Value = p.Fase == Fase.Listo ? _barra.Maximum : (int)(p.Fraccion * _barra.Maximum);
            var detalle = p.Archivo;
            // For example, Hecho 52428800 and Total 104857600 add "50.0 / 100.0 MB". The byte
            // counts are left out while installing.
            if (p.Fase != Fase.Instalando && p.Total > 0)
                detalle += $"  {p.Hecho / 1048576.0:0.0} / {p.Total / 1048576.0:0.0} MB";
            if (p.Velocidad > 0) detalle += $"  {p.Velocidad / 1048576.0:0.0} MB/s";
            // Omitted when Queda is null. For example, 90 seconds shows as "00:01:30 left".
            if (p.Queda is TimeSpan queda) detalle += $"  {queda:hh\\:mm\\:ss} left";
            _detalle.Text = detalle.Trim();

            // The phase name is lowercased before comparing with CapturaEn, so "descargando"
            // matches Fase.Descargando.
            if (_ajustes.Captura.Length > 0 && !_capturando && p.Fase.ToString().ToLowerInvariant() == _ajustes.CapturaEn)
            {
                _capturando = true;
                _ = CapturarAsync();
            }
        }

        // En Mono DrawToBitmap no pinta los controles: se copia de la pantalla.
        async Task CapturarAsync()
        {
            // Gives the window time to paint the state just shown before the screen is copied.
            await Task.Delay(700);
            // Copies the client area at its screen position, so whatever is drawn on screen there
            // is what gets saved.
            var zona = RectangleToScreen(ClientRectangle);
            using (var imagen = new Bitmap(zona.Width, zona.Height))
            {
                using (var g = Graphics.FromImage(imagen)) g.CopyFromScreen(zona.Location, Point.Empty, zona.Size);
                imagen.Save(_ajustes.Captura, ImageFormat.Png);
            }
            Registro.Escribir("Captura guardada en " + _ajustes.Captura);
            // Taking a capture ends the launcher.
            Close();
        }

        void Jugar()
        {
            // The manifest path uses '/' and is resolved under the game root. Play is only enabled
            // once _manifiesto is set.
            var exe = Rutas.Local(_actualizador.Raiz, _manifiesto.Ejecutable);
            try
            {
                // The process is kept in _juego so the updater can tell whether the game is still
                // running.
                _juego = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = _actualizador.Raiz, UseShellExecute = false });
                Registro.Escribir("Juego abierto: " + exe);
                Estado("The game is running.");
            }
            catch (Exception e)
            {
                Registro.Escribir("No se pudo abrir el juego: " + e.Message);
                Estado("The game could not start: " + e.Message);
            }
        }

        void ElegirCarpeta()
        {
            // The dialog opens at the current folder. Cancelling changes nothing.
            using (var d = new FolderBrowserDialog { Description = "Choose where to install the game", SelectedPath = _ajustes.Juego })
                if (d.ShowDialog(this) == DialogResult.OK) CambiarCarpeta(d.SelectedPath);
        }

        /// <summary>Se recuerda en <c>game-folder.txt</c> y se vuelve a comprobar allí.</summary>
        void CambiarCarpeta(string carpeta)
        {
            // The new folder is saved before the re-check. ComprobarAsync then builds a new
            // Actualizador for it and disables both buttons until it finishes.
            Ajustes.GuardarCarpetaJuego(_ajustes.Datos, carpeta);
            _ajustes.Juego = carpeta;
            Registro.Escribir("Carpeta del juego: " + carpeta);
            _ = ComprobarAsync();
        }
    }
}
