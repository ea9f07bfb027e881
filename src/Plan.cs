using System;
using System.Collections.Generic;
using System.Linq;

namespace Almerio.Lanzador {
	/// <summary>Lo que pasa en cada momento: qué se está haciendo, cuánto ha ido dentro de ello, y a qué velocidad.</summary>
	public sealed class Progreso {
		public Fase Fase;
		public long Hecho, Total;            // bytes
		public double Velocidad;             // bytes por segundo
		public TimeSpan? Queda;              // estimado, si lo hay
		public double Fraccion {
			// Never more than 1, even if Hecho passes Total, and 0 when Total is zero or negative,
			// so an unknown size gives no progress instead of a division by zero.
			get { return Total <= 0 ? 0 : Math.Min(1, (double)Hecho / Total); }
		}
		public string Archivo = ""; // el que se está bajando
	}

	public sealed class Tarea {
		public ArchivoManifiesto Entrada;
		public ListaTrozos Trozos;            // de dónde descargar
		public long BytesBajar;               // lo que esta tarea va a transferir
		public Dictionary<int, long> Reusar = new Dictionary<int, long>(); // trozo → posición en el archivo que ya tenemos
		public HashSet<int> Hechos = new HashSet<int>();
		public bool Preparado;                // ya no hace falta tocarlo
	}

	/// <summary>El plan de ir de lo que hay a lo que pide el manifiesto.</summary>
	public sealed class Plan {
		public Manifiesto Manifiesto;
		public List<Tarea> Tareas = new List<Tarea>();
		public List<string> Borrar = new List<string>(); // los que sobran
		public Instalado Comprobado = new Instalado();
		/// <summary>
		/// Sum of each task's own transfer, not of file sizes.
		/// </summary>
		public long BytesBajar { get { return Tareas.Sum(t => t.BytesBajar); } }
		/// <summary>
		/// Counts the full size of every file still to be rebuilt, reused pieces included, so it
		/// can exceed BytesBajar.
		/// </summary>
		public long BytesEscribir { get { return Tareas.Where(t => !t.Preparado).Sum(t => t.Entrada.Tam); } }
		/// <summary>
		/// True only when no file needs work and none is left to delete.
		/// </summary>
		public bool AlDia { get { return Tareas.Count == 0 && Borrar.Count == 0; } }
	}
}
