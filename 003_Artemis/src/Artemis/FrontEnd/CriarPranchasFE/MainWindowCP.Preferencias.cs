/*
 * Builds the preferences page of the sheet-creation window and lets one view type's title template
 * be written to many views at once. _RefreshPreferencias empties _corpoPreferencias and rebuilds
 * every control from PadroesDePrancha. It reads either the global dictionary or the project
 * values, depending on _escopoPrefs. The scope chips and the reset button change that state and
 * call it again. References to the built controls are kept in fields such as _prefCarimbo,
 * _prefDetModo, _prefNumModelo and _prefLinhas. "Aplicar a todas" asks for confirmation in
 * _PedirAplicarModeloATodas and then records pending title edits in _AplicarModeloATodas, moving
 * the shared dialog layer onto this page first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ElementId = Autodesk.Revit.DB.ElementId;
using CriarPranchasEngine;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        void _RefreshPreferencias()
        {
            // Until the body panel exists there is nothing to fill, so the call is a no-op.
            if (_corpoPreferencias == null) return;
            // Chips and the reset button call this method again, so the old controls must go first
            // or every refresh would stack a second copy of the page.
            _corpoPreferencias.Children.Clear();
            // An unset scope is treated as global, so the first draw edits the defaults for all
            // projects.
            if (_escopoPrefs == null) _escopoPrefs = "global";
            PadroesDePrancha pd = _Padroes();
            // Only the exact string "projeto" selects project scope; any other value falls to the
            // global branch.
            bool porProjeto = _escopoPrefs == "projeto";
            // Valor mostrado: o do escopo editado, com fallback de fábrica se lá não houver.
            Func<string, string, string> Valor = (k, fab) => porProjeto
                ? pd.Valor(k, fab)
                : (pd.Global.ContainsKey(k) ? pd.Global[k] : fab);

            StackPanel linhaEscopo = new StackPanel { Orientation = Orientation.Horizontal };
            linhaEscopo.Margin = new Thickness(0, 0, 0, 4);
            Border chG = _Chip("Todos os projetos", !porProjeto,
                () => { _escopoPrefs = "global"; _RefreshPreferencias(); });
            chG.Margin = new Thickness(0, 0, 6, 0);
            chG.Tag = "escopo-global";
            linhaEscopo.Children.Add(chG);
            Border chP = _Chip("Só este projeto", porProjeto,
                () => { _escopoPrefs = "projeto"; _RefreshPreferencias(); });
            chP.Margin = new Thickness(0, 0, 8, 0);
            chP.Tag = "escopo-projeto";
            linhaEscopo.Children.Add(chP);
            // The reset button appears only while editing project scope and when the project
            // already holds its own entries.
            if (porProjeto && _plano?.PadroesDoProjeto?.Count > 0)
            {
                Button voltar = _BotaoPill("Voltar ao padrão de todos os projetos", false, null, 11.5);
                voltar.Padding = new Thickness(12, 4, 12, 4);
                voltar.Click += (s, e) =>
                {
                    // Clearing the project dictionary makes every value fall back to the global
                    // one; the draft is saved at once, and the redraw then shows the fallback
                    // values.
                    _plano.PadroesDoProjeto.Clear();
                    _SalvarRascunhoAgora();
                    _RefreshPreferencias();
                };
                linhaEscopo.Children.Add(voltar);
            }
            _corpoPreferencias.Children.Add(linhaEscopo);
            _corpoPreferencias.Children.Add(new TextBlock
            {
                Text = porProjeto
                    ? "O que for salvo aqui vale só neste projeto e passa na frente do padrão de todos."
                    : "Vale para todos os projetos, salvo onde o projeto tiver o seu.",
                FontSize = 11, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoDicaBrush
            });

            _corpoPreferencias.Children.Add(_SubtituloPref("Família de carimbo"));
            // The first item, tagged with an empty string, stands for the stamp used most on the
            // sheets.
            _prefCarimbo = _ComboPref("pref-carimbo", BALAO_PRANCHA_W);
            _prefCarimbo.HorizontalAlignment = HorizontalAlignment.Left;
            _prefCarimbo.Items.Add(new ComboBoxItem { Content = "O mais usado nas pranchas", Tag = "" });
            foreach (var ft in _carimbosMontar ?? new List<(ElementId, string, string)>())
            {
                string r = _RotuloCarimbo(ft.Item2, ft.Item3);
                _prefCarimbo.Items.Add(new ComboBoxItem { Content = r, Tag = r });
            }
            // In project scope the stamp comes from the plan's chosen stamp rather than the
            // defaults dictionary; in global scope it is the "carimbo" key, empty by default.
            string carimboAtual = porProjeto ? (_plano?.CarimboEscolhido ?? "") : Valor("carimbo", "");
            // A saved stamp missing from this project's list gets an extra labelled item so it
            // stays selected instead of being silently replaced; an empty value adds nothing.
            if (!_Selecionar(_prefCarimbo, carimboAtual) && !string.IsNullOrEmpty(carimboAtual))
            {
                _prefCarimbo.Items.Add(new ComboBoxItem { Content = carimboAtual + " (não está neste projeto)", Tag = carimboAtual });
                _Selecionar(_prefCarimbo, carimboAtual);
            }
            _corpoPreferencias.Children.Add(_prefCarimbo);

            // Título por tipo de vista: modelo COM o tipo de título.
            _corpoPreferencias.Children.Add(_SubtituloPref("Título por tipo de vista"));
            // Null sources become empty lists, so a missing portrait or item list just yields a
            // table with only its header.
            List<TipoDeViewport> titulosTv = _retrato?.TiposViewport ?? new List<TipoDeViewport>();
            List<PlaceableItem> itensTv = _allItems ?? new List<PlaceableItem>();
            List<string> linhasTv = FiltroDeVistas.TiposPresentes(itensTv, "Vistas").ToList();
            // Legends get one extra row, named after the type of the first legend item found.
            if (itensTv.Any(i => i.Type == PlaceableType.Legenda))
                linhasTv.Add(FiltroDeVistas.Tipo(itensTv.First(i => i.Type == PlaceableType.Legenda)));

            Grid cabTv = _LinhaGradePref();
            cabTv.Children.Add(_RotuloPopup("Tipo de vista"));
            TextBlock cabT = _RotuloPopup("Tipo de título");
            Grid.SetColumn(cabT, 1);
            cabTv.Children.Add(cabT);
            TextBlock cabM = _RotuloPopup("Texto do título: {nome} {nivel} {ambiente} {sistema} {escala}");
            Grid.SetColumn(cabM, 2);
            cabTv.Children.Add(cabM);
            _corpoPreferencias.Children.Add(cabTv);

            _prefLinhas = new List<LinhaPrefTipo>();
            foreach (string tv in linhasTv)
            {
                Grid linha = _LinhaGradePref();
                linha.Children.Add(new TextBlock
                {
                    Text = tv, FontSize = 11.5, FontFamily = M_FONTE,
                    Foreground = ArtemisTheme.TextoTituloBrush, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 5, 4, 0), TextTrimming = TextTrimming.CharacterEllipsis
                });
                // The tag "pref-vp:" plus the view type marks the combo of each row; a row for
                // "Planta" is tagged "pref-vp:Planta".
                ComboBox cbTituloTipo = _ComboPref("pref-vp:" + tv, 0);
                cbTituloTipo.VerticalAlignment = VerticalAlignment.Top;
                cbTituloTipo.Items.Add(new ComboBoxItem { Content = "O tipo que o Revit usar", Tag = "" });
                cbTituloTipo.Items.Add(new ComboBoxItem { Content = "Sem título", Tag = VALOR_SEM_TITULO });
                // Viewport types whose title position is hidden are not offered, since "Sem
                // título" already covers that choice; the tooltip shows the title family.
                foreach (TipoDeViewport x in titulosTv.Where(x => x.MostrarTitulo != PosicaoDoTituloDaVista.Oculto))
                    cbTituloTipo.Items.Add(new ComboBoxItem { Content = x.Nome, Tag = x.Nome, ToolTip = x.FamiliaTituloNome });
                string tipoAtual = Valor(PadroesDePrancha.ChaveDoTipoDeVista(tv), "");
                // As with the stamp, a saved title type absent from this project is kept as an
                // extra labelled item and selected.
                if (!_Selecionar(cbTituloTipo, tipoAtual) && !string.IsNullOrEmpty(tipoAtual))
                {
                    cbTituloTipo.Items.Add(new ComboBoxItem { Content = tipoAtual + " (não existe neste projeto)", Tag = tipoAtual });
                    _Selecionar(cbTituloTipo, tipoAtual);
                }
                cbTituloTipo.Margin = new Thickness(0, 0, 8, 0);
                Grid.SetColumn(cbTituloTipo, 1);
                linha.Children.Add(cbTituloTipo);

                StackPanel wrap = new StackPanel();
                Grid filaM = new Grid();
                filaM.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                filaM.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                TextBox txtModelo = _CaixaDialogo(Valor(PadroesDePrancha.ChaveDoModeloDeTitulo(tv), ""), 28, false);
                txtModelo.FontSize = 11.5;
                txtModelo.Tag = "pref-tt:" + tv;
                filaM.Children.Add(txtModelo);
                // The handlers below capture tvLocal and the text box; they read txtModelo.Text
                // when clicked, so the template applied is whatever is typed at that moment, not
                // the saved one.
                string tvLocal = tv;
                Button aplicarTodas = _BotaoPill("Aplicar a todas", false, null, 11.5);
                aplicarTodas.Padding = new Thickness(10, 3, 10, 3);
                aplicarTodas.Margin = new Thickness(6, 0, 0, 0);
                aplicarTodas.Tag = "pref-aplicar:" + tv;
                aplicarTodas.Click += (s, e) => _PedirAplicarModeloATodas(tvLocal, txtModelo.Text);
                Grid.SetColumn(aplicarTodas, 1);
                filaM.Children.Add(aplicarTodas);
                wrap.Children.Add(filaM);
                TextBlock previa = new TextBlock
                {
                    FontSize = 10.5, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoDicaBrush,
                    TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(2, 2, 0, 0),
                    Tag = "pref-previa:" + tv
                };
                wrap.Children.Add(previa);
                // The preview is recomputed on every keystroke and once right away, so it is
                // filled before the user types anything.
                Action atualizarPrevia = () => previa.Text = _PreviaDoModelo(tvLocal, txtModelo.Text);
                txtModelo.TextChanged += (s, e) => atualizarPrevia();
                atualizarPrevia();
                Grid.SetColumn(wrap, 2);
                linha.Children.Add(wrap);
                _corpoPreferencias.Children.Add(linha);
                // _prefLinhas is recreated on each refresh and gets one entry per view-type row,
                // in the same order as the rows on screen.
                _prefLinhas.Add(new LinhaPrefTipo { TipoDeVista = tv, Combo = cbTituloTipo, Modelo = txtModelo, Previa = previa });
            }

            _corpoPreferencias.Children.Add(_SubtituloPref("Regras de sigla e título"));
            Button regras = _BotaoPill("Abrir padrões", false, null, 11.5);
            regras.Padding = new Thickness(12, 4, 12, 4);
            regras.HorizontalAlignment = HorizontalAlignment.Left;
            regras.Tag = "pref-regras";
            regras.Click += (s, e) => _AbrirPadroes(false);
            _corpoPreferencias.Children.Add(regras);

            _corpoPreferencias.Children.Add(_SubtituloPref("Número de detalhe ao colocar vista"));
            StackPanel linhaDet = new StackPanel { Orientation = Orientation.Horizontal };
            _prefDetModo = _ComboPref("pref-det-modo", 280);
            _prefDetModo.Items.Add(new ComboBoxItem { Content = "Como o Revit numerar", Tag = "revit" });
            _prefDetModo.Items.Add(new ComboBoxItem { Content = "Sequencial, por ordem de colocação", Tag = "colocacao" });
            _prefDetModo.Items.Add(new ComboBoxItem { Content = "Sequencial, da esquerda para a direita", Tag = "esquerda" });
            _prefDetModo.Items.Add(new ComboBoxItem { Content = "Pelas regras de sigla", Tag = "regras" });
            // Detail numbering defaults to "revit" when neither scope holds a value.
            _Selecionar(_prefDetModo, Valor("det_modo", "revit"));
            linhaDet.Children.Add(_prefDetModo);
            linhaDet.Children.Add(new TextBlock
            {
                Text = "Início", FontSize = 11, FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoDicaBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 6, 0)
            });
            // The start number is kept as free text; the default is "1".
            _prefDetInicio = _CaixaDialogo(Valor("det_inicio", "1"), 28, false);
            _prefDetInicio.Width = 60;
            _prefDetInicio.FontSize = 11.5;
            _prefDetInicio.Tag = "pref-det-inicio";
            linhaDet.Children.Add(_prefDetInicio);
            _corpoPreferencias.Children.Add(linhaDet);
            _corpoPreferencias.Children.Add(new TextBlock
            {
                Text = "Só as vistas que entram na prancha. As que já estão não mudam.",
                FontSize = 10.5, FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0, 2, 0, 0)
            });

            _corpoPreferencias.Children.Add(_SubtituloPref("Numerar pranchas"));
            StackPanel linhaNum = new StackPanel { Orientation = Orientation.Horizontal };
            linhaNum.Children.Add(new TextBlock
            {
                Text = "Modelo", FontSize = 11, FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoDicaBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            });
            // The sheet-number template defaults to "{disc}-{n}".
            _prefNumModelo = _CaixaDialogo(Valor("num_modelo", "{disc}-{n}"), 28, false);
            _prefNumModelo.Width = 180;
            _prefNumModelo.FontSize = 11.5;
            _prefNumModelo.Tag = "pref-num-modelo";
            linhaNum.Children.Add(_prefNumModelo);
            linhaNum.Children.Add(new TextBlock
            {
                Text = "Início", FontSize = 11, FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoDicaBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 6, 0)
            });
            _prefNumInicio = _CaixaDialogo(Valor("num_inicio", "1"), 28, false);
            _prefNumInicio.Width = 60;
            _prefNumInicio.FontSize = 11.5;
            _prefNumInicio.Tag = "pref-num-inicio";
            linhaNum.Children.Add(_prefNumInicio);
            _corpoPreferencias.Children.Add(linhaNum);
        }

        // Tabela das preferências: tipo de vista | tipo de título | modelo,
        // com o cabeçalho na mesma grade para as colunas baterem.
        static Grid _LinhaGradePref()
        {
            Grid g = new Grid();
            g.Margin = new Thickness(0, 0, 0, 6);
            // The first two columns are fixed at 170 and 260 and the third takes the rest, so
            // header and rows built by separate calls share the same widths.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            return g;
        }

        // Uma vista daquele tipo para o modelo desenhar o exemplo.
        PlaceableItem _ExemploDoTipoDeVista(string tv)
        {
            // Parents of dependent views are skipped; when no view of the type qualifies the
            // result is null.
            return (_allItems ?? new List<PlaceableItem>()).FirstOrDefault(i =>
                FiltroDeVistas.Tipo(i) == tv && !i.EhMaeDeDependentes);
        }

        // Desenha o modelo como o grid mostraria.
        string _PreviaDoModelo(string tv, string modelo)
        {
            // An empty or whitespace template means titles are left untouched, and the preview
            // says so.
            if (string.IsNullOrWhiteSpace(modelo)) return "Sem modelo: o título fica como estiver.";
            PlaceableItem ex = _ExemploDoTipoDeVista(tv);
            // With no example view the raw template is shown, unexpanded.
            if (ex == null) return modelo;
            string grid = _ExpandirModeloDeTitulo(modelo, ex);
            return "Ex.: " + grid;
        }

        // Quem ganha o título novo.
        List<KeyValuePair<PlaceableItem, string>> _VistasQueOModeloMuda(string tv, string modelo)
        {
            // Collects only the views whose title would actually change, paired with the new
            // title.
            var saida = new List<KeyValuePair<PlaceableItem, string>>();
            foreach (PlaceableItem i in _allItems ?? new List<PlaceableItem>())
            {
                if (FiltroDeVistas.Tipo(i) != tv) continue;
                if (i.EhMaeDeDependentes) continue;
                // Parents of dependents and tables never receive a template title.
                if (_EhTabela(i)) continue;
                string novo = _ExpandirModeloDeTitulo(modelo, i);
                // The comparison is ordinal after trimming, with null read as empty: an expansion
                // of "Planta Térreo " against an on-screen "Planta Térreo" counts as equal and is
                // skipped.
                if (string.Equals((novo ?? "").Trim(), (_ValorDaVistaNaTela(i, "titulo") ?? "").Trim(), StringComparison.Ordinal)) continue;
                saida.Add(new KeyValuePair<PlaceableItem, string>(i, novo));
            }
            return saida;
        }

        void _PedirAplicarModeloATodas(string tv, string modelo)
        {
            // Warnings go to _prefAviso instead of a dialog when the template is blank or nothing
            // would change.
            if (string.IsNullOrWhiteSpace(modelo)) { _prefAviso.Text = "Digite o modelo do título."; return; }
            var lista = _VistasQueOModeloMuda(tv, modelo);
            if (lista.Count == 0) { _prefAviso.Text = "Nenhuma vista de " + tv + " muda com este modelo."; return; }
            StackPanel card = new StackPanel();
            // The count and the Portuguese singular or plural follow the list size: one change
            // reads "vista?", three read "vistas?".
            card.Children.Add(_TituloDialogo("Aplicar o modelo a " + lista.Count + (lista.Count == 1 ? " vista?" : " vistas?")));
            card.Children.Add(_CorpoDialogo(tv + ": o título " + (lista.Count == 1 ? "dela" : "delas") + " passa a seguir o modelo, inclusive quem já tem título. Fica pendente até Aplicar no Revit."));
            // The example shown is the new title of the first view in the list.
            card.Children.Add(_CorpoDialogo("Ex.: " + lista[0].Value));
            // Confirming closes the dialog before applying; _AplicarModeloATodas rebuilds the list
            // itself, so it uses the views as they are at confirmation time.
            card.Children.Add(_RodapeDialogo("Aplicar a " + lista.Count, () => { _FecharDialogo(); _AplicarModeloATodas(tv, modelo); }, "Cancelar"));
            _AbrirDialogoFora(card, 460);
        }

        // Escreve o modelo em todas as vistas de uma vez.
        int _AplicarModeloATodas(string tv, string modelo)
        {
            // The list is computed again here rather than passed in, so views already matching are
            // not edited.
            var lista = _VistasQueOModeloMuda(tv, modelo);
            foreach (var par in lista)
                _edicao.EditarCampoDaVista(_IdDe(par.Key), "titulo", par.Value, par.Key.TituloNaFolha ?? "", par.Key.Name);
            // The follow-up step runs once after the whole batch, not once per view.
            _DepoisDeEditar(false, false);
            // The edits are only pending; the message reminds that they wait for Aplicar no Revit.
            _prefAviso.Text = lista.Count + (lista.Count == 1 ? " título pendente" : " títulos pendentes") + " até Aplicar no Revit.";
            return lista.Count;
        }

        // Abre um diálogo estando em outra página sem reconstruir a de origem.
        void _AbrirDialogoFora(UIElement conteudo, double largura)
        {
            // The dialog layer is a single element, and a WPF element can have only one parent
            // panel, so it must be removed from its current panel before joining the preferences
            // page.
            Panel atual = _camadaDialogo.Parent as Panel;
            // When the layer has no parent panel it is left where it is, and the dialog opens
            // anyway.
            if (atual != null && atual != _pagePreferencias)
            {
                atual.Children.Remove(_camadaDialogo);
                _pagePreferencias.Children.Add(_camadaDialogo);
            }
            _AbrirDialogo(conteudo, largura);
        }

        // Volta a camada de diálogo para a tela Novas pranchas.
        void _DevolverCamadaDialogo()
        {
            // The null-conditional lets this run before the layer exists; then nothing is moved.
            Panel atual = _camadaDialogo?.Parent as Panel;
            if (atual != null && atual != _pageTelaNova)
            {
                atual.Children.Remove(_camadaDialogo);
                _pageTelaNova.Children.Add(_camadaDialogo);
            }
        }
    }
}
