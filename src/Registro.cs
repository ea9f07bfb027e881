/*
 * Appends timestamped lines to the file at Ruta, and also to the console when Consola is set.
 * Writers in this process are serialised by one lock, so trimming and appending never interleave.
 */
using System;
using System.IO;
using System.Linq;

namespace Almerio.Lanzador
{
    /// <summary>Un registro de texto plano. Pasado 1 MB se quitan las 5000
    /// primeras líneas.</summary>
    internal static class Registro
    {
        public static string Ruta = "";
        public static bool Consola;
        static readonly object Cerrojo = new object();

        public static void Escribir(string texto)
        {
            var linea = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {texto}";
            if (Consola) Console.WriteLine(linea);
            // While Ruta is empty, lines reach the console only.
            if (Ruta.Length == 0) return;
            lock (Cerrojo)
            {
                try
                {
                    var info = new FileInfo(Ruta);
                    // Once the file passes 1048576 bytes, the first 5000 lines are dropped and the
                    // rest are rewritten before the new line is appended.
                    if (info.Exists && info.Length > 1024 * 1024)
                    {
                        var viejas = File.ReadAllLines(Ruta).Skip(5000).ToArray();
                        File.WriteAllLines(Ruta, viejas);
                    }
                    File.AppendAllText(Ruta, linea + Environment.NewLine);
                }
                catch (Exception) { /* el diagnóstico no debe tirar el lanzamiento */ }
            }
        }
    }
}
