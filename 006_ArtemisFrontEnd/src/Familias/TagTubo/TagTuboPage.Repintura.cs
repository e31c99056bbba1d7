/*
 * Paints the TagTubo page's model rows and fills the preview panel for the selected model. It also
 * builds the previews that show a tag on a pipe. _AtualizarPrevia fills the labels, then calls
 * _PedirPreviasDoSelecionado, which queues the positive and negative sides on _agendaPrevia as a
 * key closure plus a generator closure. The generator goes through _GerarDoSelecionado into
 * _PreviaNoTuboOuProvisoria. That method resolves the family, the type symbol and a pipe cached
 * per inclination in _tuboDoGrupo, and falls back to _GuardadaOuMotivo with a reason when a piece
 * is missing. While the model editor is open, _PortaDaPreviaNoEditor redirects
 * FamiliasPage.FrenteParaPrevia so the loading veil covers the editor, until the returned object
 * is disposed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.TagTubo
{
    public partial class TagTuboPage
    {
        /// <summary>
        /// Repaints every row against the current _Sel; a null row list is a no-op.
        /// </summary>
        private void _PintarSelecao()
        {
            if (_linhasUi == null) return;
            for (int i = 0; i < _linhasUi.Count; i++) _PintarLinha(i);
        }

        private void _PintarLinha(int idx)
        {
            // Indexes outside the row list are ignored rather than thrown.
            if (_linhasUi == null || idx < 0 || idx >= _linhasUi.Count) return;

            LinhaUi linha = _linhasUi[idx];
            bool selecionada = idx == _Sel;
            linha.Raiz.Background = selecionada ? ArtemisTheme.NavAtivoFundoBrush : Brushes.Transparent;
            linha.Nome.Foreground = selecionada ? _BrAzulTexto : ArtemisTheme.TextoTituloBrush;

            // The row list and the model list are checked separately. Opacity and the toggle are
            // painted only when a model exists at that index, and inactive models are drawn at 55%
            // opacity.
            List<ModeloTagTubo> lista = _Lista();
            if (idx < lista.Count)
            {
                linha.Raiz.Opacity = lista[idx].Ativo ? 1d : 0.55;
                _PintarToggle(linha.Toggle, lista[idx].Ativo);
            }
        }

        /// <summary>
        /// Com o editor aberto, o véu da prévia sobe sobre ele em vez da página.
        /// Devolve o que restaura o comportamento anterior, ou null sem editor visível.
        /// </summary>
        internal IDisposable _PortaDaPreviaNoEditor()
        {
            // The current handler is captured in antiga, so disposing the returned object puts it
            // back. Until then, every preview veil goes to this editor window.
            Window ed = _janelaEditor;
            if (ed == null || !ed.IsVisible) return null;

            Func<string, IDisposable> antiga = FamiliasPage.FrenteParaPrevia;
            FamiliasPage.FrenteParaPrevia = etapa => _VeuSobreEditor(ed, etapa);
            return new _AoSair(() => { FamiliasPage.FrenteParaPrevia = antiga; });
        }

        private IDisposable _VeuSobreEditor(Window ed, string etapa)
        {
            // A test hook, when set, replaces the whole veil logic.
            if (_veuEditorTeste != null) return _veuEditorTeste.Invoke(ed, etapa);

            // The veil waits 250 ms before showing, or 2500 ms while family preparation reports
            // Preparando. A failing state check keeps 250.
            int atrasoMs = 250;
            try
            {
                if (Artemis.Shared.PreparoFamilias.Estado(_doc) == Artemis.Shared.EstadoPreparo.Preparando)
                    atrasoMs = 2500;
            }
            catch { }

            IDisposable veu = null;
            try
            {
                // If opening throws, the error is logged and treated as no veil, so the method
                // returns null just as when nothing opens.
                veu = global::CriarVistas.OverlayCarregando.AbrirComOpcoes(ed, new global::CriarVistas.OpcoesVeu
                {
                    ToleraAvisoConversao = true,
                    NaoAtivar            = true,
                    AtrasoMs             = atrasoMs,
                    RaioCanto            = 14d,
                    Motivo               = "Preferencias > TagTubo > editor do modelo (" + etapa + ")",
                });
            }
            catch (Exception e)
            {
                DiagAba.Linha("   TagTubo: o veu sobre o EDITOR nao subiu: " + e.GetType().Name + ": " + e.Message);
                veu = null;
            }
            DiagAba.Linha("   TagTubo: veu sobre o EDITOR (" + etapa + ") - "
                          + (veu != null ? "pedido (aparece se passar de " + atrasoMs.ToString() + " ms)" : "AUSENTE"));
            if (veu == null) return null;

            // Closing is posted at ContextIdle on the editor's dispatcher, so the veil goes away
            // after the editor's pending work. If posting throws, it is disposed inline, and
            // errors from Dispose are ignored either way.
            Dispatcher disp = ed.Dispatcher;
            return new _AoSair(() =>
            {
                try
                {
                    disp.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
                    {
                        try { veu.Dispose(); } catch { }
                    }));
                }
                catch
                {
                    try { veu.Dispose(); } catch { }
                }
            });
        }

        internal void _AtualizarPrevia()
        {
            ModeloTagTubo modelo = _ModeloSelecionado();
            // These properties are updated even when the preview UI has not been built yet; only
            // the label work below depends on _lblPrevNome.
            FamiliaSelecionada = modelo != null && !string.IsNullOrWhiteSpace(modelo.Familia) ? modelo.Familia.Trim() : null;
            TiposPorDisciplina = null;
            if (_lblPrevNome == null) return;

            // With no model, the labels show dashes and the edit button is hidden. Previews are
            // still requested, so the panes refresh for the empty selection.
            if (modelo == null)
            {
                _lblPrevNome.Text = "Nenhum modelo";
                _lblResFamilia.Text = _lblResPositivo.Text = _lblResNegativo.Text = _lblResPosicao.Text = "—";
                _hostResCondicoes.Child = null;
                _PedirPreviasDoSelecionado();
                _PintarAjustesPagina();
                _btnEditarPrevia.Visibility = Visibility.Hidden;
                _AtualizarFluxoInvertidoNaTela();
                return;
            }

            _btnEditarPrevia.Visibility = Visibility.Visible;
            _lblPrevNome.Text = string.IsNullOrWhiteSpace(modelo.Nome) ? "(sem nome)" : modelo.Nome.Trim();
            _lblResFamilia.Text = _OuTraco(modelo.Familia);
            _lblResPositivo.Text = _OuTraco(modelo.TipoPositivo);
            _lblResNegativo.Text = _OuTraco(modelo.TipoNegativo);
            _lblResPosicao.Text = _RotuloPosicao(modelo.Posicao);
            _hostResCondicoes.Child = _ChipCondicoes(modelo.Condicoes);
            _PedirPreviasDoSelecionado();
            _PintarAjustesPagina();
            _AtualizarFluxoInvertidoNaTela();
        }

        private void _AjusteAplicadoNaPagina(int papel, double antes, double novo)
        {
            _PintarAjustesPagina();
            // Adjusters are always repainted, but nothing is moved or requested when the value did
            // not change.
            if (novo == antes) return;

            AjusteTagTuboUi ajuste = papel < 0 ? _ajPrevNeg : _ajPrevPos;
            if (ajuste != null)
                ajuste.MoverOuPedir(novo, "pagina", () => _PedirPreviasDoSelecionado(papel > 0, papel < 0));
        }

        internal void _PintarAjustesPagina()
        {
            if (_ajPrevPos != null) _ajPrevPos.Pintar();
            if (_ajPrevNeg != null) _ajPrevNeg.Pintar();
        }

        /// <summary>Zera os deslocamentos de todos os modelos; devolve quantos mudaram.</summary>
        internal int _ZerarOffsetsAposRestaurar()
        {
            // A model counts once if any of its three offsets is non-zero, even when all three
            // were set.
            int zerados = 0;
            if (_listas != null)
            {
                foreach (List<ModeloTagTubo> lista in _listas.Values)
                {
                    if (lista == null) continue;
                    foreach (ModeloTagTubo modelo in lista)
                    {
                        if (modelo == null) continue;
                        if (modelo.OffsetMm != 0d || modelo.OffsetPositivoMm != 0d || modelo.OffsetNegativoMm != 0d)
                        {
                            modelo.OffsetMm = 0d;
                            modelo.OffsetPositivoMm = 0d;
                            modelo.OffsetNegativoMm = 0d;
                            zerados++;
                        }
                    }
                }
            }

            // Previews are re-requested only when something was reset. Both calls swallow errors,
            // so the count is still returned.
            if (zerados > 0)
            {
                try { _PedirPreviasDoSelecionado(); } catch { }
            }
            try { _PintarAjustesPagina(); } catch { }
            return zerados;
        }

        private void _PedirPreviasDoSelecionado()
        {
            _PedirPreviasDoSelecionado(true, true);
        }

        private void _PedirPreviasDoSelecionado(bool pos, bool neg)
        {
            // Without a scheduler, nothing is queued.
            if (_agendaPrevia == null) return;

            // Key and generator are closures, so they read the selected model when the scheduler
            // runs them, not when they are queued. The generator accepts a provisional preview.
            if (pos && _papelPrevPos != null)
                _agendaPrevia.Pedir(_papelPrevPos,
                    new Func<string>(() => _ChaveDoSelecionado(1)),
                    new Func<PreviaNoTubo>(() => _GerarDoSelecionado(1, true)));
            if (neg && _papelPrevNeg != null)
                _agendaPrevia.Pedir(_papelPrevNeg,
                    new Func<string>(() => _ChaveDoSelecionado(-1)),
                    new Func<PreviaNoTubo>(() => _GerarDoSelecionado(-1, true)));
        }

        /// <summary>
        /// Builds a key of inclination|family|type|position, e.g. "com|F|T|" plus the normalized
        /// position for group "cominc". The offset is not part of it. It returns null when the
        /// family or the side's type is blank.
        /// </summary>
        private string _ChaveDoSelecionado(int sentido)
        {
            ModeloTagTubo modelo = _ModeloSelecionado();
            if (modelo == null) return null;

            string familia = (modelo.Familia ?? "").Trim();
            string tipo = ((sentido > 0 ? modelo.TipoPositivo : modelo.TipoNegativo) ?? "").Trim();
            if (familia.Length == 0 || tipo.Length == 0) return null;

            return _GrupoDeInclinacao(_Grupo) + "|" + familia + "|" + tipo + "|" + ModelosTagTubo.NormalizarPosicao(modelo.Posicao);
        }

        /// <summary>
        /// sentido &gt; 0 uses TipoPositivo; any other value uses TipoNegativo.
        /// </summary>
        private PreviaNoTubo _GerarDoSelecionado(int sentido, bool aceitaProvisoria = false)
        {
            ModeloTagTubo modelo = _ModeloSelecionado();
            if (modelo == null) return PreviaNoTubo.ComMotivo("Nenhum modelo", false);

            string familia = (modelo.Familia ?? "").Trim();
            string tipo = ((sentido > 0 ? modelo.TipoPositivo : modelo.TipoNegativo) ?? "").Trim();
            if (familia.Length == 0) return PreviaNoTubo.ComMotivo("Sem família", false);
            if (tipo.Length == 0) return PreviaNoTubo.ComMotivo("Sem tipo", false);

            if (!aceitaProvisoria)
                return _PreviaNoTuboComOffset(_Grupo, familia, tipo, modelo.Posicao, modelo.OffsetDoSentidoMm(sentido));

            // When the result is provisional, Definitiva regenerates without provisional fallback,
            // again reading whichever model is selected at that moment.
            PreviaNoTubo previa = _PreviaNoTuboOuProvisoria(_Grupo, familia, tipo, modelo.Posicao, modelo.OffsetDoSentidoMm(sentido), true);
            if (previa != null && previa.Provisoria)
                previa.Definitiva = () => _GerarDoSelecionado(sentido, false);
            return previa;
        }

        /// <summary>"com", "sem" ou "qualquer" — a inclinação de tubo que a aba usa.</summary>
        internal string _GrupoDeInclinacao(string grupo)
        {
            // The two fixed tabs map directly. A session maps through its Usar, trimmed and
            // lower-cased, and anything else, including an unknown group, gives "qualquer".
            if (string.Equals(grupo, "cominc", StringComparison.OrdinalIgnoreCase)) return "com";
            if (string.Equals(grupo, "seminc", StringComparison.OrdinalIgnoreCase)) return "sem";

            SessaoTagTubo sessao = _SessaoDe(grupo);
            string usar = sessao != null ? (sessao.Usar ?? "").Trim().ToLowerInvariant() : "";
            if (usar == "com") return "com";
            if (usar == "sem") return "sem";
            return "qualquer";
        }

        internal PreviaNoTubo _PreviaNoTubo(string grupo, string familia, string tipo, string posicao)
        {
            return _PreviaNoTuboComOffset(grupo, familia, tipo, posicao, 0d);
        }

        internal PreviaNoTubo _PreviaNoTuboComOffset(string grupo, string familia, string tipo, string posicao, double offsetMm)
        {
            return _PreviaNoTuboOuProvisoria(grupo, familia, tipo, posicao, offsetMm, false);
        }

        private PreviaNoTubo _PreviaNoTuboOuProvisoria(string grupo, string familia, string tipo, string posicao,
            double offsetMm, bool aceitaProvisoria)
        {
            // Inputs are trimmed, normalized and clamped before the test hooks, so the hooks
            // receive the same values as the real path.
            string f = (familia ?? "").Trim();
            string t = (tipo ?? "").Trim();
            string pos = ModelosTagTubo.NormalizarPosicao(posicao);
            double off = PosicaoTagTubo.LimitarOffsetMm(offsetMm);

            // The first test hook that is set wins. _previasTeste is looked up by "family|type"
            // only, so it ignores position and offset.
            if (_previaNoTuboOffsetTeste != null) return _previaNoTuboOffsetTeste.Invoke(grupo, f, t, pos, off);
            if (_previaNoTuboTeste != null) return _previaNoTuboTeste.Invoke(grupo, f, t, pos);
            if (_previasTeste != null)
            {
                ImageSource imagem;
                if (!_previasTeste.TryGetValue(f + "|" + t, out imagem) || imagem == null)
                    return PreviaNoTubo.ComMotivo("Sem prévia de teste", false);
                return new PreviaNoTubo { Imagem = imagem };
            }

            string inclinacao = _GrupoDeInclinacao(grupo);
            // "com" gives true, "sem" gives false, and "qualquer" gives null, meaning either pipe.
            bool? inclinado = inclinacao == "com" ? true : inclinacao == "sem" ? (bool?)false : null;

            // Checks run in this order: no document, blank family, family not found, blank type,
            // type symbol not found. The not-found cases and no document go through
            // _GuardadaOuMotivo, while blank family or type return a reason directly.
            if (_doc == null) return _GuardadaOuMotivo(f, t, pos, inclinado, "Abra um projeto para ver a prévia", off);
            if (f.Length == 0) return PreviaNoTubo.ComMotivo("Sem família", false);

            FamiliaInfo info = _AcharFamilia(f);
            if (info == null) return _GuardadaOuMotivo(f, t, pos, inclinado, "Família fora do projeto", off);
            if (t.Length == 0) return PreviaNoTubo.ComMotivo("Sem tipo", false);

            Autodesk.Revit.DB.ElementId idSimbolo = _SimboloDoTipo(info, t);
            Autodesk.Revit.DB.FamilySymbol simbolo = idSimbolo != null
                ? _doc.GetElement(idSimbolo) as Autodesk.Revit.DB.FamilySymbol
                : null;
            if (simbolo == null) return _GuardadaOuMotivo(f, t, pos, inclinado, "Tipo fora do projeto", off);

            Autodesk.Revit.DB.Plumbing.Pipe tubo = null;
            Autodesk.Revit.DB.ElementId idTubo;
            // InvalidElementId in the cache records an earlier search that found no pipe, so no
            // new search runs. A cached id that no longer resolves to a Pipe triggers a new search
            // and overwrites the entry.
            bool guardado = _tuboDoGrupo.TryGetValue(inclinacao, out idTubo) && idTubo != null;
            if (guardado && idTubo == Autodesk.Revit.DB.ElementId.InvalidElementId)
                return _GuardadaOuMotivo(f, t, pos, inclinado, PreviaTagNoTuboAction.MotivoSemTubo(inclinado), off);
            if (guardado) tubo = _doc.GetElement(idTubo) as Autodesk.Revit.DB.Plumbing.Pipe;

            if (tubo == null)
            {
                tubo = PreviaTagNoTuboAction.EscolherTubo(_doc, inclinado);
                _tuboDoGrupo[inclinacao] = tubo != null ? tubo.Id : Autodesk.Revit.DB.ElementId.InvalidElementId;
                if (tubo == null)
                    return _GuardadaOuMotivo(f, t, pos, inclinado, PreviaTagNoTuboAction.MotivoSemTubo(inclinado), off);
            }

            // A provisional fallback is handed to GerarEmCamadas only when the caller accepts one.
            Func<PreviaNoTubo> provisoria = null;
            if (aceitaProvisoria)
                provisoria = () => _GuardadaOuMotivo(f, t, pos, inclinado, "provisoria", off);
            return PreviaTagNoTuboAction.GerarEmCamadas(_doc, simbolo, inclinado, pos, tubo, off, provisoria);
        }
    }
}
