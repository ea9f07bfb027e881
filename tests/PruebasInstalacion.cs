/*
 * Runs the copied launcher in --prueba mode against published versions and checks exit codes,
 * printed plan lines and the files left in the game folder. The cases cover a first install
 * followed by an update of a large file, change detection by date against a forced repair, offline
 * start allowed only by the installed manifest, rejection of unsigned, older and expired
 * manifests, and lanzador.ini settings overridden by a flag.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Almerio.Lanzador
{
    /// <summary>El camino de <c>--prueba</c>: instalar, actualizar, reparar,
    /// sin red y los manifiestos que no valen.</summary>
    public class PruebasInstalacion
    {
        /// <summary>
        /// 17 &lt;&lt; 20 is 17,825,792 bytes; being static, both versions of the big file start
        /// from the same data.
        /// </summary>
        static readonly byte[] Grande = Entorno.Azar(17 << 20, 1);

        /// <summary>
        /// A new dictionary on each call, but the fixed seeds keep the contents equal, which the
        /// update step relies on when it reuses game.exe.
        /// </summary>
        static Dictionary<string, byte[]> Version1() => new Dictionary<string, byte[]>
        {
            { "game.exe", Entorno.Azar(3000, 2) },
            { "leeme.txt", Entorno.Azar(100, 3) },
            { "data/grande.pak", Grande }
        };

        [Fact]
        public void InstalaYActualizaPorTrozos()
        {
            using (var e = new Entorno())
            {
                var v1 = e.Publicar("1.0", Version1());
                var r = e.Prueba();
                Assert.Equal(0, r.Codigo);
                Assert.Contains("LISTO: versión 1.0", r.Salida);
                // Each published path maps into the game folder by swapping the publish-folder
                // prefix; the substring keeps the leading separator.
                foreach (var f in Directory.GetFiles(v1, "*", SearchOption.AllDirectories))
                    Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(e.Juego + f.Substring(v1.Length)));

                // La 2 mete bytes en medio del archivo grande y quita leeme.txt.
                var grande2 = Grande.Take(9 << 20).Concat(Entorno.Azar(5000, 4)).Concat(Grande.Skip(9 << 20)).ToArray();
                e.Publicar("2.0", new Dictionary<string, byte[]> { { "game.exe", Version1()["game.exe"] }, { "data/grande.pak", grande2 } });
                r = e.Prueba();
                Assert.Equal(0, r.Codigo);
                // The plan must list one file to write, grande.pak, since game.exe is unchanged,
                // and one to delete, leeme.txt; the invariant culture parses the dot in the MB
                // figure.
                var mb = double.Parse(Regex.Match(r.Salida, @"Plan: 1 archivos que poner, ([\d.]+) MB que bajar, 1 que borrar").Groups[1].Value,
                    System.Globalization.CultureInfo.InvariantCulture);
                // Under 8 MB for a file of about 17 MB shows most of the old file's data was
                // reused, not downloaded.
                Assert.True(mb < 8, r.Salida);
                Assert.Equal(grande2, File.ReadAllBytes(Path.Combine(e.Juego, "data", "grande.pak")));
                Assert.False(File.Exists(Path.Combine(e.Juego, "leeme.txt")));
                // The record in .instalado.json must now name 2.0.
                Assert.Equal("2.0", Json.LeerArchivo<Instalado>(Path.Combine(e.Juego, ".instalado.json")).Version);
            }
        }

        [Fact]
        public void RepararLeeTodoAunqueLaFechaCuadre()
        {
            using (var e = new Entorno())
            {
                e.Publicar("1.0", new Dictionary<string, byte[]> { { "game.exe", Entorno.Azar(3000, 2) } });
                Assert.Equal(0, e.Prueba().Codigo);
                // Una fecha redonda, que Mono guarda sin perder precisión, y una vuelta que la apunta.
                var exe = Path.Combine(e.Juego, "game.exe");
                var fecha = new System.DateTime(2020, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(exe, fecha);
                Assert.Contains("Plan: 0 archivos", e.Prueba().Salida);
                // Same length and same time as before but different bytes, so only the content has
                // changed.
                File.WriteAllBytes(exe, new byte[3000]);
                File.SetLastWriteTimeUtc(exe, fecha);

                // Sin --reparar el archivo parece el de siempre y no se lee.
                Assert.Contains("Plan: 0 archivos", e.Prueba().Salida);
                Assert.Equal(new byte[3000], File.ReadAllBytes(exe));
                // With --reparar the mismatch is found and the published bytes are restored.
                Assert.Contains("Plan: 1 archivos", e.Prueba("--reparar").Salida);
                Assert.Equal(Entorno.Azar(3000, 2), File.ReadAllBytes(exe));
            }
        }

        [Fact]
        public void SinRedSoloSiElManifiestoLoPermite()
        {
            using (var e = new Entorno())
            {
                Assert.Equal(1, e.Prueba().Codigo);   // nada publicado ni instalado
                e.Publicar("1.0", Version1(), permitirSinRed: true);
                Assert.Equal(0, e.Prueba().Codigo);
                e.Parar();
                // The test expects code 3 when the server is down but the installed manifest
                // allows running offline.
                Assert.Equal(3, e.Prueba().Codigo);

                e.Servir();
                // 2.0 is published without the offline permission, so once it is installed,
                // starting with no server must fail.
                e.Publicar("2.0", Version1());
                Assert.Equal(0, e.Prueba().Codigo);
                e.Parar();
                var r = e.Prueba();
                Assert.Equal(1, r.Codigo);
                Assert.Contains("requires the latest version", r.Salida);
            }
        }

        [Fact]
        public void RechazaManifiestosQueNoValen()
        {
            using (var e = new Entorno())
            {
                var juego = new Dictionary<string, byte[]> { { "game.exe", Entorno.Azar(3000, 2) } };
                e.Publicar("2.0", juego);
                // Leaving out --clave, the launcher must call the manifest unsigned and leave the
                // game folder absent or without files.
                var r = e.Lanzar("--prueba", "--servidor=" + e.Url, "--juego=" + e.Juego);
                Assert.Equal(1, r.Codigo);
                Assert.Contains("isn't signed", r.Salida);
                Assert.False(Directory.Exists(e.Juego) && Directory.GetFiles(e.Juego).Any());

                Assert.Equal(0, e.Prueba().Codigo);
                // With 2.0 installed, a manifest naming 1.9 must be refused as older.
                e.Publicar("1.9", juego);
                r = e.Prueba();
                Assert.Equal(1, r.Codigo);
                Assert.Contains("older version", r.Salida);

                // An expiry already in the past must make the manifest count as expired.
                e.Publicar("3.0", juego, caduca: "2020-01-01T00:00:00Z");
                r = e.Prueba();
                Assert.Equal(1, r.Codigo);
                Assert.Contains("expired", r.Salida);
            }
        }

        [Fact]
        public void LanzadorIniYLaBanderaGana()
        {
            using (var e = new Entorno())
            {
                e.Publicar("1.0", new Dictionary<string, byte[]> { { "game.exe", Entorno.Azar(3000, 2) } });
                // The ini sits beside the exe and supplies every setting; its server is port 1 on
                // loopback, where the test expects no answer.
                File.WriteAllLines(Path.Combine(Path.GetDirectoryName(e.Exe), "lanzador.ini"), new[]
                {
                    "Servidor=http://127.0.0.1:1", "Canal=windows", "Juego=" + e.Juego, "Clave=" + e.Clave
                });
                var r = e.Lanzar("--prueba");
                // With that server unreachable and nothing installed, the run ends with code 1 and
                // SIN RED.
                Assert.Equal(1, r.Codigo);
                Assert.Contains("SIN RED", r.Salida);
                // The --servidor flag overrides the ini's server, while the game folder and key
                // still come from the ini.
                r = e.Lanzar("--prueba", "--servidor=" + e.Url);
                Assert.Equal(0, r.Codigo);
                Assert.True(File.Exists(Path.Combine(e.Juego, "game.exe")));
            }
        }
    }
}
