/*
 * Tests the rules the update work rests on by calling the launcher's types directly rather than
 * running the exe: path checks and version ordering, chunking, resuming half-finished downloads
 * and finishing an install that was cut off. The resume case serves a real site through Entorno
 * and drives Actualizador through ObtenerManifiestoAsync, PlanificarAsync and AplicarAsync in that
 * order. The recovery case builds a staging folder by hand and calls Recuperar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Almerio.Lanzador
{
    /// <summary>Las reglas en que se apoyan los trabajos: rutas, versiones,
    /// trozos, descargas a medias y la instalación que se corta.</summary>
    public class PruebasReglas
    {
        [Fact]
        public void RutasYVersiones()
        {
            Assert.True(Rutas.Segura("data/grande.pak"));
            // Rejected forms: empty, parent segments anywhere, leading slash, drive letter,
            // backslash, empty segment and trailing slash.
            foreach (var mala in new[] { "", "../a", "a/../b", "/a", "C:/a", "a\\b", "a//b", "a/" })
                Assert.False(Rutas.Segura(mala), mala);
            // The test expects a per-part numeric order, so 1.10 beats 1.9, an empty version sorts
            // first and 1.0 equals 1.
            Assert.True(Rutas.CompararVersion("1.10", "1.9") > 0);
            Assert.True(Rutas.CompararVersion("", "0.1") < 0);
            Assert.Equal(0, Rutas.CompararVersion("1.0", "1"));
        }

        [Fact]
        public void MeterBytesSoloCambiaLosTrozosDeAlrededor()
        {
            var carpeta = Path.Combine(Path.GetTempPath(), "cdc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            try
            {
                var datos = Entorno.Azar(12 << 20, 5);
                var a = Path.Combine(carpeta, "a");
                var b = Path.Combine(carpeta, "b");
                File.WriteAllBytes(a, datos);
                // b is a with 100 zero bytes inserted at 6 << 20, offset 6,291,456.
                File.WriteAllBytes(b, datos.Take(6 << 20).Concat(new byte[100]).Concat(datos.Skip(6 << 20)).ToArray());
                var antes = Cdc.PartirArchivo(a, null, CancellationToken.None);
                var despues = Cdc.PartirArchivo(b, null, CancellationToken.None);

                // The whole-file hash returned with the chunks must match a separate hash of the
                // file.
                Assert.Equal(Hash.DeArchivo(b), despues.Archivo);
                long pos = 0;
                // Chunks must tile the file: each starts where the previous ended, is 1 to
                // Cdc.Maximo bytes long, and the last ends at the file length.
                foreach (var t in despues.Trozos)
                {
                    Assert.Equal(pos, t.Pos);
                    Assert.InRange(t.Largo, 1, Cdc.Maximo);
                    pos = t.Fin;
                }
                Assert.Equal(new FileInfo(b).Length, pos);
                var viejos = new HashSet<string>(antes.Trozos.Select(t => t.Sha256));
                // Only one or two of b's chunk hashes may be new, so the chunk boundaries must
                // fall back into step after the inserted bytes.
                Assert.InRange(despues.Trozos.Count(t => !viejos.Contains(t.Sha256)), 1, 2);
            }
            finally { Directory.Delete(carpeta, true); }
        }

        [Fact]
        public async System.Threading.Tasks.Task SigueLasDescargasAMedias()
        {
            using (var e = new Entorno())
            using (var red = new Red("Pruebas"))
            {
                var bueno = Entorno.Azar(3 << 20, 6);
                var otro = Entorno.Azar(2 << 20, 7);
                var grande = Entorno.Azar(17 << 20, 8);
                var carpeta = e.Publicar("1.0", new Dictionary<string, byte[]> { { "game.exe", bueno }, { "otro.bin", otro }, { "grande.pak", grande } });
                // The manifest URL follows the site's descargas/juego/windows layout; the progress
                // callback does nothing.
                var act = new Actualizador(e.Juego, e.Url + "/descargas/juego/windows/manifiesto.json", red, p => { })
                {
                    ClavePublica = File.ReadAllText(e.Clave)
                };
                var m = await act.ObtenerManifiestoAsync(CancellationToken.None);
                // Una vez anterior dejó 1 MB bueno de game.exe y 1 MB que no es de otro.bin.
                var archivos = Path.Combine(e.Juego, ".actualizacion", "1_0", "archivos");
                Directory.CreateDirectory(archivos);
                File.WriteAllBytes(Path.Combine(archivos, "game.exe.part"), bueno.Take(1 << 20).ToArray());
                // All zeros, so this partial cannot match otro.bin and the whole file must be
                // fetched again.
                File.WriteAllBytes(Path.Combine(archivos, "otro.bin.part"), new byte[1 << 20]);
                // Y de grande.pak, por trozos, los dos primeros, apuntados en .hechos.
                var trozos = Cdc.PartirArchivo(Path.Combine(carpeta, "grande.pak"), null, CancellationToken.None).Trozos;
                // A full-length partial with only the bytes up to the end of chunk 1 filled in;
                // .hechos lists the chunk indexes already done.
                var part = new byte[grande.Length];
                Array.Copy(grande, part, trozos[1].Fin);
                File.WriteAllBytes(Path.Combine(archivos, "grande.pak.part"), part);
                File.WriteAllLines(Path.Combine(archivos, "grande.pak.part.hechos"), new[] { "0", "1" });

                var plan = await act.PlanificarAsync(m, false, CancellationToken.None);
                // Expected download: all 2 MiB of otro.bin, the last 1 MiB of game.exe's 3 MiB,
                // and grande.pak minus its first two chunks, that is 2,097,152 + 1,048,576 +
                // 17,825,792 − trozos[1].Fin bytes.
                Assert.Equal((2 << 20) + (1 << 20) + grande.Length - trozos[1].Fin, plan.BytesBajar);
                await act.AplicarAsync(plan, CancellationToken.None);
                Assert.Equal(bueno, File.ReadAllBytes(Path.Combine(e.Juego, "game.exe")));
                Assert.Equal(otro, File.ReadAllBytes(Path.Combine(e.Juego, "otro.bin")));
                Assert.Equal(grande, File.ReadAllBytes(Path.Combine(e.Juego, "grande.pak")));
            }
        }

        [Fact]
        public void RecuperarTerminaUnaInstalacionCortada()
        {
            var raiz = Path.Combine(Path.GetTempPath(), "recuperar-" + Guid.NewGuid().ToString("N"));
            var prep = Path.Combine(raiz, ".actualizacion", "2_0");
            Directory.CreateDirectory(Path.Combine(prep, "archivos"));
            try
            {
                // a.txt está aún por mover; b.txt ya se movió antes del corte.
                File.WriteAllText(Path.Combine(prep, "archivos", "a.txt"), "nuevo");
                File.WriteAllText(Path.Combine(raiz, "b.txt"), "movido");
                File.WriteAllText(Path.Combine(raiz, "sobra.txt"), "viejo");
                // Borrar includes a path outside the game folder, yet Recuperar must still finish
                // without error; a.txt gets only Tam, so a non-zero Fecha later comes from
                // recovery.
                var listo = new Listo { Version = "2.0", Mover = { "a.txt", "b.txt" }, Borrar = { "sobra.txt", "../fuera.txt" } };
                listo.Instalado.Version = "2.0";
                listo.Instalado.Archivos["a.txt"] = new ArchivoInstalado { Tam = 5 };
                Json.GuardarAtomico(Path.Combine(prep, "LISTO.json"), listo);

                // No Red is given, so recovery has to work from the local staging folder alone;
                // JuegoAbierto returning true must block it.
                var act = new Actualizador(raiz, "http://127.0.0.1:1/m.json", null, p => { }) { JuegoAbierto = () => true };
                // The refusal must leave a.txt still waiting in staging.
                Assert.Throws<InvalidOperationException>(() => act.Recuperar());
                Assert.True(File.Exists(Path.Combine(prep, "archivos", "a.txt")));

                act.JuegoAbierto = () => false;
                // With the game closed, pending moves finish, the already-moved b.txt is kept,
                // sobra.txt goes, staging is removed and the installed record is written.
                act.Recuperar();
                Assert.Equal("nuevo", File.ReadAllText(Path.Combine(raiz, "a.txt")));
                Assert.Equal("movido", File.ReadAllText(Path.Combine(raiz, "b.txt")));
                Assert.False(File.Exists(Path.Combine(raiz, "sobra.txt")));
                Assert.False(Directory.Exists(Path.Combine(raiz, ".actualizacion")));
                var instalado = act.LeerInstalado();
                Assert.Equal("2.0", instalado.Version);
                // Looking up A.TXT checks that file keys ignore case.
                Assert.NotEqual(0, instalado.Archivos["A.TXT"].Fecha);
            }
            finally { Directory.Delete(raiz, true); }
        }
    }
}
