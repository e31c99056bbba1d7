using System;
using System.Collections.Generic;
using System.Diagnostics;

using Artemis.BackEnd.Detalhamento;

using Autodesk.Revit.DB;

namespace DetalharAcessorios
{
    public partial class Detalhamento
    {
        // --- Fronteira acessórios x conexões x louças (cfg acessorio_* / conexao_*) ---
        private bool ACC_PULAR_INTERNO_DE_LOUCA = true;
        private bool ACC_PULAR_INTERNO_DE_CONEXAO = true;
        private bool ACC_EXCLUIR_TRANSICAO = true;
        private bool ACC_PULAR_MARCADOR_NOME = true;
        // Palavras que marcam, no NOME do tipo, um acessório como DESCARTADO do desenho.
        private string ACC_MARCADOR_PALAVRAS = "naoutilizar;nao utilizar;znaousar;znao usar";
        private bool ACC_CONEXAO_INCLUI = true;
        private bool ACC_CONEXAO_SO_TRANSICAO = true;
        private string ACC_PALAVRAS_TRANSICAO = "bucha;transicao;transic;reducao;reduc;adaptador;adapt;uniao;luva;nipel;niple;flange";

        // Densidade (0..100) do filtro de poluição (cfg poluicao_acessorio).
        private int _densidadePoluicao;

        // Medida das tags por (tipo do elemento, símbolo da tag), e a chave de cada elemento.
        private readonly Dictionary<(long tipoEl, long simboloEl), (double W, double H)> _tagSizes = new();
        private readonly Dictionary<long, (long tipoEl, long simboloEl)> _chaveMedidaPorEl = new();
        // Conectores dos elementos da vista (ponto, dono).
        private readonly List<(XYZ Pt, long ElId)> _connCache = new();

        // Toques da fase serial (a paralela usa _tsToquesAcessorio).
        private readonly List<(double u, double v, XYZ ponta)> _toquesAcessorio = new();

        // Cardápio: toda cabeça vê o mesmo cardápio do acessório (borda + interior visível).
        private bool CARDAPIO_POR_PECA_ACESSORIO = true;
        private readonly HashSet<(long, long)> _pontasLequeAcess = new();
        private int _cardapioAcessPontasMin = int.MaxValue;

        private ProgressoMotorTags _prog =>
            _progCampo ?? (_progCampo = new ProgressoMotorTags("acessorios"));

        // Tags congeladas contra as quais a negociação veta propostas; por thread.
        private List<(PossibilidadeTagAcessorio p, AlvoEntry e)> _fixosNegoAcessorio
        {
            get { return _tsFixosNegoAcessorio; }
            set { _tsFixosNegoAcessorio = value; }
        }

        private Dictionary<PossibilidadeTagAcessorio, bool> _cacheFixoNegoAcessorio
            => _tsCacheFixoNegoAcessorio ?? (_tsCacheFixoNegoAcessorio = new Dictionary<PossibilidadeTagAcessorio, bool>());

        // Folga mínima do juiz de choque: 1 mm de folha.
        private double Mm1JuizAcessorio => MmP(_juizMm1Acessorio);

        /// <summary>
        /// Fixo da tarefa paralela: o fixo da vista (quando há) e, além dele, as tags já expostas
        /// por outra tarefa no contexto desta thread.
        /// </summary>
        private sealed class FixoParaleloNegoAcessorio
        {
            public EstadoClusterNegoAcessorio estado;
            public Func<int, int, bool> fixo;

            internal bool EhFixo(int m, int p)
            {
                if (fixo != null && !fixo(m, p)) return false;
                int[] exposto = estado.ctx != null ? estado.ctx.Exposto : null;
                // A candidate ranked past what this task already exposed for the member is
                // accepted; below it, the task has already seen it.
                if (exposto != null && m >= 0 && m < exposto.Length && p > exposto[m]) exposto[m] = p;
                return true;
            }
        }

        // ==================== IA DE POSICOES, MOTOR ACESSORIO ====================
        private void IAPosIniciarVistaAcessorio()
        {
            _iaPosAcessorio = IAPosicoesMotorRevit.NovaVista("acessorio", "acessorio", NegLogAcessorio, _doc, _view, _escala,
                IAPOS_ZERADOS_ACESSORIO, IAPOS_SIGNIFICADO_ACESSORIO);
            _iaPosHojeAcessorio = null;
            _iaPosStartHojeAcessorio = null;
        }

        private IAPosicao.Cand IAPosCandAcessorio(PossibilidadeTagAcessorio p, AlvoEntry e, int i, double mmFt)
        {
            // s/n: cabeca-elemento em mm de folha; w/h: 2 x meia-medida (pes).
            double s = e != null && mmFt > 0 ? (p.u - e.uEl) / mmFt : 0d;
            double n = e != null && mmFt > 0 ? (p.v - e.vEl) / mmFt : 0d;
            double mu = e != null ? e.meiaU : 0d, mv = e != null ? e.meiaV : 0d;
            return IAPosicoesMotor.NovaCand(i, i, i == 0, p.u, p.v, mu, mv, new[]
            {
                0d, 0d, 0d, 0d, 0d, 0d, s, n, 2d * mu, 2d * mv,
                p.leaderMm > LEADER_SEG_MIN_FT ? 1 : 0, p.leaderMm, p.distMm, p.nota,
                0d, 0d, 0d, 0d, 0d, 0d, 0d, 0d
            });
        }

        // Inicio da negociacao dos acessorios da VISTA: grava as candidatas e calcula a ordem (D-818).
        private void IAPosInicioNegoAcessorio(List<EscolhaAcessorioNego> cols)
        {
            _iaPosHojeAcessorio = null;
            IAPosicoesMotor m = _iaPosAcessorio;
            if (m == null || cols == null || cols.Count == 0) return;
            try
            {
                Stopwatch swCalc = Stopwatch.StartNew();
                double mmFt = Math.Max(1, _escala) / 304.8;
                bool guarda = m.Gravar || m.Sombra;
                if (guarda) _iaPosHojeAcessorio = new List<PossibilidadeTagAcessorio>[cols.Count];
                var ordem = new Dictionary<long, List<IAPosicao.Cand>>();
                for (int i = 0; i < cols.Count; i++)
                {
                    var c = cols[i];
                    if (c == null || c.leque == null || c.leque.Count == 0 || c.iaOrdem != 0) continue;
                    var cands = new List<IAPosicao.Cand>(c.leque.Count);
                    for (int k = 0; k < c.leque.Count; k++) cands.Add(IAPosCandAcessorio(c.leque[k], c.entry, k, mmFt));
                    if (guarda)
                    {
                        _iaPosHojeAcessorio[i] = new List<PossibilidadeTagAcessorio>(c.leque);
                        m.GravarTag(c.id, cands, null, 0, c.leque.Count, 2 * c.entry.meiaU, 2 * c.entry.meiaV);
                        m.GuardarSombra(c.id, cands);
                    }
                    ordem[i] = cands;
                }
                if (!m.OrdemPronta() || ordem.Count == 0) return;
                Dictionary<long, int> nHoje;
                Dictionary<long, int[]> ord = m.CalcularOrdem(ordem, _escala, out nHoje);
                int ne = 0, nh = 0;
                foreach (KeyValuePair<long, List<IAPosicao.Cand>> kv in ordem)
                {
                    var c = cols[(int)kv.Key];
                    c.iaOrdem = 1;
                    bool so = ord.TryGetValue(kv.Key, out int[] sel);
                    if (so) { IAPosicoesMotor.Aplicar(c.leque, sel); c.iaOrdem = 2; ne++; }
                    if (m.Partida && nHoje.TryGetValue(kv.Key, out int pe) && pe != 0 && kv.Value[pe].Nota == 0d)
                    {
                        int np = so ? IAPosicoesMotor.NovaPosicao(sel, pe) : pe;
                        if (np > 0) { c.iaPartida = np; nh++; }
                    }
                }
                m.LogOrdem(ordem.Count, ne, nh, swCalc.ElapsedMilliseconds);
            }
            catch (Exception e)
            {
                NegLogAcessorio("  [IA-POSICOES] (acessorio) ERRO no inicio da negociacao (o que faltou ficou na ordem de hoje): " + e.Message);
            }
        }

        // Fim da negociacao: grava a escolha final de cada acessorio, solta o mapa de hoje e fecha a sombra.
        private void IAPosFimNegoAcessorio(List<EscolhaAcessorioNego> cols)
        {
            IAPosicoesMotor m = _iaPosAcessorio;
            var tags = _iaPosHojeAcessorio;
            _iaPosHojeAcessorio = null;
            if (m == null) return;
            try
            {
                if (tags != null && cols != null)
                    for (int i = 0; i < cols.Count && i < tags.Length; i++)
                    {
                        var c = cols[i];
                        if (tags[i] == null || c == null || c.idx < 0 || c.idx >= c.leque.Count) continue;
                        int r = tags[i].IndexOf(c.leque[c.idx]);
                        if (r >= 0) m.GravarFinal(c.id, r, 0);
                    }
            }
            catch { }
            m.SombraFim(_escala);
        }
    }
}
