using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Fatia o progresso real do motor de tags: o preparo ocupa [0..0,15], o posicionamento
    /// [0,15..0,5] e a negociação [0,5..0,9]. Curva monotônica garantida: a fração nunca decresce.
    /// </summary>
    public sealed class ProgressoMotorTags
    {
        public const double FIM_PREPARO = 0.15;
        public const double FIM_FASE1 = 0.5;
        public const double FIM_NEGOCIACAO = 0.9;
        private const long FASE1_INTERVALO_MS = 150;

        private readonly string _alvo;
        private int _rodada;
        private int _tetoRodadas;
        private int _grupos;
        private int _grupo;
        private double _pesoRodada;
        private double _pesoFeitoRodada;
        private double _kAtual;
        private int _fase1Feitos;

        private readonly Stopwatch _sw = Stopwatch.StartNew();
        /// <summary>
        /// Start far in the past so the first placement send is never throttled.
        /// </summary>
        private long _ultFase1Ms = -1000;
        /// <summary>
        /// Negative means no placement fraction has been sent yet.
        /// </summary>
        private double _ultFase1Frac = -1;
        private int _fase1Total = -1;

        /// <summary>alvo: o que o usuário escolheu; vazio vira "tags".</summary>
        public ProgressoMotorTags(string alvo)
        {
            _alvo = string.IsNullOrEmpty(alvo) ? "tags" : alvo;
        }

        /// <summary>Última fração enviada.</summary>
        public double UltimaFracao { get; private set; }

        /// <summary>Último texto com que o motor avançou.</summary>
        public string UltimoTexto { get; private set; }

        /// <summary>
        /// Avanço linear do preparo: a parte concluída [0..1] × 0,15.
        /// </summary>
        public void Preparar(double parteDoPreparo)
        {
            if (parteDoPreparo < 0)
            {
                parteDoPreparo = 0;
            }

            if (parteDoPreparo > 1)
            {
                parteDoPreparo = 1;
            }

            _Enviar(FIM_PREPARO * parteDoPreparo, "Preparando tags de " + _alvo);
        }

        /// <summary>
        /// Conta mais um elemento do posicionamento; um total diferente reinicia a contagem.
        /// </summary>
        public void ProximoElemento(int total)
        {
            // A different total marks a new placement pass, so the counter restarts from zero.
            if (total != _fase1Total)
            {
                _fase1Total = total;
                _fase1Feitos = 0;
            }

            Posicionar(_fase1Feitos, total);
            _fase1Feitos++;
        }

        /// <summary>
        /// Interpola o posicionamento em [0,15..0,5]; envios muito próximos no tempo e na
        /// fração são descartados, exceto o último.
        /// </summary>
        public void Posicionar(int feitos, int total)
        {
            if (total <= 0)
            {
                return;
            }

            if (feitos < 0)
            {
                feitos = 0;
            }

            if (feitos > total)
            {
                feitos = total;
            }

            // For example, 10 of 20 gives 0.15 + 0.35 × 0.5 = 0.325.
            double frac = FIM_PREPARO + 0.35 * feitos / total;
            long agora = _sw.ElapsedMilliseconds;
            // A send is skipped if it comes within 150 ms of the last and advances less than
            // 0.005. The final element (feitos == total) is always sent.
            if (_ultFase1Frac >= 0
                && feitos < total
                && agora - _ultFase1Ms < FASE1_INTERVALO_MS
                && frac - _ultFase1Frac < 0.005)
            {
                return;
            }

            _ultFase1Ms = agora;
            _ultFase1Frac = frac;

            // The text shows the element being worked on, counted from 1 and capped at total.
            int atual = Math.Min(total, feitos + 1);

            _Enviar(
                frac,
                "Posicionando tags de " + _alvo + " — " + atual + " de " + total);
        }

        /// <summary>
        /// Uma rodada da negociação: o início é 1−0,5^(rodada−1) e cada rodada ocupa a
        /// metade do que restava — a barra desacelera e nunca passa de 0,9; dentro da
        /// rodada, cada grupo pesa pelo seu tamanho.
        /// </summary>
        public void NegociacaoRodada(int rodada, int tetoRodadas, IEnumerable<int> tamanhosDosGrupos)
        {
            // Round is at least 1 so the start of the round is never negative. The ceiling is
            // never below the current round.
            _rodada = Math.Max(1, rodada);
            _tetoRodadas = Math.Max(_rodada, tetoRodadas);
            _grupos = 0;
            _grupo = 0;
            _pesoRodada = 0;
            _pesoFeitoRodada = 0;
            _kAtual = 0;

            if (tamanhosDosGrupos != null)
            {
                foreach (int k in tamanhosDosGrupos)
                {
                    _grupos++;
                    // Each group weighs at least 1, so empty or zero-sized groups still move the
                    // bar.
                    _pesoRodada += Math.Max(1, k);
                }
            }

            _Enviar(_FracNegociacao(), _TextoNegociacao(), true);
        }

        public void NegociacaoRodada(
            int rodada,
            int tetoRodadas,
            Dictionary<int, List<int>> porRaiz,
            HashSet<int> raizConflita)
        {
            var tamanhos = new List<int>();
            if (porRaiz != null)
            {
                foreach (var kv in porRaiz)
                {
                    // Only roots with two or more tags count as groups. A null conflict set keeps
                    // every such root.
                    if (kv.Value == null || kv.Value.Count < 2)
                    {
                        continue;
                    }

                    if (raizConflita != null && !raizConflita.Contains(kv.Key))
                    {
                        continue;
                    }

                    tamanhos.Add(kv.Value.Count);
                }
            }

            NegociacaoRodada(rodada, tetoRodadas, tamanhos);
        }

        public void NegociacaoGrupo(int k)
        {
            if (_rodada <= 0)
            {
                return;
            }

            // Only the previous group counts as finished when the next one starts. _kAtual is 0
            // after a new round, so the first group adds nothing.
            _pesoFeitoRodada += _kAtual;
            _grupo++;
            // More groups than announced grows the round's total weight, so the inner fraction
            // stays within 1.
            if (_grupo > _grupos)
            {
                _grupos = _grupo;
                _pesoRodada += Math.Max(1, k);
            }

            _kAtual = Math.Max(1, k);
            _Enviar(_FracNegociacao(), _TextoNegociacao(), true);
        }

        public void NegociacaoFim()
        {
            _Enviar(FIM_NEGOCIACAO, "Organizando tags de " + _alvo + " — concluído");
            // Zero makes later NegociacaoGrupo calls ignored until a new round starts.
            _rodada = 0;
        }

        /// <summary>
        /// Só troca a mensagem; a fração fica no fim da negociação.
        /// </summary>
        public void Inserir()
        {
            _Enviar(FIM_NEGOCIACAO, "Inserindo tags de " + _alvo);
        }

        private double _FracNegociacao()
        {
            // Round r starts at 1 − 0.5^(r−1) and spans 0.5^r. For example, round 2 runs from 0.5
            // to 0.75 on the inner scale, so the inner scale never reaches 1.
            double aberta = 1.0 - Math.Pow(0.5, _rodada - 1);
            double passo = Math.Pow(0.5, _rodada);
            // With no groups the weight is zero and the bar sits at the start of the round.
            double dentro = _pesoRodada > 0 ? _pesoFeitoRodada / _pesoRodada : 0;
            if (dentro > 1)
            {
                dentro = 1;
            }

            double f = aberta + passo * dentro;
            // The inner scale maps onto [0.5..0.9]. For example, round 1 half done gives inner
            // 0.25, which becomes 0.5 + 0.4 × 0.25 = 0.6.
            return 0.5 + 0.4 * f;
        }

        private string _TextoNegociacao()
        {
            // Sem grupo iniciado na rodada, o texto mostra só a rodada.
            string texto = "Organizando tags de " + _alvo + " — ";
            if (_grupo > 0)
            {
                texto += "grupo " + _grupo + " de " + Math.Max(_grupo, _grupos) + ", ";
            }

            return texto + "rodada " + _rodada + " de até " + _tetoRodadas;
        }

        private void _Enviar(double f, string texto, bool semPrevisao = false)
        {
            // Any lower fraction is raised to the last one, so the bar never moves back across
            // phases or rounds.
            if (f < UltimaFracao)
            {
                f = UltimaFracao;
            }

            UltimaFracao = f;
            UltimoTexto = texto;
            ProgressoEtapasVista.Interna(f, texto, semPrevisao);
        }
    }
}
