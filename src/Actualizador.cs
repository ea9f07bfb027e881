/*
 * Keeps a local game folder in step with a remote manifest. ObtenerManifiestoAsync downloads the
 * manifest, optionally checks its signature, validates it, and rejects downgrades and expired
 * manifests. PlanificarAsync then hashes local files and decides which are current, which are
 * already staged, and which must be downloaded whole or chunk by chunk, reusing chunks from the
 * old copy. AplicarAsync downloads into .actualizacion/<version>/archivos and writes LISTO.json
 * last, and Recuperar moves the staged files into Raiz and records them in .instalado.json. These
 * steps share state only through files on disk, so an interrupted run resumes from the .part
 * files, the .hechos logs and LISTO.json.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Almerio.Lanzador
{
    /// <summary>
    /// Expected call order is ObtenerManifiestoAsync, then PlanificarAsync, then AplicarAsync on
    /// the plan built from that same manifest. Recuperar can also run on its own, and Planificar
    /// calls it before anything else.
    /// </summary>
    public sealed class Actualizador
    {
        /// <summary>
        /// Resolved to a full path once, so every local path built with Rutas.Local and the
        /// GetFullPath comparison in Planificar start from the same absolute root.
        /// </summary>
        public readonly string Raiz;
        private readonly string _urlManifiesto;
        private readonly Red _red;
        /// <summary>
        /// Called from the pool threads started by PlanificarAsync and AplicarAsync, so it runs off
        /// the caller's thread. The same Progreso object is passed repeatedly while it keeps
        /// changing.
        /// </summary>
        private readonly Action<Progreso> _informar;

        // El actualizador pregunta con esto si el juego sigue abierto antes de cambiarle los archivos.
        public Func<bool> JuegoAbierto;

        // Cuando no es null, el manifiesto tiene que venir firmado con la clave privada que hay detrás de esta, y un
        // manifiesto que no haya hecho ella es papel mojado. El hash cubre los bytes del manifiesto tal cual han venido, así que
        // hasta que no comprobamos la firma no se lee: el JSON no es de fiar todavía y no se interpreta.
        public string ClavePublica;

        // Tamaño máximo de un rango de trozos seguidos que se pide de una vez.
        public long RangoMaximo = 32L * 1048576;

        /// <summary>
        /// Attempt limit for retryable network or IO errors. PrepararEntero and BajarTrozos reset
        /// their count whenever an attempt made progress, so the limit only bounds attempts that
        /// keep failing without progress.
        /// </summary>
        public int Reintentos = 8;

        public Actualizador(string raiz, string urlManifiesto, Red red, Action<Progreso> informar)
        {
            // GetFullPath also makes a relative raiz absolute against the process's current
            // directory at construction time.
            Raiz = Path.GetFullPath(raiz);
            _urlManifiesto = urlManifiesto;
            _red = red;
            _informar = informar;
        }

        /// <summary>
        /// Staging root. Each version stages into its own subfolder, named through Seguro.
        /// </summary>
        private string CarpetaActualizacion => Path.Combine(Raiz, ".actualizacion");
        private string RutaInstalado => Path.Combine(Raiz, ".instalado.json");
        private string RutaManifiestoGuardado => Path.Combine(Raiz, ".manifiesto.json");

        // Del nombre de la versión solo pasan a la carpeta letras, números, '-' y '_'.
        private static string Seguro(string version)
        {
            // Any other character becomes '_'. For example, "1.2.3" gives "1_2_3", and an empty
            // version gives "_".
            var s = new StringBuilder();
            foreach (char c in version)
                s.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            return s.Length > 0 ? s.ToString() : "_";
        }

        private string Preparacion(string version) => Path.Combine(CarpetaActualizacion, Seguro(version));

        /// <summary>
        /// Any read or parse failure is treated the same as no record. Callers then hash every file
        /// instead of trusting recorded timestamps.
        /// </summary>
        public Instalado LeerInstalado()
        {
            try { return File.Exists(RutaInstalado) ? Json.LeerArchivo<Instalado>(RutaInstalado) : null; }
            catch (Exception) { return null; }
        }

        public Manifiesto ManifiestoGuardado()
        {
            try { return File.Exists(RutaManifiestoGuardado) ? Json.LeerArchivo<Manifiesto>(RutaManifiestoGuardado) : null; }
            catch (Exception) { return null; }
        }

        // Hay una actualización preparada que todavía no se ha terminado de instalar.
        public bool HayPendiente()
        {
            // A staging folder counts only once it holds LISTO.json. Aplicar writes that file
            // after every staged file is complete, so a half-downloaded version is not reported as
            // pending.
            return Directory.Exists(CarpetaActualizacion)
                && Directory.GetDirectories(CarpetaActualizacion)
                    .Any(d => File.Exists(Path.Combine(d, "LISTO.json")));
        }

        public async Task<Manifiesto> ObtenerManifiestoAsync(CancellationToken ct)
        {
            _informar(new Progreso { Fase = Fase.Conectando });
            // The manifest is capped at 64 MiB. A null result from the download is treated as a
            // missing manifest.
            var datos = await _red.BajarAsync(_urlManifiesto, ct, 64L << 20).ConfigureAwait(false)
                        ?? throw new DatosMalos("el servidor no tiene manifiesto");
            if (ClavePublica != null)
            {
                // The signature is looked up by the hash of the exact bytes received. The relative
                // path is resolved against the manifest URL, so a manifest under .../juego/ gives
                // .../juego/firmas/<hash>.firma.
                var donde = new Uri(new Uri(_urlManifiesto), "firmas/" + Hash.De(datos) + ".firma").ToString();
                // The signature file is capped at 64 KiB. A null result, like a malformed file
                // that raises FormatException below, leaves firma null and leads to rejection.
                var archivoFirma = await _red.BajarAsync(donde, ct, 64L << 10).ConfigureAwait(false);
                byte[] firma = null;
                try { if (archivoFirma != null) firma = Firma.LeerArchivo(archivoFirma); }
                catch (FormatException) { }
                if (firma == null || !Firma.Verificar(datos, firma, ClavePublica))
                    throw new ManifiestoNoValido(
                        "The update isn't signed by Almerio (a Wi-Fi login page?): it won't be installed.");
            }
            Manifiesto m;
            // Parsing happens only after the signature check above has passed, when a key is set.
            try { m = Json.Leer<Manifiesto>(datos); }
            catch (Exception e)
            {
                // With a key, the bytes were signed, so failing to parse points to a real data
                // problem. Without a key, an unparseable answer is more likely not a manifest at
                // all, so the user-facing ManifiestoNoValido is raised instead.
                if (ClavePublica != null) throw new DatosMalos("manifiesto ilegible: " + e.Message);
                throw new ManifiestoNoValido(
                    "The server answered with something that isn't an update (a Wi-Fi login page?).");
            }

            Validar(m);

            // No se acepta una versión anterior a la instalada ni a la última que vino.
            var instalada = LeerInstalado()?.Version ?? "";
            var guardada = ManifiestoGuardado()?.Version ?? "";
            if (Rutas.CompararVersion(guardada, instalada) > 0) instalada = guardada;
            // An empty baseline means nothing is known yet, so any offered version is accepted.
            if (instalada.Length > 0 && Rutas.CompararVersion(m.Version, instalada) < 0)
                throw new ManifiestoNoValido(
                    "The server offered an older version (" + m.Version + ") than the one you have (" + instalada + ").");

            // Manifiesto caducado.
            if (!string.IsNullOrEmpty(m.Caduca)
                && DateTime.TryParse(m.Caduca, CultureInfo.InvariantCulture,
                       DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var caduca)
                && DateTime.UtcNow > caduca)
                throw new ManifiestoNoValido("The update information from the server has expired.");

            return m;
        }

        /// <summary>
        /// Throws DatosMalos on the first broken rule: format must be 1, version non-empty,
        /// executable and every file path accepted by Rutas.Segura, paths unique, sizes
        /// non-negative, hashes valid SHA-256 text. A Lanzador entry is optional, but if present it
        /// needs a positive size.
        /// </summary>
        public static void Validar(Manifiesto m)
        {
            if (m.Formato != 1)
                throw new DatosMalos("manifiesto de otro formato (" + m.Formato + "): actualiza el lanzador");
            if (string.IsNullOrEmpty(m.Version)) throw new DatosMalos("manifiesto sin versión");
            if (!Rutas.Segura(m.Ejecutable)) throw new DatosMalos("ejecutable no válido: " + m.Ejecutable);

            // Case-insensitive, so two entries differing only in letter case are rejected as
            // duplicates.
            var rutas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in m.Archivos)
            {
                if (!Rutas.Segura(a.Ruta)) throw new DatosMalos("ruta no válida en el manifiesto: " + a.Ruta);
                if (!rutas.Add(a.Ruta)) throw new DatosMalos("ruta repetida en el manifiesto: " + a.Ruta);
                // A size of zero passes. Only negative sizes fail.
                if (a.Tam < 0 || !Hash.EsSha256(a.Sha256))
                    throw new DatosMalos("entrada mala en el manifiesto: " + a.Ruta);
                // A Trozos value is optional. When present it must be the SHA-256 of the chunk
                // list, which BajarListaTrozos checks after download.
                if (!string.IsNullOrEmpty(a.Trozos) && !Hash.EsSha256(a.Trozos))
                    throw new DatosMalos("lista de trozos mala: " + a.Ruta);
            }
            if (m.Lanzador != null && (!Hash.EsSha256(m.Lanzador.Sha256) || m.Lanzador.Tam <= 0))
                throw new DatosMalos("lanzador mal descrito");
        }

        // Donde está cada objeto: en la carpeta que diga el manifiesto (u objetos/ junto al manifiesto).
        public string UrlObjeto(Manifiesto m, string nombre)
        {
            // A missing trailing slash is added so the object name is appended as a child. With
            // the default, a manifest under .../juego/ gives .../juego/objetos/<nombre>.
            var carpeta = string.IsNullOrEmpty(m.Objetos) ? "objetos/" : m.Objetos;
            if (!carpeta.EndsWith("/")) carpeta += "/";
            // Absolute http or https folders are used as given. Anything else goes through Uri
            // resolution against the manifest URL, where a folder starting with '/' lands at the
            // host root.
            if (carpeta.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || carpeta.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return carpeta + nombre;
            return new Uri(new Uri(_urlManifiesto), carpeta + nombre).ToString();
        }

        /// <summary>
        /// Written atomically so a crash never leaves a truncated .manifiesto.json.
        /// ManifiestoGuardado would read such a file as null.
        /// </summary>
        public void GuardarManifiesto(Manifiesto m) => Json.GuardarAtomico(RutaManifiestoGuardado, m);

        // Sin red se juega si hay versión instalada, el último manifiesto lo permite y el ejecutable está.
        public bool PuedeJugarSinRed(out string motivo)
        {
            var i = LeerInstalado();
            // A pending staged install counts as not installed, because Recuperar has not yet
            // moved its files and .instalado.json may already be deleted.
            if (i == null || HayPendiente()) { motivo = "The game isn't installed yet."; return false; }
            var m = ManifiestoGuardado();
            if (m == null) { motivo = "The game isn't installed yet."; return false; }
            if (!m.PermitirSinRed) { motivo = "The server requires the latest version to play."; return false; }
            if (m.Minima.Length > 0 && Rutas.CompararVersion(i.Version, m.Minima) < 0)
            {
                motivo = "Your version is too old to play."; return false;
            }
            // Only the executable's presence is checked, not its hash or the other files.
            if (!File.Exists(Rutas.Local(Raiz, m.Ejecutable)))
            {
                motivo = "The game is missing files."; return false;
            }
            motivo = "";
            return true;
        }

        /// <summary>
        /// Runs the disk-heavy planning on the thread pool. The token cancels both the start and
        /// the loops inside, through ThrowIfCancellationRequested.
        /// </summary>
        public Task<Plan> PlanificarAsync(Manifiesto m, bool comprobarTodo, CancellationToken ct)
            => Task.Run(() => Planificar(m, comprobarTodo, ct), ct);

        /// <summary>
        /// Four passes: trust files by recorded timestamp, hash the rest, plan the ones that still
        /// don't match, and collect leftovers to delete. When nothing needs work, it records the
        /// install immediately.
        /// </summary>
        private Plan Planificar(Manifiesto m, bool comprobarTodo, CancellationToken ct)
        {
            // Finishes any staged install first, so the files examined below are the ones actually
            // in place. Recuperar throws if the game is open.
            Recuperar();
            Directory.CreateDirectory(Raiz);

            var instalado = LeerInstalado();
            var listo = Preparacion(m.Version);

            // Lo que haya en la carpeta de preparación y no sea de esta versión: se tira.
            if (Directory.Exists(CarpetaActualizacion))
                foreach (var d in Directory.GetDirectories(CarpetaActualizacion))
                    if (!string.Equals(Path.GetFullPath(d), Path.GetFullPath(listo), StringComparison.OrdinalIgnoreCase))
                        Archivos.BorrarCarpeta(d);

            var plan = new Plan { Manifiesto = m };
            // Starts as the installed version. It only becomes m.Version once the plan turns out
            // to be up to date.
            plan.Comprobado.Version = instalado?.Version ?? "";
            var porComprobar = new List<ArchivoManifiesto>();
            var sueltos = new List<ArchivoManifiesto>();

            // Primero a ojo: si el tamaño cuadra y la huella apuntada en una comprobación anterior sigue valiendo
            // (el archivo no se ha tocado desde entonces), no hace falta leerlo.
            foreach (var a in m.Archivos)
            {
                var f = new FileInfo(Rutas.Local(Raiz, a.Ruta));
                if (f.Exists && f.Length == a.Tam)
                {
                    // Skips hashing only when the size matches and the record has the same size,
                    // hash and last-write ticks as the file on disk. comprobarTodo forces every
                    // matching-size file to be hashed anyway.
                    if (!comprobarTodo
                        && instalado != null
                        && instalado.Archivos.TryGetValue(a.Ruta, out var apuntado)
                        && apuntado.Tam == a.Tam
                        && apuntado.Sha256 == a.Sha256
                        && apuntado.Fecha == f.LastWriteTimeUtc.Ticks)
                        plan.Comprobado.Archivos[a.Ruta] = apuntado;
                    else
                        porComprobar.Add(a);
                }
                else sueltos.Add(a);
            }

            // Los que cuadran de tamaño pero no tienen huella apuntada se leen y se les calcula el hash.
            long total = porComprobar.Sum(a => a.Tam);
            var informe = new Progreso { Fase = Fase.Comprobando, Total = total };
            long ultimo = 0;
            _informar(informe);
            var antesCdc = new Dictionary<string, ListaTrozos>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in porComprobar)
            {
                ct.ThrowIfCancellationRequested();
                var ruta = Rutas.Local(Raiz, a.Ruta);
                informe.Archivo = a.Ruta;
                string huella;
                // Files of 16 MiB or more are split with Cdc instead of plain hashing. The chunk
                // list is kept in antesCdc so a mismatching file does not have to be read a second
                // time for chunk reuse.
                if (a.Tam >= 16L << 20)
                {
                    var lista = Cdc.PartirArchivo(ruta, n =>
                    {
                        informe.Hecho += n;
                        // Reports only after more than 8 MiB since the last report, or at
                        // completion. Reading a 20 MiB file reports at about 8, 16 and 20 MiB.
                        if (informe.Hecho - ultimo > 8L << 20 || informe.Hecho == informe.Total)
                        {
                            ultimo = informe.Hecho;
                            _informar(informe);
                        }
                    }, ct);
                    antesCdc[a.Ruta] = lista;
                    huella = lista.Archivo;
                }
                else
                    huella = Hash.DeArchivo(ruta, n =>
                    {
                        informe.Hecho += n;
                        if (informe.Hecho - ultimo > 8L << 20 || informe.Hecho == informe.Total)
                        {
                            ultimo = informe.Hecho;
                            _informar(informe);
                        }
                    }, ct);

                // On a match, the current last-write time is recorded, so the next run can trust
                // this file without reading it.
                if (huella == a.Sha256)
                    plan.Comprobado.Archivos[a.Ruta] = new ArchivoInstalado
                    {
                        Tam = a.Tam, Sha256 = huella, Fecha = new FileInfo(ruta).LastWriteTimeUtc.Ticks
                    };
                else
                    sueltos.Add(a);
            }

            // Lo que falta o no cuadra: se mira qué hay ya preparado y qué queda por bajar.
            foreach (var a in sueltos.OrderBy(a => a.Ruta, StringComparer.Ordinal))
            {
                ct.ThrowIfCancellationRequested();
                var t = new Tarea { Entrada = a };
                var listoArchivo = Rutas.Local(Path.Combine(listo, "archivos"), a.Ruta);
                // Partial data lives beside the staged path as .part. A chunked download also
                // keeps a .part.hechos log of finished chunk indices.
                var medio = listoArchivo + ".part";

                // Si ya está preparado entero, se comprueba y no se baja.
                if (File.Exists(listoArchivo) && new FileInfo(listoArchivo).Length == a.Tam)
                {
                    informe.Total += a.Tam;
                    informe.Archivo = a.Ruta;
                    if (Hash.DeArchivo(listoArchivo, n =>
                        {
                            informe.Hecho += n;
                            if (informe.Hecho - ultimo > 8L << 20 || informe.Hecho == informe.Total)
                            {
                                ultimo = informe.Hecho;
                                _informar(informe);
                            }
                        }, ct) == a.Sha256)
                    {
                        t.Preparado = true;
                        plan.Tareas.Add(t);
                        continue;
                    }
                }
                // A staged file that failed the size or hash check is deleted, so the download
                // starts clean.
                if (File.Exists(listoArchivo))
                    File.Delete(listoArchivo);

                if (!string.IsNullOrEmpty(a.Trozos))
                {
                    // Por trozos: se baja la lista de trozos y se mira cuáles quedaron hechos de una vez anterior.
                    t.Trozos = BajarListaTrozos(m, a, ct);

                    // Recorded chunk indices are only meaningful for a .part already extended to
                    // the full size, which PrepararPorTrozos does first. Otherwise the .part and
                    // its log are discarded together.
                    if (File.Exists(medio) && new FileInfo(medio).Length == a.Tam)
                    {
                        t.Hechos = LeerHechos(medio + ".hechos", t.Trozos.Trozos.Count);
                    }
                    else
                    {
                        BorrarSiHay(medio);
                        BorrarSiHay(medio + ".hechos");
                    }

                    // Los trozos que ya están en el archivo viejo se copian de ahí en vez de bajarlos.
                    var viejo = Rutas.Local(Raiz, a.Ruta);
                    if (!antesCdc.TryGetValue(a.Ruta, out var listaVieja)
                        && File.Exists(viejo) && t.Hechos.Count < t.Trozos.Trozos.Count)
                    {
                        var largoViejo = new FileInfo(viejo).Length;
                        informe.Total += largoViejo;
                        informe.Archivo = a.Ruta;
                        listaVieja = Cdc.PartirArchivo(viejo, n =>
                        {
                            informe.Hecho += n;
                            if (informe.Hecho - ultimo > 8L << 20 || informe.Hecho == informe.Total)
                            {
                                ultimo = informe.Hecho;
                                _informar(informe);
                            }
                        }, ct);
                    }

                    // Maps each chunk hash to its first position in the old file. Duplicate chunks
                    // all reuse that one position.
                    var dondeEstaba = new Dictionary<string, long>();
                    if (listaVieja != null)
                        foreach (var vt in listaVieja.Trozos)
                            if (!dondeEstaba.ContainsKey(vt.Sha256)) dondeEstaba[vt.Sha256] = vt.Pos;

                    // Every chunk not yet done is either copied from the old file or counted for
                    // download. For example, chunks of 4, 6 and 5 MiB where only the 6 MiB hash
                    // exists in the old file give BytesBajar of 9 MiB.
                    for (int i = 0; i < t.Trozos.Trozos.Count; i++)
                    {
                        if (t.Hechos.Contains(i)) continue;
                        var tr = t.Trozos.Trozos[i];
                        if (dondeEstaba.TryGetValue(tr.Sha256, out var pos)) t.Reusar[i] = pos;
                        else t.BytesBajar += tr.Largo;
                    }
                }
                else
                {
                    // Whole-file downloads resume from the existing .part length. For example, Tam
                    // 100 with 40 bytes present leaves 60 to download, and a .part longer than Tam
                    // is deleted and restarted.
                    long ya = File.Exists(medio) ? new FileInfo(medio).Length : 0;
                    if (ya > a.Tam) { File.Delete(medio); ya = 0; }
                    t.BytesBajar = a.Tam - ya;
                }
                plan.Tareas.Add(t);
            }

            // Los que sobran (ficheros de más en la versión de antes) y que no estén en la de ahora.
            if (instalado != null)
            {
                // Files in the old record but not in the new manifest are scheduled for deletion,
                // as long as Rutas.Segura accepts the path and the file still exists.
                var validos = new HashSet<string>(m.Archivos.Select(a => a.Ruta), StringComparer.OrdinalIgnoreCase);
                foreach (var ruta in instalado.Archivos.Keys)
                    if (!validos.Contains(ruta) && Rutas.Segura(ruta)
                        && File.Exists(Rutas.Local(Raiz, ruta)))
                        plan.Borrar.Add(ruta);
            }

            // Si todo estaba al día, se apunta y se limpia la carpeta de actualización.
            if (plan.AlDia)
            {
                // Everything checked out, so the record is written with fresh timestamps together
                // with the manifest, and the staging folder is cleared.
                plan.Comprobado.Version = m.Version;
                Json.GuardarAtomico(RutaInstalado, plan.Comprobado);
                GuardarManifiesto(m);
                Archivos.BorrarCarpeta(CarpetaActualizacion);
            }
            return plan;
        }

        // Baja la lista de trozos de un archivo y comprueba que cuadra con él.
        private ListaTrozos BajarListaTrozos(Manifiesto m, ArchivoManifiesto a, CancellationToken ct)
        {
            // Never reset in this method, so three DatosMalos failures across all attempts end the
            // loop. Retryable network or IO errors wait with backoff and retry up to Reintentos.
            int liosContinuos = 0;
            for (int intento = 1; ; intento++)
            {
                try
                {
                    var datos = _red.BajarAsync(UrlObjeto(m, a.Sha256 + ".trozos"), ct, 64L << 20).GetAwaiter().GetResult();
                    if (datos == null) throw new DatosMalos("falta la lista de trozos de " + a.Ruta);
                    // The list must hash to the manifest's Trozos value before it is parsed.
                    if (Hash.De(datos) != a.Trozos) throw new DatosMalos("lista de trozos dañada: " + a.Ruta);
                    var lista = Json.Leer<ListaTrozos>(datos);
                    long pos = 0;
                    foreach (var tr in lista.Trozos)
                    {
                        // Chunks must tile the file with no gap or overlap, and none may exceed
                        // Cdc.Maximo, the buffer size PrepararPorTrozos uses. Lengths 4 and 6 must
                        // sit at positions 0 and 4 and sum to the file size of 10.
                        if (tr.Pos != pos || tr.Largo <= 0 || tr.Largo > Cdc.Maximo || !Hash.EsSha256(tr.Sha256))
                            throw new DatosMalos("lista de trozos mala: " + a.Ruta);
                        pos += tr.Largo;
                    }
                    if (pos != a.Tam || lista.Archivo != a.Sha256)
                        throw new DatosMalos("la lista de trozos no cuadra con " + a.Ruta);
                    return lista;
                }
                catch (DatosMalos) when (++liosContinuos < 3) { }
                catch (Exception e) when (Reintentable(e) && intento < Reintentos)
                {
                    Esperar(intento, ct);
                }
            }
        }

        /// <summary>
        /// One index per line. Blank, non-numeric or out-of-range lines are skipped, so a
        /// half-written last line from a crash is ignored.
        /// </summary>
        private static HashSet<int> LeerHechos(string ruta, int n)
        {
            var hechos = new HashSet<int>();
            if (!File.Exists(ruta)) return hechos;
            foreach (var linea in File.ReadAllLines(ruta))
                if (int.TryParse(linea.Trim(), out var i) && i >= 0 && i < n)
                    hechos.Add(i);
            return hechos;
        }

        private static void BorrarSiHay(string ruta)
        {
            if (File.Exists(ruta)) File.Delete(ruta);
        }

        /// <summary>
        /// Counts IOException, HttpRequestException and WebException as retryable, and an
        /// AggregateException only when every inner exception is retryable.
        /// </summary>
        private static bool Reintentable(Exception e)
        {
            if (e is IOException || e is HttpRequestException || e is WebException) return true;
            return e is AggregateException ag && ag.InnerExceptions.All(Reintentable);
        }

        private static void Esperar(int intento, CancellationToken ct)
        {
            // Backoff of 1, 2, 4 and 8 seconds for attempts 1 to 4, then 15 seconds from attempt 5
            // on. Cancellation wakes the wait early and throws.
            int segundos = Math.Min(15, 1 << Math.Min(4, intento - 1));
            ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(segundos));
            ct.ThrowIfCancellationRequested();
        }

        // Velocidad de descarga de los últimos segundos.
        private sealed class Medidor
        {
            private readonly Queue<(double t, long b)> _muestras = new Queue<(double, long)>();
            private readonly Stopwatch _reloj = Stopwatch.StartNew();
            public long Bajado;

            public double Velocidad()
            {
                double t = _reloj.Elapsed.TotalSeconds;
                _muestras.Enqueue((t, Bajado));
                while (_muestras.Count > 2 && t - _muestras.Peek().t > 5) _muestras.Dequeue();
                var m = _muestras.Peek();
                // Returns 0 while the window is under 0.2 s, to avoid wild early readings. 10 MiB
                // over a 5 s window gives 2 MiB/s.
                return t - m.t > 0.2 ? (Bajado - m.b) / (t - m.t) : 0;
            }
        }

        public Task AplicarAsync(Plan plan, CancellationToken ct) => Task.Run(() => Aplicar(plan, ct), ct);

        /// <summary>
        /// Downloads every unprepared task into staging, then writes the pending-install record and
        /// installs it through Recuperar. If an exception interrupts it, completed staged files and
        /// .part data stay for the next plan.
        /// </summary>
        private void Aplicar(Plan plan, CancellationToken ct)
        {
            var m = plan.Manifiesto;

            if (plan.AlDia)
            {
                _informar(new Progreso { Fase = Fase.Listo });
                return;
            }

            // Sitio para lo que se escribe más un margen por si acaso.
            long libre = Archivos.Libre(Raiz);
            // Requires the plan's write size plus 256 MiB. For example, 1000 MiB to write needs
            // 1256 MiB free, and the error reports both figures in whole MiB.
            long necesario = plan.BytesEscribir + (256L << 20);
            if (libre < necesario)
                throw new IOException($"Not enough disk space: {necesario / 1048576} MB needed, {libre / 1048576} MB free.");

            var listo = Preparacion(m.Version);
            var nuevoDir = Path.Combine(listo, "archivos");
            Directory.CreateDirectory(nuevoDir);

            // Total is only the bytes planned for download. Chunks copied from the old file do not
            // call the callback, so they never count toward Hecho.
            var progreso = new Progreso { Fase = Fase.Descargando, Total = plan.BytesBajar };
            var medidor = new Medidor();
            var ultimoAviso = Stopwatch.StartNew();
            _informar(progreso);

            // Progreso de la descarga, con velocidad y tiempo que queda.
            void Avisar(int n)
            {
                medidor.Bajado += n;
                progreso.Hecho = medidor.Bajado;
                if (ultimoAviso.ElapsedMilliseconds >= 200 || progreso.Hecho >= progreso.Total)
                {
                    ultimoAviso.Restart();
                    progreso.Velocidad = medidor.Velocidad();
                    progreso.Queda = progreso.Velocidad > 1024
                        ? TimeSpan.FromSeconds((progreso.Total - progreso.Hecho) / progreso.Velocidad)
                        : (TimeSpan?)null;
                    _informar(progreso);
                }
            }

            foreach (var t in plan.Tareas)
            {
                if (t.Preparado) continue;
                ct.ThrowIfCancellationRequested();
                progreso.Archivo = t.Entrada.Ruta;
                var listoArchivo = Rutas.Local(nuevoDir, t.Entrada.Ruta);
                Directory.CreateDirectory(Path.GetDirectoryName(listoArchivo));
                if (t.Trozos != null)
                    PrepararPorTrozos(m, t, listoArchivo, Avisar, ct);
                else
                    PrepararEntero(m, t, listoArchivo, Avisar, ct);
                // Marking the task lets a repeated Aplicar on the same plan object skip files
                // already staged.
                t.Preparado = true;
            }

            // Para instalar, el juego tiene que estar cerrado.
            if (JuegoAbierto?.Invoke() ?? false)
                throw new InvalidOperationException("Close the game to finish the update.");
            _informar(new Progreso { Fase = Fase.Instalando, Total = plan.Tareas.Count });

            var instalado = new Instalado { Version = m.Version };
            // Tasks overwrite any entry with the same path. Their entries carry no timestamp yet,
            // which Recuperar fills in after moving the files.
            foreach (var kv in plan.Comprobado.Archivos) instalado.Archivos[kv.Key] = kv.Value;
            foreach (var t in plan.Tareas)
                instalado.Archivos[t.Entrada.Ruta] = new ArchivoInstalado { Tam = t.Entrada.Tam, Sha256 = t.Entrada.Sha256 };

            var listoJson = new Listo
            {
                Version = m.Version,
                Mover = plan.Tareas.Select(t => t.Entrada.Ruta).ToList(),
                Borrar = plan.Borrar,
                Instalado = instalado
            };
            // LISTO.json is written last and atomically. Once it exists, Recuperar, here or in a
            // later Planificar, finishes the install even after a crash.
            GuardarManifiesto(m);
            Json.GuardarAtomico(Path.Combine(listo, "LISTO.json"), listoJson);

            Recuperar();
            _informar(new Progreso { Fase = Fase.Listo });
        }

        // Un archivo entero, siguiendo el .part si lo hay, y verificación final del archivo completo.
        private void PrepararEntero(Manifiesto m, Tarea t, string listo, Action<int> bajado, CancellationToken ct)
        {
            var a = t.Entrada;
            var medio = listo + ".part";
            var url = UrlObjeto(m, a.Sha256);

            int liosContinuos = 0;
            for (int intento = 1; ; intento++)
            {
                // Length before the attempt, used by Crecio to tell whether this attempt made
                // progress.
                long ya = File.Exists(medio) ? new FileInfo(medio).Length : 0;
                try
                {
                    using (var f = new FileStream(medio, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                    {
                        long desde = f.Length;
                        if (desde > a.Tam) { f.SetLength(0); desde = 0; }
                        f.Seek(desde, SeekOrigin.Begin);
                        if (desde < a.Tam)
                            _red.BajarRangoAsync(url, desde, a.Tam,
                                (b, o, n) => { f.Write(b, o, n); bajado(n); }, ct).GetAwaiter().GetResult();
                        // Flushed through to disk before hashing and moving, so the staged copy is
                        // not left incomplete in OS buffers.
                        f.Flush(true);
                    }

                    // Se comprueba el archivo entero.
                    if (Hash.DeArchivo(medio, null, ct) != a.Sha256)
                    {
                        // Deleted so the next attempt starts from byte zero instead of appending
                        // to bad data.
                        File.Delete(medio);
                        throw new DatosMalos("Downloaded file failed verification: " + a.Ruta);
                    }

                    Archivos.Reemplazar(medio, listo);
                    return;
                }
                catch (DatosMalos) when (++liosContinuos < 3) { continue; }
                catch (Exception e) when (Reintentable(e) && (intento < Reintentos || Crecio(medio, ya)))
                {
                    // Si ha avanzado algo, la cuenta de intentos vuelve a empezar.
                    if (Crecio(medio, ya)) intento = 1;
                    Esperar(intento, ct);
                }
            }
        }

        private static bool Crecio(string ruta, long antes)
            => File.Exists(ruta) && new FileInfo(ruta).Length > antes;

        // Un archivo por trozos: lo que ya estaba en el archivo viejo se copia y solo lo que falta se baja por red.
        private void PrepararPorTrozos(Manifiesto m, Tarea t, string listo, Action<int> bajado, CancellationToken ct)
        {
            var a = t.Entrada;
            var trozos = t.Trozos.Trozos;
            var medio = listo + ".part";
            var hechosRuta = medio + ".hechos";

            using (var f = new FileStream(medio, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            using (var hechos = new StreamWriter(new FileStream(hechosRuta, FileMode.Append, FileAccess.Write, FileShare.Read)))
            {
                // Chunk data is flushed to disk before its index is logged and flushed too. After
                // a crash, a logged index therefore always refers to data already written.
                void Marcar(int i)
                {
                    f.Flush(true);
                    hechos.WriteLine(i.ToString());
                    hechos.Flush();
                    ((FileStream)hechos.BaseStream).Flush(true);
                    t.Hechos.Add(i);
                }

                // Full-size preallocation lets each chunk be written at its own position in any
                // order. It also matches the size check Planificar uses before trusting .hechos.
                if (f.Length != a.Tam) f.SetLength(a.Tam);

                // Primero los trozos que se pueden sacar del archivo viejo.
                var buf = new byte[Cdc.Maximo];
                var viejo = Rutas.Local(Raiz, a.Ruta);
                if (t.Reusar.Count > 0 && File.Exists(viejo))
                    using (var fv = new FileStream(viejo, FileMode.Open, FileAccess.Read, FileShare.Read))
                        foreach (var kv in t.Reusar.OrderBy(kv => kv.Key))
                        {
                            ct.ThrowIfCancellationRequested();
                            var tr = trozos[kv.Key];
                            fv.Seek(kv.Value, SeekOrigin.Begin);
                            // A short read, for example because the old file changed after
                            // planning, skips this chunk. It then stays missing and is downloaded
                            // below.
                            if (!LeerTodo(fv, buf, tr.Largo)) continue;
                            // El trozo viejo se comprueba antes de usarlo.
                            if (Hash.De(buf, 0, tr.Largo) != tr.Sha256) continue;   // no ha salido bien, se baja de la red
                            f.Seek(tr.Pos, SeekOrigin.Begin);
                            f.Write(buf, 0, tr.Largo);
                            Marcar(kv.Key);
                        }

                // Después lo que hay que bajar.
                var faltan = Enumerable.Range(0, trozos.Count).Where(i => !t.Hechos.Contains(i)).ToList();
                for (int i = 0; i < faltan.Count; i++)
                {
                    // Metemos en una misma pieza los que caen unos detrás de otros
                    int desde = i;
                    long largo = trozos[faltan[i]].Largo;
                    while (i + 1 < faltan.Count
                           && faltan[i + 1] == faltan[i] + 1
                           && largo + trozos[faltan[i + 1]].Largo <= RangoMaximo)
                    {
                        i++; largo += trozos[faltan[i]].Largo;
                    }
                    BajarTrozos(m, a, trozos, faltan.GetRange(desde, i - desde + 1), f, buf, Marcar, bajado, ct);
                }

                f.Flush(true);
            }

            // Verificación del archivo entero.
            _informar(new Progreso { Fase = Fase.Verificando, Archivo = a.Ruta, Total = a.Tam });
            // A whole-file mismatch deletes both the .part and its log, so the next plan starts
            // over. The exception is not retried here and reaches Aplicar.
            if (Hash.DeArchivo(medio, null, ct) != a.Sha256)
            {
                File.Delete(medio);
                BorrarSiHay(hechosRuta);
                throw new DatosMalos("Downloaded file failed verification: " + a.Ruta);
            }
            BorrarSiHay(hechosRuta);
            Archivos.Reemplazar(medio, listo);
        }

        // Baja un rango de trozos seguidos, comprueba cada trozo según llega y lo escribe en su sitio.
        // Si se corta, se sigue desde el primer trozo que falte.
        private void BajarTrozos(Manifiesto m, ArchivoManifiesto a, List<Trozo> trozos, List<int> indices,
                                 FileStream f, byte[] buf, Action<int> marcar, Action<int> bajado, CancellationToken ct)
        {
            var url = UrlObjeto(m, a.Sha256);
            // Index into indices, not into trozos. It only moves forward, so reconnects never
            // re-download chunks already written.
            int siguiente = 0;     // el siguiente trocito del rango que falta escribir
            int liosContinuos = 0;
            for (int intento = 1; siguiente < indices.Count;)
            {
                int lleno = 0;     // lo que lleva el trocito que va escribiendo
                // Remembers where this attempt began, so a failure can tell whether any chunk was
                // completed.
                int desde = siguiente;
                try
                {
                    long pos = trozos[indices[siguiente]].Pos;
                    // The request always ends at the end of the range's last chunk. Only the start
                    // moves on each retry.
                    long ultimo = trozos[indices[indices.Count - 1]].Fin;
                    _red.BajarRangoAsync(url, pos, ultimo, (b, o, n) =>
                    {
                        while (n > 0)
                        {
                            var tr = trozos[indices[siguiente]];
                            // Splits incoming data at chunk boundaries. With a 100-byte chunk
                            // holding 70 bytes and 50 arriving, 30 complete the chunk and the
                            // other 20 start the next one.
                            int poner = Math.Min(n, tr.Largo - lleno);
                            Buffer.BlockCopy(b, o, buf, lleno, poner);
                            lleno += poner; o += poner; n -= poner;
                            bajado(poner);
                            if (lleno == tr.Largo)
                            {
                                if (Hash.De(buf, 0, tr.Largo) != tr.Sha256)
                                    throw new DatosMalos("Downloaded data failed verification: " + a.Ruta);
                                f.Seek(tr.Pos, SeekOrigin.Begin);
                                f.Write(buf, 0, tr.Largo);
                                marcar(indices[siguiente]);
                                siguiente++;
                                lleno = 0;
                            }
                        }
                    }, ct).GetAwaiter().GetResult();
                    intento = 1;
                }
                catch (DatosMalos) when (++liosContinuos < 3)
                {
                    // Partial bytes of the unfinished chunk are discarded, so their count is taken
                    // back from the progress before they are downloaded again. liosContinuos is
                    // never reset, so the third DatosMalos propagates.
                    bajado(-lleno);   // se descuenta lo que no llegó a escribirse
                }
                catch (Exception e) when (Reintentable(e) && (intento < Reintentos || siguiente > desde))
                {
                    bajado(-lleno);
                    if (siguiente > desde) intento = 1;
                    Esperar(intento++, ct);
                }
            }
        }

        /// <summary>
        /// Reads until n bytes are in buf, because Stream.Read may return fewer. Returns false if
        /// the stream ends first.
        /// </summary>
        private static bool LeerTodo(Stream s, byte[] buf, int n)
        {
            int leido = 0;
            while (leido < n)
            {
                var r = s.Read(buf, leido, n - leido);
                if (r == 0) return false;
                leido += r;
            }
            return true;
        }

        // Termina las instalaciones preparadas que se quedaron a medias.
        public void Recuperar()
        {
            if (!Directory.Exists(CarpetaActualizacion)) return;
            foreach (var d in Directory.GetDirectories(CarpetaActualizacion))
            {
                var listo = Path.Combine(d, "LISTO.json");
                if (!File.Exists(listo)) continue;

                Listo l;
                try { l = Json.LeerArchivo<Listo>(listo); }
                catch (Exception) { Archivos.BorrarCarpeta(d); continue; }

                if (JuegoAbierto?.Invoke() ?? false)
                    throw new InvalidOperationException("Close the game to finish the update.");

                // Mientras se mueven archivos no queda ninguna instalación apuntada.
                BorrarSiHay(RutaInstalado);

                var carpetaArchivos = Path.Combine(d, "archivos");
                foreach (var ruta in l.Mover)
                {
                    if (!Rutas.Segura(ruta)) continue;
                    var src = Rutas.Local(carpetaArchivos, ruta);
                    var dst = Rutas.Local(Raiz, ruta);
                    // A missing source with an existing destination is taken as already moved by
                    // an earlier interrupted run. Only when both are missing does the install
                    // fail.
                    if (File.Exists(src)) Archivos.Reemplazar(src, dst);
                    else if (!File.Exists(dst))
                        throw new IOException("Update files are missing: " + ruta);
                }
                var movidos = new HashSet<string>(l.Mover, StringComparer.OrdinalIgnoreCase);
                // Paths that were just installed are never deleted, even if listed. Deletion
                // failures are ignored, so a locked leftover file does not block the install.
                foreach (var ruta in l.Borrar)
                    if (Rutas.Segura(ruta) && !movidos.Contains(ruta))
                        try { BorrarSiHay(Rutas.Local(Raiz, ruta)); } catch (IOException) { }

                // Se apunta la fecha de cada archivo para poder fiarse de él la próxima vez sin leerlo.
                foreach (var kv in l.Instalado.Archivos)
                {
                    // Files are timestamped after moving, so their recorded Fecha matches the disk
                    // and the quick check in Planificar can trust them next time.
                    var f = new FileInfo(Rutas.Local(Raiz, kv.Key));
                    if (f.Exists) kv.Value.Fecha = f.LastWriteTimeUtc.Ticks;
                }
                Json.GuardarAtomico(RutaInstalado, l.Instalado);
                Archivos.BorrarCarpeta(d);
            }
            // The staging root is removed once no folders or files remain inside it.
            if (Directory.GetFileSystemEntries(CarpetaActualizacion).Length == 0)
                Archivos.BorrarCarpeta(CarpetaActualizacion);
        }
    }
}
