using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Almerio.Lanzador
{
    /// <summary>Las descargas, con un solo <c>HttpClient</c> para todo el lanzador.</summary>
    public sealed class Red : IDisposable
    {
        private readonly HttpClient _cliente;

        public Red(string agente)
        {
            _cliente = new HttpClient();
            _cliente.DefaultRequestHeaders.UserAgent.ParseAdd(agente);
        }

        /// <summary>El cuerpo entero, o null si el servidor no lo tiene (404).
        /// Más de <paramref name="maximo"/> bytes son datos malos.</summary>
        public async Task<byte[]> BajarAsync(string url, CancellationToken ct, long maximo)
        {
            using (var r = await _cliente.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                if (r.StatusCode == HttpStatusCode.NotFound) return null;
                r.EnsureSuccessStatusCode();
                if (r.Content.Headers.ContentLength > maximo) throw new DatosMalos("respuesta demasiado grande: " + url);
                using (var s = await r.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var m = new MemoryStream())
                {
                    var buf = new byte[81920];
                    int n;
                    while ((n = await s.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                    {
                        if (m.Length + n > maximo) throw new DatosMalos("respuesta demasiado grande: " + url);
                        m.Write(buf, 0, n);
                    }
                    return m.ToArray();
                }
            }
        }

        /// <summary>Los bytes [desde, hasta) con una petición Range; cada bloque
        /// pasa a <paramref name="escribir"/> según llega. Si el cuerpo se
        /// queda corto es una IOException, y quien llama sigue por donde iba.</summary>
        public async Task BajarRangoAsync(string url, long desde, long hasta,
                                          Action<byte[], int, int> escribir, CancellationToken ct)
        {
            var pedir = new HttpRequestMessage(HttpMethod.Get, url);
            pedir.Headers.Range = new RangeHeaderValue(desde, hasta - 1);
            using (pedir)
            using (var r = await _cliente.SendAsync(pedir, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                r.EnsureSuccessStatusCode();
                // Un 200 trae el archivo desde el principio: solo vale si se pedía desde 0.
                if (r.StatusCode != HttpStatusCode.PartialContent && desde != 0)
                    throw new HttpRequestException("el servidor no atiende rangos: " + url);
                using (var s = await r.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    var buf = new byte[81920];
                    long falta = hasta - desde;
                    while (falta > 0)
                    {
                        int n = await s.ReadAsync(buf, 0, (int)Math.Min(buf.Length, falta), ct).ConfigureAwait(false);
                        if (n == 0) throw new IOException("la descarga se cortó: " + url);
                        escribir(buf, 0, n);
                        falta -= n;
                    }
                }
            }
        }

        public void Dispose() => _cliente.Dispose();
    }
}
