/*
 * Runs the "Montar" page, where the user puts items into the zones of each sheet group and keeps
 * each group's RegionAssignments (zone id to item id) and its Items list in step. Each placement,
 * swap or removal ends in _DepoisDeMudarPrancha, which redraws the view list, the sheet, the
 * inspector and the footer in that order. The inspector is rebuilt from scratch each time and
 * reports the selected view's size against its zone and the sheet. Preview images are rendered in
 * the Revit context through _NoContextoRevit, cached as frozen bitmaps by path, and their folder
 * is cleaned when the window closes. It also builds the three-column plan page and moves the
 * footer's Cancel button.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using ExternalEventRequest = Autodesk.Revit.UI.ExternalEventRequest;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    using CriarPranchasEngine;

    // =====================================================================
    //  A página "Montar" — escolher os itens de cada prancha.
    //  Você escolhe um item e clica numa zona para colocar.

    public partial class MainWindowCP
    {
        #region ESCOLHER A ZONA

        private void _SelecionarZona(string regionId)
        {
            // The selection is stored before redrawing because both the sheet render and the
            // inspector read _zonaSelecionada to decide what to highlight and show.
            _zonaSelecionada = regionId;
            _RenderPranchaMontar();
            _RefreshInspetor();
        }

        #region ESCOLHER A ZONA — o INSPETOR mostra a vista da zona selecionada.
        private void _RefreshInspetor()
        {
            // The inspector panel exists only after the page has been built, so earlier calls do
            // nothing.
            if (_inspetorConteudo == null) return;
            // The inspector is rebuilt on every call rather than patched, so the
            // _lblInspX/_lblInspY fields are always replaced by the new rows further down.
            _inspetorConteudo.Children.Clear();

            SheetGroup g = _GrupoMontarAtual();
            LayoutTemplate t = _TemplateDoGrupo(g);
            Dictionary<string, PlaceableItem> attrs = _AtribuicoesResolvidas(g, t);
            PlaceableItem it = null;
            LayoutRegion zona = null;
            // The inspector appears only when the selected zone has a resolved item and the
            // template still contains a region with that id; otherwise the whole column is hidden.
            if (_zonaSelecionada != null && attrs.TryGetValue(_zonaSelecionada, out it))
                zona = t.Regions.FirstOrDefault(x => x.Id == _zonaSelecionada);
            if (it == null || zona == null)
            {
                // A width of 0 together with Collapsed removes the column, so the sheet in the
                // centre takes the freed space.
                _colInspetor.Width = new GridLength(0);
                _inspetor.Visibility = Visibility.Collapsed;
                return;
            }
            _colInspetor.Width = new GridLength(236);
            _inspetor.Visibility = Visibility.Visible;

            TextBlock todo;
            // _TituloCard also returns a secondary TextBlock through its out parameter; it is
            // collapsed here so only the title shows.
            _inspetorConteudo.Children.Add(_TituloCard("Vista na prancha", out todo));
            todo.Visibility = Visibility.Collapsed;

            _inspetorConteudo.Children.Add(new TextBlock
            {
                Text = it.Name, FontSize = 12.5,
                FontWeight = FontWeights.SemiBold, FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoTituloBrush, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 4)
            });
            _inspetorConteudo.Children.Add(_LinhaInfo("Tipo", it.TypeLabel));
            _inspetorConteudo.Children.Add(_LinhaInfo("Escala", it.Scale));
            // The paper size of a view can be unknown until it is placed, so a fixed text replaces
            // the size.
            _inspetorConteudo.Children.Add(_LinhaInfo("Na folha", it.Papel.Conhecido
                ? it.Papel.ToString() : "tamanho desconhecido"));

            // CabeNaZona also returns the zone's size in mm through zw/zh; those numbers feed both
            // the "Zona" row and the oversize message below.
            bool cabe = MiniaturaDeLayout.CabeNaZona(it.Papel, zona, _geoMontar,
                out double zw, out double zh);
            _inspetorConteudo.Children.Add(_LinhaInfo("Zona", zona.Name + "  "
                + zw.ToString("0") + "x" + zh.ToString("0") + " mm"));

            if (_modoPlano)
                _AdicionarRegraNoInspetor(it);

            // X e Y: onde a vista está na folha, a partir do retângulo da vista.
            Rect itRect = _RectDaVistaColocada(g, zona, it, out bool cheio, out _);
            // A free position means the view was dragged away from its zone's default spot, which
            // changes both the status rule and whether "Centralizar na zona" appears.
            bool livre = _TemPosicaoLivre(g, it);
            Grid gridXY = _LinhaInfo("X", "");
            Grid gridXYy = _LinhaInfo("Y", "");
            // Children[1] is the value TextBlock because _LinhaInfo adds the label first and the
            // value second. They are kept in fields so _AtualizarInspetorXY can rewrite X and Y
            // later without rebuilding the inspector.
            _lblInspX = (gridXY.Children[1] as TextBlock);
            _lblInspY = (gridXYy.Children[1] as TextBlock);
            _inspetorConteudo.Children.Add(gridXY);
            _inspetorConteudo.Children.Add(gridXYy);
            // Without a valid sheet geometry the X and Y rows stay empty.
            if (_geoMontar.Valida) _AtualizarInspetorXY(itRect);

            string msg; Brush fundo, fgb;
            // The status is chosen in a fixed order: an unknown size wins; a dragged view is
            // judged against the sheet (cheio); otherwise it is judged against the zone. For
            // example, a 300x200 mm view in a 250x180 mm zone gives "Maior que a zona: 300x200 mm
            // em 250x180 mm".
            if (!it.Papel.Conhecido)
            {
                msg = "Tamanho so se conhece depois de colocar";
                fundo = ArtemisTheme.FundoSecaoSutilBrush; fgb = ArtemisTheme.TextoDicaBrush;
            }
            else if (livre)
            {
                if (cheio)
                {
                    msg = "Posicao livre, dentro da folha";
                    fundo = ArtemisTheme.StatusOkFundoBrush; fgb = ArtemisTheme.StatusOkTextoBrush;
                }
                else
                {
                    msg = "Sai da folha: " + it.Papel.LarguraMm.ToString("0") + "x"
                        + it.Papel.AlturaMm.ToString("0") + " mm nao cabe onde esta";
                    fundo = ArtemisTheme.StatusErroFundoBrush; fgb = ArtemisTheme.StatusErroTextoBrush;
                }
            }
            else if (cabe)
            {
                msg = "Cabe na zona";
                fundo = ArtemisTheme.StatusOkFundoBrush; fgb = ArtemisTheme.StatusOkTextoBrush;
            }
            else
            {
                msg = "Maior que a zona: " + it.Papel.LarguraMm.ToString("0") + "x"
                    + it.Papel.AlturaMm.ToString("0") + " mm em " + zw.ToString("0")
                    + "x" + zh.ToString("0") + " mm — vai invadir as vizinhas";
                fundo = ArtemisTheme.StatusErroFundoBrush; fgb = ArtemisTheme.StatusErroTextoBrush;
            }
            _inspetorConteudo.Children.Add(new Border
            {
                Background = fundo, CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 12, 0, 12),
                Child = new TextBlock { Text = msg, FontSize = 11, FontFamily = M_FONTE,
                    FontWeight = FontWeights.SemiBold, Foreground = fgb, TextWrapping = TextWrapping.Wrap }
            });

            // Por que a vista saiu sem imagem.
            if (_RenderPrevias && string.IsNullOrEmpty(it.PreviaCaminho) && !string.IsNullOrEmpty(it.PreviaMotivo))
                _inspetorConteudo.Children.Add(_LinhaInfo("Imagem", it.PreviaMotivo));

            // A vista sai da zona e da prancha.
            var tirar = _BotaoPill("Tirar da prancha", false, ICONE_X, 11.5);
            tirar.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Only the id string is captured, so the click removes whatever is assigned to that
            // zone when it fires.
            string zid = zona.Id;
            tirar.Click += (s, e) => _RemoverDaPrancha(zid);
            _inspetorConteudo.Children.Add(tirar);

            // Centralizar de novo — só quando a vista já foi arrastada de lá.
            if (livre)
            {
                // The item id is taken now, but the group is read again on click, so the action
                // applies to the group that is current at that moment.
                long idSel = _IdDe(it);
                var centraliza = _BotaoGhost("Centralizar na zona", ICONE_CHECK, () =>
                {
                    _EsquecerPosicao(_GrupoMontarAtual(), idSel);
                    _DepoisDeMudarPrancha();
                }, false);
                centraliza.HorizontalAlignment = HorizontalAlignment.Left;
                centraliza.Margin = new Thickness(0, 8, 0, 0);
                _inspetorConteudo.Children.Add(centraliza);
            }

            _inspetorConteudo.Children.Add(new TextBlock
            {
                Text = "Arraste a vista para onde quiser; as setas ajustam 1 mm (Shift: 10 mm); "
                     + "Alt desliga o encaixe; arraste para fora da folha para tirar.",
                FontSize = 10, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoDicaBrush,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0)
            });
        }

        /// <summary>
        /// Builds a two-column row: a fixed 64 px label column and a star-width value column that
        /// wraps. A null value is shown as empty text. Callers rely on the label being child 0 and
        /// the value being child 1.
        /// </summary>
        private Grid _LinhaInfo(string rotulo, string valor)
        {
            var g = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var l = new TextBlock
            {
                Text = rotulo, FontSize = 10.5, FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoDicaBrush
            };
            var v = new TextBlock
            {
                Text = valor ?? "", FontSize = 11, FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoCorpoBrush, TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(l, 0); Grid.SetColumn(v, 1);
            g.Children.Add(l); g.Children.Add(v);
            return g;
        }
        #endregion

        /// <summary>
        /// zonaOrigem is null when the item comes from the list as a new placement, and holds a
        /// zone id when the item is moved from one zone to another.
        /// </summary>
        private void _ColocarNaZona(PlaceableItem it, LayoutRegion zona, string zonaOrigem)
        {
            // When editing is blocked, the call returns before anything is changed.
            if (_EdicaoBloqueada()) return;
            if (_modoPlano)
            {
                // Nova colocação: os avisos de cópia do grupo da linha selecionada saem.
                var linhaMov = _LinhaSel();
                // Copy warnings are cleared only for a model row's group, since only those rows
                // are looked up in _plano.
                var grupoMov = linhaMov != null && _EhLinhaModelo(linhaMov)
                    ? _plano.Grupo(linhaMov.GrupoChave) : null;
                if (grupoMov != null) grupoMov.AvisosCopia.Clear();
            }
            var g = _GrupoMontarAtual();
            long id = _IdDe(it);

            // Vista que já está numa zona e vem de OUTRA = trocou de lugar. Se na zona
            // de destino já tinha alguém, ela desce pro lugar de saída do item: troca,
            // sem destino órfão.
            bool destinoOcupado = g.RegionAssignments.TryGetValue(zona.Id, out long ocupante)
                && ocupante != id;
            // Only a first placement asks for a preview; moving between zones reuses the image
            // already requested.
            bool colocouNova = zonaOrigem == null;
            if (zonaOrigem != null && zonaOrigem != zona.Id)
            {
                if (destinoOcupado) { g.RegionAssignments[zonaOrigem] = ocupante;
                    _EsquecerPosicao(g, ocupante); _EsquecerPosicao(g, id); } // arranjo trocou.
                else g.RegionAssignments.Remove(zonaOrigem);
            }
            else if (destinoOcupado) _TirarDoGrupo(g, ocupante, zona.Id);

            // This is written after the swap handling, so the destination always ends up holding
            // the new item whatever it held before.
            g.RegionAssignments[zona.Id] = id;
            // Items gets the item only once, matched by _IdDe, so dropping the same view again
            // does not duplicate it.
            if (!g.Items.Any(x => _IdDe(x) == id)) g.Items.Add(it);
            _zonaSelecionada = zona.Id;
            _DepoisDeMudarPrancha();
            // Previa de imagem — assim que a vista cai na prancha pela primeira vez.
            if (colocouNova) _PedirPrevias(new[] { it });
        }

        /// <summary>
        /// Frees a zone. If the zone has no assignment this does nothing, and the selection stays
        /// as it was.
        /// </summary>
        private void _RemoverDaPrancha(string regionId)
        {
            if (_EdicaoBloqueada()) return;
            var g = _GrupoMontarAtual();
            // The assignment is removed first; then _TirarDoGrupo, with no excepted zone, drops
            // the item from Items only if no other zone still holds it.
            if (!g.RegionAssignments.TryGetValue(regionId, out long itemId)) return;
            g.RegionAssignments.Remove(regionId);
            _TirarDoGrupo(g, itemId, null);
            // Clearing the selection when it pointed at the freed zone makes the inspector
            // collapse on the refresh that follows.
            if (_zonaSelecionada == regionId) _zonaSelecionada = null;
            _DepoisDeMudarPrancha();
        }

        /// <summary>Se o item não está mais em nenhuma zona do grupo, sai da Items.
        /// Exceto → a troca de zona dentro do mesmo grupo (o item ficou em outra).</summary>
        private void _TirarDoGrupo(SheetGroup g, long itemId, string exceto)
        {
            // Example: the item is held by z1 and z2 and exceto is z2. The z1 entry still counts,
            // so the item stays. If only z2 held it, the item and its saved position are both
            // removed.
            bool ficou = g.RegionAssignments.Any(kv => kv.Value == itemId && kv.Key != exceto);
            if (!ficou)
            {
                g.Items.RemoveAll(x => _IdDe(x) == itemId);
                _EsquecerPosicao(g, itemId);
            }
        }
        /// <summary>
        /// Every refresh reads the group state that was just changed, so this must run after the
        /// edits to RegionAssignments and Items, never before.
        /// </summary>
        private void _DepoisDeMudarPrancha()
        {
            _RefreshListaVistasMontar();
            _RenderPranchaMontar();
            _RefreshInspetor();
            _AtualizarCTA();
        }
        /// <summary>
        /// Updates the generate button and the footer summary. In plan mode it hands off to
        /// _AtualizarCTAPlano.
        /// </summary>
        private void _AtualizarCTA()
        {
            if (_modoPlano) { _AtualizarCTAPlano(); return; }
            int comItens = _groups.Count(g => g.Items.Count > 0);
            if (_btnGerarFooter != null)
            {
                // Counts groups with items. With 3 it reads "Criar 3 pranchas"; with 0 the button
                // reads "Criar prancha" and is disabled.
                _btnGerarFooter.Content = comItens <= 1 ? "Criar prancha" : "Criar " + comItens + " pranchas";
                _btnGerarFooter.IsEnabled = comItens > 0;
            }
            if (_lblResumoRodape == null) return;

            if (_groups.Count == 0) { _lblResumoRodape.Text = ""; return; }
            var g = _GrupoMontarAtual();
            var t = _TemplateDoGrupo(g);
            if (t == null) { _lblResumoRodape.Text = ""; return; }
            var attrs = _AtribuicoesResolvidas(g, t);
            // Regions of type "divisor" are not zones for items, so they are left out of the "x de
            // y zonas" total.
            int zonas = t.Regions.Count(r => r.RegionType != "divisor");

            int grandes = 0, foraDaFolha = 0, sobrepostas = 0;
            // Fit and overlap counts need sheet geometry; without it the three counts stay 0 and
            // only the zone and group totals are shown.
            if (_geoMontar.Valida)
            {
                // Quem não cabe (na zona ou na folha) e quem se sobrepõe.
                var rects = new List<Rect>();
                foreach (var kv in attrs)
                {
                    var zz = t.Regions.FirstOrDefault(x => x.Id == kv.Key);
                    if (zz == null) continue;
                    // Only rectangles flagged by contaSobreposicao join the overlap check. A
                    // rectangle that is not fully on the sheet counts as leaving the sheet when
                    // the view was dragged, and as larger than its zone otherwise.
                    var r = _RectDaVistaColocada(g, zz, kv.Value, out bool cheioItem, out bool contaSobreposicao);
                    if (contaSobreposicao) rects.Add(r);
                    if (!cheioItem) { if (_TemPosicaoLivre(g, kv.Value)) foraDaFolha++; else grandes++; }
                }
                // The rectangles collected above are counted in pairs, matching the "par de vistas
                // se sobrepoe" text.
                sobrepostas = MiniaturaDeLayout.ContarSobreposicoes(rects, 0.5);
            }

            var partes = new List<string>
            {
                g.Name + ": " + attrs.Count + " de " + zonas + (zonas == 1 ? " zona" : " zonas")
            };
            if (grandes > 0) partes.Add(grandes + (grandes == 1
                ? " vista maior que a zona" : " vistas maiores que a zona"));
            if (foraDaFolha > 0) partes.Add(foraDaFolha + (foraDaFolha == 1
                ? " vista sai da folha" : " vistas saem da folha"));
            if (sobrepostas > 0) partes.Add(sobrepostas + (sobrepostas == 1
                ? " par de vistas se sobrepoe" : " pares de vistas se sobrepoem"));
            if (_groups.Count > 1)
            {
                // Groups without items are reported as sheets that will not be created, for
                // example "2 de 3 pranchas com vistas (1 vazia nao sera criada)".
                int vazias = _groups.Count - comItens;
                partes.Add(comItens + " de " + _groups.Count + " pranchas com vistas"
                    + (vazias > 0 ? " (" + vazias + (vazias == 1
                        ? " vazia nao sera criada)" : " vazias nao serao criadas)") : ""));
            }
            _lblResumoRodape.Text = string.Join("  ·  ", partes);
        }

        #endregion

        #region PRÉVIAS DE IMAGEM — o que a vista vai mostrar antes de ir pra folha

        // Ligadas por padrão.
        private bool _RenderPrevias
        {
            // The preference is read once and kept in a nullable field. It defaults to true, and a
            // failed read is also treated as true.
            get
            {
                if (_renderPrevias == null)
                {
                    try { _renderPrevias = Artemis.FrontEnd.Shared.PreferenciasUI.Ler(UI_MONTAR_RENDER, true); }
                    catch { _renderPrevias = true; }
                }
                return _renderPrevias.Value;
            }
        }

        /// <summary>Renderiza, no Revit, as vistas que ainda não têm imagem e, ao fim,
        /// redesenha a prancha. Tabelas e listas de materiais não têm prévia.</summary>
        private void _PedirPrevias(IEnumerable<PlaceableItem> itens)
        {
            // Renders only the views that have neither an image path nor a reason yet; on
            // completion it redraws the sheet and the inspector.
            if (itens == null || !_RenderPrevias) return;
            // Nulls are dropped, and Distinct uses the item type's equality, so the same item
            // passed twice is rendered once.
            var lista = itens.Where(it => it != null).Distinct().ToList();
            foreach (var t in lista)
            {
                // Tables and material lists get a fixed reason, which keeps them out of the render
                // queue and makes the inspector explain the missing image.
                if ((t.Type == PlaceableType.Tabela || t.Type == PlaceableType.ListaMateriais)
                    && t.PreviaMotivo == null && t.PreviaCaminho == null)
                    t.PreviaMotivo = "tabela nao tem previa de imagem";
            }
            // A failed render stores a reason, so that item is not queued again by later calls.
            var fila = lista.Where(it => it.PreviaCaminho == null && it.PreviaMotivo == null).ToList();
            // Without Revit the method stops here, but the table reasons set above remain.
            if (fila.Count == 0 || !_TemRevit) return;
            // While a render is running, a new call returns at once; its items stay without an
            // image until a later call after the flag clears.
            if (_pedindoPrevias) return;        // renderiza numa tacada so
            _pedindoPrevias = true;

            // The close-time cleanup is hooked before the first preview file is produced.
            _GarantirLimpezaDePrevias();

            if (_lblFolhaMontar != null)
                _lblFolhaMontar.Text = "renderizando " + fila.Count + (fila.Count == 1
                    ? " vista..." : " vistas...");
            // The cursor change is wrapped because it can fail, and a failure must not stop the
            // render.
            try { System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait; } catch { }

            _NoContextoRevit(() =>
            {
                foreach (var it in fila)
                {
                    string motivo;
                    // 700 px de PNG.
                    it.PreviaCaminho = PreviaDeVista.Obter(_doc, it.Id, out motivo, 700);
                    // A null path means no image; the reason from Obter is kept, and "sem previa"
                    // is used when none is given.
                    it.PreviaMotivo = it.PreviaCaminho == null ? (motivo ?? "sem previa") : null;
                }
            }, () =>
            {
                // The UI callback clears the reentrancy flag and the wait cursor before redrawing,
                // so previews can be requested again.
                _pedindoPrevias = false;
                try { System.Windows.Input.Mouse.OverrideCursor = null; } catch { }
                _RenderPranchaMontar();          // a mini da página + a prancha, com imagem
                _RefreshInspetor();
            });
        }

        /// <summary>Saiu da página enquanto as prévias ainda estavam renderizando:
        /// solta o pedido e o cursor de espera.</summary>
        private void _CancelarPedidoDePrevias()
        {
            // Only the flag and the cursor are reset; work already queued in Revit still runs and
            // still calls its UI callback.
            _pedindoPrevias = false;
            try { System.Windows.Input.Mouse.OverrideCursor = null; } catch { }
        }

        // === _NoContextoRevit — roda o trabalho no contexto do Revit e depois chama
        // depoisNaUI pela _Dispatcher da UI.
        private void _NoContextoRevit(Action trabalho, Action depoisNaUI, string rotulo = "outro", bool livre = false)
        {
            // Fluidez: cronometra a parte do Revit e a da UI em buckets proprios.
            Action trabalhoOriginal = trabalho;
            // Both actions are wrapped to time themselves with Stopwatch under "revit:"+rotulo and
            // "ui:"+rotulo. The timing sits in finally, so runs that throw are timed too.
            Action depoisNaUIOriginal = depoisNaUI;
            trabalho = () =>
            {
                long t0 = Stopwatch.GetTimestamp();
                try { trabalhoOriginal?.Invoke(); } finally { _FluidezMarcar("revit:" + rotulo, t0); }
            };
            depoisNaUI = () =>
            {
                long t0 = Stopwatch.GetTimestamp();
                try { depoisNaUIOriginal?.Invoke(); } finally { _FluidezMarcar("ui:" + rotulo, t0); }
            };

            // The bridge takes precedence over the external event and receives the already timed
            // actions.
            if (_ponte != null)
            {
                _NoRevitPelaPonte(trabalho, depoisNaUI, rotulo, livre);
                return;
            }

            // Embutido, ou sem evento externo/handler: roda direto.
            if (_embedded || _externalEvent == null || _handler == null)
            {
                // Inline path: the work runs, then the callback runs, each with its exceptions
                // swallowed, so a failing work step still lets the UI refresh.
                try { trabalho?.Invoke(); } catch { /* ação já avisou o motivo na UI */ }
                try { depoisNaUI?.Invoke(); } catch { /* render/atualização de UI não pode matar o fluxo */ }
                return;
            }

            // The queued job posts the UI callback from finally through Dispatcher.BeginInvoke, so
            // the callback still reaches the UI thread when the work throws.
            _handler.Enfileirar(uiApp =>
            {
                try
                {
                    trabalho?.Invoke();
                }
                catch { }
                finally
                {
                    try
                    {
                        _Dispatcher.BeginInvoke((Action)(() =>
                        {
                            try { depoisNaUI?.Invoke(); } catch { }
                        }));
                    }
                    catch { /* _Dispatcher.BeginInvoke pode falhar se dispatcher desligado */ }
                }
            }, false);

            ExternalEventRequest pedido;
            // A throwing Raise is treated as Denied.
            try { pedido = _externalEvent.Raise(); }
            catch { pedido = ExternalEventRequest.Denied; }
            // If Revit did not accept the request, the job just queued is removed and the callback
            // runs now, so state reset in it (such as _pedindoPrevias) is not left stuck.
            if (pedido != ExternalEventRequest.Accepted && pedido != ExternalEventRequest.Pending)
            {
                _handler.RemoverUltimo();
                try { depoisNaUI?.Invoke(); } catch { /* render/atualização de UI não pode matar o fluxo */ }
            }
        }

        /// <summary>Bitmap da previa, com cache por caminho.</summary>
        private System.Windows.Media.Imaging.BitmapImage _BitmapDe(string caminho)
        {
            // Returns null for an empty path, a missing file or any load error. Those cases are
            // not cached, so a file that appears later is picked up.
            if (string.IsNullOrEmpty(caminho)) return null;
            if (_bitmapsPrevia == null)
                _bitmapsPrevia = new System.Collections.Generic.Dictionary<string,
                    System.Windows.Media.Imaging.BitmapImage>();
            System.Windows.Media.Imaging.BitmapImage cached;
            if (_bitmapsPrevia.TryGetValue(caminho, out cached)) return cached;
            try
            {
                if (!System.IO.File.Exists(caminho)) return null;
                // OnLoad lê o PNG inteiro e solta o arquivo; IgnoreImageCache evita a
                // cópia antiga do mesmo caminho.
                cached = new System.Windows.Media.Imaging.BitmapImage();
                cached.BeginInit();
                cached.UriSource = new Uri(caminho);
                cached.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                cached.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                cached.EndInit();
                // Freezing makes the bitmap immutable and usable from any thread; a cached
                // instance is returned unchanged on every later call.
                cached.Freeze();
                _bitmapsPrevia[caminho] = cached;
                return cached;
            }
            catch { return null; }
        }

        /// <summary>Assina o Closed da janela, uma so vez (nos dois hosts), pra apagar a
        /// pasta de previas ao sair da tela — _limpezaPreviasLigada.</summary>
        private void _GarantirLimpezaDePrevias()
        {
            // The flag guarantees a single Closed handler, whichever host shows the page.
            if (_limpezaPreviasLigada) return;
            try
            {
                // Embedded mode finds the hosting window from the content element; otherwise the
                // own window is used.
                System.Windows.Window win = _embedded
                    ? (_embeddedContent != null ? System.Windows.Window.GetWindow(_embeddedContent) : null)
                    : _window;
                // With no window yet the flag stays false, so a later call can try to hook the
                // handler again.
                if (win == null) return;
                win.Closed += delegate
                {
                    try { _bitmapsPrevia?.Clear(); } catch { }
                    // Without the bridge the shared preview folder is cleared; with it, only this
                    // session's previews are removed.
                    try { if (_ponte == null) PreviaDeVista.Limpar(); else _LimparPreviasDaSessao(); } catch { }
                };
                _limpezaPreviasLigada = true;
            }
            catch { }
        }
        #endregion MONTAR

        #region PÁGINA — PLANO DA FOLHA

        /// <summary>Monta os dados desta seção e constrói a página única das pranchas.</summary>
        private Grid _BuildPaginaPlano()
        {
            // Each build starts a new plan for the document and resets filters and open-section
            // state; document levels are kept from the first collection.
            _modoPlano = true;
            _plano = new PlanoPranchas { Id = _PlanoIdDoDocumento() };
            _secaoVistaAberta = new Dictionary<string, bool>();
            _relatorio = null; _filtroRelatorio = ""; _filtroDiscVistas = "*";
            // Níveis do documento, coletados uma vez.
            if (_niveisDoc == null)
            {
                try { _niveisDoc = _viewCollector != null ? _viewCollector.ColetarNiveis() : new List<NivelDoPlano>(); }
                catch { _niveisDoc = new List<NivelDoPlano>(); }
            }
            _RelerPranchasDoDocumento();
            // The browser organization is read only when it is not known yet and there is no
            // _abertura; a read failure leaves it null.
            if (_orgPranchas == null && _abertura == null)
                try { _orgPranchas = _doc != null ? GrupoDoNavegador.Ler(_doc) : null; }
                catch { _orgPranchas = null; }
            // The draft or marks are loaded after the document's sheets are re-read, and before
            // levels are attached to the plan.
            _CarregarRascunhoOuMarcas();
            _plano.Niveis = _niveisDoc ?? new List<NivelDoPlano>();
            // View elements and preview bitmaps start with fresh dictionaries on each build, so
            // nothing from the previous page is reused.
            _vistasPx = new Dictionary<long, FrameworkElement>();
            _bitmapsPrevia = new Dictionary<string, System.Windows.Media.Imaging.BitmapImage>();
            // The inspector column starts at zero width and opens only when a zone with an item is
            // selected.
            _colInspetor = new ColumnDefinition { Width = new GridLength(0) };

            // Três colunas: à esquerda o plano, no centro a folha, à direita as vistas.
            var page = new Grid { Margin = new Thickness(16, 12, 16, 12) };
            page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
            page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });

            var colunaPlano = _MontarColunaPlano();
            Grid.SetColumn(colunaPlano, 0);
            page.Children.Add(colunaPlano);
            var centro = _MontarColunaCentroPlano();
            Grid.SetColumn(centro, 1);
            page.Children.Add(centro);
            var colunaVistas = _MontarColunaVistasPlano();
            Grid.SetColumn(colunaVistas, 2);
            page.Children.Add(colunaVistas);

            // Camada de cima — por último, fica na frente de tudo.
            _overlayMontar = new Canvas { Background = null, IsHitTestVisible = false };
            Grid.SetColumnSpan(_overlayMontar, 3);
            page.Children.Add(_overlayMontar);

            _pageMontar = page;
            _ArrumarRodapePlano();
            _LigarSalvarAoFechar();
            return page;
        }

        /// <summary>Põe o "Cancelar" logo antes do "Criar prancha", no mesmo painel do rodapé.</summary>
        private void _ArrumarRodapePlano()
        {
            try
            {
                // The move happens only when Cancel is found and shares a panel with the generate
                // button. Cancel is removed and reinserted at the button's index, which puts it
                // just before the button; Math.Max keeps that index non-negative.
                var cancelar = (_window as System.Windows.FrameworkElement)?.FindName("btnCancelar")
                    as System.Windows.Controls.Button;
                if (cancelar == null || _btnGerarFooter == null) return;
                var painel = cancelar.Parent as System.Windows.Controls.Panel;
                if (painel == null || painel != _btnGerarFooter.Parent) return;
                painel.Children.Remove(cancelar);
                int idx = painel.Children.IndexOf(_btnGerarFooter);
                painel.Children.Insert(Math.Max(0, idx), cancelar);
                cancelar.Content = "Cancelar";
                cancelar.Margin = new Thickness(0, 0, 10, 0);
                _btnGerarFooter.Margin = new Thickness(0);
            }
            catch { }
        }
        #endregion PÁGINA — PLANO DA FOLHA
    }
}
