/*
 * Plain result record with public fields and no behavior; every collection starts empty rather
 * than null, so code reading a result that was never filled can iterate it without null checks.
 */
using System;
using System.Collections.Generic;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>O que o PlanejadorGlobal decidiu: o candidato de cada no (Estado, na ordem da entrada) e o censo antes/depois.</summary>
    public sealed class ResultadoPlanoGlobal
    {
        /// <summary>
        /// Starts as a zero-length array, so for an empty plan Estado.Length is 0 and indexing it
        /// for any node is out of range.
        /// </summary>
        public int[] Estado = new int[0];
        public List<int> Movidos = new List<int>();
        public Dictionary<int, int> ClusterDoNo = new Dictionary<int, int>();
        /// <summary>
        /// Ordinal comparison keeps the keys in code-unit order, so iterating these sorted
        /// dictionaries gives the same order whatever the current culture.
        /// </summary>
        public SortedDictionary<string, int> MovidasPorGrupo = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public SortedDictionary<string, int> SvAntes = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public SortedDictionary<string, int> SvDepois = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public SortedDictionary<string, int> CvParAntes = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public SortedDictionary<string, int> CvParDepois = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public SortedDictionary<string, int> ComSaidaPar = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public string SvModo;
        public long Ms, ParesCenso, ParesTestados, MemoAcertos;
        public int Nos, Grupos, Moveis, CvAntes, CvDepois, SvTotAntes, SvTotDepois, TipoCc, TipoLl, TipoLc;
        public int LinhaTags, ComSaida, Irremoviveis, Clusters, ClustersCortados, ClustersAceitos, NosEmClusters;
        public int KMin, KMax, CamadaMax, TetoCluster, PiorouEscolhidas, LiberadasEscolhidas, RecusadasPorFixa;
        public double UniversoMedio, LinhaMmAntes, LinhaMmDepois;
        public bool GrupoPiorou, TetoVista, TetoPares;
    }
}
