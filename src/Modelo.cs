using System;
using System.Collections.Generic;

namespace Almerio.Lanzador
{
    /// <summary>Lo que hace cada momento del lanzador, de conectar a dejarlo listo.</summary>
    public enum Fase
    {
        Nada,
        Conectando,
        Comprobando,
        Descargando,
        Verificando,
        Instalando,
        Listo
    }

    /// <summary>Lo que publica el servidor: la versión y sus archivos. Se lee
    /// solo después de comprobar su firma.</summary>
    public sealed class Manifiesto
    {
        public int Formato;
        public string Version = "";
        public string Ejecutable = "";
        public List<ArchivoManifiesto> Archivos = new List<ArchivoManifiesto>();
        /// <summary>Carpeta de los objetos; vacía, <c>objetos/</c> junto al manifiesto.</summary>
        public string Objetos = "";
        public string Caduca = "";
        public bool PermitirSinRed;
        /// <summary>La versión más vieja con la que se deja jugar sin red.</summary>
        public string Minima = "";
        /// <summary>El <c>.exe</c> del lanzador que va con esta versión, si lo hay.</summary>
        public ArchivoManifiesto Lanzador;
    }

    public sealed class ArchivoManifiesto
    {
        public string Ruta = "";
        public long Tam;
        public string Sha256 = "";
        /// <summary>SHA-256 de la lista de trozos del archivo, o vacío si se baja entero.</summary>
        public string Trozos = "";
    }

    /// <summary>Lo que hay instalado, apuntado en <c>.instalado.json</c>.</summary>
    public sealed class Instalado
    {
        public string Version = "";
        public Dictionary<string, ArchivoInstalado> Archivos =
            new Dictionary<string, ArchivoInstalado>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class ArchivoInstalado
    {
        public long Tam;
        public string Sha256 = "";
        /// <summary>La fecha de escritura (ticks UTC) cuando se comprobó.</summary>
        public long Fecha;
    }

    /// <summary>El <c>LISTO.json</c> de una actualización preparada: qué mover y qué borrar.</summary>
    public sealed class Listo
    {
        public string Version = "";
        public List<string> Mover = new List<string>();
        public List<string> Borrar = new List<string>();
        public Instalado Instalado = new Instalado();
    }

    /// <summary>Los trozos de un archivo, como los parte <see cref="Cdc"/>.</summary>
    public sealed class ListaTrozos
    {
        /// <summary>SHA-256 del archivo entero.</summary>
        public string Archivo = "";
        public List<Trozo> Trozos = new List<Trozo>();
    }

    public sealed class Trozo
    {
        public long Pos;
        public int Largo;
        public string Sha256 = "";
        [Newtonsoft.Json.JsonIgnore]
        public long Fin => Pos + Largo;
    }

    /// <summary>Lo que vino por la red no cuadra con lo que tenía que ser.</summary>
    public sealed class DatosMalos : Exception
    {
        public DatosMalos(string mensaje) : base(mensaje) { }
    }

    /// <summary>El manifiesto no se acepta: sin firma, viejo o caducado.</summary>
    public sealed class ManifiestoNoValido : Exception
    {
        public ManifiestoNoValido(string mensaje) : base(mensaje) { }
    }
}
