/*
 * Runs the same update path as the window, once and without any UI, reporting through Registro.
 * Recuperar runs first, then the manifest is fetched, planned against the installed files and
 * applied. The return value is the process exit code: 0 when the update finished, 3 when the
 * server is unreachable but the installed game passes PuedeJugarSinRed, and 1 for any other
 * outcome.
 */
using System;
using System.Threading;

namespace Almerio.Lanzador
{
    /// <summary>El mismo camino que tomaría el usuario, pero escribiendo en
    /// la consola y en <c>launcher.log</c> en vez de pintar.</summary>
    internal static class PruebaSinVentana
    {
        public static int Ejecutar(Ajustes aj, bool reparar)
        {
            // Every Registro line now also goes to standard output, as well as to launcher.log.
            Registro.Consola = true;
            using (var red = new Red("AlmerioLauncher/1"))
            {
                var ultima = Fase.Nada;
                var actualizador = new Actualizador(aj.Juego, aj.UrlManifiesto, red,
                    p =>
                    {
                        // Logs only on a phase change or when a phase reaches its total, so
                        // per-chunk progress calls don't flood the log; sizes are divided by
                        // 1048576, so 5242880 bytes prints as 5.0 MB.
                        if (p.Fase != ultima || p.Hecho == p.Total)
                            Registro.Escribir($"  {p.Fase} {p.Archivo} {p.Hecho / 1048576.0:0.0}/{p.Total / 1048576.0:0.0} MB {p.Velocidad / 1048576.0:0.0} MB/s");
                        // Updated after the check, so the next call compares against this one's
                        // phase.
                        ultima = p.Fase;
                    }) { ClavePublica = aj.ClavePublica };
                try
                {
                    actualizador.Recuperar();
                    Manifiesto manifiesto;
                    try
                    {
                        // Blocks on the async call; the filter catches only I/O and HTTP errors,
                        // and any other exception falls through to the outer catch and returns 1.
                        manifiesto = actualizador.ObtenerManifiestoAsync(CancellationToken.None).GetAwaiter().GetResult();
                    }
                    catch (Exception e) when (e is System.IO.IOException || e is System.Net.Http.HttpRequestException)
                    {
                        // El servidor no contesta. Sin red, si el juego ya está
                        // bien instalado, se puede jugar.
                        bool podria = actualizador.PuedeJugarSinRed(out string porque);
                        Registro.Escribir("SIN RED (" + e.Message + "): " +
                            (podria ? "se puede jugar con lo instalado" : "no se puede jugar: " + porque));
                        // 3: sin red pero con el juego en orden.
                        return podria ? 3 : 1;
                    }
                    Registro.Escribir($"Manifiesto {manifiesto.Version}: {manifiesto.Archivos.Count} archivos; lanzador {(Autoactualizacion.HaceFalta(manifiesto, aj.Exe) ? "DISTINTO (se actualizaría)" : "igual")}");
                    // With reparar set, the plan is asked to recheck all files, not only those
                    // that appear changed.
                    var plan = actualizador.PlanificarAsync(manifiesto, reparar, CancellationToken.None).GetAwaiter().GetResult();
                    Registro.Escribir($"Plan: {plan.Tareas.Count} archivos que poner, {plan.BytesBajar / 1048576.0:0.0} MB que bajar, {plan.Borrar.Count} que borrar");
                    actualizador.AplicarAsync(plan, CancellationToken.None).GetAwaiter().GetResult();
                    Registro.Escribir("LISTO: versión " + actualizador.LeerInstalado()?.Version);
                    Autoactualizacion.Limpiar(aj.Exe);
                    return 0;
                }
                catch (Exception e)
                {
                    // GetBaseException unwraps to the innermost exception, so its type and message
                    // are logged.
                    Registro.Escribir("FALLO: " + e.GetBaseException().GetType().Name + ": " + e.GetBaseException().Message);
                    return 1;
                }
            }
        }
    }
}
