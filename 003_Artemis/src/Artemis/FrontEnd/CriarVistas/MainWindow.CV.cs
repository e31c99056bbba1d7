using Artemis.FrontEnd.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.CriarVistas.Configuracao;
using Artemis.FrontEnd.CriarVistas;
using global::CriarVistas;

namespace Artemis.FrontEnd.CriarVistas
{
    public partial class MainWindowCV
    {
        /// <summary>
        /// Estado por nível: id do nível capturado → cópia ISOLADA das escolhas do Configurar
        /// daquele nível (disciplinas/escalas) + as áreas definidas nele.
        /// Persiste entre trocas de pavimento e entre telas (Voltar/Próximo).
        /// </summary>
        public class EstadoPorNivel
        {
            public long LevelId;
            public string LevelName; // snapshot do nome (o ID sobrevive ao rename do pavimento)
            public long NivelTopoId = -1L; // Nivel do topo do predio do ArtemisNiveis (-1 = sem ele)
            public List<AreaPrincipal> Areas = new List<AreaPrincipal>();
            public Dictionary<string, Dictionary<string, bool>> ChecksArea = new Dictionary<string, Dictionary<string, bool>>();
            public Dictionary<string, Dictionary<string, bool>> ChecksSub = new Dictionary<string, Dictionary<string, bool>>();
            public Dictionary<string, Dictionary<string, bool>> ChecksDet = new Dictionary<string, Dictionary<string, bool>>();
        }

        /// <summary>Cópia isolada dos checks (chave→disc→marcado) — evita compartilhar referência viva.</summary>
        private sealed class Mapa : Dictionary<string, Dictionary<string, bool>>
        {
            public Mapa() { }
            public Mapa(Dictionary<string, Dictionary<string, bool>> origem)
            {
                if (origem == null) return;
                foreach (var kv in origem)
                    this[kv.Key] = new Dictionary<string, bool>(kv.Value);
            }
        }

        /// <summary>
        /// Salva a escolha AO VIVO do nível atual (áreas + checks) no estado.
        /// Áreas vêm de _configuracaoPage; checks são copiados de forma isolada.
        /// </summary>
        private void _CapturarEstadoNivel(long levelId, string levelName)
        {
            if (_configuracaoPage == null || levelId < 0) return;

            var lista = _configuracaoPage.Areas;
            var checksArea = new Mapa(_configuracaoPage.ChecksArea);
            var checksSub = new Mapa(_configuracaoPage.ChecksSub);
            var checksDet = new Mapa(_configuracaoPage.ChecksDet);

            // Granularidade por PAVIMENTO: cada nível com área recebe só as áreas com o seu LevelId;
            // áreas sem LevelId não entram em nível nenhum e áreas de outro nível nunca entram no estado deste.
            var niveisParaSalvar = new HashSet<long>(
                lista.Where(a => a.LevelId >= 0).Select(a => a.LevelId));
            // The current level is always saved, even with no areas, so its discipline and scale
            // choices survive a floor switch; the cleanup below spares it for the same reason.
            niveisParaSalvar.Add(levelId);
            foreach (var lid in niveisParaSalvar)
            {
                var areasDoNivel = lista.Where(a => a.LevelId == lid).ToList();
                // O nome pode vir de uma área do nível — senão preserva o gravado.
                string nomeDoNivel = lid == levelId
                    ? levelName
                    : (areasDoNivel.FirstOrDefault()?.LevelName
                       ?? (_estadosPorNivel.TryGetValue(lid, out var antigo) ? antigo.LevelName : null));
                // Every level saved in this pass receives the same three check maps copied once
                // above, so all of them share those instances; the copy only isolates them from
                // the live page, not from each other.
                _estadosPorNivel[lid] = new EstadoPorNivel
                {
                    LevelId = lid,
                    LevelName = nomeDoNivel,
                    Areas = areasDoNivel,
                    ChecksArea = checksArea,
                    ChecksSub = checksSub,
                    ChecksDet = checksDet,
                    NivelTopoId = _configuracaoPage.NivelTopoDe(lid)
                };
            }
            // Níveis que ficaram sem área (o usuário moveu todas dali) saem do estado.
            foreach (var lid in _estadosPorNivel.Where(kv => kv.Key != levelId
                                && (kv.Value.Areas == null || kv.Value.Areas.Count == 0))
                                .Select(kv => kv.Key).ToList())
                _estadosPorNivel.Remove(lid);
        }

        /// <summary>Nivel do topo do predio de cada nivel do estado (sidecar ArtemisNiveis). So os
        /// que tem — nivel sem ele nao entra.</summary>
        private Dictionary<long, long> _NiveisTopoDosEstados()
        {
            var niveisTopos = new Dictionary<long, long>();
            foreach (var kv in _estadosPorNivel)
                if (kv.Value != null && kv.Value.NivelTopoId >= 0)
                    niveisTopos[kv.Key] = kv.Value.NivelTopoId;
            return niveisTopos;
        }

        /// <summary>Achata as áreas de TODOS os pavimentos escolhidos (estado). Cada área leva LevelId/
        /// LevelName do pavimento de origem; preserva os que já vierem na área.</summary>
        private List<AreaPrincipal> _UnirAreasDeTodosOsNiveis()
        {
            var todas = new List<AreaPrincipal>();
            foreach (var kv in _estadosPorNivel)
            {
                var est = kv.Value;
                if (est.Areas == null) continue;
                foreach (var a in est.Areas)
                {
                    // This writes into the shared AreaPrincipal instances held by the state, so
                    // the filled LevelId and LevelName persist after the merge; values already on
                    // an area win over the level's.
                    if (a.LevelId < 0) a.LevelId = est.LevelId;
                    if (string.IsNullOrEmpty(a.LevelName)) a.LevelName = est.LevelName;
                    todas.Add(a);
                }
            }
            return todas;
        }

        /// <summary>Une os mapas de UM tipo de checklist ({chave → {disc → marcado}}) entre os pavimentos.</summary>
        private Mapa _UnirMapas(Func<EstadoPorNivel, Dictionary<string, Dictionary<string, bool>>> seletor)
        {
            var unido = new Mapa();
            foreach (var est in _estadosPorNivel.Values)
            {
                var mapa = seletor(est);
                if (mapa == null) continue;
                foreach (var kv in mapa)
                {
                    if (!unido.TryGetValue(kv.Key, out var dict)) unido[kv.Key] = dict = new Dictionary<string, bool>();
                    // Later levels overwrite earlier ones for the same key and discipline, so the
                    // merged result depends on dictionary enumeration order when floors disagree.
                    foreach (var d in kv.Value) dict[d.Key] = d.Value;
                }
            }
            return unido;
        }

        /// <summary>
        /// Impressão digital das disciplinas (siglas/nomes/cores) no momento — detecta que o usuário
        /// editou as disciplinas nas Preferências.
        /// </summary>
        private static string _AssinaturaDisciplinas()
        {
            // Any change in acronym, name, colour, count or order of the disciplines changes this
            // string; the comparison after the dialog is ordinal, so case differences also count
            // as a change.
            return string.Join(",", DisciplinasVista.Todas().Select(d => $"{d.Sigla}|{d.Nome}|{d.CorHex}"));
        }

        /// <summary>
        /// Abre as Preferências na seção das Vistas e diz se o usuário confirmou ou mudou as disciplinas.
        /// </summary>
        private bool _AbrirPreferenciasDisciplina(string pedido)
        {
            try
            {
                var antes = _AssinaturaDisciplinas();
                // Com esta janela como dona, as Preferências não abrem atrás dela.
                var pref = new MainWindow(_doc, "Vistas", pedido);
                // Failing to set the owner is ignored; the dialog still opens, just without the
                // owner link.
                try { pref.DefinirDono(new System.Windows.Interop.WindowInteropHelper(_window).Handle); }
                catch { }
                pref.ShowDialog();
                // The config is reloaded before taking the second signature, otherwise the
                // signature would still reflect the values cached before the dialog.
                ArtemisConfig.Recarregar();
                string depois = _AssinaturaDisciplinas();
                // Returns true if the user confirmed, even with no edits, or if the disciplines
                // changed, even when the dialog was closed without confirming.
                return pref.Confirmar || !string.Equals(antes, depois, StringComparison.Ordinal);
            }
            catch (Exception e)
            {
                // Mostra o erro ao usuário e grava no diagnóstico.
                try { DiagVistas.Erro("_AbrirPreferenciasDisciplina", e); } catch { }
                DialogoAviso.Alerta(_window,
                    "Tente de novo. Se não abrir, feche o Criar Vistas e abra as Preferências pela faixa do RaltaTix.",
                    "Não foi possível abrir as Preferências",
                    new OpcoesAviso { Detalhes = e.Message });
                return false;
            }
        }

        private void _IrParaRevisao()
        {
            if (_configuracaoPage == null || !_configuracaoPage.Areas.Any())
            {
                // Zero área na tela + projeto JÁ com vistas do RaltaTix = o usuário quer revisar
                // o que existe, não criar. Sem área nenhuma + nenhuma vista → segue o aviso.
                int mae;
                // Parent views are returned separately through mae and do not count toward filhas;
                // only filhas decides whether the review opens.
                int filhas = _ContarVistasDoProjeto(out mae);
                if (filhas > 0)
                {
                    DiagVistas.Log($"Revisar: nenhuma area definida, {filhas} vista(s) do RaltaTix no projeto " +
                                   $"(+ {mae} mae(s), que nao contam) - abre a Revisao sem criar");
                    _TrocarSecao("Detalhamento");
                    return;
                }
                if (mae > 0)
                    DiagVistas.Log($"Revisar: nenhuma area definida e so {mae} mae(s) do RaltaTix no projeto " +
                                   $"(nada a revisar) - aviso de sempre, Revisao nao abre");
                DialogHelper.Aviso("RaltaTix", "Defina pelo menos uma area antes de prosseguir.", false, null);
                return;
            }

            // Once a run has executed, later visits only navigate and never run the scale
            // comparison or capture again.
            if (_configExecutada)
            {
                // Já executou: só navega, preservando o trabalho.
                _TrocarSecao("Detalhamento");
                return;
            }
            // Configuração inalterada: navega direto, sem refazer a verificação.
            if (_ConfiguracaoInalterada())
            {
                DiagVistas.Log("Revisar: configuracao inalterada — navega sem recriar");
                // Marking as executed here means following visits also take the early return
                // above.
                _configExecutada = true;
                _TrocarSecao("Detalhamento");
                return;
            }

            // Início do lote de etapas medidas do Prosseguir.
            EtapaCV.IniciarLote("Prosseguir");
            // Cleared at the start of each attempt so a list left over from a cancelled or earlier
            // attempt is never applied.
            _escalasParaAtualizar = null;
            // Guarda as áreas do pavimento atual no estado ANTES de comparar as escalas.
            // _nivelCapturado, capturado na abertura, diz qual LevelId esse estado representa.
            try
            {
                // The capture must come before the comparison, which reads the per-level state; a
                // failure is logged and the comparison still runs on whatever state exists.
                if (_nivelCapturado != null)
                    _CapturarEstadoNivel(_nivelCapturado.Id.ValorId(), _nivelCapturado.Name);
            }
            catch (Exception ex) { DiagVistas.Erro("Prosseguir: capturar antes de comparar", ex); }

            List<DivergenciaEscala> divergencias;
            try { divergencias = _CompararEscalasDoProjeto(); }
            catch (Exception ex) { DiagVistas.Erro("_CompararEscalasDoProjeto", ex); divergencias = new List<DivergenciaEscala>(); }
            var chegadas = divergencias.Where(c => c.Diverge).ToList();
            // CAMADA DE FOTO: item que não mudou desde a entrada é aviso ANTIGO — fica de fora.
            var aMostrar = RegraCheckVista.SoMudadas(chegadas, _fotoEscalasAoEntrar);
            if (chegadas.Count > aMostrar.Count)
                DiagVistas.Log($"Prosseguir: escala - {chegadas.Count - aMostrar.Count} divergencia(s) antiga(s) ignorada(s) (o item da Criacao nao mudou nesta visita)");

            if (aMostrar.Count > 0)
            {
                int comDependentes = aMostrar.Count(c => c.EhDependente);
                DiagVistas.Log($"Prosseguir: escala - {divergencias.Count} vista(s) do RaltaTix comparada(s), {aMostrar.Count} divergente(s) " +
                    $"({comDependentes} dependente(s) a recriar, {aMostrar.Count(c => c.EhDependente && c.EmPrancha)} delas em prancha)");
                var _tE = EtapaCV.Agora();
                var _escolha = DialogHelper.Perguntar3("Escalas alteradas",
                    RegraCheckVista.MensagemEscala(aMostrar),
                    "Sim, atualizar", "Não, manter",
                    null,
                    comDependentes > 0, false, _window);
                EtapaCV.Espera("ui.dialogo.Perguntar3", EtapaCV.Ms(_tE), "escolha=" + _escolha);
                DiagVistas.Log($"Prosseguir: escala - escolha {_escolha}");
                if (_escolha == DialogHelper.Escolha3.Cancelar)
                {
                    // Cancelou o aviso: volta ao CV sem criar nada.
                    EtapaCV.DescartarLote("voltou no aviso de escala");
                    // The batch is discarded and nothing is captured, flagged or closed, so the
                    // window stays as it was.
                    return;
                }
                if (_escolha == DialogHelper.Escolha3.Nao)
                {
                    // NÃO: os itens da Criação voltam à escala que as vistas já têm.
                    var perguntados = new HashSet<object>(aMostrar.Select(c => c.Alvo).Where(a => a != null));
                    int mantidos = RegraCheckVista.ManterEscalas(
                        divergencias.Where(c => c.Alvo != null && perguntados.Contains(c.Alvo)).ToList());
                    DiagVistas.Log($"Prosseguir: escala - NAO: {mantidos} item(ns) da Criacao voltaram a escala que as vistas ja tem");
                    try { _configuracaoPage.RedesenharAposEscalaExterna(); }
                    catch (Exception ex) { DiagVistas.Erro("RedesenharAposEscalaExterna", ex); }
                    // After reverting, the configuration may match the original again; in that
                    // case nothing needs creating and the review opens directly.
                    if (_ConfiguracaoInalterada())
                    {
                        DiagVistas.Log("Revisar: configuracao inalterada depois do NAO — navega sem recriar");
                        EtapaCV.DescartarLote("NAO no aviso de escala e a configuracao ficou inalterada");
                        _configExecutada = true;
                        _TrocarSecao("Detalhamento");
                        return;
                    }
                }
                else
                {
                    // Só as divergentes mostradas viram trabalho de atualizar.
                    _escalasParaAtualizar = aMostrar;
                }
            }
            // Captured again because the No path may have changed scales on the page after the
            // first capture.
            if (_nivelCapturado != null)
                _CapturarEstadoNivel(_nivelCapturado.Id.ValorId(), _nivelCapturado.Name);
            PedirCriacaoVistas = true;
            SecaoInicial = "Detalhamento";
            try { VeuCarregando = global::CriarVistas.OverlayCarregando.Abrir(_window); }
            catch { VeuCarregando = null; }
            EtapaCV.MarcarVeu();
            DiagVistas.Log("Prosseguir: veu do hexagono " +
                (VeuCarregando != null ? "no ar sobre " + VeuCarregando.Area.ToString() : "NAO subiu — segue sem ele"));
            // Atualiza as escalas confirmadas depois que o veu subiu.
            if (_escalasParaAtualizar != null && _escalasParaAtualizar.Count > 0)
            {
                // A failed update does not stop the handoff: the error is logged, kept in
                // AvisosEscala for the user, and the window still closes.
                try { _AtualizarEscalas(_escalasParaAtualizar); }
                catch (Exception ex)
                {
                    DiagVistas.Erro("_AtualizarEscalas", ex);
                    AvisosEscala.Add("As escalas não foram atualizadas: " + ex.Message);
                }
            }
            // Closing hands control to the caller, which reads PedirCriacaoVistas and SecaoInicial
            // to continue in the review step.
            _window.Close();
        }
    }
}
