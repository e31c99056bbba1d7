/*
 * Runs the connection-tagging command for the active view. It resolves the view, loads preferences
 * and the tag family, then narrows the collected connections in two filters: already tagged, then
 * density. It turns the rest into entries in view UV coordinates and hands them to a placement
 * pipeline. Instance fields set here (_doc, _vista, _escala, _right, _up, the sizes in feet, the
 * preference dictionaries) are shared with the partial class's other methods. A stage left in
 * flight for the view is resumed first, and placement can itself be postponed through EtapasEmVoo.
 * Warnings go to the batch log in batch mode and to a dialog otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Shared;
using Artemis.FrontEnd.Shared;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Only a missing view returns Cancelled; every other early exit below returns Succeeded,
        /// including a missing tag family.
        /// </summary>
        private Result _ExecuteComEscopo(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var uidoc = data.Application.ActiveUIDocument;
            // _doc is set before anything else because later lines here call _doc.GetElement and
            // the helpers run against this document.
            _doc = uidoc.Document;

            _vista = VistaDoLote.Resolver(_doc);
            if (_vista == null)
            { AvisarNaTelaOuNoLog("Nenhuma vista ativa", "Abra a vista que deseja detalhar e tente de novo."); return Result.Cancelled; }

            _escala = _vista.Scale;

            IAPosIniciarVistaConexao();

            // The view's right and up directions are kept in fields for later steps, captured once
            // per run.
            _right = _vista.RightDirection;
            _up = _vista.UpDirection;

            _vistaEhPlanta = _vista is ViewPlan;

            // Com etapa em voo nesta vista, retoma por ela.
            if (EtapasEmVoo.Retirar(ElementIdCompat.ValorId(_vista.Id), "conexao") is Func<Result> retomarVoo) return retomarVoo();

            // Each Marca call below records the stage name in this per-stage timer labelled
            // "conexao".
            var voltaE8b = new TempoPorEtapa.Voltas("conexao");

            // Preferences load first because they also load the enumeration rules
            // (CarregarRegrasDeEnumeracao), which the numbering decision two lines below depends
            // on.
            CarregarPreferencias();
            voltaE8b.Marca("prefs");

            // Progress advances in three fixed steps: 0 here, 0.40 after measuring the family and
            // 0.80 after the obstacle and density stage.
            _prog.Preparar(0.00);
            _numerar = NumeracaoPorPeca.DeveNumerar(REGRAS_ENUMERACAO_CONEXAO, HaRegraAtiva());
            if (!_numerar)
            {
                // Logging is wrapped so a log failure cannot abort the command; the same pattern
                // repeats for every BatchLog call in this document.
                try { BatchLog.Log("  [CONEXOES] nenhuma regra de enumeracao ativa — lanco as tags e NAO numero (0 escritas em parametro de peca)."); }
                catch { }
            }
            // All sizes are converted by MmP before use: the tag is 15 mm wide and 5 mm tall, so
            // _meiaU is 7.5 mm and _meiaV 2.5 mm. _espaco is the vertical step minus the full 5 mm
            // tag height, and _tagLarg returns to 15 mm.
            _meiaU    = MmP(15.0) / 2.0;
            _meiaV    = MmP(5.0)  / 2.0;
            _offset   = MmP(OFFSET_LATERAL_MM);
            _vStep    = MmP(V_STEP_MM);
            _passo    = MmP(3.0);
            _margem   = MmP(0.5);
            _espaco   = _vStep - 2 * _meiaV;
            _tagLarg  = 2 * _meiaU;

            if (!CarregarFamiliaTag())
            {
                // The screen warning is skipped when log display is off, or when the flag for an
                // absent configured family is already set.
                if (_exibirLog && !_abortouPorFamiliaConfiguradaAusente)
                {
                    AvisarNaTelaOuNoLog("Nenhuma família de tag de conexão no projeto",
                        "Carregue no projeto uma família de tag de conexão e tente de novo.");
                }
                return Result.Succeeded;
            }

            EfeitoTentativas.Pulso();
            voltaE8b.Marca("carregar_familia");

            // Measuring needs the family that CarregarFamiliaTag just loaded, so this order cannot
            // be swapped.
            MedirDimensoesDaFamiliaDeTag();
            voltaE8b.Marca("medir_familia");
            _prog.Preparar(0.40);

            // Cancellation checkpoint: from here on the user can abort between the heavy stages.
            CancelamentoRapido.AbortarSeCancelado();
            EfeitoTentativas.Pulso();

            var conexoes = ColetarElementos();
            voltaE8b.Marca("coletar");
            int totalCol = conexoes.Count;
            // With nothing collected the command ends without calling NumerarUniverso, unlike the
            // later empty exits.
            if (conexoes.Count == 0)
            {
                if (_exibirLog) AvisarNaTelaOuNoLog("Nenhuma conexão nesta vista", "Não há conexões para identificar na vista ativa.");
                return Result.Succeeded;
            }

            var conexoesSemTag = FiltrarJaTagueados(conexoes);
            voltaE8b.Marca("filtrar_tagueados");
            int totalSemTag = conexoesSemTag.Count;
            if (conexoesSemTag.Count == 0)
            {
                // Even with nothing left to tag, NumerarUniverso(null) still runs; the same call
                // appears on the two other empty exits after filtering.
                NumerarUniverso(null);
                if (_exibirLog) AvisarNaTelaOuNoLog("Todas as conexões já têm tag", "Não há conexões sem tag nesta vista.");
                return Result.Succeeded;
            }

            EfeitoTentativas.Pulso();
            // Obstacles are mapped, indexed and drawn for debugging, and the density map is built,
            // before the density filter runs on them.
            MapearObstaculos();
            ConstruirIndiceObstaculos();
            DesenharObstaculosDebugConexao();

            ConstruirMapaDensidade();

            voltaE8b.Marca("obstaculos_e_densidade");
            _prog.Preparar(0.80);
            CancelamentoRapido.AbortarSeCancelado();
            EfeitoTentativas.Pulso();

            // An empty result after the density filter returns silently, with no warning, unlike
            // the two earlier empty cases.
            conexoesSemTag = FiltrarPorDensidade(conexoesSemTag);
            voltaE8b.Marca("filtro_densidade");
            int totalDepDensidade = conexoesSemTag.Count;

            if (conexoesSemTag.Count == 0) {
                NumerarUniverso(null);
                return Result.Succeeded;
            }

            string diag = $"Coletados: {totalCol} | apos ja-tagueados: {totalSemTag} | " +
                          $"apos densidade: {totalDepDensidade} (densidade={_densidadeTag}%)";
            try { BatchLog.Log("  [CONEXOES] " + diag); } catch { }
            // The dialog is shown only interactively; in batch mode the counts reach the log line
            // above only.
            if (_exibirLog && !PoliticaEscrita.EmLote)
                _InfoDiagnostico(totalCol, totalSemTag, totalDepDensidade);
            var entries = new List<ElementEntry>();
            foreach (var el in conexoesSemTag)
            {
                // Elements without a center are dropped, so entries can end up shorter than
                // conexoesSemTag.
                XYZ c = ObterCentro(el);
                if (c == null) continue;
                double u = 0, v = 0;
                UvDePt(c, out u, out v);

                ElementId typeId = el.GetTypeId();
                Element et = _doc.GetElement(typeId);
                // A missing type gives the name "?" instead of failing.
                string tipoNome = et != null ? et.Name : "?";
                string sistemaConec = ObterSistemaConectado(el);

                double cmU = 0, cmV = 0, cMU = 0, cMV = 0;
                bool cm = false;
                try
                {
                    // The view-clipped bounding box is optional: on null or any exception
                    // CorpoMedido stays false and the four body limits stay 0.
                    var bbr = BbParaUvRecortado(el.get_BoundingBox(_vista));
                    if (bbr != null) { cmU = bbr.Value.Item1; cmV = bbr.Value.Item2; cMU = bbr.Value.Item3; cMV = bbr.Value.Item4; cm = true; }
                }
                catch { }
                entries.Add(new ElementEntry { El = el, Center = c, UEl = u, VEl = v,
                    CorpoMedido = cm, UCorpoMin = cmU, UCorpoMax = cMU, VCorpoMin = cmV, VCorpoMax = cMV,
                    SistemaConectado = sistemaConec, TipoNome = tipoNome, Criticidade = 0 });
            }

            if (entries.Count == 0) { NumerarUniverso(null); return Result.Succeeded; }

            // Descending by VEl, so the topmost connection comes first; V values 3, 1, 2 become 3,
            // 2, 1.
            entries.Sort((a, b) => b.VEl.CompareTo(a.VEl));
            var posicionados = new List<(double left, double right, ElementEntry e)>();
            // The field keeps the full sorted list; the local entries may later lose the
            // connections taken by blocks.
            _entriesDaExecucao = entries;

            voltaE8b.Marca("entradas");
            // When reapplication recorded results, blocks and both placement sequences are skipped
            // entirely.
            bool gravouReaplica = ReaplicarConexaoTudo(entries, out string yamlReaplica);
            try { BatchLog.Log("  [REAPLICA] (conexao) " + yamlReaplica); } catch { }

            IReadOnlyCollection<ElementEntry> conexoesDosBlocos = null;
            List<ElementEntry> ordemAntesDosBlocos = null;
            if (!gravouReaplica)
            {
                EfeitoTentativas.Pulso();
                voltaE8b.Marca("motor_reaplica");
                conexoesDosBlocos = TentarBlocosConexao(entries);
                voltaE8b.Marca("motor_blocos");
                if (conexoesDosBlocos != null)
                {
                    // The order before removal is saved so the block connections can still be
                    // placed in their original sequence.
                    ordemAntesDosBlocos = new List<ElementEntry>(entries);
                    var setBlocos = new HashSet<ElementEntry>(conexoesDosBlocos);
                    entries = entries.Where(e => !setBlocos.Contains(e)).ToList();
                }

                if (entries.Count > 0)
                {
                    if (MOTOR_NOVO_CONEXAO)
                    {
                        PosicionarIndividualMotor(entries, posicionados);
                        // When the new motor leaves a task in flight, the rest is postponed and
                        // the command returns now. The task and position are copied to locals so
                        // the deferred lambda keeps this run's values.
                        if (_vooTarefa != null)
                        {
                            voltaE8b.Marca("motor_pre_voo");
                            var tarefa = _vooTarefa;
                            var pos = _vooPos;
                            EtapasEmVoo.AdiarDividido(ElementIdCompat.ValorId(_vista.Id), "conexao",
                                () => AguardarVoo(tarefa, pos), RetomarAposVoo);
                            return Result.Succeeded;
                        }
                    }
                    else
                    {
                        // Sequência antiga: individual -> grupos -> sobreposição global -> cascata -> sobreposição final.
                        PosicionarIndividual(entries, posicionados);
                        OrganizarGrupos(entries, posicionados);
                        DeOverlapGlobal(entries, posicionados);
                        DeslocamentoCascata(entries, posicionados);
                        ResolverSobreposicaoFinal(entries, posicionados);
                    }
                }
            }
            // A successful postponement without calculation ends the run here; otherwise
            // FecharExecucao finishes it.
            if (EtapasEmVoo.AdiarSemCalculo(ElementIdCompat.ValorId(_vista.Id), "conexao", PosPosicionar,
                () => EtapasEmVoo.ResultadoComVoo(_prog)))
                return Result.Succeeded;

            return FecharExecucao();
        }

        // O diagnostico na tela fica num metodo so dele: o motor roda sem carregar a interface quando nao mostra nada.
        private void _InfoDiagnostico(int totalCol, int totalSemTag, int totalDepDensidade)
        {
            DialogoAviso.Info(null, "Quantas conexões passaram por cada filtro nesta vista.", "Diagnóstico das conexões", new OpcoesAviso
            {
                Itens = new[] { $"Coletadas: {totalCol}",
                                $"Ainda sem tag: {totalSemTag}",
                                $"Depois do filtro de densidade ({_densidadeTag}%): {totalDepDensidade}" },
            });
        }

        /// <summary>Aviso ordinário do detalhamento: no lote vai para o log; fora dele, para a tela.</summary>
        private static void AvisarNaTelaOuNoLog(string titulo, string texto)
        {
            // In batch mode the warning is logged and the method returns before the dialog, so no
            // box blocks the batch.
            if (PoliticaEscrita.EmLote) { try { BatchLog.Log(LinhaAvisoNoLote(titulo, texto)); } catch { } return; }
            DialogoAviso.Alerta(null, texto, titulo);
        }

        /// <summary>
        /// Only the text's first paragraph is logged; for example title "Nenhuma vista ativa"
        /// yields "  [AVISO-LOTE] Nenhuma vista ativa: &lt;first paragraph&gt; (lote: sem caixa)".
        /// </summary>
        internal static string LinhaAvisoNoLote(string titulo, string texto)
            => "  [AVISO-LOTE] " + titulo + ": " + RegrasComunsPecaAcessorio.PrimeiroParagrafo(texto) + " (lote: sem caixa)";

        private void CarregarPreferencias()
        {
            // Recarrega o config antes de ler as preferências.
            try { ArtemisConfig.Recarregar(); } catch { }

            // An empty default means no configured family.
            _cfgFamilia = ArtemisConfig.GetRaw("selfam_conexao", "");
            CarregarCondicoesTagConexao();
            _cfgModo    = ArtemisConfig.GetRaw("seldisc_conexao_modo", "sistema");

            // The three maps are rebuilt on every run and compare keys ignoring case, so "PT" and
            // "pt" land on the same entry.
            _discMappings = new Dictionary<string, string>(
                System.StringComparer.OrdinalIgnoreCase);
            _nomenclaturaPorChave = new Dictionary<string, string>(
                System.StringComparer.OrdinalIgnoreCase);
            _familiaOverridePorChave = new Dictionary<string, string>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in ArtemisConfig.GetPrefixEntries("seldisc_conexao_"))
            {
                // "modo" is read separately above, so it is not treated as a discipline mapping.
                if (kvp.Key.Equals("modo", StringComparison.OrdinalIgnoreCase)) continue;
                if (kvp.Key.StartsWith("nom_", StringComparison.OrdinalIgnoreCase))
                {
                    // Nomenclatura do sistema (ex.: seldisc_conexao_nom_PT = "PT").
                    string chave = kvp.Key.Substring("nom_".Length);
                    // Blank values are ignored, and a later key that repeats a suffix
                    // case-insensitively overwrites the earlier one.
                    if (!string.IsNullOrWhiteSpace(kvp.Value)) _nomenclaturaPorChave[chave] = kvp.Value.Trim();
                }
                else if (kvp.Key.StartsWith("famov_", StringComparison.OrdinalIgnoreCase))
                {
                    // Família forçada por sistema.
                    string chave = kvp.Key.Substring("famov_".Length);
                    if (!string.IsNullOrWhiteSpace(kvp.Value)) _familiaOverridePorChave[chave] = kvp.Value.Trim();
                }
                else if (!string.IsNullOrEmpty(kvp.Value)) _discMappings[kvp.Key] = kvp.Value;
            }

            string tipoVista = DetectarTipoVista();
            // The key depends on the view type. A list such as "Coluna, Linha" becomes {Coluna,
            // Linha}, and an empty setting enables all five default methods.
            string metodosRaw = ArtemisConfig.GetRaw($"metodo_conexao_{tipoVista}", "");
            if (!string.IsNullOrEmpty(metodosRaw))
                _metodosAtivos = new HashSet<string>(
                    metodosRaw.Split(',').Select(s => s.Trim()),
                    System.StringComparer.OrdinalIgnoreCase);
            else
                _metodosAtivos = new HashSet<string>(
                    new[] { "Coluna", "Linha", "Split", "Cascata", "Escalonado" },
                    System.StringComparer.OrdinalIgnoreCase);

            CarregarRegrasDeEnumeracao();

            // Densidade por tag: 0..100; valor fora do range é limitado, ausente ou não numérico usa o padrão.
            string densRaw = ArtemisConfig.GetRaw("poluicao_conexao", "");
            _densidadeTag = DensidadeDoCfg(densRaw);

            _exibirLog = ArtemisConfig.ExibirLog;

            // The motor flags load after density and log display, at the end of preferences.
            CarregarFlagsDoMotor();
            CarregarFlagsDaFronteira();
            CarregarFlagsDaRepescagem();
            CarregarFlagsDaSilhueta();
            CarregarFlagsDaSaidaReal();
            CarregarFlagsDaMascara();
            CarregarFlagsDaGeomVisivel();
            CarregarFlagsDaReaprox();
            CarregarFlagsDaCabecaExist();
        }

        /// <summary>
        /// Densidade por tag salva no Artemis.config (poluicao_conexao): percentual de aceitação no filtro
        /// de sobreposição. Valor numérico é limitado a 0..100; chave ausente, vazia ou não numérica
        /// devolve 50.
        /// </summary>
        internal static int DensidadeDoCfg(string bruto)
        {
            // Any parse failure falls back to 50; parsed values are clamped, e.g. "150" gives 100
            // and "-5" gives 0.
            return int.TryParse(bruto, out int d) ? Math.Max(0, Math.Min(100, d)) : 50;
        }

        /// <summary>
        /// Carrega as regras de enumeracao e o residuo, e registra no log a regra-exceção da conexão.
        /// </summary>
        private void CarregarRegrasDeEnumeracao()
        {
            // Both the rules and the residual are replaced on each call.
            _regrasEnum = RegrasEnumeracao.Carregar();
            _restoEnum = RegrasEnumeracao.CarregarResto();
            // The log line is written with leCfg true, so the fixed-factory suffix never appears
            // from this call.
            try { BatchLog.Log(LinhaExcecaoEnumeracao(_restoEnum, leCfg: true)); }
            catch { }
        }

        /// <summary>Linha do Detalhamento.log para a regra-exceção de conexão: registra a fonte do residuo.</summary>
        internal static string LinhaExcecaoEnumeracao(RestoEnumeracao r, bool leCfg)
        {
            // A null residual is logged as the default one.
            r = r ?? RestoEnumeracao.Padrao();
            // The suffix is chosen in order. With leCfg false it reads fixed factory, else factory
            // when NumeraComoFabrica is set, else it names the preferences as the source.
            return $"  [EXCECAO] conexao sem regra ativa -> '{r.RotuloEfetivo}': prefixo " +
                   $"{r.PrefixoEfetivo}, {r.DigitosEfetivos} digito(s) ({r.Exemplo()})" +
                   (!leCfg ? " - FABRICA FIXA (RegrasEnumeracao.MOTOR_LE_RESTO=false: a tela mostra somente leitura)"
                    : r.NumeraComoFabrica ? " - de fabrica (resto_conexao_* ausente ou igual a fabrica)"
                    : " - das Preferencias (resto_conexao_*)");
        }
    }
}
