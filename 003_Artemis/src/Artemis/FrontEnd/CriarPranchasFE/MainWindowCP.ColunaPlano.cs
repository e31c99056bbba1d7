/*
 * Builds the central plan column of the sheet-creation window, works out the draft key from the
 * open Revit document, and re-reads the document's existing sheets. The column is a card with six
 * rows: title, generator buttons, a collapsible action panel, number and name mask fields, plan
 * actions and a scrollable row list. A collapsed report sits in the same cell. Generator buttons
 * call _AlternarPainelPlano, which rebuilds either the per-floor panel or the paste panel. The
 * per-floor panel passes the checked disciplines to _AdicionarUmaPorPavimento, which adds rows to
 * _plano, picks a model row per group, closes the panel and calls _DepoisDeMudarPlano. The mask
 * boxes write straight into _plano and refresh through _AtualizarCTA, so _plano, _allItems and
 * _niveisDoc are the shared state read and changed here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using CriarPranchasEngine;
using Grid = System.Windows.Controls.Grid;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        // Chave do rascunho do plano: o caminho do projeto em labor. No modelo
        // compartilhado pega o caminho do central (GetWorksharingCentralModelPath);
        // no local, o PathName. Sem caminho, uma chave avulsa.
        private string _PlanoIdDoDocumento()
        {
            // When RascunhoDoPlano.PlanoIdDe yields null, the fallback is "s" plus the first 15
            // hex digits of a new GUID. Each call then gives a different key, so a draft saved
            // under it cannot be found again later.
            return RascunhoDoPlano.PlanoIdDe(_CaminhoChaveDoDocumento())
                ?? ("s" + System.Guid.NewGuid().ToString("N").Substring(0, 15));
        }

        // O caminho legível do projeto em labor. Um caminho explícito em
        // _caminhoChaveRascunho tem precedência; senão vem do documento.
        private string _CaminhoChaveDoDocumento()
        {
            // An explicit path in _caminhoChaveRascunho wins over anything derived from _doc.
            if (!string.IsNullOrEmpty(_caminhoChaveRascunho)) return _caminhoChaveRascunho;
            // aberto com dados de abertura: chave nula (sem rascunho),
            // em vez de cair no _doc da tela principal
            if (_abertura != null) return null;
            // caminho stays null unless one of the document branches below sets it; the outer
            // catch turns any failure into a null key.
            string caminho = null;
            try
            {
                if (_doc != null)
                {
                    if (_doc.IsWorkshared)
                    {
                        try
                        {
                            // The inner catch keeps a failing central-path lookup from aborting
                            // the fallback. An empty converted path also drops through to
                            // PathName.
                            ModelPath central = _doc.GetWorksharingCentralModelPath();
                            if (central != null)
                                caminho = ModelPathUtils.ConvertModelPathToUserVisiblePath(central);
                        }
                        catch { }
                    }
                    // For an unsaved document PathName is empty, so the method returns null.
                    if (string.IsNullOrEmpty(caminho))
                        caminho = _doc.PathName;           // local / não compartilhado
                }
            }
            catch { }
            // Só o caminho legível do projeto em labor (central ou local).
            return string.IsNullOrEmpty(caminho) ? null : caminho;
        }

        // Lê as pranchas RALTATIX do documento. Falha de leitura cai numa lista
        // vazia (fail-safe): melhor numerar do zero do que travar.
        private void _RelerPranchasDoDocumento()
        {
            // Off the Revit API thread, or without a document, the list already loaded is kept; an
            // empty list is created only when there was none.
            if (!_NaThreadDoRevit || _doc == null)
            {
                _pranchasDoc = _pranchasDoc ?? new List<PranchaExistente>();
                return;
            }
            // Any exception while reading leaves an empty list rather than a stale or null one.
            try { _pranchasDoc = MarcaPranchaRaltaTix.LerPranchas(_doc); }
            catch { _pranchasDoc = new List<PranchaExistente>(); }
        }

        // Coluna central: título, ações de geração, painel da ação aberta, máscaras,
        // ações do plano e a lista de linhas; o relatório ocupa o mesmo lugar, oculto.
        private Border _MontarColunaPlano()
        {
            // The card gets 12 units of padding on every side; raiz overlays the plan content and
            // the report in one cell.
            Border card = _CardMontar(new Thickness(12));
            var raiz = new Grid();
            _planoConteudo = new Grid();
            // All six rows are sized to content except row 5, the row list, which takes the
            // remaining height so its ScrollViewer can scroll.
            for (int r = 0; r < 6; r++)
                _planoConteudo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _planoConteudo.RowDefinitions[5].Height = new GridLength(1, GridUnitType.Star);

            // _TituloCard hands back the count label through out, so other code can update the row
            // count in the title.
            Grid titulo = _TituloCard("Plano de pranchas", out _lblPlanoContagem);
            Grid.SetRow(titulo, 0);
            _planoConteudo.Children.Add(titulo);

            var geradores = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            Button btnPavimento = _BotaoPill("Uma por pavimento", false, ICONE_PAVIMENTOS, 11.5);
            btnPavimento.Margin = new Thickness(0, 0, 6, 6);
            // Both panel buttons go through the same toggle; pressing the button of the already
            // open panel closes it.
            btnPavimento.Click += (s, e) => _AlternarPainelPlano("pavimento");
            Button btnColar = _BotaoPill("Colar do Excel", false, ICONE_COLAR, 11.5);
            btnColar.Margin = new Thickness(0, 0, 6, 6);
            btnColar.Click += (s, e) => _AlternarPainelPlano("colar");
            Button btnLinha = _BotaoPill("Linha", false, ICONE_MAIS, 11.5);
            btnLinha.Margin = new Thickness(0, 0, 0, 6);
            btnLinha.ToolTip = "Uma prancha avulsa (detalhe, legenda)";
            // The single-row button adds at once and opens no panel.
            btnLinha.Click += (s, e) => _AdicionarLinhaAvulsa();
            geradores.Children.Add(btnPavimento);
            geradores.Children.Add(btnColar);
            geradores.Children.Add(btnLinha);
            Grid.SetRow(geradores, 1);
            _planoConteudo.Children.Add(geradores);

            // The host starts collapsed and stays empty until a panel is opened.
            _hostPainelPlano = new Grid { Visibility = Visibility.Collapsed };
            Grid.SetRow(_hostPainelPlano, 2);
            _planoConteudo.Children.Add(_hostPainelPlano);

            Grid mascaras = _MontarMascaras();
            Grid.SetRow(mascaras, 3);
            _planoConteudo.Children.Add(mascaras);

            _acoesPlano = new WrapPanel { Margin = new Thickness(-2, 4, 0, 4) };
            Grid.SetRow(_acoesPlano, 4);
            _planoConteudo.Children.Add(_acoesPlano);

            // Horizontal scrolling is disabled so the rows are measured to the column width
            // instead of growing sideways.
            var rolagem = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin = new Thickness(0, 4, 0, 0)
            };
            // A transparent background, unlike a null one, lets WPF hit-test the empty parts of
            // the panel, so drag events wired by _LigarArrasteDeLinhas reach it between rows.
            _listaPlano = new StackPanel { Background = Brushes.Transparent };
            _LigarArrasteDeLinhas(_listaPlano);
            rolagem.Content = _listaPlano;
            Grid.SetRow(rolagem, 5);
            _planoConteudo.Children.Add(rolagem);
            raiz.Children.Add(_planoConteudo);

            // The report shares the grid cell with _planoConteudo; showing one and collapsing the
            // other swaps what the column displays.
            _relatorioConteudo = _MontarRelatorio();
            _relatorioConteudo.Visibility = Visibility.Collapsed;
            raiz.Children.Add(_relatorioConteudo);
            card.Child = raiz;
            return card;
        }

        // Máscaras: o arquiteto compõe o número e o nome das pranchas do plano.
        private Grid _MontarMascaras()
        {
            // Four columns: label (CABE_MEIO_PX wide), number field (star), the "Início" label
            // (auto) and a 40-unit start field. The name field in the second row spans columns 1
            // to 3.
            var grade = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CABE_MEIO_PX) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The boxes start from the current values in _plano; _txtInicio shows the integer as
            // text.
            _txtMascaraNumero = _CaixaTexto(_plano.MascaraNumero, out Border molduraNumero);
            _txtMascaraNome = _CaixaTexto(_plano.MascaraNome, out Border molduraNome);
            _txtInicio = _CaixaTexto(_plano.Inicio.ToString(), out Border molduraInicio);
            // The tooltip names the placeholders the masks accept; the name mask reuses the same
            // text.
            _txtMascaraNumero.ToolTip = "{disc} disciplina · {n} sequencial (recomeça em cada grupo) · {pav} pavimento";
            _txtMascaraNome.ToolTip = _txtMascaraNumero.ToolTip;
            _txtInicio.ToolTip = "Primeiro número de cada grupo";

            TextBlock rotNumero = _RotuloCampoPlano("Número");
            Grid.SetRow(rotNumero, 0);
            Grid.SetColumn(rotNumero, 0);
            grade.Children.Add(rotNumero);
            Grid.SetRow(molduraNumero, 0);
            Grid.SetColumn(molduraNumero, 1);
            grade.Children.Add(molduraNumero);

            TextBlock rotInicio = _RotuloCampoPlano("Início");
            rotInicio.Margin = new Thickness(8, 0, 4, 0);
            Grid.SetRow(rotInicio, 0);
            Grid.SetColumn(rotInicio, 2);
            grade.Children.Add(rotInicio);
            Grid.SetRow(molduraInicio, 0);
            Grid.SetColumn(molduraInicio, 3);
            grade.Children.Add(molduraInicio);

            TextBlock rotNome = _RotuloCampoPlano("Nome");
            Grid.SetRow(rotNome, 1);
            Grid.SetColumn(rotNome, 0);
            grade.Children.Add(rotNome);
            molduraNome.Margin = new Thickness(0, 5, 0, 0);
            Grid.SetRow(molduraNome, 1);
            Grid.SetColumn(molduraNome, 1);
            Grid.SetColumnSpan(molduraNome, 3);
            grade.Children.Add(molduraNome);

            _txtMascaraNumero.TextChanged += (s, e) =>
            {
                // Each keystroke writes the mask into _plano, with null stored as an empty string,
                // and refreshes the call-to-action.
                _plano.MascaraNumero = _txtMascaraNumero.Text ?? "";
                _AtualizarCTA();
            };
            _txtMascaraNome.TextChanged += (s, e) =>
            {
                _plano.MascaraNome = _txtMascaraNome.Text ?? "";
                _AtualizarCTA();
            };
            _txtInicio.TextChanged += (s, e) =>
            {
                // Only whole numbers from 0 to 9999 after trimming are accepted. "0012" sets 12,
                // while "12a", "-1" or "10000" are ignored: _plano.Inicio keeps its last valid
                // value and the box keeps the rejected text.
                if (int.TryParse((_txtInicio.Text ?? "").Trim(), out int inicio) && inicio >= 0 && inicio < 10000)
                {
                    _plano.Inicio = inicio;
                    _AtualizarCTA();
                }
            };
            return grade;
        }

        /// <summary>
        /// Shared label style for the mask fields, vertically centred against the 26-unit input
        /// borders.
        /// </summary>
        private TextBlock _RotuloCampoPlano(string t)
        {
            return new TextBlock
            {
                Text = t,
                FontSize = 11,
                FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoDicaBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// The TextBox is already the child of the returned border, so callers must add the border
        /// (moldura) to the layout, not the TextBox.
        /// </summary>
        private TextBox _CaixaTexto(string texto, out Border moldura)
        {
            moldura = new Border
            {
                Background = ArtemisTheme.InputFundoBrush,
                BorderBrush = ArtemisTheme.InputBordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Height = 26
            };
            // A borderless, transparent TextBox lets the rounded outer border supply the visible
            // frame.
            var caixa = new TextBox
            {
                Text = texto ?? "",
                FontSize = 11.5,
                FontFamily = M_FONTE,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = ArtemisTheme.InputTextoBrush,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 0, 6, 0),
                Cursor = Cursors.IBeam
            };
            moldura.Child = caixa;
            return caixa;
        }

        // Abre o formulário da ação no lugar; tocar de novo na mesma ação fecha.
        private void _AlternarPainelPlano(string qual)
        {
            // Same key as the open panel closes it, and a different key switches to it. Null
            // always closes: null equals an already null value, and differs from any open key.
            _painelPlanoAberto = _painelPlanoAberto == qual ? null : qual;
            // The panel is rebuilt on every opening, so checked boxes or pasted text from an
            // earlier opening are not kept.
            _hostPainelPlano.Children.Clear();
            if (_painelPlanoAberto == null)
            {
                _hostPainelPlano.Visibility = Visibility.Collapsed;
                return;
            }
            _hostPainelPlano.Visibility = Visibility.Visible;
            // Any open key other than "pavimento" shows the paste panel.
            _hostPainelPlano.Children.Add(_painelPlanoAberto == "pavimento" ? _PainelUmaPorPavimento() : _PainelColar());
        }

        /// <summary>
        /// Shared frame for both action panels.
        /// </summary>
        private Border _MolduraPainel()
        {
            return new Border
            {
                Background = ArtemisTheme.FundoSecaoSutilBrush,
                BorderBrush = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 4, 0, 4)
            };
        }

        // Disciplinas com planta de pavimento no modelo: primeiro na ordem do catálogo,
        // depois as demais em ordem alfabética; "" ao fim quando há plantas sem sigla.
        private List<string> _DisciplinasDoProjeto()
        {
            // Case-insensitive, so "x" and "X" count as one discipline.
            var presentes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool semSigla = false;
            foreach (PlaceableItem it in _allItems ?? new List<PlaceableItem>())
            {
                // Only floor plans tied to a level (NivelId 0 or higher) count; plans without a
                // discipline code only raise the semSigla flag.
                if (it != null && it.NivelId >= 0 && it.Type == PlaceableType.PlantaBaixa)
                {
                    if (string.IsNullOrEmpty(it.Sigla)) semSigla = true;
                    else presentes.Add(it.Sigla);
                }
            }
            var ordem = new List<string>();
            try
            {
                // Catalog order comes first. If the catalog throws, the codes still appear through
                // the alphabetical pass below.
                foreach (string sigla in DisciplinasVista.Siglas())
                    if (presentes.Contains(sigla)) ordem.Add(sigla);
            }
            catch { }
            // Codes missing from the catalog follow alphabetically. For example, present {C, A, B}
            // with catalog [B, A] gives B, A, C.
            foreach (string sigla in presentes.OrderBy(x => x))
                if (!ordem.Contains(sigla, StringComparer.OrdinalIgnoreCase)) ordem.Add(sigla);
            // The empty string stands for plans with no discipline and is always placed last.
            if (semSigla) ordem.Add("");
            return ordem;
        }

        /// <summary>
        /// Returns "Name (CODE)" when the catalog name differs from the code. It returns just the
        /// code when the names match ignoring case or the lookup throws, and "Sem disciplina" for
        /// an empty code.
        /// </summary>
        private static string _TituloDisciplina(string sigla)
        {
            if (string.IsNullOrEmpty(sigla)) return "Sem disciplina";
            string nome = sigla;
            try { nome = DisciplinasVista.NomeDe(sigla); }
            catch { }
            return !string.Equals(nome, sigla, StringComparison.OrdinalIgnoreCase)
                ? nome + " (" + sigla + ")"
                : sigla;
        }

        private UIElement _PainelUmaPorPavimento()
        {
            Border moldura = _MolduraPainel();
            var pilha = new StackPanel();
            List<string> siglas = _DisciplinasDoProjeto();
            // marcadas is captured by the checkbox handlers and the add button, so it lives as
            // long as this panel instance.
            var marcadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // With no disciplines found, the panel shows only a notice and has no add button.
            if (siglas.Count == 0)
            {
                pilha.Children.Add(new TextBlock
                {
                    Text = "Nenhuma planta com pavimento no modelo.",
                    FontSize = 11,
                    FontFamily = M_FONTE,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    TextWrapping = TextWrapping.Wrap
                });
                moldura.Child = pilha;
                return moldura;
            }

            var caixas = new WrapPanel();
            // The CheckBox style is looked up in _window's resources and set explicitly when
            // found; otherwise the default style applies.
            var estilo = _window?.TryFindResource(typeof(CheckBox)) as Style;
            foreach (string sig in siglas)
            {
                var cb = new CheckBox
                {
                    Content = string.IsNullOrEmpty(sig) ? "Sem disciplina" : sig,
                    Margin = new Thickness(0, 0, 12, 6),
                    ToolTip = _TituloDisciplina(sig)
                };
                if (estilo != null) cb.Style = estilo;
                // Each handler captures its own sig, since a C# foreach variable is fresh on each
                // pass.
                cb.Checked += (s, e) => marcadas.Add(sig);
                cb.Unchecked += (s, e) => marcadas.Remove(sig);
                caixas.Children.Add(cb);
            }
            pilha.Children.Add(caixas);

            var rodape = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            rodape.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rodape.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var dica = new TextBlock
            {
                Text = "Vista principal: Planta",
                FontSize = 10.5,
                FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoDicaBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(dica, 0);
            rodape.Children.Add(dica);
            Button btnAdicionar = _BotaoPill("Adicionar", true, null, 11.5);
            btnAdicionar.Padding = new Thickness(14, 4, 14, 4);
            btnAdicionar.Click += (s, e) =>
            {
                // With nothing checked the click does nothing and the panel stays open.
                if (marcadas.Count > 0) _AdicionarUmaPorPavimento(marcadas.ToList());
            };
            Grid.SetColumn(btnAdicionar, 1);
            rodape.Children.Add(btnAdicionar);
            pilha.Children.Add(rodape);
            moldura.Child = pilha;
            return moldura;
        }

        private UIElement _PainelColar()
        {
            Border moldura = _MolduraPainel();
            var pilha = new StackPanel();
            // A taller multi-line box: returns and tabs are accepted so a pasted block keeps its
            // tab-separated columns, and NoWrap keeps each pasted line on one visual line.
            TextBox tb = _CaixaTexto("", out Border molduraTexto);
            molduraTexto.Height = 96;
            tb.AcceptsReturn = true;
            tb.AcceptsTab = true;
            tb.TextWrapping = TextWrapping.NoWrap;
            tb.VerticalContentAlignment = VerticalAlignment.Top;
            tb.Padding = new Thickness(6, 4, 6, 4);
            tb.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            tb.ToolTip = "Uma prancha por linha: número<TAB>nome, ou só o nome. Faixa: HID-01..HID-10";
            pilha.Children.Add(molduraTexto);

            var rodape = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            rodape.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rodape.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var dica = new TextBlock
            {
                Text = "número<TAB>nome",
                FontSize = 10.5,
                FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoDicaBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(dica, 0);
            rodape.Children.Add(dica);
            Button btnAdicionar = _BotaoPill("Adicionar", true, null, 11.5);
            btnAdicionar.Padding = new Thickness(14, 4, 14, 4);
            // The raw text is passed on click; parsing the lines into rows is left to
            // _AdicionarColagem.
            btnAdicionar.Click += (s, e) => _AdicionarColagem(tb.Text);
            Grid.SetColumn(btnAdicionar, 1);
            rodape.Children.Add(btnAdicionar);
            pilha.Children.Add(rodape);
            moldura.Child = pilha;
            return moldura;
        }

        /// <summary>
        /// Returns the group for the key, creating it on first use. A null key is stored as "" and
        /// titled through _TituloDisciplina.
        /// </summary>
        private PlanoGrupo _GarantirGrupo(string chave)
        {
            PlanoGrupo grupo = _plano.Grupo(chave);
            if (grupo != null) return grupo;
            grupo = new PlanoGrupo { Chave = chave ?? "", Titulo = _TituloDisciplina(chave) };
            _plano.Grupos.Add(grupo);
            return grupo;
        }

        // Montagem de uma linha nova: herda layout e carimbo da linha selecionada,
        // senão o primeiro layout disponível.
        private SheetGroup _NovaMontagem()
        {
            // Each new sheet takes the next _nextGroupId and defaults to size "A1".
            var nova = new SheetGroup { Id = _nextGroupId++, SheetSizeName = "A1" };
            SheetGroup atual = _LinhaSel()?.Prancha;
            // Layout comes from the selected row's sheet, else from the first template, else stays
            // null; the title block is copied only from the selected row.
            nova.LayoutTemplateId = atual?.LayoutTemplateId
                ?? (_layoutManager != null && _layoutManager.Templates.Count > 0 ? _layoutManager.Templates[0].Id : null);
            nova.TitleBlockId = atual?.TitleBlockId;
            return nova;
        }

        // Uma linha por pavimento para cada disciplina marcada; já existentes ficam.
        // Marcada só onde há planta da disciplina naquele pavimento.
        private void _AdicionarUmaPorPavimento(List<string> siglas)
        {
            string primeira = null;
            foreach (string sig in siglas)
            {
                PlanoGrupo grupo = _GarantirGrupo(sig);
                foreach (NivelDoPlano nv in _niveisDoc ?? new List<NivelDoPlano>())
                {
                    // The id combines discipline and level, e.g. "pav:X:7" for code "X" and a
                    // level with no UniqueId and Id 7. Adding the same discipline again skips
                    // existing rows, keeping their edits.
                    string id = "pav:" + sig + ":" + (nv.UniqueId ?? nv.Id.ToString());
                    if (_plano.Linha(id) != null) continue;
                    // The row is checked only if a floor plan of this discipline sits on this
                    // level; an empty code matches plans whose code is null or empty.
                    bool temPlanta = (_allItems ?? new List<PlaceableItem>()).Any(it =>
                        it != null && it.Type == PlaceableType.PlantaBaixa && it.NivelId == nv.Id
                        && string.Equals(it.Sigla ?? "", sig ?? "", StringComparison.OrdinalIgnoreCase));
                    // _ordemManual keeps rows in insertion order. SemVistaAoCriar is the inverse
                    // of Marcada, so rows on levels without a plan are flagged for creation
                    // without a view.
                    _plano.Linhas.Add(new PlanoLinha
                    {
                        Id = id,
                        GrupoChave = sig ?? "",
                        NivelId = nv.Id,
                        NivelUniqueId = nv.UniqueId,
                        Pavimento = nv.Nome ?? "",
                        Cota = nv.Cota,
                        Ordem = _ordemManual++,
                        Marcada = temPlanta,
                        SemVistaAoCriar = !temPlanta,
                        Prancha = _NovaMontagem()
                    });
                }
                // An existing model row is kept. Otherwise the first checked row of the group,
                // then its first row, is chosen, and the model stays null when the group has no
                // rows (no levels).
                PlanoLinha modelo = _plano.Linha(grupo.ModeloLinhaId);
                if (modelo == null)
                {
                    List<PlanoLinha> doGrupo = _plano.LinhasDo(grupo.Chave);
                    modelo = doGrupo.FirstOrDefault(x => x.Marcada) ?? doGrupo.FirstOrDefault();
                    grupo.ModeloLinhaId = modelo != null ? modelo.Id : null;
                }
                // The model of the first discipline that has one is handed to _DepoisDeMudarPlano.
                if (primeira == null && modelo != null) primeira = modelo.Id;
            }
            // Clearing the key and toggling with null closes and empties the panel after the rows
            // are added.
            _painelPlanoAberto = null;
            _AlternarPainelPlano(null);
            _DepoisDeMudarPlano(primeira);
        }
    }
}
