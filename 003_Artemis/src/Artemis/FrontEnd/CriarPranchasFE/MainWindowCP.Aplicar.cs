/*
 * Runs the "apply to Revit" flow. _PedirAplicar first adjusts text settings that would go below
 * the minimum, then builds a confirmation dialog that summarizes the pending changes and their
 * warnings. Its confirm button calls _ExecutarAplicar. That method works out which sheets are
 * affected, saves the draft marked as applying, and runs two actions. The gravar action writes the
 * changes, or asks the test rig to, and rereads the project through _RelerDepoisDeGravar. The
 * depois action makes up to two more reads for sheets that are still unread, then updates the
 * screen state and the footer notices held in _avisoTela.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        /// <summary>
        /// Text settings are adjusted before the pending changes are counted, so the dialog and the
        /// later write both see texts that were switched to keep their size.
        /// </summary>
        private void _PedirAplicar()
        {
            // Names of the details whose texts were made to keep their size; the dialog lists them
            // below the change summary.
            List<string> textosMantidos = new List<string>();
            if (_ponte != null && _TemRevit)
            {
                // detalhe que encolhe com os textos juntos: se o texto ficar abaixo
                // do mínimo, os textos mantêm o tamanho
                foreach (EscalaDeDetalhe e in _edicao.Escalas.Where(x => !x.SoCaixa
                    && x.TextosJuntos && !x.TextoMinimo && x.Fator < 1).ToList())
                {
                    // A null content means the detail could not be measured now, so nothing
                    // changes here; a later loop adds a conditional notice for it instead.
                    ConteudoDoDetalhe c = _ConteudoDe(e.VistaId, false);
                    if (c != null && _AbaixoDoMinimo(c, e.Fator)) {
                        // Switches this detail's texts so they keep their size rather than
                        // shrinking with the detail.
                        _edicao.DefinirTextos(e.VistaId, false, false);
                        textosMantidos.Add(e.Nome);
                    }
                }
                if (textosMantidos.Count > 0)
                {
                    // Refreshes once, after all the adjustments, and only when at least one detail
                    // changed.
                    _DepoisDeEditar(false, true);
                }
            }
            List<Alteracao> falta = _edicao.Alteracoes();
            // With nothing pending, even after the adjustments above, no dialog opens.
            if (falta.Count == 0)
            {
                return;
            }

            StackPanel pSem = new StackPanel();
            pSem.Children.Add(_TituloDialogo("Aplicar no Revit"));
            foreach (string linha in EdicaoPranchas.Resumo(falta))
            {
                pSem.Children.Add(_CorpoDialogo(linha));
            }
            foreach (string nome in textosMantidos)
            {
                // The 1 mm minimum is formatted with "0.#" in pt-BR, which prints "1".
                pSem.Children.Add(_CorpoDialogo("Em " + nome + " o texto ficaria abaixo de "
                    + 1d.ToString("0.#", CultureInfo.GetCultureInfo("pt-BR"))
                    + " mm: os textos mantêm o tamanho"));
            }
            // fora da folha: conta só para o aviso
            int semFolha = _edicao.Pranchas.Where(x => !x.Apagada).Sum(x => _VistasForaDaFolha(x).Count);
            // Views outside their sheet are counted across every sheet that is not deleted, and
            // only for this warning. For example, sheets with 1 and 2 such views give "3 vistas
            // estão fora da folha".
            if (semFolha > 0)
            {
                pSem.Children.Add(_CorpoDialogo(semFolha.ToString() + (semFolha == 1
                    ? " vista está fora da folha: não vai agora e continua pendente"
                    : " vistas estão fora da folha: não vão agora e continuam pendentes")));
            }
            foreach (EscalaDeDetalhe e in _edicao.Escalas)
            {
                // A detail placed on more than one sheet gets a warning, because its change shows
                // on all of those sheets.
                int qtFolhas = _FolhasDaVista(e.VistaId);
                if (qtFolhas > 1)
                {
                    pSem.Children.Add(_CorpoDialogo(e.Nome + " aparece em " + qtFolhas.ToString() + " pranchas: muda em todas"));
                }
            }
            foreach (EscalaDeDetalhe e in _edicao.Escalas.Where(x => x.TextoMinimo))
            {
                ConteudoDoDetalhe c = _ConteudoDe(e.VistaId, true);
                // Only texts strictly between 0 and 1 mm are reported. For example, 0.75 is
                // printed as "0,75" and said to rise to 1 mm. When the content cannot be read but
                // Revit is there, the check is left to the write; without Revit, nothing is added.
                if (c != null && c.MenorTextoMm > 0 && c.MenorTextoMm < 1)
                {
                    pSem.Children.Add(_CorpoDialogo("Em " + e.Nome + " há texto de "
                        + c.MenorTextoMm.ToString("0.0#", CultureInfo.GetCultureInfo("pt-BR"))
                        + " mm: sobe para "
                        + 1d.ToString("0.#", CultureInfo.GetCultureInfo("pt-BR"))
                        + " mm"));
                }
                else if (c == null && _ponte != null && _TemRevit)
                {
                    pSem.Children.Add(_CorpoDialogo("Em " + e.Nome + ", texto mínimo: o Revit está ocupado, a conta é feita na gravação"));
                }
            }
            if (_ponte != null && _TemRevit)
            {
                // Uses the same filter as the first loop. Details whose content was readable were
                // already handled there, so only the unreadable ones get the conditional notice
                // here.
                foreach (CriarPranchasEngine.EscalaDeDetalhe e in _edicao.Escalas.Where(x => !x.SoCaixa && x.TextosJuntos
                    && !x.TextoMinimo && x.Fator < 1))
                {
                    if (_ConteudoDe(e.VistaId, false) == null)
                    {
                        pSem.Children.Add(_CorpoDialogo("Em " + e.Nome + ", se o texto ficar abaixo de "
                            + 1d.ToString("0.#", CultureInfo.GetCultureInfo("pt-BR"))
                            + " mm ele mantém o tamanho"));
                    }
                }
            }
            if (_edicao.Escalas.Any(e => e.TextosJuntos))
            {
                // -1 means the count is unknown. It stays -1 when Revit is absent, when _NoRevit
                // falls back, or when the call throws, and each of those cases chooses one of the
                // three messages below.
                int qtTipos = -1;
                try { if (_TemRevit) { qtTipos = _NoRevit<int>(() => CriarPranchasEngine.LeitorDoDetalhe.TiposNovos(_doc, _edicao), -1, "tipos de texto novos", 0); } } catch {}
                pSem.Children.Add(_CorpoDialogo(qtTipos >= 0
                    ? "Tipos de texto novos: " + qtTipos.ToString()
                    : (_ponte != null && _TemRevit)
                        ? "Tipos de texto novos: o Revit está ocupado, a conta é feita na gravação"
                        : "Tipos de texto novos: a conta só sai no Revit"));
            }
            List<Alteracao> apagadas = falta.Where(a => a.Tipo == TipoAlteracao.ApagarPrancha).ToList();
            if (apagadas.Count > 0)
            {
                // Deleted sheets are joined into one red line, with the "Apagar " prefix removed.
                // For example, "Apagar A01" becomes "A01 será apagada.".
                pSem.Children.Add(new TextBlock
                {
                    Text = string.Join(", ", apagadas.Select(a => a.Texto.Replace("Apagar ", ""))) + " "
                        + (apagadas.Count == 1 ? "será apagada." : "serão apagadas."),
                    FontSize = 11.5,
                    FontFamily = M_FONTE,
                    Foreground = ArtemisTheme.StatusErroTextoBrush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0)
                });
            }
            // Any group change triggers a hint when the project's browser does not group sheets by
            // parameter, because the groups then exist only in this window.
            if (falta.Any(a => a.Tipo == TipoAlteracao.MudarGrupo || a.Tipo == TipoAlteracao.RenomearGrupo
                || a.Tipo == TipoAlteracao.EliminarGrupo || a.Tipo == TipoAlteracao.CriarGrupo) && !_retrato.Agrupa)
            {
                pSem.Children.Add(new TextBlock
                {
                    Text = "O Navegador deste projeto não agrupa as folhas por parâmetro: os grupos só aparecem aqui.",
                    FontSize = 11.5,
                    FontFamily = M_FONTE,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0)
                });
            }
            // The confirm button closes the dialog before running the apply; Cancel has no action.
            pSem.Children.Add(_RodapeDialogo("Gravar no Revit", delegate
            {
                _FecharDialogo();
                _ExecutarAplicar();
            }, "Cancelar", null));
            _AbrirDialogo(pSem, 460);
        }

        /// <summary>
        /// Recounts the pending changes instead of trusting the dialog, and returns when there are
        /// none.
        /// </summary>
        private void _ExecutarAplicar()
        {
            int pedidas = _edicao.Alteracoes().Count;
            if (pedidas == 0)
            {
                return;
            }

            // A test rig (_rigGravar) lets the apply run without Revit; with neither Revit nor a
            // rig, only the no-Revit message is shown.
            if (!_TemRevit && _rigGravar == null)
            {
                _MostrarSemRevit();
                return;
            }

            // antes de gravar: quais folhas a edição afeta
            _afetadasNoAplicar = _FolhasAfetadasPorParametros();
            // vistas cujo tamanho pode mudar: as folhas delas também são afetadas
            _reexportarNoAplicar = _edicao.Recortes.Select(x => x.VistaId)
                .Concat(_edicao.LargurasDeColuna.Select(x => x.VistaId))
                .Concat(_edicao.Escalas.Select(x => x.VistaId))
                .Concat(_edicao.MovimentosInternos.Select(x => x.VistaId))
                .Concat(_edicao.CamposDeVista.Where(x => x.Campo == "escala").Select(x => x.VistaId))
                .Distinct().ToList();
            // Every sheet that shows a view whose size may change is added to the affected set.
            // For example, a view rescaled on two sheets adds both sheet keys.
            foreach (long id in _reexportarNoAplicar)
            {
                // as folhas onde aquela vista aparece
                foreach (PranchaTela p in _edicao.Pranchas.Where(x => x.Vista(id) != null))
                {
                    _afetadasNoAplicar.Add(p.Chave);
                }
            }
            PadroesDePrancha dp = _Padroes();
            // The detail numbering mode and start come from the sheet defaults, falling back to
            // "revit" and 1.
            _edicao.ModoDetalhe = dp.Valor("det_modo", "revit");
            _edicao.InicioDetalhe = dp.Inteiro("det_inicio", 1);
            _filaPrevias?.Clear();
            // marca o rascunho antes da gravação
            _edicao.Aplicando = true;
            _edicao.AplicandoEm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            _SalvarRascunhoAgora();
            ResultadoAplicar res = null;
            RetratoDoProjeto novo = null;
            List<PlaceableItem> novosItens = null;
            string erroGeral = null;
            List<string> textosMantidos = new List<string>();
            // The open sheet key is captured now, because the reread later uses it to decide which
            // sheet the screen will show.
            string chaveAberta = _chaveSel;
            bool relerTudo = _RelerTudoAoGravar();
            // -1 means no per-sheet count; the reread sets it when it reads sheets one by one.
            int porDentro = -1;
            // gravar fills res, novo, erroGeral, porDentro and textosMantidos; depois reads them,
            // so depois must only run after gravar.
            Action gravar = delegate
            {
                try
                {
                    if (_doc != null)
                    {
                        if (_ponte != null)
                        {
                            // The text-minimum check is repeated inside the write context, and it
                            // adds to textosMantidos any detail whose texts are kept.
                            _ConferirTextoMinimoAntesDeGravar(textosMantidos);
                        }

                        // The draft lines are taken before the write, so the reread looks for the
                        // sheets the edit cited as it stood when the write began.
                        List<string> antesLinhas = _edicao.LinhasDoRascunho();
                        Stopwatch cronoG = Stopwatch.StartNew();
                        // The label names the single write, with the count in singular or plural.
                        // For example, 3 gives "Aplicar 3 alterações".
                        res = AplicadorDePranchas.Aplicar(_doc, _edicao, _plano?.Id, "RaltaTix - Aplicar " + pedidas.ToString() + (pedidas == 1 ? " alteração" : " alterações"));
                        long msGravar = cronoG.ElapsedMilliseconds;
                        string relRelerG;
                        novo = _RelerDepoisDeGravar(null, antesLinhas, chaveAberta, relerTudo, out relRelerG, out porDentro);
                        // The log splits the elapsed time into writing and rereading; a failure to
                        // log is ignored.
                        try { global::CriarVistas.DiagVistas.Log("[FLUIDEZ] aplicar: gravar " + msGravar.ToString() + " ms; reler " + (cronoG.ElapsedMilliseconds - msGravar).ToString() + " ms: " + relRelerG); } catch {}
                    }
                    else if (_rigGravar != null)
                    {
                        List<string> antesLinhas = _edicao.LinhasDoRascunho();
                        string relRelerR;
                        // The rig returns the new project picture, which goes to the reread as
                        // doRig in place of reading Revit.
                        novo = _RelerDepoisDeGravar(_rigGravar(_edicao), antesLinhas, chaveAberta, relerTudo, out relRelerR, out porDentro);
                        try { global::CriarVistas.DiagVistas.Log("[FLUIDEZ] aplicar (sem documento): reler: " + relRelerR); } catch {}
                        // Builds a result that counts every draft entry as written, using keys
                        // like "42|pino" for a pin on element 42, and then hands it to
                        // _rigResultado.
                        res = new ResultadoAplicar();
                        res.UmDesfazer = true;
                        // sem documento: tudo que o rascunho diz conta como gravado
                        foreach (CriarPranchasEngine.CampoDeElemento c in _edicao.CamposDeElemento)
                        {
                            res.ParametrosOk.Add(c.ElementoId.ToString() + "|" + c.ChaveParametro);
                        }
                        foreach (CriarPranchasEngine.PinoDeElemento p in _edicao.PinosDeElemento)
                        {
                            res.ParametrosOk.Add(p.ElementoId.ToString() + "|pino");
                        }
                        foreach (CriarPranchasEngine.RecorteDeVista r in _edicao.Recortes)
                        {
                            res.ParametrosOk.Add(r.VistaId.ToString() + "|recorte");
                        }

                        foreach (CriarPranchasEngine.ColunasDeTabela l in _edicao.LargurasDeColuna)
                        {
                            res.ParametrosOk.Add(l.VistaId.ToString() + "|colunas");
                        }

                        foreach (CriarPranchasEngine.EscalaDeDetalhe e2 in _edicao.Escalas)
                        {
                            res.ParametrosOk.Add(ResultadoAplicar.OkAmpliar(e2.VistaId));
                        }

                        foreach (CriarPranchasEngine.MovimentoDeElementoInterno m in _edicao.MovimentosInternos)
                        {
                            res.ParametrosOk.Add(ResultadoAplicar.OkInterno(m.VistaId, m.ElementoId));
                        }

                        foreach (CriarPranchasEngine.CampoDeVista c2 in _edicao.CamposDeVista)
                        {
                            res.ParametrosOk.Add(ResultadoAplicar.OkCampo(c2.VistaId, c2.Campo));
                        }
                        _rigResultado?.Invoke(res);
                    }

                    // View fields are copied onto the local item only when the result confirms
                    // that their key was written. "nome" maps to Name, "escala" to Scale, and any
                    // other field to TituloNaFolha.
                    foreach (CriarPranchasEngine.CampoDeVista c3 in _edicao.CamposDeVista)
                    {
                        if (res == null || !res.ParametrosOk.Contains(ResultadoAplicar.OkCampo(c3.VistaId, c3.Campo)))
                        {
                            continue;
                        }

                        PlaceableItem pi = _ItemDaVista(c3.VistaId);
                        if (pi != null)
                        {
                            if (c3.Campo == "nome") { pi.Name = c3.Valor; }
                            else if (c3.Campo == "escala") { pi.Scale = c3.Valor; }
                            else { pi.TituloNaFolha = c3.Valor; }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception is kept as a message for _DepoisDeAplicar, so depois still
                    // runs and reports it.
                    erroGeral = ex.Message;
                }
            };
            int voltasDeLeitura = 0;
            string avisoSemConferir = null;
            Action depois = null;
            // depois is declared before it is assigned so that the extra-read path can call it
            // again.
            depois = delegate
            {
                // folha do rascunho que a edição pediu e a leitura não viu: outra
                // ida, só as que faltam (no máximo duas)
                if (novo != null)
                {
                    List<FolhaDoProjeto> faltam = null;
                    // Looks for sheets, cited by what is still missing after the write, that the
                    // reread did not read; an exception leaves faltam null, which counts as
                    // nothing missing.
                    try { faltam = FolhasCitadasNoRascunho(novo, _IntencaoDepoisDeGravar(res)); } catch {}
                    // Allows at most two extra trips. For example, 3 sheets missing cause trip 1;
                    // if 1 is still missing, trip 2 runs; if it is still missing after that, the
                    // warning below is set.
                    if (faltam != null && faltam.Count > 0 && voltasDeLeitura < 2)
                    {
                        ++voltasDeLeitura;
                        try { global::CriarVistas.DiagVistas.Log("Criar Pranchas (tela nova): " + faltam.Count.ToString() + " prancha(s) da edicao ainda por ler depois de gravar: mais uma ida ao Revit (" + voltasDeLeitura.ToString() + ")"); } catch {}
                        int mais = 0;
                        Action lerMais = delegate
                        {
                            foreach (FolhaDoProjeto ff in faltam)
                            {
                                if (_LerFolhaNumaCopia(ff))
                                {
                                    ++mais;
                                }
                            }
                        };
                        Action depoisMais = delegate
                        {
                            // Extra reads add to the count only when a count exists, because -1
                            // marks a full reread.
                            if (porDentro >= 0)
                            {
                                porDentro += mais;
                            }
                            // Calling depois again recomputes the missing sheets and either makes
                            // another trip or finishes.
                            depois();
                        };
                        // Without Revit or a bridge, the read and the callback run at once;
                        // otherwise they are queued in the Revit context.
                        if (_SemRevitNemPonte)
                        {
                            lerMais();
                            depoisMais();
                        }
                        else
                        {
                            _NoContextoRevit(lerMais, depoisMais, "aplicar-ler", false);
                        }
                        // The rest of depois runs only on the final pass.
                        return;
                    }
                    if (faltam != null && faltam.Count > 0)
                    {
                        List<string> nums = faltam.Select(fz => fz.Numero).ToList();
                        avisoSemConferir = nums.Count == 1
                            ? "Não deu para ler a prancha " + nums[0] + " depois de gravar: confira nela o que ficou pendente quando ela aparecer"
                            : "Não deu para ler as pranchas " + string.Join(", ", nums) + " depois de gravar: confira nelas o que ficou pendente quando aparecerem";
                        try { global::CriarVistas.DiagVistas.Log("Criar Pranchas (tela nova): conferencia sem " + nums.Count.ToString() + " prancha(s) por ler depois de 2 idas ao Revit: " + string.Join(", ", nums)); } catch {}
                    }
                }

                _lidasPorDentroNoAplicar = porDentro;
                // itens e grafo do novo retrato
                if (novosItens != null)
                {
                    _allItems = novosItens;
                    _grafoVistas = GrafoDeVistas.MontarComFolhas(_allItems, novo?.Folhas ?? _retrato?.Folhas);
                    _FecharTodasAsPrevias();
                    _chavesTentadas?.Clear();
                    _bitmapsPrevia?.Clear();
                    _cacheImagens?.Limpar();
                }
                _DepoisDeAplicar(res, novo, erroGeral, pedidas);
                if (textosMantidos.Count > 0)
                {
                    // A write counts as done only when there is no error, a result exists and it
                    // made at least one change; this picks which of the two texts the notice ends
                    // with.
                    bool gravou = erroGeral == null && res != null && res.Feitas > 0;
                    string avisoTextos = "Em " + string.Join(", ", textosMantidos) + " o texto ficaria abaixo de "
                        + 1d.ToString("0.#", CultureInfo.GetCultureInfo("pt-BR"))
                        + " mm"
                        + (gravou ? ": os textos mantiveram o tamanho" : ": ficou como manter o texto, ainda não gravado");
                    // The text notice is appended after any existing notice, joined with ". ".
                    _avisoTela = string.IsNullOrEmpty(_avisoTela) ? avisoTextos : _avisoTela + ". " + avisoTextos;
                    _AtualizarRodapeTelaNova();
                    try { global::CriarVistas.DiagVistas.Log("Criar Pranchas (tela nova): texto abaixo do minimo em " + textosMantidos.Count.ToString() + " detalhe(s): os textos mantiveram o tamanho"); } catch {}
                }
                if (avisoSemConferir != null)
                {
                    // The missing-sheet warning is put in front of any existing notice, so it is
                    // shown first.
                    _avisoTela = string.IsNullOrEmpty(_avisoTela) ? avisoSemConferir : avisoSemConferir + ". " + _avisoTela;
                    _AtualizarRodapeTelaNova();
                }
            };
            // Without Revit or a bridge, both actions run synchronously; otherwise a wait window
            // opens and they run in the Revit context.
            if (_SemRevitNemPonte)
            {
                gravar();
                depois();
            }
            else
            {
                _AbrirEsperaAplicar(pedidas);
                _NoContextoRevit(gravar, depois, "aplicar", false);
            }
        }

        private static bool _RelerTudoAoGravar()
        {
            try
            {
                // The environment variable wins only when it equals "1"; otherwise the UI
                // preference decides, and any error gives false.
                if (Environment.GetEnvironmentVariable("ARTEMIS_CP_RELER_TUDO") == "1")
                {
                    return true;
                }
            }
            catch { }

            try { return PreferenciasUI.Ler("cp_reler_tudo_ao_gravar", false); }
            catch { return false; }
        }

        /// <summary>
        /// O que da edição só se resolve relendo o projeto. Sai do que ficou gravado
        /// de verdade, não do pedido; sem a resposta, vale o rascunho inteiro.
        /// </summary>
        private List<string> _IntencaoDepoisDeGravar(ResultadoAplicar res)
        {
            // Lines starting with "EDA|" are left out; with no result, every remaining line is
            // kept.
            List<string> linhas = _edicao.LinhasDoRascunho().Where(l => !l.StartsWith("EDA|", StringComparison.Ordinal)).ToList();
            return res == null ? linhas : res.SoOQueFalta(linhas);
        }

        /// <summary>
        /// Releitura do projeto depois de uma gravação. Pedida inteira, relê o
        /// projeto todo; senão a leitura rápida e, por dentro, só as pranchas que
        /// o rascunho cita e a folha aberta. Se uma prancha citada não se deixa
        /// ler, volta o retrato inteiro. Rig de teste (doRig) entrega o retrato.
        /// Também devolve quantas pranchas foram lidas por dentro.
        /// </summary>
        private RetratoDoProjeto _RelerDepoisDeGravar(RetratoDoProjeto doRig, List<string> linhasAntes, string chaveAberta, bool tudo, out string relato, out int porDentro)
        {
            relato = "";
            // Every path that returns before the per-sheet reads leaves this at -1.
            porDentro = -1;   // ida completa: sem contagem por dentro
            Stopwatch ng = Stopwatch.StartNew();
            RetratoDoProjeto r = doRig;
            if (r == null)
            {
                // With no rig and no document there is nothing to read, and the caller gets null.
                if (_doc == null)
                {
                    relato = "sem documento";
                    return null;
                }

                if (tudo)
                {
                    r = LeitorDePranchas.Ler(_doc);
                    relato = "completa (pedida) " + ng.ElapsedMilliseconds.ToString() + " ms (" + LeitorDePranchas.TemposDaLeitura + ")";
                    return r;
                }

                // A fast read that throws or reports that it did not read is replaced by a full
                // read.
                try { r = LeitorDePranchas.LerRapido(_doc); } catch { r = null; }
                if (r == null || !r.Lido)
                {
                    // a leitura rápida falhou: o retrato inteiro
                    r = LeitorDePranchas.Ler(_doc);
                    relato = "completa (a rapida falhou) " + ng.ElapsedMilliseconds.ToString() + " ms (" + LeitorDePranchas.TemposDaLeitura + ")";
                    return r;
                }
            }

            long msRapida = ng.ElapsedMilliseconds;
            // On the rig path no fast read ran, so "rig" stands in the report in place of the read
            // timings.
            string rapida = doRig == null ? LeitorDePranchas.TemposDaLeitura : "rig";
            // delta: só as pranchas que o rascunho da edição cita
            int n = r.Folhas.Count;
            int lidas = 0;
            bool naoLida = false;
            // This branch is reached only through the rig, because a real requested full read has
            // already returned; it reads every sheet still pending inside.
            if (tudo)
            {
                foreach (FolhaDoProjeto f in r.Folhas.Where(x => x.DentroPendente).ToList())
                {
                    if (_LerFolhaNumaCopia(f))
                    {
                        ++lidas;
                    }
                }
            }
            else
            {
                List<FolhaDoProjeto> citadas;
                // If finding the cited sheets throws, every pending sheet is read instead.
                try { citadas = FolhasCitadasNoRascunho(r, linhasAntes); } catch { citadas = r.Folhas.Where(x => x.DentroPendente).ToList(); }
                foreach (FolhaDoProjeto f in citadas)
                {
                    if (_LerFolhaNumaCopia(f))
                    {
                        ++lidas;
                    }
                    else
                    {
                        naoLida = true;
                    }
                }

                // One sheet that fails to read discards the partial result: a real document is
                // reread in full, while the rig reads all pending sheets.
                if (naoLida)
                {
                    // nao da para remontar das folhas certas: o retrato inteiro
                    if (doRig == null)
                    {
                        r = LeitorDePranchas.Ler(_doc);
                        relato = "completa (uma prancha da edicao nao se deixou ler) " + ng.ElapsedMilliseconds.ToString() + " ms (" + LeitorDePranchas.TemposDaLeitura + ")";
                        return r;
                    }

                    // rig de teste que so entregou o que tinha na mao: todas as pendentes
                    foreach (FolhaDoProjeto f in r.Folhas.Where(x => x.DentroPendente).ToList())
                    {
                        if (_LerFolhaNumaCopia(f))
                        {
                            ++lidas;
                        }
                    }
                }
                else
                {
                    // When every cited sheet was read, the sheet the screen will show is also
                    // read, if it is still pending.
                    FolhaDoProjeto aberta = _FolhaQueATelaVaiMostrar(r, chaveAberta);
                    if (aberta != null && aberta.DentroPendente && _LerFolhaNumaCopia(aberta))
                    {
                        ++lidas;
                    }
                }
            }

            porDentro = lidas;
            // For example: "leve: rapida 120 ms (...) + 3 de 40 pranchas por dentro 85 ms".
            relato = (naoLida ? "completa (uma prancha da edicao nao se deixou ler)" : tudo ? "completa (pedida)" : "leve") + ": rapida " + msRapida.ToString() + " ms (" + rapida + ") + " + lidas.ToString() + " de " + n.ToString() + " pranchas por dentro " + (ng.ElapsedMilliseconds - msRapida).ToString() + " ms";
            return r;
        }

    }
}
