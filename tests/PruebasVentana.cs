/*
 * Runs the launcher's window under Xvfb and checks what it leaves behind: an install that copes
 * with missing news and status files, a screenshot with visible controls, a game folder remembered
 * in the launcher's data folder, and the launcher replacing itself with a published build. The
 * self-update cases publish a launcher copy with extra trailing bytes; one then corrupts its
 * stored object so the swap must be refused while the game still installs.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Almerio.Lanzador
{
    /// <summary>La ventana bajo Xvfb (la prueba corre con <c>xvfb-run -a</c>),
    /// y el lanzador que se cambia a sí mismo desde ella.</summary>
    public class PruebasVentana
    {
        /// <summary>
        /// Static and seeded, so every test publishes the same game.exe bytes.
        /// </summary>
        static readonly Dictionary<string, byte[]> Juego = new Dictionary<string, byte[]> { { "game.exe", Entorno.Azar(3000, 2) } };

        // Un lanzador "recompilado": el mismo exe con bytes de más al final, que Mono sigue cargando.
        static string PublicarLanzadorNuevo(Entorno e)
        {
            var nuevo = Path.Combine(e.Carpeta, "Lanzador-nuevo.exe");
            // Appending 1, 2, 3 gives a file whose hash differs from the running exe.
            File.WriteAllBytes(nuevo, File.ReadAllBytes(e.Exe).Concat(new byte[] { 1, 2, 3 }).ToArray());
            e.Publicar("1.0", Juego, lanzador: nuevo);
            return nuevo;
        }

        [Fact]
        public void InstalaYCierraAunqueFaltenNoticiasYEstado()
        {
            using (var e = new Entorno())
            {
                e.Publicar("1.0", Juego);
                File.Delete(Path.Combine(e.CarpetaSitio, "descargas", "lanzador", "noticias.json"));
                // With both files gone from the site, the window must still install, exit with 0
                // and log LISTO.
                File.Delete(Path.Combine(e.CarpetaSitio, "estado"));
                var r = e.Ventana("--instalar");
                Assert.Equal(0, r.Codigo);
                Assert.Equal(Juego["game.exe"], File.ReadAllBytes(Path.Combine(e.Juego, "game.exe")));
                Assert.Contains("LISTO: versión 1.0", e.Registro);
            }
        }

        [Fact]
        public void CapturaMuestraLosControles()
        {
            using (var e = new Entorno())
            {
                e.Publicar("1.0", Juego);
                var png = Path.Combine(e.Carpeta, "captura.png");
                var r = e.Ventana("--captura=" + png);
                Assert.Equal(0, r.Codigo);
                using (var imagen = new Bitmap(png))
                {
                    var colores = new HashSet<int>();
                    // Every third pixel in each direction is sampled, collecting distinct ARGB
                    // values.
                    for (int x = 0; x < imagen.Width; x += 3)
                        for (int y = 0; y < imagen.Height; y += 3)
                            colores.Add(imagen.GetPixel(x, y).ToArgb());
                    // Solo el fondo serían uno o dos colores; el texto y la barra dan muchos más.
                    Assert.True(colores.Count > 20, colores.Count + " colores");
                }
            }
        }

        [Fact]
        public void LaCarpetaApuntadaValeEnElSiguienteArranque()
        {
            using (var e = new Entorno())
            {
                e.Publicar("1.0", Juego);
                // The folder is saved in the launcher's data folder and no --juego is passed, so
                // the game path must come from that saved setting.
                Ajustes.GuardarCarpetaJuego(Path.Combine(Path.GetDirectoryName(e.Exe), "data"), e.Juego);
                Assert.Equal(0, e.Lanzar("--prueba", "--servidor=" + e.Url, "--clave=" + e.Clave).Codigo);
                Assert.True(File.Exists(Path.Combine(e.Juego, "game.exe")));
            }
        }

        [Fact]
        public void ElLanzadorSeCambiaPorElPublicado()
        {
            using (var e = new Entorno())
            {
                var nuevo = PublicarLanzadorNuevo(e);
                var viejo = File.ReadAllBytes(e.Exe);

                // El .nuevo de una ventana que se está actualizando: --prueba no lo toca.
                File.WriteAllText(e.Exe + ".nuevo", "");
                // --prueba reports the published launcher as DISTINTO but leaves .nuevo in place.
                Assert.Contains("DISTINTO", e.Prueba().Salida);
                Assert.True(File.Exists(e.Exe + ".nuevo"));
                // With --sin-autoactualizar the window clears the leftover .nuevo but keeps the
                // running exe.
                Assert.Equal(0, e.Ventana("--instalar", "--sin-autoactualizar").Codigo);
                Assert.False(File.Exists(e.Exe + ".nuevo"));
                Assert.Equal(viejo, File.ReadAllBytes(e.Exe));

                Assert.Equal(0, e.Ventana("--instalar").Codigo);
                // El nuevo sigue en otro proceso: se espera a que deje el juego al día.
                for (int i = 0; i < 120 && (File.Exists(e.Exe + ".viejo") || !e.Registro.Contains("LISTO")); i++) Thread.Sleep(500);
                Assert.Equal(File.ReadAllBytes(nuevo), File.ReadAllBytes(e.Exe));
                Assert.False(File.Exists(e.Exe + ".viejo"));
                // The log must name the launcher by the first 12 characters of the new file's
                // hash, so the new build is the one that ran.
                Assert.Contains("Lanzador " + Hash.DeArchivo(nuevo).Substring(0, 12), e.Registro);
                Assert.True(File.Exists(Path.Combine(e.Juego, "game.exe")));
            }
        }

        [Fact]
        public void UnLanzadorQueNoCuadraSeRechaza()
        {
            using (var e = new Entorno())
            {
                var nuevo = PublicarLanzadorNuevo(e);
                // The stored object keeps the new launcher's hash as its name but gets other
                // bytes, so its content no longer matches.
                var objeto = Path.Combine(e.CarpetaSitio, "descargas", "juego", "windows", "objetos", Hash.DeArchivo(nuevo));
                File.WriteAllBytes(objeto, File.ReadAllBytes(e.Exe).Concat(new byte[] { 9, 9, 9 }).ToArray());
                var viejo = File.ReadAllBytes(e.Exe);

                // The window must still exit 0 and install the game, keeping the old exe and
                // logging the failure.
                Assert.Equal(0, e.Ventana("--instalar").Codigo);
                Assert.Equal(viejo, File.ReadAllBytes(e.Exe));
                Assert.Contains("No se pudo actualizar el lanzador", e.Registro);
                Assert.True(File.Exists(Path.Combine(e.Juego, "game.exe")));
            }
        }
    }
}
