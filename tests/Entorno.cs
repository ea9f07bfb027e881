/*
 * Sets up a throwaway test world: a unique temp folder holding a copy of the launcher assembly
 * with Newtonsoft.Json beside it, a site folder served over HTTP on a loopback port, and a game
 * folder. Publicar writes a version's files and publishes them into the site. Lanzar runs the
 * copied exe under mono, and Ventana and Prueba add the server, key and game flags. Parar and
 * Servir stop and restart the server, and Dispose stops it and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace Almerio.Lanzador
{
    /// <summary>Una carpeta temporal con un sitio del servidor de prueba, una
    /// copia del lanzador y la carpeta del juego.</summary>
    internal sealed class Entorno : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps tests from sharing files.
        /// </summary>
        public readonly string Carpeta = Path.Combine(Path.GetTempPath(), "pruebas-lanzador-" + Guid.NewGuid().ToString("N"));
        public readonly int Puerto;
        ServidorHttp _servidor;

        public string CarpetaSitio => Path.Combine(Carpeta, "sitio");
        public string Clave => Path.Combine(CarpetaSitio, "clave-publica.xml");
        public string Juego => Path.Combine(Carpeta, "juego");
        public string Exe => Path.Combine(Carpeta, "lanzador", "Lanzador.exe");
        public string Url => "http://127.0.0.1:" + Puerto;
        public string Registro => File.ReadAllText(Path.Combine(Carpeta, "lanzador", "data", "launcher.log"));

        public Entorno()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Exe));
            File.Copy(typeof(Actualizador).Assembly.Location, Exe);
            File.Copy(typeof(JsonConvert).Assembly.Location, Path.Combine(Carpeta, "lanzador", "Newtonsoft.Json.dll"));
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // Binding port 0 lets the OS pick a free port; the listener stops at once so the HTTP
            // server can take that number, which stays the same across later restarts.
            Puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Servir();
        }

        /// <summary>
        /// A server is created only when none is running, so repeated calls are harmless; after
        /// Parar this brings the site back on the same URL.
        /// </summary>
        public void Servir() => _servidor = _servidor ?? new ServidorHttp(CarpetaSitio, Puerto);

        public void Parar()
        {
            _servidor?.Dispose();
            _servidor = null;
        }

        /// <summary>Escribe la carpeta de una versión y la publica.</summary>
        public string Publicar(string version, Dictionary<string, byte[]> archivos, bool permitirSinRed = false,
            string caduca = "", string lanzador = null)
        {
            // Files go to publicar-<version> under the temp folder, and that folder is returned so
            // tests can compare installed files against it.
            var carpeta = Path.Combine(Carpeta, "publicar-" + version);
            foreach (var a in archivos)
            {
                var ruta = Rutas.Local(carpeta, a.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(ruta));
                File.WriteAllBytes(ruta, a.Value);
            }
            Sitio.Publicar(CarpetaSitio, carpeta, version, permitirSinRed: permitirSinRed, caduca: caduca, lanzador: lanzador);
            return carpeta;
        }

        /// <summary>Arranca el lanzador con mono, como lo haría el usuario.</summary>
        public (int Codigo, string Salida) Lanzar(params string[] argumentos)
        {
            var inicio = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", argumentos))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var p = Process.Start(inicio))
            {
                var salida = new StringBuilder();
                // Output and error events arrive on separate threads, hence the lock around the
                // shared builder.
                p.OutputDataReceived += (s, e) => { lock (salida) salida.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { lock (salida) salida.AppendLine(e.Data); };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // After 120000 ms, two minutes, the process is killed and the output captured so
                // far goes into the exception.
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(salida.ToString()); }
                // The untimed wait lets the asynchronous readers deliver their last lines before
                // the text is read.
                p.WaitForExit();
                return (p.ExitCode, salida.ToString());
            }
        }

        public (int Codigo, string Salida) Ventana(params string[] mas)
            => Lanzar(new[] { "--servidor=" + Url, "--clave=" + Clave, "--juego=" + Juego }.Concat(mas).ToArray());

        public (int Codigo, string Salida) Prueba(params string[] mas) => Ventana(new[] { "--prueba" }.Concat(mas).ToArray());

        /// <summary>
        /// The same size and seed give the same bytes, so tests rebuild expected content instead of
        /// storing it.
        /// </summary>
        public static byte[] Azar(int tam, int semilla)
        {
            var datos = new byte[tam];
            new Random(semilla).NextBytes(datos);
            return datos;
        }

        public void Dispose()
        {
            Parar();
            // An IOException while deleting is ignored, so cleanup never fails a test.
            try { Directory.Delete(Carpeta, true); } catch (IOException) { }
        }
    }
}
