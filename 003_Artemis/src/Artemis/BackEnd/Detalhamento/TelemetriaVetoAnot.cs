/*
 * Collects per-view counters for the annotation veto, its greedy search and the leader-route veto,
 * and turns them into one debug summary line. Callers fill the public fields directly, call Zerar
 * at the start of each view, and then call Resumo or ResumoSemMotor. Resumo picks its phrase from
 * Ligado and Preparado and always appends ResumoGuloso, while the leader phrase is added only when
 * both flags are set. Ids and PorClasse are shared formatting helpers that shorten id lists and
 * skip classes with no vetoes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Telemetria do veto de anotação do texto da tag (D-059) – uma caixa por motor. O valor NUNCA
    /// é mexido a partir desta classe: ela só conta e relata o que o veto/guloso decidiu, no Resumo
    /// de depuração.
    /// </summary>
    public sealed class TelemetriaVetoAnot
    {
        public readonly string Motor;
        public readonly string Rotulo;
        public readonly string ChaveCfg;
        public readonly string Unidade;
        public bool Ligado;
        /// <summary>
        /// Separates "switched on but nothing ran in this view" from real data; Zerar clears it, so
        /// it must be set again after each reset for Resumo to print the counts.
        /// </summary>
        public bool Preparado;

        public int Formas, FormasVeto, SemClasse, Niveis, Ocultas;
        /// <summary>
        /// Eight slots indexed by class number; PorClasse lists only the nonzero ones.
        /// </summary>
        public readonly int[] VetoPorClasse = new int[8];
        public int FormasComDono, DonoDesconhecido;
        public long Testadas, Vetadas, MolduraIgnorada, DonoProprioIgnorado;
        public int PecasComVeto, SemAlternativa, LequeVazioComVetadas;
        /// <summary>
        /// These id lists can grow without limit here, but Ids prints at most the first 12 of each.
        /// </summary>
        public readonly List<long> IdsSemAlternativa = new List<long>();
        public readonly List<long> IdsLequeVazio = new List<long>();

        // Contadores da busca gulosa sob o veto.
        public long GulosoTestadas, GulosoVetadas;
        public int GulosoAlvos, GulosoSemAlternativa;
        public readonly List<long> IdsGulosoSemAlternativa = new List<long>();

        public TelemetriaVetoAnot(string motor, string rotulo, string chaveCfg, string unidade)
        {
            Motor = motor;
            Rotulo = rotulo;
            ChaveCfg = chaveCfg;
            Unidade = unidade;
        }

        /// <summary>
        /// Clears every counter, including the leader fields declared further down, plus Preparado
        /// and LigadoLeader; Ligado is left as it is, so the on-switch carries over from one view
        /// to the next.
        /// </summary>
        public void Zerar()
        {
            Preparado = false;
            Formas = FormasVeto = SemClasse = Niveis = Ocultas = 0;
            for (int k = 0; k < VetoPorClasse.Length; k++)
                VetoPorClasse[k] = 0;
            FormasComDono = DonoDesconhecido = 0;
            Testadas = Vetadas = MolduraIgnorada = DonoProprioIgnorado = 0;
            PecasComVeto = SemAlternativa = LequeVazioComVetadas = 0;
            IdsSemAlternativa.Clear();
            IdsLequeVazio.Clear();
            GulosoTestadas = GulosoVetadas = 0;
            GulosoAlvos = GulosoSemAlternativa = 0;
            IdsGulosoSemAlternativa.Clear();
            LigadoLeader = false;
            RotasTestadas = RotasVetadas = RotasMolduraIgnorada = RotasDonoProprioIgnorado = 0;
            PosicoesComRotaVetada = AlvosComRotaVetada = SemAlternativaLeader = 0;
            IdsSemAlternativaLeader.Clear();
        }

        /// <summary>
        /// Example: an empty list gives "nenhum"; 14 ids give the first 12 joined by commas
        /// followed by ",...".
        /// </summary>
        private static string Ids(List<long> l)
        {
            if (l.Count == 0) return "nenhum";
            StringBuilder sb = new StringBuilder();
            for (int k = 0; k < l.Count && k < 12; k++)
            {
                if (k > 0) sb.Append(',');
                sb.Append(l[k]);
            }
            if (l.Count > 12) sb.Append(",...");
            return sb.ToString();
        }

        /// <summary>
        /// Example: with 3 in slot 1, 1 in slot 7 and zero elsewhere, the result is the slot-1
        /// class name with 3, a comma, then the slot-7 class name with 1; all zeros give "nenhuma".
        /// </summary>
        private string PorClasse()
        {
            StringBuilder sb = new StringBuilder();
            for (int k = 0; k < VetoPorClasse.Length; k++)
            {
                if (VetoPorClasse[k] == 0) continue;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(MapaExistenteComum.NomeClasse(k)).Append(' ').Append(VetoPorClasse[k]);
            }
            return sb.Length > 0 ? sb.ToString() : "nenhuma";
        }

        /// <summary>Caixa de uma vista SEM motor de varredura (motor desligado por cfg): o veto D-059
        /// mora na Fase A do motor, e a busca gulosa pesa a anotacao EXISTENTE; a frase do guloso
        /// segue no fim.</summary>
        public string ResumoSemMotor(string chaveMotor)
        {
            // The key shown is the chaveMotor argument, not ChaveCfg, because the switch that is
            // off is the engine's; the veto counters are not read and the zeros are literal text.
            return string.Format(CultureInfo.InvariantCulture,
                "  [{0}] {1} | NAO RODOU: o motor de varredura esta DESLIGADO (cfg {2}=false) - o veto D-059 mora na Fase A do motor; a busca gulosa de 52 posicoes pesa a anotacao EXISTENTE (PENALIDADE_ANNOT), como em 415fd55 | vetadas=0 sem_alternativa=0 rotas_vetadas=0",
                Rotulo, Motor, chaveMotor) + ResumoGuloso();
        }

        public string Resumo()
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (!Ligado)
                return string.Format(inv,
                    "  [{0}] {1} | DESLIGADO (cfg {2}=false) - cabeca sobre tag/texto/anotacao EXISTENTE so PESA na nota (PENALIDADE_ANNOT), como em 415fd55; o leader idem | vetadas=0 sem_alternativa=0 rotas_vetadas=0",
                    Rotulo, Motor, ChaveCfg) + ResumoGuloso();
            // Reached only when Ligado is true, so the counters are reported as zero instead of
            // printing whatever remains from the last reset.
            if (!Preparado)
                return string.Format(inv,
                    "  [{0}] {1} | LIGADO mas NAO PREPARADO nesta vista (o motor de varredura nao rodou ou falhou antes) | vetadas=0 sem_alternativa=0 rotas_vetadas=0",
                    Rotulo, Motor) + ResumoGuloso();

            // The guard avoids dividing by zero; for example, 40 vetoed out of 160 tested gives
            // 25.0.
            double pc = Testadas > 0 ? 100.0 * Vetadas / Testadas : 0.0;
            // Placeholders do not follow the argument order: {3} is a fixed 0.5 margin and {22},
            // the unit name, comes last in the argument list but appears inside the
            // tested-positions phrase.
            string s = string.Format(inv,
                "  [{0}] {1} | LIGADO (D-059; cfg {2}) | margem {3:0.0} mm de folha (a do 05.4) | mapa: {4} de {5} forma(s) existente(s) VETAM ({6}); {7} de nivel e {8} sem classe so PESAM; {9} tag(s) oculta(s) fora; {10} forma(s) de tag com dono lido, {11} sem leitura (vetam) | posicoes testadas {12}, vetadas={13} ({14:0.0}%) em {15} {22}(s); moldura ignorada {16}; tag do proprio elemento (D-008) ignorada {17} | sem_alternativa={18} (o veto esvaziou a Fase A: ficaram as posicoes de HOJE, com a PENALIDADE_ANNOT na nota; ids {19}) | leque vazio com vetadas guardadas={20} (foram ao guloso de hoje; ids {21})",
                Rotulo, Motor, ChaveCfg, 0.5, FormasVeto, Formas, PorClasse(), Niveis, SemClasse, Ocultas,
                FormasComDono, DonoDesconhecido, Testadas, Vetadas, pc, PecasComVeto, MolduraIgnorada, DonoProprioIgnorado,
                SemAlternativa, Ids(IdsSemAlternativa), LequeVazioComVetadas, Ids(IdsLequeVazio), Unidade);
            return s + ResumoLeader(inv) + ResumoGuloso();
        }

        /// <summary>Frase da busca gulosa: posicoes testadas e vetadas, alvos e os que ficaram
        /// sem alternativa (ficou a MELHOR posicao mesmo assim).</summary>
        public string ResumoGuloso()
        {
            // The short "did not run" phrase appears only when both tested positions and targets
            // are zero; any targets with no tests still produce the full phrase.
            if (GulosoTestadas == 0 && GulosoAlvos == 0)
                return " | GULOSO: nao rodou nesta vista (0 posicao testada)";
            string s = string.Format(CultureInfo.InvariantCulture,
                " | GULOSO (ET.06/ET.08, D-066): posicoes testadas {0}, vetadas={1} em {2} {3}(s); " +
                "sem_alternativa={4} (todas as 52 posicoes tocavam anotacao existente: ficou a MELHOR " +
                "mesmo assim - nenhum(a) {3} sem tag; ids {5})",
                GulosoTestadas, GulosoVetadas, GulosoAlvos, Unidade,
                GulosoSemAlternativa, Ids(IdsGulosoSemAlternativa));
            return s;
        }

        // Contadores do veto da rota do leader.
        public bool LigadoLeader;
        public long RotasTestadas, RotasVetadas, RotasMolduraIgnorada, RotasDonoProprioIgnorado;
        public int PosicoesComRotaVetada, AlvosComRotaVetada, SemAlternativaLeader;
        public readonly List<long> IdsSemAlternativaLeader = new List<long>();

        private string ResumoLeader(CultureInfo inv)
        {
            // When this is off, the key shown is ChaveCfg plus the "_leader" suffix, built by
            // concatenation, so inv is not used on this path.
            if (!LigadoLeader)
                return " | LEADER: DESLIGADO (cfg " + ChaveCfg +
                    "_leader=false) - o leader que cruza anotacao existente so PESA, como em 415fd55 | rotas_vetadas=0 sem_alternativa_leader=0";
            // The same zero guard applies here; for example, 5 vetoed routes out of 50 gives 10.0.
            double pc = RotasTestadas > 0 ? 100.0 * RotasVetadas / RotasTestadas : 0.0;
            return string.Format(inv,
                " | LEADER (como Conexoes): rotas testadas {0}, rotas_vetadas={1} ({2:0.0}%) em {3} posicao(oes) de {4} {5}(s) - o leader " +
                "novo cruzava tag/linha de chamada/texto/cota EXISTENTE de outro elemento; moldura ignorada {6}, tag do proprio elemento " +
                "ignorada {7} | sem_alternativa_leader={8} (o veto do leader esvaziou o leque: ficaram as rotas de HOJE; ids {9})",
                RotasTestadas, RotasVetadas, pc, PosicoesComRotaVetada, AlvosComRotaVetada, Unidade, RotasMolduraIgnorada,
                RotasDonoProprioIgnorado, SemAlternativaLeader, Ids(IdsSemAlternativaLeader));
        }
    }
}
