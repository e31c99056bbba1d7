using System;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>Limites da negociacao global, lidos do preferencias.cfg (negociacao_global_*).</summary>
    public sealed class CfgNegGlobal
    {
        public long MsVista = CfgLeitura.LerIntCfg("negociacao_global_ms_vista", 4000);
        public long ParesVista = CfgLeitura.LerIntCfg("negociacao_global_pares_vista", 2000000);
        public int NosClusterMax = CfgLeitura.LerIntCfg("negociacao_global_nos_cluster", 10);
        public bool MesmoGrupo = CfgLeitura.LerBoolCfg("negociacao_global_mesmo_grupo", false);
        public bool TuboForaPlanta = CfgLeitura.LerBoolCfg("negociacao_global_tubo_fora_planta", false);

        /// <summary>Quantos candidatos de cada no entram na busca de um cluster de k nos.</summary>
        public int PoolPara(int k) { return k <= 3 ? 8 : k <= 6 ? 5 : 3; }

        /// <summary>Teto de tempo da busca de um cluster de k nos.</summary>
        public int MsClusterPara(int k) { return 150 + 50 * Math.Max(1, k); }
    }

    /// <summary>O orcamento de uma rodada: tetos, relogio injetavel, cancelamento e as formas que nao se movem.</summary>
    public sealed class OrcamentoGlobal
    {
        public long MsVista, ParesVista, PassosCluster;
        public Func<long> AgoraMs;
        public Action Cancelado;
        public System.Collections.Generic.List<FormaTag> Fixas;
    }
}
