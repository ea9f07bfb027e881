using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace Almerio.Lanzador
{
    /// <summary>Trozos definidos por el contenido: un hash rodante (gear) decide
    /// dónde se corta según los últimos bytes leídos, así que meter o quitar
    /// bytes en un sitio solo cambia los trozos de alrededor y el resto se
    /// puede sacar del archivo viejo.
    /// <para>Cada trozo mide entre <see cref="Minimo"/> y <see cref="Maximo"/>
    /// (el último puede ser más corto); de media, algo más de 1 MiB.</para></summary>
    internal static class Cdc
    {
        public const int Minimo = 256 << 10;
        public const int Maximo = 4 << 20;

        // Se corta cuando los 20 bits altos del hash son cero: uno de cada 2^20 bytes.
        const int BitsCorte = 20;

        static readonly ulong[] Engranaje = CrearTabla();

        // Siempre la misma tabla, en el lanzador y en el servidor.
        static ulong[] CrearTabla()
        {
            var tabla = new ulong[256];
            ulong x = 0x416c6d6572696f31;
            for (int i = 0; i < 256; i++)
            {
                x += 0x9E3779B97F4A7C15;
                ulong z = x;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
                tabla[i] = z ^ (z >> 31);
            }
            return tabla;
        }

        public static ListaTrozos PartirArchivo(string ruta, Action<int> progreso, CancellationToken ct)
        {
            var lista = new ListaTrozos();
            using (var f = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var entero = SHA256.Create())
            {
                var trozo = SHA256.Create();
                var buf = new byte[1 << 20];
                long pos = 0;
                int largo = 0;
                ulong h = 0;
                int n;
                while ((n = f.Read(buf, 0, buf.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    entero.TransformBlock(buf, 0, n, null, 0);
                    int desde = 0;
                    for (int i = 0; i < n; i++)
                    {
                        largo++;
                        // Los primeros bytes de cada trozo no pueden cortar: no hace falta el hash.
                        if (largo < Minimo) continue;
                        h = (h << 1) + Engranaje[buf[i]];
                        if (largo < Maximo && (h >> (64 - BitsCorte)) != 0) continue;
                        trozo.TransformFinalBlock(buf, desde, i + 1 - desde);
                        lista.Trozos.Add(new Trozo { Pos = pos, Largo = largo, Sha256 = Hash.Hex(trozo.Hash) });
                        trozo.Dispose();
                        trozo = SHA256.Create();
                        pos += largo;
                        largo = 0;
                        h = 0;
                        desde = i + 1;
                    }
                    trozo.TransformBlock(buf, desde, n - desde, null, 0);
                    progreso?.Invoke(n);
                }
                if (largo > 0)
                {
                    trozo.TransformFinalBlock(buf, 0, 0);
                    lista.Trozos.Add(new Trozo { Pos = pos, Largo = largo, Sha256 = Hash.Hex(trozo.Hash) });
                }
                trozo.Dispose();
                entero.TransformFinalBlock(buf, 0, 0);
                lista.Archivo = Hash.Hex(entero.Hash);
            }
            return lista;
        }
    }
}
