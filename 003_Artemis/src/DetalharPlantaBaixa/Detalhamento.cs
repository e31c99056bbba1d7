using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace DetalharPlantaBaixa
{
    [Transaction(TransactionMode.Manual)]
    public class Detalhamento : IExternalCommand
    {
        // TELA: ARTEMIS PLANTA BAIXA (tela 2)
        // Este e o ENTREPRENEUR - o gerente de tudo.
        // So ele esta no menu. Os outros “Detalhar 01/02/03/04/05/06” sao as
        // “equipes” que ele manda chamar por dentro (e nao aparecem no menu).
        // Roda as etapas em ordem: tubos, colunas, pecas, acessorios, conexoes e, no "fim",
        // cotas, sentido de fluxo, comprimento de tubo, organizar e o filtro local.
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Guarda de reentrada: impede que este comando rode aninhado em si mesmo.
            if (!GuardaDetalhamento.Entrar("04 Detalhar Planta Baixa")) return Result.Cancelled;
            // The reentrancy guard is released in the outer finally, so it is freed even if the
            // write scope fails to open or close.
            try
            {
                // Escopo de escrita nomeado: os comandos filhos (tubos/cotas/organizar) trabalham dentro dele.
                PoliticaEscrita.EntrarEscopo();
                try { return _ExecuteComEscopo(data, ref message, elements); }
                finally { PoliticaEscrita.SairEscopo("RaltaTix — Detalhar Planta Baixa"); }
            }
            finally { GuardaDetalhamento.Sair("04 Detalhar Planta Baixa"); }
        }

        Result _ExecuteComEscopo(ExternalCommandData data, ref string message, ElementSet elements)
        {
            Document doc = data.Application.ActiveUIDocument.Document;

            // Preparo das famílias (tag de TUBO + tag de COLUNA com o snippet correto). FORA da vista: uma só
            // vez pro lote e ANTES de criar as vistas temporárias. Ver DetalharVistas.PreparoFamiliasDoLote.
            try { TempoPorEtapa.Moldura("preparo_familias", () => DetalharVistas.PreparoFamiliasDoLote.Garantir(doc)); } catch (Exception) { }

            return ExecutePara(doc.ActiveView, data, ref message, elements);
        }

        // Roda o detalhamento sobre uma PLANTA BAIXA específica (alvoImposto). O guardião do Revitar chama
        // isto (com a vista que está na hora de projetar) para reaplicar tag de tubo/cota/organizar na vista
        // que o Revit acabou de reconstruir do ImportInstance — o fluxo original assume doc.ActiveView. O botão
        // ("ENTREPRENEUR") continua usando Execute() acima, que chama isto com a vista ativa. Se o alvo não for
        // a ativa, o _ExecutePara faz uidoc.ActiveView = alvo.
        public Result ExecutePara(View vistaAlvo, ExternalCommandData data, ref string message, ElementSet elements)
        {
            // The cleanup in finally runs for a normal return, an early Cancelled return from
            // validation and an exception, so per-view state never carries into the next view.
            try { return _ExecutePara(vistaAlvo, data, ref message, elements); }
            finally
            {
                // Fecha o estado da vista (assentamento, revelação, grupo, negociação global, efeito, medida).
                // Tem de rodar quando a vista termina normalmente, sai cedo ou passa por cancelamento cooperativo.
                AssentarVista.FimDaVista();
                // Revealing comes after FimDaVista and before the group is closed and the global
                // negotiation ends; each is timed on its own so a slow cleanup shows up under its
                // own name in the timing log.
                TempoPorEtapa.Moldura("fim_revelar",      () => OcultacaoAteOFim.RevelarTudo("fim da vista"));
                TempoPorEtapa.Moldura("fim_fechar_grupo", () => OcultacaoAteOFim.FecharGrupoDaVista());
                TempoPorEtapa.Moldura("fim_neg_global",   () => NegociacaoGlobal.FimDaVista());
                TempoPorEtapa.Moldura("fim_efeito",       () => EfeitoTentativas.FimDaVista());
                MedidaUnicaDaVista.FecharVisita();
            }
        }

        Result _ExecutePara(View vistaAlvo, ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            // A null target (no active view) cancels with a message instead of failing.
            if (vistaAlvo == null)
            {
                DialogoAviso.Alerta(null,
                    "Abra a planta baixa que deseja detalhar e tente de novo.",
                    "Nenhuma planta baixa para detalhar");
                return Result.Cancelled;
            }

            ViewPlan viewPlan = vistaAlvo as ViewPlan;
            if (viewPlan == null)
            {
                DialogoAviso.Alerta(null,
                    "\"" + vistaAlvo.Name + "\" não é uma planta baixa. Abra uma planta baixa e tente de novo.",
                    "Esta vista não é uma planta baixa",
                    new OpcoesAviso { Detalhes = "Tipo da vista no Revit: " + vistaAlvo.ViewType.ToString() });
                return Result.Cancelled;
            }
            // View templates are ViewPlan too, so they must be rejected separately after the type
            // check.
            if (viewPlan.IsTemplate)
            {
                DialogoAviso.Alerta(null,
                    "Modelos de vista não recebem detalhamento. Escolha uma planta baixa do projeto e tente de novo.",
                    "Esta vista é um modelo de vista");
                return Result.Cancelled;
            }

            // ----- PASSO 1: deixar a planta baixa alvo ACESSÍVEL -----
            if (VistaDoLote.SemAbrirPara(vistaAlvo))
            {
                // Lote: o alvo NAO e aberto aqui; as esperas de abrir ("ativada", "sync_vista") sao puladas.
                BatchLog.PularEsperasDeAbrir("ativada", "sync_vista");
            }
            else
            {
            // AssentarVista: antes de ativar, guarda a referencia; depois de ativar, assenta no alvo.
            AssentarVista.Referencia assentarRef = AssentarVista.AntesDeAtivar(doc, uidoc, vistaAlvo);
            // Abre a planta baixa alvo: torna ela a vista ativa do Revit
            // (é necessário: o solucionador de pendências só funciona com a vista ativa).
            // Só ativa se não for a vista que já está aberta.
            if (!object.Equals(uidoc.ActiveView?.Id, vistaAlvo.Id)) TempoPorEtapa.Moldura("abrir_vista", () => uidoc.ActiveView = vistaAlvo);
            // Espera a vista-alvo ficar pronta (até 5s).
            TempoPorEtapa.Moldura("estabilizar_vista", () => BatchLog.AguardarEstabilizarVista(uidoc, vistaAlvo, 5000));
            // Espera o Revit ficar ocioso depois de ATIVAR a vista (não travar o lote).
            TempoPorEtapa.Moldura("ocioso_ativada", () => BatchLog.EsperarRevitTotalmenteOcioso("ATIVADA"));
            // Must follow activation and the idle wait, since it uses the reference taken before
            // the view changed.
            AssentarVista.DepoisDeAtivar(doc, vistaAlvo, assentarRef);
            // Assim que a vista está pronta, enquadra a câmera na vista REAL, ANTES das etapas.
            EnquadrarAssistindo.AoAtivar(uidoc, vistaAlvo);
            }

            // ----- PASSO 2: ler a escala da planta baixa -----
            // A escala (ex.: 1:50) dita o tamanho dos textos/tags. Tem que ler AGORA, depois que
            // a planta baixa correta ficou ativa (antes pegava a vista errada).
            // A config de preferências (ArtemisConfig) é lida UMA vez aqui e reaproveitada pelas etapas.
            TempoPorEtapa.Moldura("recarregar_cfg", () => ArtemisConfig.Recarregar());
            // Read after the target became accessible; the level of detail is derived from this
            // same value.
            int escala = viewPlan.Scale;
            string nivelDetalhe = _ClassificarDetalhe(escala);

            // ----- PASSO 3: etapas, em ordem, cada uma chama o comando principal -----
            List<ResultadoEtapa> resultados = new List<ResultadoEtapa>();
            Stopwatch cronometroTotal = Stopwatch.StartNew();

            string msg = "";

            // Idempotência contra re-entrada: cada etapa só roda se EtapasEmVoo deixar para esta vista
            // (pela id da planta); quando já foi feita nesta vista, a re-invocacao pula.
            long vidVoo = ElementIdCompat.ValorId(viewPlan.Id);

            // Every step is guarded by rodar/feita keyed by the plan's id, so a re-invocation on
            // the same view skips steps already marked done and runs only the ones still pending.
            Func<string, bool> rodar = delegate (string etapa)
            {
                return EtapasEmVoo.Rodar(vidVoo, etapa);
            };
            Action<string> feita = delegate (string etapa)
            {
                EtapasEmVoo.Feita(vidVoo, etapa);
            };

            // Resuming instead of restarting keeps the capture taken on the first visit, so items
            // created by steps that already ran still count as part of this round when ET.07
            // filters.
            TempoPorEtapa.Moldura("filtro_rodada", () =>
            {
                // Na re-invocacao (vista ja visitada) RETOMA a rodada guardada e NÃO re-captura.
                // Vistas novas (1ª visita) iniciam normalmente.
                if (EtapasEmVoo.Visitada(vidVoo))
                    FiltroPlantaBaixaLocal.RetomarRodadaDoVoo(viewPlan);
                else
                    FiltroPlantaBaixaLocal.IniciarRodada(doc, viewPlan);
            });

            try
            {
            // LISTA CANÔNICA: uma lista única define o que ESTA vista deveria fazer (só etapas com flag
            // ligado na config); ProgressoEtapasVista marca CADA etapa FEITA de verdade.
            //
            // O FILTRO PLANTA BAIXA (Local) é a ÚLTIMA etapa de todas: roda depois de tubo, cotas e organizar,
            // garantindo que os itens criados por essas etapas também sejam filtrados.
            {
                List<string> etapasDaVista = new List<string>();
                if (ArtemisConfig.DetPB_Tubos)        etapasDaVista.Add("ET.01 Tubos");
                if (ArtemisConfig.DetPB_Colunas)      etapasDaVista.Add("ET.01b Colunas");
                if (ArtemisConfig.DetPB_Pecas)        etapasDaVista.Add("ET.02 Pecas");
                if (ArtemisConfig.DetPB_Conexoes)     etapasDaVista.Add("ET.03 Conexoes");
                if (ArtemisConfig.DetPB_Acessorios)   etapasDaVista.Add("ET.04 Acessorios");
                if (ArtemisConfig.DetPB_Cotas)        etapasDaVista.Add("ET.05 Cotas");
                if (ArtemisConfig.DetPB_Fluxo)        etapasDaVista.Add("ET.05b Sentido de Fluxo");
                if (ArtemisConfig.DetPB_Comprimento)  etapasDaVista.Add("ET.05c Comprimento de Tubo");
                if (ArtemisConfig.DetPB_Organizar)    etapasDaVista.Add("ET.06 Organizar");
                // The local filter is always planned, whatever the flags, because it has to filter
                // whatever the earlier steps created.
                etapasDaVista.Add("ET.07 Filtro Planta Baixa (Local)");
                ProgressoEtapasVista.Planejar(etapasDaVista);
            }

            // OCULTA a vista inteira (modo "Revelar apenas no Fim") antes da etapa 1.
            TempoPorEtapa.Moldura("ocultacao_iniciar", () => OcultacaoAteOFim.IniciarVista(uidoc));

            // Declara os motores que entram NESTA vista.
            NegociacaoGlobal.InformarMotoresJ0(
                ArtemisConfig.DetPB_Tubos     ? "tubo"      : null,
                ArtemisConfig.DetPB_Colunas   ? "coluna"    : null,
                ArtemisConfig.DetPB_Pecas     ? "peca"      : null,
                ArtemisConfig.DetPB_Acessorios? "acessorio" : null,
                ArtemisConfig.DetPB_Conexoes  ? "conexao"   : null);

            MedidaUnicaDaVista.InformarEtapas(vistaAlvo,
                ArtemisConfig.DetPB_Pecas      ? "peca" : null,
                ArtemisConfig.DetPB_Acessorios ? "acessorio" : null);

            // The guard key ("tubo") is separate from the config flag: a disabled step still gets
            // marked done, so a resumed run does not keep it pending.
            if (rodar("tubo"))
            {
            // PODE ADIAR=tubo: enquanto a etapa roda, uma interrupção pode adiar a etapa para a re-invocação.
            EtapasEmVoo.PodeAdiar = "tubo";
            try
            {
            if (ArtemisConfig.DetPB_Tubos)
            {
                resultados.Add(_ExecutarEtapa("ET.01 Tubos", () => new DetalharTubos.Detalhamento().Execute(data, ref msg, elements)));
            }
            // A etapa Tubos terminou: declara-a pronta para o arbitro.
            if (!EtapasEmVoo.Parou(vidVoo)) NegociacaoGlobal.EtapaTerminouJ0("tubo");
            }
            finally { EtapasEmVoo.PodeAdiar = null; }
            // Placed outside the try, so an exception thrown out of the step skips this line and
            // the step stays pending for the re-invocation.
            feita("tubo");
            }

            if (rodar("coluna"))
            {
            if (ArtemisConfig.DetPB_Colunas)
            {
                var cmdColunasPB = new DetalharColunas.Detalhamento();
                resultados.Add(_ExecutarEtapa("ET.01b Colunas", () => cmdColunasPB.Execute(data, ref msg, elements)));
                // Unlike the other motors, columns cannot be deferred and declare themselves
                // finished without checking Parou.
                NegociacaoGlobal.EtapaTerminouJ0("coluna");
                // Logging the tag counts must not turn a successful column step into a failure, so
                // its errors are swallowed.
                try
                {
                    BatchLog.Log(string.Format("  ET.01b Colunas (PB) — inseridas={0} falhas={1}",
                        cmdColunasPB.TagsInseridas, cmdColunasPB.TagsFalhadas));
                    BatchMetrics.AdicionarTags("Colunas", cmdColunasPB.TagsInseridas);
                }
                catch { }
            }
            feita("coluna");
            }

            if (rodar("peca"))
            {
            EtapasEmVoo.PodeAdiar = "peca";
            try
            {
            if (ArtemisConfig.DetPB_Pecas)
            {
                resultados.Add(_ExecutarEtapa("ET.02 Pecas", () => new DetalharPecasHidrossanitarias.Detalhamento().Execute(data, ref msg, elements)));
            }
            }
            finally { EtapasEmVoo.PodeAdiar = null; }

            if (!EtapasEmVoo.Parou(vidVoo)) NegociacaoGlobal.EtapaTerminouJ0("peca");
            feita("peca");
            }

            // ET.04 Acessorios roda depois das peças.
            if (rodar("acessorio"))
            {
            EtapasEmVoo.PodeAdiar = "acessorio"; // mesmo contrato da peca
            try
            {
            if (ArtemisConfig.DetPB_Acessorios)
            {
                resultados.Add(_ExecutarEtapa("ET.04 Acessorios", () => new DetalharAcessorios.Detalhamento().Execute(data, ref msg, elements)));
            }
            if (!EtapasEmVoo.Parou(vidVoo)) NegociacaoGlobal.EtapaTerminouJ0("acessorio");
            }
            finally { EtapasEmVoo.PodeAdiar = null; }
            feita("acessorio");
            }

            // Connections run after accessories although their label is ET.03; the labels give the
            // report order, not the run order.
            if (rodar("conexao"))
            {
            // PODE ADIAR igual peca/acessorio (este roda por ULTIMO entre os motores).
            EtapasEmVoo.PodeAdiar = "conexao";
            try
            {
            if (ArtemisConfig.DetPB_Conexoes)
            {
                resultados.Add(_ExecutarEtapa("ET.03 Conexoes", () => new DetalharConexoes.Detalhamento().Execute(data, ref msg, elements)));
            }
            }
            finally { EtapasEmVoo.PodeAdiar = null; }
            // O Conexoes e o ultimo motor a declarar que terminou.
            if (!EtapasEmVoo.Parou(vidVoo)) NegociacaoGlobal.EtapaTerminouJ0("conexao");
            feita("conexao");
            }

            // Antecipa o preparo das cotas antes da etapa "fim".
            if (ArtemisConfig.DetPB_Cotas)
                TempoPorEtapa.Moldura("cotas_antecipar", () => Artemis.BackEnd.Detalhamento.Cotas.CotasDoLote.Antecipar(doc, viewPlan));

            // "Fim": negociação global, cotas, sentido de fluxo, comprimento de tubo, organizar e,
            // por último, o filtro local (ET.07).
            if (rodar("fim"))
            {
            // NEGOCIAÇÃO GLOBAL de modelo: cada etapa deixa o que vê e o último a terminar faz a decisão.
            NegociacaoGlobal.AntesDaEtapa(uidoc, viewPlan);
            // The negotiation step is added only when there is work to apply, so a view with
            // nothing to negotiate gets no extra result line.
            if (NegociacaoGlobal.TemTrabalhoParaAplicar)
                resultados.Add(_ExecutarEtapa("ET.03g Negociacao Global", () => NegociacaoGlobal.Aplicar(uidoc)));

            if (ArtemisConfig.DetPB_Cotas)
            {
                resultados.Add(_ExecutarEtapa("ET.05 Cotas", () => new DetalharCotas.Detalhamento().Execute(data, ref msg, elements)));
            }
            if (ArtemisConfig.DetPB_Fluxo)
            {
                resultados.Add(_ExecutarEtapa("ET.05b Sentido de Fluxo", () => new DetalharSentidoDeFluxo.Detalhamento().Execute(data, ref msg, elements)));
            }
            if (ArtemisConfig.DetPB_Comprimento)
            {
                resultados.Add(_ExecutarEtapa("ET.05c Comprimento de Tubo", () => new DetalharComprimentoDeTubo.Detalhamento().Execute(data, ref msg, elements)));
            }
            if (ArtemisConfig.DetPB_Organizar)
            {
                resultados.Add(_ExecutarEtapa("ET.06 Organizar", () => new Organizar.Detalhamento().Execute(data, ref msg, elements)));
            }

            // ET.07 Filtro Planta Baixa (Local) — ÚLTIMA etapa, roda POR ÚLTIMO: depois de tubo, cotas e organizar,
            // pra garantir que os itens criados por essas etapas também sejam filtrados. Escopado a UMA planta
            // (a desta vista).
            resultados.Add(_ExecutarEtapa("ET.07 Filtro Planta Baixa (Local)", () => {
                int removidos = FiltroPlantaBaixaLocal.Aplicar(doc, viewPlan);
                // msg is shared by ref with every step command, so its value after this point
                // comes from this filter.
                msg = removidos > 0 ? "Removidos " + removidos + " item(ns) dentro de callouts." : "Nada removido dentro de callouts (sem callout, anotacao anterior a rodada, ou chave travada/ligada: ver FiltroPBL no log).";
                return Result.Succeeded;
            }));

            feita("fim");
            }
            }
            finally
            {
            // NÃO encerra a rodada se há etapa pendente no voo (a vista pode voltar re-visitada);
            // sem pendentes, encerra.
            if (EtapasEmVoo.TemPendente(vidVoo)) FiltroPlantaBaixaLocal.GuardarRodadaParaVoo();
            else FiltroPlantaBaixaLocal.EncerrarRodada();
            }

            cronometroTotal.Stop();

            // ----- PASSO 4: resumo final -----
            _MostrarResumo(viewPlan.Name, escala, nivelDetalhe, resultados, cronometroTotal.ElapsedMilliseconds);

            // Diagnóstico por vista: registra o resultado e o tempo de cada etapa no log.
            int okLog = 0;
            int falhaLog = 0;
            try
            {
                // Logging is wrapped in try so a log failure never changes the command's result.
                BatchLog.Iniciar("04.1 Planta Baixa — " + (viewPlan?.Name ?? "(?)"), perguntarReplica: false);
                BatchLog.Log(ArtemisConfig.TextoTravasDet("det_pb_"));
                BatchLog.Log(ArtemisConfig.TextoTravasDet("det_pbl_"));
                foreach (ResultadoEtapa r in resultados)
                {
                    bool ok = r.Resultado == Result.Succeeded;
                    TempoPorEtapa.Somar("dentro:etapa:" + r.Nome, r.TempoMs);
                    if (ok) okLog++; else falhaLog++;
                    try { BatchLog.Log((ok ? "[OK]   " : "[FAIL] ") + r.Nome + " — " + r.Mensagem + " (" + r.TempoMs + "ms)"); } catch { }
                }
                BatchLog.Log("Resumo: " + okLog + " ok, " + falhaLog + " falha(s) em " + resultados.Count + " etapas.");
            }
            catch { }

            // Failed only when steps ran and none succeeded; an empty result list, for example
            // when every step was already done, counts as success.
            if (resultados.Count > 0 && okLog == 0) return Result.Failed;
            return Result.Succeeded;
        }

        // ----- helpers -----
        ResultadoEtapa _ExecutarEtapa(string nome, Func<Result> acao)
        {
            // Checked before any timing or progress marking, so a cancel raised between steps
            // leaves no half-opened step in ProgressoEtapasVista.
            CancelamentoRapido.AbortarSeCancelado(); // Cancelar: para antes do começo desta etapa, durante o loop.
            EnquadrarAssistindo.AntesDaEtapa(nome);  // F1: alinha o murmúrio à etapa que vai rodar.
            // RELÓGIO DE GESTÃO: atribui de onde vem o tempo desta etapa (peça/tubo/cota/organizar)
            ProgressoEtapasVista.IniciarEtapa(nome);
            Stopwatch sw = Stopwatch.StartNew();
            ResultadoEtapa resultado;
            try
            {
                // 'etapa_total' mede o comando junto com a mecânica ao redor (ocultação/revelação da etapa).
                Result resultadoEtapa = TempoPorEtapa.Moldura("etapa_total:" + nome, () => OcultacaoAteOFim.RodarEtapa(acao, nome));
                sw.Stop();
                resultado = new ResultadoEtapa
                {
                    Nome = nome,
                    Resultado = resultadoEtapa,
                    Mensagem = resultadoEtapa == Result.Succeeded ? "OK" : "Retornou " + resultadoEtapa.ToString(),
                    TempoMs = sw.ElapsedMilliseconds
                };
            }
            catch (CancelamentoDoLote)
            {
                // Batch cancellation must reach the caller: it is rethrown before the general
                // catch, so it is never turned into a failed step and the remaining steps do not
                // run.
                throw;
            }
            catch (Exception ex)
            {
                sw.Stop();
                resultado = new ResultadoEtapa
                {
                    Nome = nome,
                    Resultado = Result.Failed,
                    Mensagem = "Excecao: " + ex.Message,
                    TempoMs = sw.ElapsedMilliseconds
                };
            }
            // Runs for both the success and the caught-exception paths, so every step opened by
            // IniciarEtapa is closed; a rethrown cancellation skips it.
            ProgressoEtapasVista.ConcluirEtapa(nome); // F1: fecha o pote bebido nesta etapa.
            // Respiro entre etapas.
            BatchLog.RespiroEntreEtapas(RespiroDoLote.MsBase);
            return resultado;
        }

        // Classifica o nível de detalhe pela escala da planta.
        string _ClassificarDetalhe(int escala)
        {
            // Example: scale 1:50 gives Medio, 1:75 and 1:100 give Baixo, 1:200 gives Minimo; each
            // bound is inclusive.
            if (escala <= 25) return "Alto";
            if (escala <= 50) return "Medio";
            if (escala <= 100) return "Baixo";
            return "Minimo";
        }

        void _MostrarResumo(string nomeVista, int escala, string nivelDetalhe,
            List<ResultadoEtapa> resultados, long tempoTotalMs)
        {
            // Sem janela de relatório: num lote, ela viraria uma parede de janelas a cada passada.
            // O resumo fica no log (BatchLog).
        }
    }
}
