using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Almerio.Lanzador
{
    /// <summary>El lanzador se cambia a sí mismo cuando el manifiesto trae otro.
    /// <para>El nuevo se baja a <c>.nuevo</c>, el que corre pasa a <c>.viejo</c>
    /// y el nuevo arranca con <c>--actualizado</c>. El <c>.viejo</c> se borra
    /// cuando el nuevo ha dejado el juego al día.</para></summary>
    internal static class Autoactualizacion
    {
        public static bool HaceFalta(Manifiesto m, string exe)
            => m.Lanzador != null && Hash.DeArchivo(exe) != m.Lanzador.Sha256;

        /// <summary>Pone el lanzador nuevo en lugar de <paramref name="exe"/> y lo
        /// arranca; quien llama se cierra para dejarle el mutex. Si lo bajado no
        /// cuadra, el que corre se queda como estaba.</summary>
        public static async Task ActualizarAsync(Actualizador actualizador, Red red, Manifiesto m, string exe, CancellationToken ct)
        {
            var nuevo = exe + ".nuevo";
            var viejo = exe + ".viejo";
            Registro.Escribir("Bajando el lanzador " + m.Lanzador.Sha256.Substring(0, 12));
            var datos = await red.BajarAsync(actualizador.UrlObjeto(m, m.Lanzador.Sha256), ct, m.Lanzador.Tam)
                        ?? throw new DatosMalos("el servidor no tiene el lanzador nuevo");
            if (datos.Length != m.Lanzador.Tam || Hash.De(datos) != m.Lanzador.Sha256)
                throw new DatosMalos("The launcher update failed verification.");
            File.WriteAllBytes(nuevo, datos);
            if (File.Exists(viejo)) File.Delete(viejo);
            File.Move(exe, viejo);
            File.Move(nuevo, exe);
            var argumentos = Environment.GetCommandLineArgs().Skip(1).Where(a => a != "--actualizado")
                .Concat(new[] { "--actualizado" }).Select(a => a.Contains(" ") ? "\"" + a + "\"" : a);
            Registro.Escribir("Lanzador cambiado; se abre el nuevo");
            Process.Start(new ProcessStartInfo(exe, string.Join(" ", argumentos)) { UseShellExecute = false });
        }

        /// <summary>Borra el <c>.nuevo</c> de una actualización que no terminó.</summary>
        public static void LimpiarNuevo(string exe) => Borrar(exe + ".nuevo");

        /// <summary>Borra el <c>.viejo</c> cuando el juego ya se actualizó con el nuevo.</summary>
        public static void Limpiar(string exe) => Borrar(exe + ".viejo");

        static void Borrar(string ruta)
        {
            try { if (File.Exists(ruta)) File.Delete(ruta); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Registro.Escribir("No se pudo borrar " + ruta + ": " + e.Message);
            }
        }
    }
}
