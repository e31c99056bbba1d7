using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.TelaCarregamento;

namespace DetalharVistas
{
    /// <summary>
    /// Motor do lote do Detalhar Vistas: para cada vista escolhida roda o detalhador do tipo
    /// dela (planta, corte, elevacao, 3D), com a tela de carregamento, o cancelamento e a pausa
    /// entre vistas. Os chamadores (o comando DV, o Criar Vistas, a pausa e a revisao) dao as
    /// vistas, a tela ja aberta e os ajustes por vista.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Detalhamento : IExternalCommand
    {
        private const string GUARDA = "Detalhar Vistas - lote";

        /// <summary>A tela de carregamento do lote em curso; null fora do lote.</summary>
        public static TelaCarregamentoPage TelaDoLote { get; private set; }

        /// <summary>Sem o resumo no fim do lote (recalculo de uma vista na revisao).</summary>
        public static bool ModoAutomaticoSemRelatorio { get; set; }

        public List<ElementId> VistasParaDetalhar { get; set; }
        public TelaCarregamentoPage TelaPreAberta { get; set; }
        public IAjustesPorVista AjustesPorVista { get; set; }

        // O que o front-end mediu antes do lote, para o log.
        public string DiagPreparoFamiliasFrontEnd { get; set; }
        public string DiagPrioridadeFrontEnd { get; set; }
        public List<string> AvisosImportacaoFrontEnd { get; set; }
        public long MsCargaFamiliasFrontEnd { get; set; }
        public long MsCargaModelosFrontEnd { get; set; }

        // Pausa: o lote parou entre duas vistas; as que faltam seguem na retomada.
        public bool PausouNaVista { get; private set; }
        public List<ElementId> VistasQueFaltam { get; private set; } = new List<ElementId>();
        public int VistasGravadasAntesDaPausa { get; private set; }

        /// <summary>Abre a tela de carregamento do lote ja no clique; o motor a recebe em TelaPreAberta.</summary>
        public static TelaCarregamentoPage PreAbrirTela(int totalVistas)
        {
            var tela = new TelaCarregamentoPage("Detalhando " + totalVistas + " vista(s)", "Preparando o detalhamento");
            tela.AbrirComoJanela();
            tela.DefinirTotal(totalVistas);
            return tela;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return ExecutarCom(commandData.Application, elements, commandData);
        }

        public Result ExecutarCom(UIApplication app, ElementSet elements, ExternalCommandData data)
        {
            if (!GuardaDetalhamento.Entrar(GUARDA)) return Result.Cancelled;
            try { return _Lote(app, elements, data); }
            finally { GuardaDetalhamento.Sair(GUARDA); }
        }

        private Result _Lote(UIApplication app, ElementSet elements, ExternalCommandData data)
        {
            Document doc = app.ActiveUIDocument.Document;
            var swLote = Stopwatch.StartNew();
            PausouNaVista = false;
            VistasQueFaltam = new List<ElementId>();
            VistasGravadasAntesDaPausa = 0;

            var vistas = new List<View>();
            foreach (ElementId id in VistasParaDetalhar ?? new List<ElementId>())
            {
                var v = doc.GetElement(id) as View;
                if (v != null && !v.IsTemplate) vistas.Add(v);
            }
            if (vistas.Count == 0) return Result.Succeeded;

            BatchLog.Iniciar("Detalhar Vistas: " + vistas.Count + " vista(s)", false);
            _LogDoFrontEnd();
            RevisaoDoLote.IniciarLote(doc);
            Artemis.Shared.PoliticaEscrita.EmLote = true;
            try { _PublicarTela(true); } catch { }
            // Sem tela local (recalculo da revisao) o progresso vai para o dialog da revisao.
            ProgressoDoLote prog = null;
            // Tipo "base@nivel" de cada vista: a barra usa o historico do nivel em que ela vai rodar.
            int nivelDoLote = NivelProcessamento.Atual;
            var niveis = vistas.Select(v => _NivelDaVista(v, nivelDoLote)).ToList();
            try { prog = _NovaBarra(vistas.Select((v, k) => HistoricoTempoVistas.ChaveTipoNivel(_TipoDoLote(v), niveis[k])).ToList()); }
            catch { }

            bool semAbrir = false;
            try { semAbrir = VistaDoLote.ChaveLigada(); } catch { }
            int ok = 0, falhas = 0;
            bool cancelado = false;
            try
            {
                for (int i = 0; i < vistas.Count && !cancelado; i++)
                {
                    View v = vistas[i];
                    long vid = ElementIdCompat.ValorId(v.Id);
                    string nome = v.Name;
                    string pular = AjustesPorVista != null ? AjustesPorVista.MotivoPular(vid) : null;
                    Detalhador detalhador = pular == null ? _DetalhadorDe(v) : null;
                    if (pular == null && detalhador == null) pular = "tipo de vista sem detalhamento (" + v.ViewType + ")";
                    _Barra(prog, p => p.IniciarVista(i, nome));
                    var sw = Stopwatch.StartNew();
                    if (pular != null)
                    {
                        BatchLog.Log("  [DV] vista '" + nome + "' pulada: " + pular);
                        _Barra(prog, p => p.ConcluirVista(i, nome, 0, false, true));
                        continue;
                    }

                    Result r = Result.Failed;
                    string motivo = "";
                    try
                    {
                        _EntrarNaVista(v, vid, nivelDoLote, semAbrir);
                        string msg = "";
                        r = detalhador(v, data, ref msg, elements);
                        motivo = msg ?? "";
                    }
                    catch (CancelamentoDoLote)
                    {
                        cancelado = true;
                        _Barra(prog, p => p.RegistrarCancelamento(i, nome, "vista '" + nome + "'"));
                        motivo = "cancelado pelo usuario";
                    }
                    catch (Exception ex)
                    {
                        BatchLog.LogErro("vista '" + nome + "'", ex);
                        motivo = ex.Message;
                    }
                    finally
                    {
                        _SairDaVista(semAbrir);
                    }
                    sw.Stop();
                    bool falhou = r == Result.Failed;
                    if (falhou) falhas++;
                    else if (r == Result.Succeeded) ok++;
                    RevisaoDoLote.RegistrarVista(v, falhou ? StatusRevisaoVista.Falha : StatusRevisaoVista.Ok, motivo, sw.Elapsed.TotalSeconds);
                    double segundos = sw.Elapsed.TotalSeconds;
                    _Barra(prog, p => p.ConcluirVista(i, nome, segundos, falhou, r == Result.Cancelled));
                    // Linha do historico de tempos (HistoricoTempoVistas): k/n, tipo, total e nivel.
                    BatchLog.Log("[FASE-VISTA] " + (i + 1) + "/" + vistas.Count + " tipo=" + _TipoDoLote(v) + " total=" + sw.ElapsedMilliseconds
                        + "ms ok=" + (r == Result.Succeeded ? "sim" : "nao") + " nivel=" + niveis[i] + " '" + nome + "'");

                    if (!cancelado && _Cancelado()) { cancelado = true; _Barra(prog, p => p.RegistrarCancelamento(i, nome, "entre vistas")); }
                    // Pausa so entre vistas: a que acabou fica gravada, as seguintes vao para a retomada.
                    if (!cancelado && i + 1 < vistas.Count && _PausaPedida())
                    {
                        PausouNaVista = true;
                        VistasGravadasAntesDaPausa = i + 1;
                        VistasQueFaltam = vistas.Skip(i + 1).Select(x => x.Id).ToList();
                        BatchLog.Log("  [DV] pausa pedida: " + (i + 1) + " vista(s) gravadas, " + VistasQueFaltam.Count + " para a retomada");
                        break;
                    }
                }
            }
            finally
            {
                try { NivelProcessamento.Aplicar(nivelDoLote); } catch { }
                try { _PublicarTela(false); } catch { }
                if (PausouNaVista) _Barra(prog, p => p.FimDoLotePausado());
                else _Barra(prog, p => p.FimDoLote());
                try { BatchLog.Log("[BATCH-TOTAL] fim do lote: " + ok + " ok, " + falhas + " com falha" + (cancelado ? ", cancelado" : "") + " | " + RevisaoDoLote.Resumo()); BatchLog.Flush(); } catch { }
            }

            if (!PausouNaVista && !ModoAutomaticoSemRelatorio && (ok + falhas) > 0)
            {
                try { _Relatorio(app, ok + falhas, falhas, cancelado, swLote.Elapsed); } catch { }
            }
            if (cancelado && ok == 0) return Result.Cancelled;
            return falhas > 0 && ok == 0 ? Result.Failed : Result.Succeeded;
        }

        // A barra do lote fala com a tela (WPF): criada e tocada em metodos a parte, que so compilam quando ha barra.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private ProgressoDoLote _NovaBarra(List<string> tipos)
        {
            return new ProgressoDoLote(TelaPreAberta, tipos, BatchLog.Log, BatchLog.Caminho);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void _PublicarTela(bool noLote)
        {
            TelaDoLote = noLote ? TelaPreAberta : null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void _Barra(ProgressoDoLote prog, Action<ProgressoDoLote> acao)
        {
            if (prog != null) acao(prog);
        }

        private delegate Result Detalhador(View v, ExternalCommandData data, ref string message, ElementSet elements);

        /// <summary>O detalhador do tipo da vista; null quando o tipo nao tem detalhamento.</summary>
        private static Detalhador _DetalhadorDe(View v)
        {
            if (v is ViewPlan) return new DetalharPlantaBaixa.Detalhamento().ExecutePara;
            if (v is View3D) return new DetalharVista3D.Detalhamento().ExecutePara;
            if (v.ViewType == ViewType.Section) return new DetalharCorte.Detalhamento().ExecutePara;
            if (v.ViewType == ViewType.Elevation) return new DetalharElevacao.Detalhamento().ExecutePara;
            return null;
        }

        /// <summary>O tipo da vista nas chaves da calibragem da barra (ProgressoDoLote).</summary>
        private static string _TipoDoLote(View v)
        {
            if (v is ViewPlan) return "PlantaBaixa";
            if (v is View3D) return "Vista3D";
            if (v.ViewType == ViewType.Section) return "Corte";
            if (v.ViewType == ViewType.Elevation) return "Elevacao";
            return "Outro";
        }

        /// <summary>Nivel e cfg proprios da vista, e a vista do lote sem abrir quando a chave esta ligada.</summary>
        private void _EntrarNaVista(View v, long vid, int nivelDoLote, bool semAbrir)
        {
            NivelProcessamento.Aplicar(_NivelDaVista(v, nivelDoLote));
            string cfg = AjustesPorVista != null ? AjustesPorVista.EntrarCfg(vid) : null;
            if (cfg != null) BatchLog.Log("  [DV] ajustes da vista '" + v.Name + "': " + cfg);
            if (semAbrir) VistaDoLote.Definir(v);
        }

        private int _NivelDaVista(View v, int nivelDoLote)
        {
            int nivel;
            return AjustesPorVista != null && AjustesPorVista.NivelProprio(ElementIdCompat.ValorId(v.Id), out nivel) ? nivel : nivelDoLote;
        }

        private void _SairDaVista(bool semAbrir)
        {
            try { if (AjustesPorVista != null) AjustesPorVista.SairCfg(); } catch { }
            if (semAbrir) { try { VistaDoLote.Limpar(); } catch { } }
            // Fim da vista: a foto dos elementos deixa de valer.
            try { FotoDaVista.Limpar(); } catch { }
        }

        private void _LogDoFrontEnd()
        {
            try
            {
                BatchLog.Log("  [DV] familias: " + (DiagPreparoFamiliasFrontEnd ?? "(sem diagnostico)") + " | " + MsCargaFamiliasFrontEnd
                    + " ms; modelos de vista " + MsCargaModelosFrontEnd + " ms"
                    + (string.IsNullOrEmpty(DiagPrioridadeFrontEnd) ? "" : " | prioridade: " + DiagPrioridadeFrontEnd));
                if (AvisosImportacaoFrontEnd != null)
                    foreach (string a in AvisosImportacaoFrontEnd) BatchLog.Log("  [DV] " + a);
                if (AjustesPorVista != null)
                    foreach (string l in AjustesPorVista.LinhasLogPreparo) BatchLog.Log("  [DV] " + l);
            }
            catch { }
        }

        // Os toques na tela (WPF) ficam em metodos a parte: o motor roda sem carregar a tela quando nao ha tela.
        private bool _Cancelado()
        {
            try { if (RevisaoDoLote.CancelamentoExterno != null && RevisaoDoLote.CancelamentoExterno()) return true; } catch { }
            try { return _TelaCancelada(); } catch { return false; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool _TelaCancelada()
        {
            return TelaPreAberta != null && TelaPreAberta.Cancelado;
        }

        /// <summary>Pausa pedida fora da tela do lote (como RevisaoDoLote.CancelamentoExterno para o cancelamento).</summary>
        internal static Func<bool> PausaExterna { get; set; }

        private bool _PausaPedida()
        {
            try { if (PausaExterna != null && PausaExterna()) return true; } catch { }
            try { return _PausaNaTela(); } catch { return false; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool _PausaNaTela()
        {
            return TelaPreAberta != null && Artemis.FrontEnd.DetalharVistasFE.PausaDoLoteDV.PedidaNaTela(TelaPreAberta);
        }

        /// <summary>O relatório do lote; dele o usuário abre a revisão das vistas com erro ou sem erro.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void _Relatorio(UIApplication app, int vistas, int falhas, bool cancelado, TimeSpan duracao)
        {
            var resumo = new Artemis.FrontEnd.RelatorioDetalhamento.ResumoDetalhamento { Vistas = vistas, Falhas = falhas, Cancelado = cancelado, Duracao = duracao };
            if (AvisosImportacaoFrontEnd != null) resumo.Avisos.AddRange(AvisosImportacaoFrontEnd);
            Artemis.FrontEnd.RelatorioDetalhamento.RelatorioDetalhamentoWindow.Mostrar(app, resumo);
        }
    }
}
