using System;
using System.Globalization;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Parada por rendimento (T4) da busca de um cluster: passados N0 nos, a busca para quando os
    /// nos gastos desde a ultima melhoria passam de C vezes os nos ate ela (a busca ja nao rende).
    /// Os blocos de rank acima do TetoBase (a extensao) so abrem enquanto a busca rende. N0 e C vem
    /// de NegoT4 (por motor e faixa de k, escalados pelo nivel de processamento); no modo "traco" a
    /// parada e so anotada, nunca feita.
    /// </summary>
    public sealed class ParadaRendimentoNego
    {
        public readonly string Motor;
        public readonly int K;
        public readonly long N0;
        public readonly double C;
        public readonly bool Ligada;
        public int TetoBase = int.MaxValue, R, RankPrimeira;
        public long NoPendente = -1;
        private long _nosMelhoria, _nosParada = -1;
        private int _melhorias, _blocos, _paradasTraco;
        private string _onde = "";
        private int[] _porMembro;

        private ParadaRendimentoNego(string motor, int k, ModoParadaNego modo)
        {
            Motor = motor; K = k;
            double t = NivelProcessamento.T(NivelProcessamento.Atual);
            N0 = NegoT4.N0PeloNivel(NegoT4.N0Cfg(motor, k), t);
            C = NegoT4.CPeloNivel(NegoT4.CCfg(motor), t);
            Ligada = modo == ModoParadaNego.Ligado;
        }

        /// <summary>Null com a parada desligada (nego_parada_modo).</summary>
        public static ParadaRendimentoNego Criar(string motor, int k)
        {
            NegoT4.Recarregar();
            return NegoT4.Modo == ModoParadaNego.Desligado ? null : new ParadaRendimentoNego(motor, k, NegoT4.Modo);
        }

        /// <summary>A melhor combinacao por membro do cluster (o indice do candidato de cada tag, na ordem do cluster).</summary>
        public static int[] PorMembro(int[] melhor, int[] ordem)
        {
            if (melhor == null || ordem == null) return null;
            var r = new int[melhor.Length];
            for (int t = 0; t < ordem.Length && t < r.Length; t++) if (ordem[t] >= 0 && ordem[t] < r.Length) r[ordem[t]] = melhor[t];
            return r;
        }

        private long _Limite => Math.Max(N0, _nosMelhoria + (long)Math.Ceiling(C * Math.Max(1L, _nosMelhoria)));

        public void Melhoria(long nos)
        {
            _nosMelhoria = Math.Max(0, nos);
            _melhorias++;
        }

        /// <summary>O orcamento efetivo de uma subbusca que comeca com nosAntes ja gastos.</summary>
        public long OrcamentoDaSubBusca(long orcamento, long nosAntes, bool sementeValida)
        {
            if (!Ligada || !sementeValida) return orcamento;
            return Math.Min(orcamento, Math.Max(0, _Limite - nosAntes));
        }

        /// <summary>Melhorou dentro da subbusca: o orcamento efetivo e reancorado nela.</summary>
        public long MelhoriaNaBusca(long nosTotal, long orcamento, long nosAntes, long orcEf, bool sementeValida)
        {
            Melhoria(nosTotal);
            return Math.Max(orcEf, OrcamentoDaSubBusca(orcamento, nosAntes, sementeValida));
        }

        /// <summary>O orcamento efetivo acabou dentro da busca: para se ja nao rende.</summary>
        public bool CruzarNaBusca(long nosTotal, long ms, int[] porMembro)
        {
            _porMembro = porMembro;
            return _Parar(nosTotal, "busca");
        }

        public void AbrirBloco(bool achou, long nos, int bloco, int blocoTeto, int blocoAtual)
        {
            _blocos++;
            if (achou && _melhorias == 0) Melhoria(nos);
            R = bloco;
        }

        /// <summary>Um bloco acima do TetoBase fica pendente ate a fronteira decidir.</summary>
        public void AbrirSe(int bloco, long nos)
        {
            if (bloco > TetoBase && NoPendente < 0) NoPendente = nos;
        }

        /// <summary>Na fronteira de um bloco da extensao, com uma combinacao livre em maos: para se nao rende.</summary>
        public bool CruzouNaFronteira(long nos, long ms, int[] melhorLivre)
        {
            return melhorLivre != null && R > TetoBase && _Parar(nos, "fronteira");
        }

        public bool DeveParar(long nos)
        {
            return _Parar(nos, "estouro");
        }

        private bool _Parar(long nos, string onde)
        {
            if (nos < N0 || nos <= _Limite) return false;
            if (!Ligada) { _paradasTraco++; return false; }
            _nosParada = nos;
            _onde = onde;
            return true;
        }

        public string Linha(string cluster, long nos, long ms, bool livre, Func<int[], string> custo, Func<int[], long> rank, int[] melhor)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "  [T4] {0} {1} k={2}: N0={3} C={4:0.##} nos={5} ({6} ms) ultima melhoria em {7} ({8} melhorias, {9} blocos, R={10}/{11}) {12}{13}{14}",
                Motor, cluster, K, N0, C, nos, ms, _nosMelhoria, _melhorias, _blocos, R, TetoBase == int.MaxValue ? "-" : TetoBase.ToString(CultureInfo.InvariantCulture),
                _nosParada >= 0 ? "PAROU na " + _onde : _paradasTraco > 0 ? "pararia (traco) " + _paradasTraco + "x" : "sem parada",
                livre && melhor != null && custo != null ? " custo " + custo(melhor) : "",
                melhor != null && rank != null ? " rank " + rank(melhor) : "");
        }
    }
}
