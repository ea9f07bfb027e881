using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Almerio.Lanzador
{
    /// <summary>JSON con Newtonsoft. Un valor <c>null</c> en el texto deja el
    /// de serie, así que las listas y los textos nunca quedan a null.</summary>
    internal static class Json
    {
        static readonly JsonSerializerSettings Opciones = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented
        };

        public static T Leer<T>(byte[] datos)
            => JsonConvert.DeserializeObject<T>(new UTF8Encoding(false).GetString(datos), Opciones);

        public static T LeerArchivo<T>(string ruta) => Leer<T>(File.ReadAllBytes(ruta));

        public static byte[] Escribir(object objeto)
            => new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(objeto, Opciones));

        /// <summary>Se escribe al lado y luego se pone en su sitio: si se corta,
        /// queda el archivo viejo o el nuevo, entero.</summary>
        public static void GuardarAtomico(string ruta, object objeto)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ruta)));
            var temporal = ruta + ".tmp";
            using (var f = new FileStream(temporal, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var datos = Escribir(objeto);
                f.Write(datos, 0, datos.Length);
                f.Flush(true);
            }
            Archivos.Reemplazar(temporal, ruta);
        }
    }

    /// <summary>SHA-256 en 64 cifras hexadecimales en minúscula.</summary>
    internal static class Hash
    {
        public static string De(byte[] datos) => De(datos, 0, datos.Length);

        public static string De(byte[] datos, int desde, int largo)
        {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(datos, desde, largo));
        }

        public static string DeArchivo(string ruta, Action<int> progreso = null, CancellationToken ct = default)
        {
            using (var sha = SHA256.Create())
            using (var f = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var buf = new byte[1 << 20];
                int n;
                while ((n = f.Read(buf, 0, buf.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    sha.TransformBlock(buf, 0, n, null, 0);
                    progreso?.Invoke(n);
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return Hex(sha.Hash);
            }
        }

        public static bool EsSha256(string texto)
            => texto != null && texto.Length == 64 && texto.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));

        public static string Hex(byte[] bytes)
        {
            var s = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes) s.Append(b.ToString("x2"));
            return s.ToString();
        }
    }

    /// <summary>Las firmas de los manifiestos: RSA PKCS#1 v1.5 sobre el
    /// SHA-256 de los bytes tal cual, en un <c>.firma</c> de texto base64.</summary>
    internal static class Firma
    {
        public static byte[] LeerArchivo(byte[] archivo)
            => Convert.FromBase64String(Encoding.ASCII.GetString(archivo).Trim());

        public static bool Verificar(byte[] datos, byte[] firma, string claveXml)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(claveXml);
                return rsa.VerifyData(datos, firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }

    /// <summary>Las rutas del manifiesto: relativas, con '/'.</summary>
    internal static class Rutas
    {
        /// <summary>Relativa, partida con '/', sin '..', sin raíz ni unidad y sin
        /// partes vacías.</summary>
        public static bool Segura(string ruta)
        {
            if (string.IsNullOrEmpty(ruta) || ruta.IndexOfAny(new[] { '\\', ':' }) >= 0) return false;
            return ruta.Split('/').All(p => p.Length > 0 && p != "." && p != "..");
        }

        public static string Local(string raiz, string ruta)
            => Path.Combine(raiz, ruta.Replace('/', Path.DirectorySeparatorChar));

        /// <summary>Por partes separadas por '.', como números: 1.10 va después
        /// de 1.9. La vacía es la más baja.</summary>
        public static int CompararVersion(string a, string b)
        {
            a = a ?? ""; b = b ?? "";
            if (a.Length == 0 || b.Length == 0) return (a.Length > 0 ? 1 : 0) - (b.Length > 0 ? 1 : 0);
            var pa = a.Split('.');
            var pb = b.Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                var x = i < pa.Length ? pa[i] : "0";
                var y = i < pb.Length ? pb[i] : "0";
                int c = long.TryParse(x, out var nx) && long.TryParse(y, out var ny)
                    ? nx.CompareTo(ny) : string.CompareOrdinal(x, y);
                if (c != 0) return Math.Sign(c);
            }
            return 0;
        }
    }

    internal static class Archivos
    {
        public static void BorrarCarpeta(string carpeta)
        {
            if (Directory.Exists(carpeta)) Directory.Delete(carpeta, true);
        }

        /// <summary>Bytes libres en el disco de la carpeta.</summary>
        public static long Libre(string carpeta)
            => new DriveInfo(Path.GetPathRoot(Path.GetFullPath(carpeta))).AvailableFreeSpace;

        /// <summary>Mueve encima del que hubiera, creando las carpetas.</summary>
        public static void Reemplazar(string origen, string destino)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destino)));
            if (File.Exists(destino)) File.Replace(origen, destino, null);
            else File.Move(origen, destino);
        }
    }
}
