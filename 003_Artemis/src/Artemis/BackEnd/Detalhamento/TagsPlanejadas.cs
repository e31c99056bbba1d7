using System;
using System.Collections.Generic;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// ENTREGA DE FORMAS PLANEJADAS (fase de planejamento): cada motor que
    /// NEGOCIA as tags antes do Commit (paredes/tubos por enquanto) registra
    /// aqui as novas tags (independentes) que a solucao dele exige, JUNTO
    /// com a intencao na planta 2D de cada uma (<see cref="FormaTag"/>). O
    /// <see cref="ProcessarColisaoTags"/> le isso SEMPRE (com o no DW ligado
    /// ou nao) so para:
    ///   1) Obstaculos reais: enxerga as tags independentes que tambem vao
    ///      ser criadas no commit, evitando empilhamento no mesmo lugar em
    ///      cima (e sem depender do espelho do Revit, que as tags
    ///      planejadas ainda nao assentaram);
    ///   2) Nao refazer a negociacao do que ele mesmo resolveu (era o que os
    ///      motores faziam em paralelo/serializados).
    /// Fluxo (fase "negociar" do orquestrador, ANTES do "Commit"):
    ///   TagsPlanejadas.Limpar() no inicio de cada lote;
    ///   cada motor roda a negociacao dele ja entregando as formas;
    ///   processo E mancha negociam no proprio processo, com a entrega de
    ///   tubos aberta/fechada pelo <c>Ligado</c>;
    ///   mancha planejada nao vira tubo no commit defensivo;
    ///   orquestrador reconcilia colunas/S{seg} com tags planejadas;
    ///   TagsPlanejadas.Desligar().
    /// Thread-safety: chave = vista (id), valor = lista de planejadas dela.
    /// Leitura/escrita sob lock (o orquestrador pode paralelizar o
    /// processo por vista no futuro).
    /// </summary>
    public static class TagsPlanejadas
    {
        /// <summary>Entrega global (CHAVE <c>dv_tag_planejada_entrega</c>).
        /// Quando desligada, os motores negociam no processo como hoje
        /// (fail-safe) e nada e registrado.</summary>
        public static bool Ligado { get; internal set; }

        /// <summary>
        /// One planned tag. Motor is overwritten by TrocarDoMotor with the motor that registered
        /// it, so a value set by the caller is lost. Entries without Forma are never stored.
        /// </summary>
        public sealed class Planejada
        {
            /// <summary>Motor que gerou (uma vista pode ter mais de um:
            /// processo + manchas do comprimento).</summary>
            public string Motor;
            /// <summary>TextNote a re-ancorar, quando a tag planejada for
            /// uma colagem (redirecoes de continuidade de coluna no 3a/4a).</summary>
            public long Alvo;
            /// <summary>Intencao na 2D: posicao + orientacao + envolvente.</summary>
            public FormaTag Forma;
        }

        /// <summary>
        /// Guards _porVista and both counters. Every public read and write takes it, so motors can
        /// register and read from different threads.
        /// </summary>
        private static readonly object _lk = new object();
        private static readonly Dictionary<long, List<Planejada>> _porVista =
            new Dictionary<long, List<Planejada>>();
        // Diagnostico do lote (ver Resumo).
        private static int _registradas, _consumidas;

        /// <summary>Limpa tudo: inicio de cada lote de projeto.</summary>
        public static void Limpar()
        {
            // Errors are swallowed so that a diagnostic helper never aborts the batch; a failed
            // clear leaves the previous batch's entries in place.
            try
            {
                lock (_lk)
                {
                    _porVista.Clear();
                    _registradas = 0;
                    _consumidas = 0;
                }
            }
            catch { }
        }

        /// <summary>Registra um LOTE atomico de novas planejadas de um
        /// motor para uma vista. Se houver anterior desse mesmo motor na
        /// vista, ela e SUBSTITUIDA antes das novas entrarem.</summary>
        public static void TrocarDoMotor(long vista, string motor,
            IEnumerable<Planejada> novas)
        {
            // When delivery is off nothing is recorded and every read returns empty, so motors
            // fall back to negotiating inside their own process.
            if (!Ligado) return;

            try
            {
                lock (_lk)
                {
                    // The view's list is created on first use and kept even if it ends up empty;
                    // only LimparVista or Limpar remove the key.
                    if (!_porVista.TryGetValue(vista, out var lista))
                    {
                        lista = new List<Planejada>();
                        _porVista[vista] = lista;
                    }
                    // Replacement, not accumulation: calling twice for the same motor and view
                    // keeps only the second batch. Passing null or an empty set just removes this
                    // motor's entries.
                    lista.RemoveAll(p => p.Motor == motor);
                    if (novas != null)
                        foreach (var p in novas)
                        {
                            // Null items and items without a shape are skipped and not counted,
                            // since Obstaculos needs Forma.
                            if (p == null || p.Forma == null) continue;
                            p.Motor = motor;
                            lista.Add(p);
                            _registradas++;
                        }
                }
            }
            catch { }
        }

        /// <summary>Planejadas de uma vista EXCLUINDO as de um motor
        /// (lista pronta; o chamador filtra pelo individuo, que guarda o
        /// id da nota). Sem nada registrado: vazio (comportamento de
        /// hoje, sem a entrega global). Durante o leque paralelo, os
        /// motores de peca/acessorio/conexao/coluna (e os tubos, com as
        /// sessoes paralelas) recebem vazio.</summary>
        public static List<Planejada> DaVista(long vista, string excetoMotor)
        {
            return DaVista(vista, excetoMotor, false);
        }

        /// <summary>Motores com tag planejada na vista (vazio se
        /// <see cref="Ligado"/> estiver desligado), mesmo durante o leque
        /// paralelo.</summary>
        public static HashSet<string> MotoresPresentes(long vista, string excetoMotor)
        {
            var picados = new HashSet<string>(StringComparer.Ordinal);
            foreach (var pl in DaVistaSempre(vista, excetoMotor))
                if (pl != null && pl.Motor != null) picados.Add(pl.Motor);
            return picados;
        }

        /// <summary>Como <see cref="DaVista(long,string)"/>, mas sem excluir
        /// motores por causa do leque paralelo.</summary>
        public static List<Planejada> DaVistaSempre(long vista, string excetoMotor)
        {
            return DaVista(vista, excetoMotor, true);
        }

        private static List<Planejada> DaVista(long vista, string excetoMotor,
            bool mesmoEmParalelo)
        {
            var r = new List<Planejada>();
            if (!Ligado) return r;
            // Tags planejadas nao aparecem como obstaculo para estes motores
            // durante o layout paralelo: se um processo paralelo enxergar a
            // planejada e outro a tag real, as duas ocupam o mesmo espaco
            // fisico ao mesmo tempo.
            if (EtapasEmVoo.LequeParalelo && !mesmoEmParalelo)
            {
                // These motor names get nothing while the parallel fan-out runs; "tubo:" motors
                // are excluded only when parallel sessions are also on. The comparison is exact,
                // so any other spelling still receives planned tags.
                if (excetoMotor == "peca"
                    || excetoMotor == "acessorio"
                    || excetoMotor == "conexao"
                    || excetoMotor == "coluna"
                    || (EtapasEmVoo.LequeParaleloSessoes
                    && excetoMotor != null
                    && excetoMotor.StartsWith("tubo:", StringComparison.Ordinal)))
                    return r;        // processo e mancha ainda negociam no proprio processo
            }
            try
            {
                lock (_lk)
                {
                    // Matches any motor name starting with "tubo", with or without the colon,
                    // unlike the "tubo:" checks above and in AlvosDaVista.
                    bool pedirTubo = excetoMotor != null
                        && excetoMotor.StartsWith("tubo", StringComparison.Ordinal);
                    if (_porVista.TryGetValue(vista, out var lista))
                        foreach (var pl in lista)
                        {
                            // A motor never sees its own entries; a null excetoMotor excludes only
                            // entries whose Motor is also null.
                            if (pl.Motor == excetoMotor) continue;
                            // Planejadas com sufixo de start so vao para os tubos.
                            if (!pedirTubo
                                && pl.Motor != null && pl.Motor.EndsWith("~start", StringComparison.Ordinal))
                                continue;
                            r.Add(pl);
                        }
                    // Counts every entry handed out, so one planned tag read by three motors adds
                    // 3; Resumo can therefore report more consumed than registered.
                    _consumidas += r.Count;
                }
            }
            catch { }
            // In deterministic mode the result is sorted by motor name (ordinal, null as ""), so
            // insertion order from racing motors does not change the layout. OrderBy is stable, so
            // order within one motor is kept.
            if (RelogioMotor.Deterministico)
            {
                if (r.Count > 1) r = new List<Planejada>(System.Linq.Enumerable.OrderBy(r, q => q.Motor ?? "", StringComparer.Ordinal));
            }
            return r;
        }

        /// <summary>Adapter para o detector: alvos das planejadas da vista
        /// (em leader cross-view o tubo ja digitado e vizinho de verdade).</summary>
        public static System.Collections.Generic.HashSet<long> AlvosDaVista(
            long vista, string excetoMotor)
        {
            // Alvo is a long, so entries with no target add 0 to the set; several planned tags
            // with the same target collapse into one.
            var s = new System.Collections.Generic.HashSet<long>();
            foreach (var pl in DaVista(vista, excetoMotor))
            {
                // Tube entries are left out of the target set; the parallel-fan-out filtering from
                // DaVista still applies here.
                if (pl.Motor == null || !pl.Motor.StartsWith("tubo:"))
                    s.Add(pl.Alvo);
            }
            return s;
        }

        /// <summary>Retira da vista as planejadas de um motor que ja
        /// lancou as suas tags.</summary>
        public static void Lancou(long vista, string motor)
        {
            try
            {
                lock (_lk)
                    if (_porVista.TryGetValue(vista, out var lista))
                        lista.RemoveAll(p => p.Motor == motor);
            }
            catch { }
        }

        /// <summary>
        /// Drops the whole view, every motor included; counters are left unchanged.
        /// </summary>
        public static void LimparVista(long vista)
        {
            try { lock (_lk) _porVista.Remove(vista); } catch { }
        }

        /// <summary>
        /// All motors of the view, with no exclusion and no fan-out filtering, but "~start" entries
        /// are always hidden. Not counted as consumed and works even when Ligado is off.
        /// </summary>
        public static List<Planejada> Todas(long vista)
        {
            var r = new List<Planejada>();
            try
            {
                lock (_lk)
                    if (_porVista.TryGetValue(vista, out var lista))
                        foreach (var pl in lista)
                        {
                            if (pl.Motor != null && pl.Motor.EndsWith("~start",
                                    StringComparison.Ordinal)) continue;
                            r.Add(pl);
                        }
            }
            catch { }
            return r;
        }

        /// <summary>
        /// Not wrapped in try: unlike the other members, a failure here reaches the caller.
        /// </summary>
        public static string Resumo()
        {
            lock (_lk)
                return "planejadas registradas " + _registradas
                    + ", entregues a etapas seguintes " + _consumidas;
        }

        /// <summary>Obstaculos de uma forma planejada: o AABB alinhado aos
        /// EIXOS do plano com a semi-envolvente da tag girada e, quando
        /// pedido, cada segmento do leader (A0-A1, B0-B1), para o detector
        /// de cruzamento enxergar tag planejada igual a materializada.</summary>
        public static void Obstaculos(FormaTag f,
            out double u0, out double v0, out double u1, out double v1,
            List<double[]> segmentos)
        {
            // The axis-aligned box is built from the half-extents of the rotated tag, so a tag at
            // 45 degrees yields a larger box than its own rectangle.
            double cos = f.Cos, sin = f.Sin;
            double eU = GeometriaTagGirada.MeiaEnvolventeU(cos, sin, f.MeiaLen, f.MeiaAlt);
            double eV = GeometriaTagGirada.MeiaEnvolventeV(cos, sin, f.MeiaLen, f.MeiaAlt);
            u0 = f.U - eU; u1 = f.U + eU;
            v0 = f.V - eV; v1 = f.V + eV;

            // A null list means only the box is wanted. NSeg 0 adds no segment, 1 adds A0-A1, and
            // 2 or more add both A and B.
            if (segmentos == null) return;
            // So os segmentos com tamanho real viram obstaculo de cruzamento.
            if (f.NSeg >= 1) segmentos.Add(new double[] { f.A0U, f.A0V, f.A1U, f.A1V });
            if (f.NSeg >= 2) segmentos.Add(new double[] { f.B0U, f.B0V, f.B1U, f.B1V });
        }
    }
}
