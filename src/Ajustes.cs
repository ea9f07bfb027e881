using System;
using System.IO;
using System.Reflection;

namespace Almerio.Lanzador
{
    /// <summary>Qué carpeta juega y desde dónde viene.
    /// <para>El lanzador guarda sus datos junto a su propio <c>.exe</c>, en la
    /// carpeta <c>data</c>.</para></summary>
    internal sealed class Ajustes
    {
        public string Servidor = "http://203.0.113.10:7171";
        public string Canal = "windows";
        public string Carpeta = "";
        public string Exe = "";
        public string Juego = "";
        public string Datos = "";

        /// <summary>Para las capturas: <c>--captura=</c> da la ruta de la
        /// imagen y <c>--captura-en=</c> el estado en que se toma.</summary>
        public string Captura = "";
        public string CapturaEn = "listo";
        const string ArchivoCarpeta = "game-folder.txt";

        public string UrlManifiesto => $"{Servidor}/descargas/juego/{Canal}/manifiesto.json";
        public string UrlNoticias => $"{Servidor}/descargas/lanzador/noticias.json";
        public string UrlEstado => $"{Servidor}/estado";

        /// <summary>Se pidió <c>--sin-autoactualizar</c>.</summary>
        public bool SinAutoactualizar;

        /// <summary>La carpeta del juego vino fijada por <c>Juego=</c> en
        /// <c>lanzador.ini</c> o por <c>--juego=</c>.</summary>
        public bool JuegoFijado;

        /// <summary>Se pidió <c>--instalar</c>.</summary>
        public bool InstalarSolo;

        /// <summary>La clave con la que se comprueban los manifiestos. Por
        /// defecto, la que trae el lanzador.</summary>
        public string ClavePublica;

        /// <summary>La carpeta del juego apuntada en <c>game-folder.txt</c>, o
        /// <c>null</c> si no hay una ruta absoluta que valga.</summary>
        public static string LeerCarpetaJuego(string datos)
        {
            try
            {
                var ruta = Path.Combine(datos, ArchivoCarpeta);
                if (!File.Exists(ruta)) return null;
                var texto = File.ReadAllText(ruta).Trim();
                // A relative path or a text of three characters or fewer is rejected, and the
                // caller then falls back to game beside the exe. Any read error also yields null.
                return texto.Length > 3 && Path.IsPathRooted(texto)
                    ? Path.GetFullPath(texto) : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Failure is only logged. The choice is then not remembered on the next start, but the
        /// launch goes on.
        /// </summary>
        public static void GuardarCarpetaJuego(string datos, string ruta)
        {
            try
            {
                Directory.CreateDirectory(datos);
                File.WriteAllText(Path.Combine(datos, ArchivoCarpeta), ruta);
            }
            catch (Exception e)
            {
                Registro.Escribir("No se pudo guardar la carpeta del juego: " + e.Message);
            }
        }

        /// <summary>Orden de más a menos obligatorio:<br/>
        /// 1. línea de comandos (<c>--servidor=</c>, <c>--canal=</c>, ...);<br/>
        /// 2. <c>lanzador.ini</c> junto al <c>.exe</c>;<br/>
        /// 3. lo compilado.
        /// <para>Sin carpeta fijada, vale la apuntada en <c>game-folder.txt</c>
        /// y, si no hay, <c>game</c> junto al <c>.exe</c>.</para></summary>
        public static Ajustes Leer(string[] args)
        {
            // ClavePublica starts as the built-in key, so a Clave= or --clave= naming a missing
            // file leaves it in place.
            var aj = new Ajustes
            {
                Exe = Assembly.GetExecutingAssembly().Location,
                ClavePublica = ClavePublicaLanzador.Xml
            };
            aj.Carpeta = Path.GetDirectoryName(aj.Exe);

            var ini = Path.Combine(aj.Carpeta, "lanzador.ini");
            if (File.Exists(ini))
            {
                foreach (var linea in File.ReadAllLines(ini))
                {
                    // The limit of 2 keeps any further '=' inside the value. Lines without '=' are
                    // skipped.
                    var partes = linea.Split(new[] { '=' }, 2);
                    if (partes.Length != 2) continue;
                    var clave = partes[0].Trim().ToLowerInvariant();
                    var valor = partes[1].Trim();
                    // Empty values are ignored, so Servidor= cannot blank the compiled server.
                    if (clave == "servidor" && valor.Length > 0) aj.Servidor = valor;
                    if (clave == "canal" && valor.Length > 0) aj.Canal = valor;
                    if (clave == "juego" && valor.Length > 0) aj.Juego = valor;
                    // The file's whole text becomes the key as read, with no trimming or format
                    // check at this point.
                    if (clave == "clave" && File.Exists(valor)) aj.ClavePublica = File.ReadAllText(valor);
                }
            }
            // Arguments run after the ini, so they override it. When a flag repeats, the last one
            // wins. An empty --juego= does not reset a Juego set in the ini.
            foreach (var a in args)
            {
                // Each Substring length equals its prefix length, for example 11 for
                // "--servidor=". Keep them in step when renaming a flag.
                if (a.StartsWith("--servidor=")) aj.Servidor = a.Substring(11);
                if (a.StartsWith("--canal=")) aj.Canal = a.Substring(8);
                if (a.StartsWith("--juego=")) aj.Juego = a.Substring(8);
                if (a == "--sin-autoactualizar") aj.SinAutoactualizar = true;
                if (a == "--instalar") aj.InstalarSolo = true;
                if (a.StartsWith("--clave=") && File.Exists(a.Substring(8))) aj.ClavePublica = File.ReadAllText(a.Substring(8));
                if (a.StartsWith("--captura=")) aj.Captura = a.Substring(10);
                if (a.StartsWith("--captura-en=")) aj.CapturaEn = a.Substring(13);
            }
            aj.Servidor = aj.Servidor.TrimEnd('/');
            aj.Datos = Path.Combine(aj.Carpeta, "data");
            // This is decided before the fallback below, so only an explicit folder counts as
            // fixed.
            aj.JuegoFijado = aj.Juego.Length > 0;
            if (aj.Juego.Length == 0)
                aj.Juego = LeerCarpetaJuego(aj.Datos) ?? Path.Combine(aj.Carpeta, "game");
            return aj;
        }
    }
}
