/*
 * Loads the connection-tagging settings from shared configuration into this class's fields, keeps
 * many of them within fixed ranges, and then lets the current processing level scale the search
 * budgets down. It also gathers the view's candidate elements for tagging and removes the ones
 * that already have a tag. CarregarFlagsDoMotor ends by calling AplicarNivelDeProcessamento, so
 * the level adjustments override the values read from configuration. ColetarElementos narrows
 * elements through AlvoLegitimoDeConexao and the depth filter. FiltrarJaTagueados also stores the
 * eligible list and the set of tagged ids in fields as a side effect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Artemis.Acesso;
using Artemis.FrontEnd.Shared;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        // Configurações lidas do YAML compartilhado (chaves "conexao_*").
        private void CarregarFlagsDoMotor()
        {
            // Each read passes the field's current value as the fallback, so a key missing from
            // the configuration leaves that field unchanged.
            MOTOR_NOVO_CONEXAO = LerBoolCfg("conexao_motor_novo", MOTOR_NOVO_CONEXAO);
            NEGOCIACAO_LEQUE = LerBoolCfg("conexao_negociacao_leque", NEGOCIACAO_LEQUE);
            VETO_TAG_SOBRE_CONEXAO = LerBoolCfg("conexao_veto_tag_sobre_conexao", VETO_TAG_SOBRE_CONEXAO);
            MEDIR_FAMILIA_TAG = LerBoolCfg("conexao_medir_familia_tag", MEDIR_FAMILIA_TAG);
            MOTOR_MS_VISTA = LerIntCfg("conexao_motor_ms_vista", MOTOR_MS_VISTA);
            LEQUE_TOP_LOG = LerIntCfg("conexao_leque_top_log", LEQUE_TOP_LOG);
            CARDAPIO_POR_PECA = LerBoolCfg("conexao_cardapio_por_peca", CARDAPIO_POR_PECA);
            CARDAPIO_PONTOS = LerIntCfg("conexao_cardapio_pontos", CARDAPIO_PONTOS);
            // A point count below 1 is raised to 1; for example, 0 or -3 both become 1.
            if (CARDAPIO_PONTOS < 1) CARDAPIO_PONTOS = 1;
            CARDAPIO_PASSO_MM = LerDoubleCfg("conexao_cardapio_passo_mm", CARDAPIO_PASSO_MM);
            CARDAPIO_MAX_PONTOS = LerIntCfg("conexao_cardapio_max_pontos", CARDAPIO_MAX_PONTOS);
            CARDAPIO_FRONTEIRA = LerBoolCfg("conexao_cardapio_fronteira", CARDAPIO_FRONTEIRA);
            CARDAPIO_PISO = LerIntCfg("conexao_cardapio_piso", CARDAPIO_PISO);
            CARDAPIO_REFINO_MAX = LerIntCfg("conexao_cardapio_refino_max", CARDAPIO_REFINO_MAX);
            // The maximum point count has a floor of 4, so a configured 2 becomes 4.
            if (CARDAPIO_MAX_PONTOS < 4) CARDAPIO_MAX_PONTOS = 4;
            LOG_ESCOLHA_ATE = LerIntCfg("conexao_log_escolha_ate", LOG_ESCOLHA_ATE);
            // Negative log limits are turned into 0, so later counts never work with a negative
            // bound.
            if (LEQUE_TOP_LOG < 0) LEQUE_TOP_LOG = 0;
            if (LOG_ESCOLHA_ATE < 0) LOG_ESCOLHA_ATE = 0;
            // The audit id is read as a double and cast to long, which drops any fraction (12.7
            // becomes 12). If the key is absent it is 0.
            AUDITORIA_ID = (long)LerDoubleCfg("conexao_auditoria_id", 0.0);

            NEGO_JANELA = LerIntCfg("conexao_negociacao_janela", NEGO_JANELA);
            NEGO_BOTTOMUP = LerBoolCfg("conexao_negociacao_bottomup", NEGO_BOTTOMUP);
            NEGO_CAMADA_INICIAL = LerIntCfg("conexao_negociacao_camada_inicial", NEGO_CAMADA_INICIAL);
            NEGO_CAMADA_PASSO = LerIntCfg("conexao_negociacao_camada_passo", NEGO_CAMADA_PASSO);
            NEGO_CAMADA_TRUNC_MAX = LerIntCfg("conexao_negociacao_camada_trunc_max", NEGO_CAMADA_TRUNC_MAX);
            NEGO_PASSO_POS_LIVRE = LerIntCfg("conexao_negociacao_passo_pos_livre", NEGO_PASSO_POS_LIVRE);
            NEGO_ORCAMENTO = LerIntCfg("conexao_negociacao_orcamento", NEGO_ORCAMENTO);
            NEGO_ORC_PARES = LerIntCfg("conexao_negociacao_orcamento_pares", NEGO_ORC_PARES);
            NEGO_MS_CLUSTER = LerIntCfg("conexao_negociacao_ms_cluster", NEGO_MS_CLUSTER);
            NEGO_MS_POR_TAG = LerIntCfg("conexao_negociacao_ms_por_tag", NEGO_MS_POR_TAG);
            NEGO_MS_TETO_ABS = LerIntCfg("conexao_negociacao_ms_teto_abs", NEGO_MS_TETO_ABS);
            NEGO_INCREMENTAL = LerBoolCfg("conexao_negociacao_incremental", NEGO_INCREMENTAL);
            NEGO_HERANCA = LerBoolCfg("conexao_negociacao_heranca", NEGO_HERANCA);
            NEGO_SEMENTE_HERDADA = LerBoolCfg("conexao_negociacao_semente_herdada", NEGO_SEMENTE_HERDADA);
            CarregarFlagsDaReguaConexao();
            NEGO_EXTENSAO_POS_LIVRE = LerIntCfg("conexao_negociacao_extensao_pos_livre", NEGO_EXTENSAO_POS_LIVRE);
            // The extension is held within 1..50000: 0 becomes 1 and 80000 becomes 50000.
            if (NEGO_EXTENSAO_POS_LIVRE < 1) NEGO_EXTENSAO_POS_LIVRE = 1;
            if (NEGO_EXTENSAO_POS_LIVRE > 50000) NEGO_EXTENSAO_POS_LIVRE = 50000;
            NEGO_MEMO_MAX = LerIntCfg("conexao_negociacao_memo_max", NEGO_MEMO_MAX);
            // The memo size is held within 10,000..100,000,000.
            if (NEGO_MEMO_MAX < 10000) NEGO_MEMO_MAX = 10000;
            if (NEGO_MEMO_MAX > 100000000) NEGO_MEMO_MAX = 100000000;

            PESO_OBST_HEADTAG = LerIntCfg("conexao_peso_obst_tag", PESO_OBST_HEADTAG);
            PESO_OBST_TEXTO = LerIntCfg("conexao_peso_obst_texto", PESO_OBST_TEXTO);
            PESO_OBST_INDIC = LerIntCfg("conexao_peso_obst_indicacao", PESO_OBST_INDIC);
            PESO_OBST_FISICO = LerIntCfg("conexao_peso_obst_tubo", PESO_OBST_FISICO);
            PESO_OBST_ACESSORIO = LerIntCfg("conexao_peso_obst_acessorio", PESO_OBST_ACESSORIO);
            PESO_OBST_PECA_HIDRO = LerIntCfg("conexao_peso_obst_peca_hidro", PESO_OBST_PECA_HIDRO);
            CABECA_EXIST_SEM_LEADER = LerBoolCfg("conexao_cabeca_exist_sem_leader", CABECA_EXIST_SEM_LEADER);

            // The cap has a floor of 1 and the megabyte value a floor of 0, because Math.Max wraps
            // each read.
            NEGO_L1_CAP = Math.Max(1, LerIntCfg("conexao_negociacao_l1_cap", NEGO_L1_CAP));
            NEGO_L1_MB = Math.Max(0, LerIntCfg("conexao_negociacao_l1_mb", NEGO_L1_MB));
            NEGO_L1_PURO = LerBoolCfg("conexao_negociacao_l1_puro", NEGO_L1_PURO);
            NEGO_PARALELO = LerBoolCfg("conexao_negociacao_paralela", NEGO_PARALELO);
            // The thread count is held within 1..16: 0 becomes 1 and 32 becomes 16.
            NEGO_THREADS = Math.Max(1, Math.Min(16, LerIntCfg("conexao_negociacao_threads", NEGO_THREADS)));
            // This value comes from NegoT5 instead of a key read here. The next three calls have
            // their own components reload their settings at the same point.
            NEGO_K_UNICO_CONEXAO = NegoT5.LerKUnico();
            DumpClusterNego.Recarregar();
            NegoT4.Recarregar();
            NegoParadaIA.Recarregar();

            PESO_OBST_CONECTOR_PECA = LerIntCfg("conexao_peso_obst_conector_peca", PESO_OBST_CONECTOR_PECA);
            CONECTOR_PECA_ZONA_MM = LerDoubleCfg("conexao_conector_peca_zona_mm", CONECTOR_PECA_ZONA_MM);
            CONECTOR_PECA_LIGADO = LerBoolCfg("conexao_conector_peca", CONECTOR_PECA_LIGADO);
            NEGO_CONGELAR_TERMINAL = LerBoolCfg("conexao_negociacao_congelar_terminal", NEGO_CONGELAR_TERMINAL);
            NEGO_REPARO_LOCAL = LerBoolCfg("conexao_negociacao_reparo_local", NEGO_REPARO_LOCAL);
            NEGO_REPARO_PESO_CABECA = LerIntCfg("conexao_negociacao_reparo_peso_cabeca", NEGO_REPARO_PESO_CABECA);
            NEGO_REPARO_PESO_LEADER_CABECA = LerIntCfg("conexao_negociacao_reparo_peso_leader_cabeca", NEGO_REPARO_PESO_LEADER_CABECA);
            NEGO_REPARO_MS = LerIntCfg("conexao_negociacao_reparo_ms", NEGO_REPARO_MS);
            // Both repair weights have a floor of 1.
            if (NEGO_REPARO_PESO_CABECA < 1) NEGO_REPARO_PESO_CABECA = 1;
            if (NEGO_REPARO_PESO_LEADER_CABECA < 1) NEGO_REPARO_PESO_LEADER_CABECA = 1;
            CarregarFlagsDoGraduadoConexao();

            PESO_OBST_OUTRO = LerIntCfg("conexao_peso_obst_outro", PESO_OBST_OUTRO);
            // The fallback here is the literal 1, not the field's current value. The result is
            // held within 0..8.
            TOQUE_PONTOS_POR_LADO = LerIntCfg("conexao_toque_pontos_por_lado", 1);
            if (TOQUE_PONTOS_POR_LADO < 0) TOQUE_PONTOS_POR_LADO = 0;
            if (TOQUE_PONTOS_POR_LADO > 8) TOQUE_PONTOS_POR_LADO = 8;
            // The fallback is the factory default for this key, or 8 if there is none. The floor
            // is 2.
            RAMS_POR_POSICAO_MAX = LerIntCfg("conexao_rams_por_posicao_max", PadraoFabrica.ValorInt("conexao_rams_por_posicao_max", 8));
            if (RAMS_POR_POSICAO_MAX < 2) RAMS_POR_POSICAO_MAX = 2;

            // Touch step: a negative value becomes 0, and 0 is kept as is. A positive value
            // smaller than MASCARA_CEL_MM_PADRAO is raised to that cell size, and anything above
            // DIST_RUIM_MM is capped there.
            TOQUE_PASSO_MM = LerDoubleCfg("conexao_toque_passo_mm", 1.0);
            if (TOQUE_PASSO_MM < 0.0) TOQUE_PASSO_MM = 0.0;
            if (TOQUE_PASSO_MM > 0.0 && TOQUE_PASSO_MM < MASCARA_CEL_MM_PADRAO) TOQUE_PASSO_MM = MASCARA_CEL_MM_PADRAO;
            if (TOQUE_PASSO_MM > DIST_RUIM_MM) TOQUE_PASSO_MM = DIST_RUIM_MM;

            VARREDURA_PASSO_MM = LerDoubleCfg("conexao_varredura_passo_mm", 1.0);
            // Unlike the touch step, the sweep step cannot be 0. It has a floor of 0.1 mm and is
            // capped at DIST_RUIM_MM.
            if (VARREDURA_PASSO_MM < 0.1) VARREDURA_PASSO_MM = 0.1;
            if (VARREDURA_PASSO_MM > DIST_RUIM_MM) VARREDURA_PASSO_MM = DIST_RUIM_MM;

            TOQUE_GRADE_MAX_PONTOS = LerIntCfg("conexao_toque_grade_max", TOQUE_GRADE_MAX_PADRAO);
            // The grid point limit is held within 4..4000.
            if (TOQUE_GRADE_MAX_PONTOS < 4) TOQUE_GRADE_MAX_PONTOS = 4;
            if (TOQUE_GRADE_MAX_PONTOS > 4000) TOQUE_GRADE_MAX_PONTOS = 4000;

            LEADER_LIVRE = LerBoolCfg("conexao_leader_livre", LEADER_LIVRE);

            // A count of -1 marks a failed lookup, so the diagnostic line shows the failure
            // instead of a misleading 0.
            int totalChaves = 0;
            int totalConexao = 0;
            try { totalChaves = ArtemisConfig.GetPrefixEntries("").Count; }
            catch { totalChaves = -1; }
            try { totalConexao = ArtemisConfig.GetPrefixEntries("conexao_").Count; }
            catch { totalConexao = -1; }

            // Builds the diagnostic snapshot of the tip-related keys, putting each raw string next
            // to its parsed value, with "<AUSENTE>" for missing keys. The control entry reads a
            // key that should not exist, with -99 as the default. Any other result would show that
            // the reader is not returning defaults.
            _pontaCfgCru = string.Format(
                "chaves-carregadas={0} (arquivo tem 840) conexao_*={1} | veto=[{6}] tol=[{7}] helper={8:F3} | LEGADO conexao_ponta_tol_mm=[{2}] helper={3:F3} (IGNORADA desde D-377) | ancora-conhecida=[{4}] | controle={5:F3} (tem de ser -99)",
                totalChaves,
                totalConexao,
                ArtemisConfig.GetRaw("conexao_ponta_tol_mm", "<AUSENTE>"),
                LerDoubleCfg("conexao_ponta_tol_mm", -99.0),
                ArtemisConfig.GetRaw("selfam_conexao", "<AUSENTE>"),
                LerDoubleCfg("__chave_inexistente_ctl__", -99.0),
                ArtemisConfig.GetRaw("conexao_ponta_veto", "<AUSENTE>"),
                ArtemisConfig.GetRaw("conexao_ponta_veto_tol_mm", "<AUSENTE>"),
                LerDoubleCfg("conexao_ponta_veto_tol_mm", -99.0));
            // The snapshot above is taken from the raw configuration before CarregarCfgPonta runs,
            // so it shows what the file holds rather than the values derived from it.
            CarregarCfgPonta();

            L_SEMPRE_CONEXAO = LerBoolCfg("conexao_l_sempre", L_SEMPRE_CONEXAO);
            // The factory default for this key is used as the fallback, and the current field
            // value is used only if no factory default exists.
            COTOVELO_MEIO_DA_RETA = LerBoolCfg("conexao_cotovelo_meio_reta", PadraoFabrica.ValorBool("conexao_cotovelo_meio_reta", COTOVELO_MEIO_DA_RETA));
            TOQUE_MEIO_NA_RETA = LerBoolCfg("conexao_toque_meio_na_reta", TOQUE_MEIO_NA_RETA);
            TOQUE_MEIO_TETO_MM = LerDoubleCfg("conexao_toque_meio_teto_mm", TOQUE_MEIO_TETO_MM);
            // The ceiling is held within 0..DIST_RUIM_MM.
            if (TOQUE_MEIO_TETO_MM < 0.0) TOQUE_MEIO_TETO_MM = 0.0;
            if (TOQUE_MEIO_TETO_MM > DIST_RUIM_MM) TOQUE_MEIO_TETO_MM = DIST_RUIM_MM;

            LEQUE_AMPLO_MAX = LerIntCfg("conexao_leque_amplo_max", LEQUE_AMPLO_PADRAO);
            // Negative values become 0. When the level scaling runs, a value of 0 or less is then
            // replaced by 2000.
            if (LEQUE_AMPLO_MAX < 0) LEQUE_AMPLO_MAX = 0;

            CORTE_PERCENTIL = LerDoubleCfg("conexao_corte_percentil", CORTE_PERCENTIL_PADRAO);
            // The percentile is held within 0.05..1.0: 0 becomes 0.05 and 1.5 becomes 1.0.
            if (CORTE_PERCENTIL < 0.05) CORTE_PERCENTIL = 0.05;
            if (CORTE_PERCENTIL > 1.0) CORTE_PERCENTIL = 1.0;

            // This must stay last. If it ran earlier, the configuration reads that follow would
            // overwrite the level-scaled values.
            AplicarNivelDeProcessamento();
        }

        /// <summary>
        /// Adjusts the loaded settings to the level in NivelProcessamento.Atual. The sweep step can
        /// only get coarser under a level. The budgets, windows and time limits are scaled through
        /// EscalarGeo with the level's factor t, and logs are trimmed at low levels. The effective
        /// values are then logged.
        /// </summary>
        private void AplicarNivelDeProcessamento()
        {
            int nivel = NivelProcessamento.Atual;
            // A level of 100 or higher leaves every setting as loaded and writes no [NIVEL] log
            // line.
            if (nivel >= 100) return;

            // Math.Max means the level can make the sweep step coarser but never finer than the
            // configured value.
            VARREDURA_PASSO_MM = Math.Max(VARREDURA_PASSO_MM, NivelProcessamento.PassoVarreduraMm(nivel));
            double t = NivelProcessamento.T(nivel);
            if (t > 0.0)
            {
                // A leque limit of 0 or less is not scaled. It is set directly to 2000.
                LEQUE_AMPLO_MAX = LEQUE_AMPLO_MAX <= 0 ? 2000 : NivelProcessamento.EscalarGeo(LEQUE_AMPLO_MAX, 2000, t);
                NEGO_ORCAMENTO = NivelProcessamento.EscalarGeo(NEGO_ORCAMENTO, 500000, t);
                NEGO_ORC_PARES = NivelProcessamento.EscalarGeo(NEGO_ORC_PARES, 1000000, t);
                NEGO_MS_TETO_ABS = NivelProcessamento.EscalarGeo(NEGO_MS_TETO_ABS, 4000, t);
                // The cluster time is capped at the newly scaled absolute ceiling, so the cluster
                // limit never exceeds it.
                if (NEGO_MS_CLUSTER > NEGO_MS_TETO_ABS) NEGO_MS_CLUSTER = NEGO_MS_TETO_ABS;
                NEGO_JANELA = NivelProcessamento.EscalarGeo(NEGO_JANELA, 10, t);
                NEGO_PASSO_POS_LIVRE = NivelProcessamento.PassoPosLivre(NEGO_PASSO_POS_LIVRE, nivel);
                NEGO_EXTENSAO_POS_LIVRE = NivelProcessamento.PassoPosLivre(NEGO_EXTENSAO_POS_LIVRE, nivel);
                NEGO_TETO_RODADAS = NivelProcessamento.Rodadas(nivel);
                NEGO_MS_VISTA = NivelProcessamento.MsVistaNegociacao(nivel);
                CARDAPIO_PASSO_MM = NivelProcessamento.CardapioPassoMm(CARDAPIO_PASSO_MM, nivel);
                // Turning logging down only lowers the limits to 0. Levels that don't ask for this
                // keep the configured limits.
                if (NivelProcessamento.LogsReduzidos(nivel)) LOG_ESCOLHA_ATE = 0;
                if (NivelProcessamento.LogsMinimos(nivel)) LEQUE_TOP_LOG = 0;
            }

            try
            {
                // MOTOR_MS_VISTA is logged but not changed by the level. Placeholder {14} comes
                // last in the text, and its argument matches that index. If logging fails, the
                // catch below stops the failure from interrupting settings loading.
                BatchLog.Log(string.Format(CultureInfo.InvariantCulture,
                    "  [NIVEL] {0} — efetivos: varredura {1:0.0} mm | cardapio {2:0.0} mm | leque {3} | orcamento nos {4:N0} pares {5:N0} | ms cluster abs {6} | ms vista nego {7} | ms fase1 {8} (nao escalado) | janela {9} passo livre {10} extensao {14} | rodadas {11} | logs escolha {12} leque {13}",
                    NivelProcessamento.Descrever(nivel),
                    VARREDURA_PASSO_MM,
                    CARDAPIO_PASSO_MM,
                    LEQUE_AMPLO_MAX,
                    NEGO_ORCAMENTO,
                    NEGO_ORC_PARES,
                    NEGO_MS_TETO_ABS,
                    NEGO_MS_VISTA,
                    MOTOR_MS_VISTA,
                    NEGO_JANELA,
                    NEGO_PASSO_POS_LIVRE,
                    NEGO_TETO_RODADAS,
                    LOG_ESCOLHA_ATE,
                    LEQUE_TOP_LOG,
                    NEGO_EXTENSAO_POS_LIVRE));
            }
            catch { }
        }

        /// <summary>
        /// These three wrappers pass every read to CfgLeitura unchanged, so the parsing and
        /// fallback rules are defined there.
        /// </summary>
        private static bool LerBoolCfg(string chave, bool padrao)
        {
            return CfgLeitura.LerBoolCfg(chave, padrao);
        }

        private static int LerIntCfg(string chave, int padrao)
        {
            return CfgLeitura.LerIntCfg(chave, padrao);
        }

        private static double LerDoubleCfg(string chave, double padrao)
        {
            return CfgLeitura.LerDoubleCfg(chave, padrao);
        }

        /// <summary>
        /// Checks the view against Revit view classes and returns a label for the first match. Any
        /// view that is not 3D, section or plan falls through to "Elevacao".
        /// </summary>
        private string DetectarTipoVista()
        {
            if (_vista is View3D) return "Vista3D";
            if (_vista is ViewSection) return "Corte";
            if (_vista is ViewPlan) return "Planta";
            return "Elevacao";
        }

        /// <summary>
        /// Collects the non-type elements in the current view that belong to CAT_ELEMENTO, and also
        /// pipe accessories when INCLUIR_ACESSORIOS is set. It keeps those accepted by
        /// AlvoLegitimoDeConexao and returns only the depth filter's candidates.
        /// </summary>
        private List<Element> ColetarElementos()
        {
            List<Element> todos = new FilteredElementCollector(_doc, _vista.Id)
                .OfCategory(CAT_ELEMENTO)
                .WhereElementIsNotElementType()
                .ToElements()
                .ToList();

            if (INCLUIR_ACESSORIOS)
            {
                // If the accessory collection fails, the main category list still goes through
                // unchanged.
                try
                {
                    IList<Element> acessorios = new FilteredElementCollector(_doc, _vista.Id)
                        .OfCategory(BuiltInCategory.OST_PipeAccessory)
                        .WhereElementIsNotElementType()
                        .ToElements();
                    todos.AddRange(acessorios);
                }
                catch { }
            }

            // The list is presized to the full count, because at most every collected element
            // passes the check.
            List<Element> legitimos = new List<Element>(todos.Count);
            foreach (Element el in todos)
            {
                if (AlvoLegitimoDeConexao(el)) legitimos.Add(el);
            }
            // The boundary log is written on each collection, after the legitimacy filter and
            // before the depth filter.
            LogarFronteira();
            return ProfMotor.Candidatos(legitimos);
        }

        /// <summary>
        /// Builds the depth filter on first use and builds it again whenever EhDaVista reports that
        /// the cached filter belongs to a different view, so it always follows _vista.
        /// </summary>
        private ProfundidadeDaVista.FiltroDoMotor ProfMotor
        {
            get
            {
                if (_profMotor == null || !_profMotor.EhDaVista(_vista))
                    _profMotor = new ProfundidadeDaVista.FiltroDoMotor(_vista, "CONEXAO");
                return _profMotor;
            }
        }

        /// <summary>
        /// Gathers the local element ids referenced by every tag in the view, hidden ones included.
        /// A tag whose ids cannot be read is skipped on its own. The full input list and the id set
        /// are kept in fields, and the method returns only the untagged elements.
        /// </summary>
        private List<Element> FiltrarJaTagueados(List<Element> todos)
        {
            HashSet<long> jaTagueados = new HashSet<long>();
            foreach (IndependentTag tag in OcultacaoAteOFim.TagsDaVistaComEscondidas(_doc, _vista))
            {
                try
                {
                    foreach (ElementId id in tag.GetTaggedLocalElementIds())
                        jaTagueados.Add(ElementIdCompat.ValorId(id));
                }
                catch { }
            }
            _elegiveisVista = todos;
            _idsJaTagueadosVista = jaTagueados;
            // Elements are matched by the long value from ElementIdCompat.ValorId, the same key
            // used to fill the set.
            return todos.Where(el => !jaTagueados.Contains(ElementIdCompat.ValorId(el.Id))).ToList();
        }
    }
}
