/*
 * Plain data for removing empty mae views: FatosMaeVazia carries the facts gathered about one
 * view, and PlanoMaesVazias holds the outcome, with the ids to delete, the ids spared grouped by
 * reason, and view names by id.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Artemis.Shared;

namespace CriarVistas
{
    public sealed class FatosMaeVazia
    {
        public long Id;
        public string Nome;
        public string PapelMarcado;
        public bool MaeNaSessao;
        public int Dependentes;
        public bool EmPrancha;
        public bool EhAtiva;
    }

    public sealed class PlanoMaesVazias
    {
        /// <summary>
        /// Count of views examined.
        /// </summary>
        public int Olhadas;
        public readonly List<long> Apagar = new List<long>();
        public readonly List<long> PoupadasSemMarcador = new List<long>();
        public readonly List<long> PoupadasOutroPapel = new List<long>();
        public readonly List<long> PoupadasRenomeadas = new List<long>();
        public readonly List<long> ComDependente = new List<long>();
        public readonly List<long> EmPrancha = new List<long>();
        public readonly List<long> VistaAtiva = new List<long>();
        public readonly Dictionary<long, string> Nomes = new Dictionary<long, string>();
    }
}
