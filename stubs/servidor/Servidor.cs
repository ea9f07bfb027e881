// STAND-IN for the launcher's update server, which can't be had here. Not part of the launcher.
// It publishes a game folder as a version into a site folder, in the layout the launcher reads
// (descargas/juego/<canal>/manifiesto.json, firmas/, objetos/), signs the manifest with its own
// RSA key pair kept in the site folder, and serves the site over HTTP on 127.0.0.1 with Range
// requests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Almerio.Lanzador
{
    /// <summary>Publica una carpeta de juego como una versión del sitio.</summary>
    internal static class Sitio
    {
        public static string Publicar(string sitio, string carpeta, string version, string canal = "windows",
            string ejecutable = "game.exe", bool permitirSinRed = false, string minima = "", string caduca = "",
            string lanzador = null)
        {
            var clave = Clave(sitio);
            var destino = Path.Combine(sitio, "descargas", "juego", canal);
            var objetos = Path.Combine(destino, "objetos");
            Directory.CreateDirectory(objetos);
            Directory.CreateDirectory(Path.Combine(destino, "firmas"));
            carpeta = Path.GetFullPath(carpeta);

            var m = new Manifiesto
            {
                Formato = 1, Version = version, Ejecutable = ejecutable,
                PermitirSinRed = permitirSinRed, Minima = minima, Caduca = caduca
            };
            foreach (var ruta in Directory.GetFiles(carpeta, "*", SearchOption.AllDirectories).OrderBy(r => r, StringComparer.Ordinal))
                m.Archivos.Add(Objeto(objetos, ruta, ruta.Substring(carpeta.Length + 1).Replace('\\', '/')));
            if (lanzador != null) m.Lanzador = Objeto(objetos, lanzador, Path.GetFileName(lanzador));

            var datos = Json.Escribir(m);
            File.WriteAllBytes(Path.Combine(destino, "manifiesto.json"), datos);
            var firma = clave.SignData(datos, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            File.WriteAllText(Path.Combine(destino, "firmas", Hash.De(datos) + ".firma"), Convert.ToBase64String(firma));

            var tam = m.Archivos.Sum(a => a.Tam) / 1048576.0;
            var rutaNoticias = Path.Combine(sitio, "descargas", "lanzador", "noticias.json");
            var noticias = File.Exists(rutaNoticias) ? Json.LeerArchivo<List<Dictionary<string, string>>>(rutaNoticias) : new List<Dictionary<string, string>>();
            noticias.Insert(0, new Dictionary<string, string>
            {
                { "Titulo", "Version " + version },
                { "Texto", $"{m.Archivos.Count} files, {tam:0.0} MB." }
            });
            Json.GuardarAtomico(rutaNoticias, noticias);
            File.WriteAllText(Path.Combine(sitio, "estado"), "online, version " + version);
            return Path.Combine(sitio, "clave-publica.xml");
        }

        // Copia el archivo a objetos/<sha256>; los grandes llevan además su lista de trozos.
        static ArchivoManifiesto Objeto(string objetos, string ruta, string nombre)
        {
            var a = new ArchivoManifiesto { Ruta = nombre, Tam = new FileInfo(ruta).Length, Sha256 = Hash.DeArchivo(ruta) };
            var objeto = Path.Combine(objetos, a.Sha256);
            if (!File.Exists(objeto)) File.Copy(ruta, objeto);
            if (a.Tam >= 16L << 20)
            {
                var lista = Json.Escribir(Cdc.PartirArchivo(ruta, null, CancellationToken.None));
                a.Trozos = Hash.De(lista);
                File.WriteAllBytes(objeto + ".trozos", lista);
            }
            return a;
        }

        // El par de claves del sitio: se crea la primera vez.
        static RSACryptoServiceProvider Clave(string sitio)
        {
            Directory.CreateDirectory(sitio);
            var privada = Path.Combine(sitio, "clave-privada.xml");
            var rsa = new RSACryptoServiceProvider(2048);
            if (File.Exists(privada)) rsa.FromXmlString(File.ReadAllText(privada));
            else
            {
                File.WriteAllText(privada, rsa.ToXmlString(true));
                File.WriteAllText(Path.Combine(sitio, "clave-publica.xml"), rsa.ToXmlString(false));
            }
            return rsa;
        }
    }

    /// <summary>Sirve <c>descargas/</c> y <c>estado</c> del sitio por HTTP, con rangos.</summary>
    internal sealed class ServidorHttp : IDisposable
    {
        readonly HttpListener _oyente = new HttpListener();
        readonly string _sitio;

        public ServidorHttp(string sitio, int puerto)
        {
            _sitio = Path.GetFullPath(sitio);
            _oyente.Prefixes.Add($"http://127.0.0.1:{puerto}/");
            _oyente.Start();
            Task.Run(Escuchar);
        }

        async Task Escuchar()
        {
            while (_oyente.IsListening)
            {
                HttpListenerContext c;
                try { c = await _oyente.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Atender(c));
            }
        }

        void Atender(HttpListenerContext c)
        {
            var r = c.Response;
            try
            {
                var ruta = Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/');
                var archivo = Path.GetFullPath(Path.Combine(_sitio, ruta));
                if (!(ruta == "estado" || ruta.StartsWith("descargas/")) || !archivo.StartsWith(_sitio + Path.DirectorySeparatorChar) || !File.Exists(archivo))
                {
                    r.StatusCode = 404;
                    return;
                }
                using (var f = File.OpenRead(archivo))
                {
                    long desde = 0, hasta = f.Length - 1;
                    var rango = c.Request.Headers["Range"];
                    if (rango != null && rango.StartsWith("bytes="))
                    {
                        var partes = rango.Substring(6).Split('-');
                        desde = long.Parse(partes[0]);
                        if (partes[1].Length > 0) hasta = Math.Min(hasta, long.Parse(partes[1]));
                        if (desde > hasta) { r.StatusCode = 416; return; }
                        r.StatusCode = 206;
                        r.AddHeader("Content-Range", $"bytes {desde}-{hasta}/{f.Length}");
                    }
                    r.ContentLength64 = hasta - desde + 1;
                    f.Seek(desde, SeekOrigin.Begin);
                    var buf = new byte[81920];
                    for (long falta = r.ContentLength64; falta > 0;)
                    {
                        int n = f.Read(buf, 0, (int)Math.Min(buf.Length, falta));
                        r.OutputStream.Write(buf, 0, n);
                        falta -= n;
                    }
                }
            }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            finally
            {
                Console.WriteLine($"{c.Request.HttpMethod} {c.Request.Url.AbsolutePath} {c.Request.Headers["Range"]} -> {r.StatusCode}");
                try { r.Close(); } catch (Exception) { }
            }
        }

        public void Dispose() => _oyente.Close();
    }

    internal static class ProgramaServidor
    {
        const string Uso = "Servidor.exe publicar SITE GAME_FOLDER VERSION [--canal=windows] [--ejecutable=game.exe]\n" +
                           "             [--permitir-sin-red] [--minima=VERSION] [--caduca=DATE] [--lanzador=EXE]\n" +
                           "Servidor.exe servir SITE PORT";

        static int Main(string[] args)
        {
            string Opcion(string nombre, string porDefecto)
                => args.Where(a => a.StartsWith("--" + nombre + "=")).Select(a => a.Substring(nombre.Length + 3)).LastOrDefault() ?? porDefecto;

            if (args.Length >= 4 && args[0] == "publicar")
            {
                var clave = Sitio.Publicar(args[1], args[2], args[3], Opcion("canal", "windows"), Opcion("ejecutable", "game.exe"),
                    args.Contains("--permitir-sin-red"), Opcion("minima", ""), Opcion("caduca", ""), Opcion("lanzador", null));
                Console.WriteLine("Published version " + args[3] + "; public key: " + clave);
                return 0;
            }
            if (args.Length == 3 && args[0] == "servir")
            {
                using (new ServidorHttp(args[1], int.Parse(args[2])))
                {
                    Console.WriteLine($"Serving {args[1]} on http://127.0.0.1:{args[2]}/");
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            Console.Error.WriteLine(Uso);
            return 2;
        }
    }
}
