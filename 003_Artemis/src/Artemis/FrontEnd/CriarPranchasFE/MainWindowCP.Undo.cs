/*
 * Keeps an undo/redo history for the sheet-editing session and builds part of the editor's
 * right-hand column. Each history step is the full list of draft lines from _edicao. A step is
 * recorded only when the edit signature changes. Undo or redo rebuilds the edit from a stored list
 * while keeping collapsed groups, layout ids and the selection where it can. Ctrl shortcuts
 * (through PreviewKeyDown) and two toolbar buttons drive the stacks, and _pilhaMovendo stops a
 * restore from being recorded as a new step. The same file also places typed text on a sheet and
 * builds the tabs, search, filters, list and parameters panel of the right column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Shared = Artemis.FrontEnd.Shared;
using CriarPranchasEngine;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarPranchasFE
{
	public partial class MainWindowCP
	{
		private void _ConfirmarTextoDaFolha()
		{
			// The text and the target point are copied into locals before the box is closed, so
			// the values used below do not depend on what closing does to those fields.
			string texto = (_caixaTextoFolha?.Text ?? "").Trim();
			double[] pontoNaFolha = _pontoTextoFolha;
			_FecharCaixaDeTexto();
			PranchaTela prancha = _PranchaDesenho();
			// Blank or whitespace-only text, no sheet being drawn, or no pending point means the
			// input is dropped without any message.
			if (prancha == null || pontoNaFolha == null || texto.Length == 0) return;

			FormaNaFolha forma = FabricaDeForma.Nova("Texto", pontoNaFolha, 0, 0, 0, 1, "continua");
			// If no text type has the selected id, the shape still keeps TipoTextoId but gets no
			// type name or height from a type.
			TipoDeTexto tipo = _retrato?.TiposTexto?.FirstOrDefault(x => x.Id == _tipoTextoSel);
			forma.Texto = texto;
			forma.TipoTextoId = _tipoTextoSel;
			if (tipo != null)
			{
				forma.NomeTipoTexto = tipo.Nome;
				forma.AlturaMm = tipo.AlturaMm;
			}
			_edicao.DesenharForma(prancha.Chave, forma);
			_DepoisDeEditar(false, true);
		}

		/// <summary>
		/// Starts a fresh history: both stacks are emptied and the current draft lines and
		/// signature become the baseline. The aplicou value is what _PilhaDesfaz later checks to
		/// show the Revit notice when nothing is left to undo.
		/// </summary>
		private void _PilhaZerar(bool aplicou)
		{
			_pilhaDesfazer = new List<List<string>>();
			_pilhaRefazer = new List<List<string>>();
			_pilhaAtual = _edicao?.LinhasDoRascunho();
			_pilhaAssinatura = _edicao?.AssinaturaDaEdicao();
			_pilhaAplicou = aplicou;
			_desagrupados?.Clear();
			_PilhaAtualizarBotoes();
		}

		private void _PilhaRegistrar()
		{
			// Edits made while a snapshot is being restored, or outside the new screen, are not
			// recorded.
			if (_pilhaMovendo || !_telaNova || _edicao == null) return;
			// The first call sets up the history lazily and records the current state as the
			// baseline, not as an undo step.
			if (_pilhaDesfazer == null) { _PilhaZerar(false); return; }
			string agora = _edicao.AssinaturaDaEdicao();
			// With an unchanged signature no undo step is added, but the current lines are
			// refreshed so the next pushed snapshot holds the latest draft.
			if (string.Equals(agora, _pilhaAssinatura, StringComparison.Ordinal))
			{
				_pilhaAtual = _edicao.LinhasDoRascunho();
				return;
			}
			// The snapshot pushed is the state from before this edit, so undo returns to it.
			_pilhaDesfazer.Add(_pilhaAtual);
			// Once the count exceeds PILHA_TETO, the oldest step at index 0 is discarded, so the
			// stack never holds more than PILHA_TETO entries.
			if (_pilhaDesfazer.Count > PILHA_TETO) _pilhaDesfazer.RemoveAt(0);
			// Any new edit makes the redo branch invalid.
			_pilhaRefazer.Clear();
			_pilhaAtual = _edicao.LinhasDoRascunho();
			_pilhaAssinatura = agora;
			_pilhaAplicou = false;
			_PilhaAtualizarBotoes();
		}

		/// <summary>
		/// Rebuilds the edit from a stored list of draft lines, then brings the selection, panels
		/// and snapshot fields into line with the result.
		/// </summary>
		private void _PilhaIrPara(List<string> linhas)
		{
			// This flag makes _PilhaRegistrar ignore the edits that the restore and
			// _DepoisDeEditar trigger below.
			_pilhaMovendo = true;
			_travarAoLer = null;
			try
			{
				// Collapsed groups and layout ids are saved before Recomecar and reapplied
				// afterwards, so they keep their present values instead of the snapshot's.
				List<string> recolhidos = _edicao.Grupos.Where(g => g.Recolhido).Select(g => g.Nome).ToList();
				Dictionary<string, string> vistaPorPrancha = _edicao.Pranchas.Where(p => !string.IsNullOrEmpty(p.LayoutId))
					.ToDictionary(p => p.Chave, p => p.LayoutId);

				_edicao.Recomecar(_retrato);
				// Only ids of items currently in _allItems count as existing. Restaurar reports
				// entries that could not come back in resultado.Sumiram.
				HashSet<long> existentes = new HashSet<long>((_allItems ?? new List<PlaceableItem>()).Select(_IdDe));
				ResultadoRestauracao resultado = _edicao.Restaurar(linhas, id => existentes.Contains(id), _ValorDaVistaNoProjeto);
				_edicao.Aplicando = false;
				_AjustarVistasNovasAoPapel(null);
				foreach (GrupoTela g in _edicao.Grupos) g.Recolhido = recolhidos.Contains(g.Nome);
				foreach (PranchaTela p in _edicao.Pranchas)
				{
					string viewId;
					// Sheets with no saved layout id end up with null, even if the restored lines
					// carried one.
					p.LayoutId = vistaPorPrancha.TryGetValue(p.Chave, out viewId) ? viewId : null;
				}
				// If the selected sheet is missing or deleted after the restore, the selection
				// falls back to the first sheet.
				if (_chaveSel == null || _edicao.Prancha(_chaveSel) == null || _edicao.Prancha(_chaveSel).Apagada)
					_chaveSel = _PrimeiraPrancha()?.Chave;
				PranchaTela sel = _edicao.Prancha(_chaveSel);
				// Selections of a view or shape that no longer exists on the selected sheet are
				// cleared.
				if (_vistaSelFolha != -1 && sel?.Vista(_vistaSelFolha) == null) _vistaSelFolha = -1;
				if (!string.IsNullOrEmpty(_formaSelId) && sel != null && !sel.Formas.Any(f => f.Id == _formaSelId))
					_formaSelId = null;
				_eloCartaoFilho = null;
				_DepoisDeEditar(true, true);
				_FecharMenuContexto();
				_RemontarPopupTitulo();
				_RefreshEstiloDesenho();
				if (_abaParametros) _RefreshPainelParametros();
				if (resultado.Sumiram.Count > 0)
				{
					_avisoTela = "Não voltou: " + string.Join("; ", resultado.Sumiram);
					_AtualizarRodapeTelaNova();
				}
				// The baseline is read back from the rebuilt draft rather than reused from linhas,
				// so it matches what was actually restored even when some items did not come back.
				_pilhaAtual = _edicao.LinhasDoRascunho();
				_pilhaAssinatura = _edicao.AssinaturaDaEdicao();
				if (_padAberta) { _padVistas = _padAbaTitulo ? _VistasParaTitulo() : _VistasNasFolhas(); _PadRecalcular(); }
			}
			finally
			{
				// The flag is reset even if the restore throws; otherwise recording would stay
				// off.
				_pilhaMovendo = false;
			}
			_PilhaAtualizarBotoes();
			_DesagrupadosAcompanhar();
		}

		private bool _PilhaDesfaz()
		{
			// A non-null result is shown as a notice and the press counts as handled, without
			// touching either stack.
			string pendente = _SoltarGestosDepoisDoUltimoPasso();
			if (pendente != null)
			{
				_avisoTela = pendente;
				_AtualizarRodapeTelaNova();
				return true;
			}
			if (_pilhaDesfazer == null || _pilhaDesfazer.Count == 0)
			{
				// With nothing to undo, the notice is shown only when the history was started
				// after an apply.
				if (_pilhaAplicou) { _avisoTela = "Gravado no Revit: para desfazer, use o desfazer do Revit"; _AtualizarRodapeTelaNova(); }
				return false;
			}
			List<string> anterior = _pilhaDesfazer[_pilhaDesfazer.Count - 1];
			_pilhaDesfazer.RemoveAt(_pilhaDesfazer.Count - 1);
			// The current state goes onto the redo stack before moving, so Refaz can return to it.
			_pilhaRefazer.Add(_pilhaAtual);
			_PilhaIrPara(anterior);
			return true;
		}

		private bool _PilhaRefaz()
		{
			if (_pilhaRefazer == null || _pilhaRefazer.Count == 0) return false;
			List<string> depois = _pilhaRefazer[_pilhaRefazer.Count - 1];
			_pilhaRefazer.RemoveAt(_pilhaRefazer.Count - 1);
			_pilhaDesfazer.Add(_pilhaAtual);
			_PilhaIrPara(depois);
			return true;
		}

		private void _PilhaAtualizarBotoes()
		{
			// Undo stays enabled while gestures are waiting for a sheet, matching the early branch
			// in _PilhaDesfaz.
			if (_btnDesfazer != null) _btnDesfazer.IsEnabled = (_pilhaDesfazer != null && _pilhaDesfazer.Count > 0) || _GestosEsperandoFolha() > 0;
			if (_btnRefazer != null) _btnRefazer.IsEnabled = _pilhaRefazer != null && _pilhaRefazer.Count > 0;
		}

		private bool _PilhaPodeTecla(object origem)
		{
			if (!_telaNova || _edicao == null) return false;
			// Shortcuts are refused while any text box or the sheet text box is active, so Ctrl+Z
			// there edits text instead of the drawing.
			if (Keyboard.FocusedElement is TextBoxBase || origem is TextBoxBase || _caixaTextoFolha != null) return false;
			if (_ZoomOcupado() || _divAtiva || _eloModo || _TemFormaEmCurso()) return false;
			Grid janela = _camadaDialogo;
			// A visible dialog layer blocks the shortcuts unless that dialog is the pad.
			if (janela != null && janela.Visibility == Visibility.Visible && !_padAberta) return false;
			return true;
		}

		private void _PilhaTecla(KeyEventArgs e)
		{
			ModifierKeys m = Keyboard.Modifiers;
			// Ctrl must be held and Alt must not be. Ctrl+Z undoes; Ctrl+Y, Ctrl+Shift+Z and
			// Ctrl+V redo, and Ctrl+Shift+V is ignored.
			if ((m & ModifierKeys.Control) == 0 || (m & ModifierKeys.Alt) != 0) return;
			bool shift = (m & ModifierKeys.Shift) != 0;
			bool desfazer = e.Key == Key.Z && !shift;
			bool refazer = e.Key == Key.Y || (e.Key == Key.Z && shift) || (e.Key == Key.V && !shift);
			if (!desfazer && !refazer) return;
			if (!_PilhaPodeTecla(e.OriginalSource)) return;
			if (desfazer) { _PilhaDesfaz(); e.Handled = true; return; }
			// For Ctrl+V the key is marked handled only when a redo actually happened, so the
			// event can go on to other handlers otherwise.
			if (e.Key == Key.V) { if (_PilhaRefaz()) e.Handled = true; return; }
			_PilhaRefaz();
			e.Handled = true;
		}

		private void _LigarDesfazer(Grid page)
		{
			// PreviewKeyDown tunnels, so the page sees the keys before its children. Events
			// already handled are skipped.
			KeyEventHandler h = (s, e) => { if (!e.Handled) _PilhaTecla(e); };
			page.PreviewKeyDown += h;
		}

		private void _MontarBotoesDesfazer(Panel pai, int indice)
		{
			// Each button starts disabled at 0.4 opacity, and the IsEnabledChanged handler
			// switches between 1 and 0.4. ShowOnDisabled keeps the tooltip visible while the
			// button is disabled.
			Func<string, string, string, Action, Button> faz = (ic, dica, tag, acao) =>
			{
				Button b = new Button { Width = 34, Height = 34, Margin = new Thickness(0, 0, 6, 0), Cursor = Cursors.Hand, ToolTip = dica, Tag = tag, IsEnabled = false };
				ToolTipService.SetShowOnDisabled(b, true);
				Style outlinePill = (_window as FrameworkElement)?.TryFindResource("BtnPillOutline") as Style;
				if (outlinePill != null) b.Style = outlinePill;
				b.Padding = new Thickness(0);
				Path icone = _IconePath(ic, ArtemisTheme.BotaoPrimarioBrush, 16, 1.5);
				icone.HorizontalAlignment = HorizontalAlignment.Center; icone.VerticalAlignment = VerticalAlignment.Center;
				b.Content = icone;
				b.Click += (s, e) => acao();
				b.IsEnabledChanged += (s, e) => { b.Opacity = b.IsEnabled ? 1 : 0.4; };
				b.Opacity = 0.4;
				return b;
			};
			_btnDesfazer = faz(ICONE_DESFAZER, "Desfazer (Ctrl+Z)", "btn-desfazer", () => _PilhaDesfaz());
			_btnRefazer = faz(ICONE_REFAZER, "Refazer (Ctrl+Y)", "btn-refazer", () => _PilhaRefaz());
			// Undo goes at indice and redo right after it, at indice + 1.
			pai.Children.Insert(indice, _btnDesfazer);
			pai.Children.Insert(indice + 1, _btnRefazer);
			_PilhaAtualizarBotoes();
		}

		private void _CarregarOrganizacaoDaLista()
		{
			// Lista do papel sempre abre em “Vistas”.
			_filtroCategoria = "Vistas";
			_filtroTipo = "*";
			_filtroSistema = "*";
			// Any value other than "pavimento", including a null plan, falls back to "navegador".
			_organizacaoVistas = _plano?.OrganizacaoVistas == "pavimento" ? "pavimento" : "navegador";
			_secaoDireitaAberta = new Dictionary<string, bool>();
			_previaAbertaId = -1;
			_vistaSelFolha = -1;
		}

		private Border _MontarColunaDireita()
		{
			Border card = _CardMontar(new Thickness(12));
			Grid col = new Grid();
			// Four auto rows (tabs, search, filters, chips) and one star row that gives the list
			// the remaining height.
			for (int i = 0; i < 4; i++) col.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			col.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

			Grid lin1 = new Grid();
			lin1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			lin1.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

			_linhaAbas = new StackPanel { Orientation = Orientation.Horizontal };
			_abasCategoria = new Dictionary<string, Border>();
			foreach (string cat in FiltroDeVistas.Categorias)
			{
				string c = cat;
				// The visible label shortens "Tabelas/Quantidades" to "Tabelas", while the tag,
				// tooltip and dictionary key keep the full name.
				Border ab = new Border
				{
					BorderThickness = new Thickness(0, 0, 0, 2), Padding = new Thickness(0, 2, 0, 4),
					Margin = new Thickness(0, 0, 12, 0), Cursor = Cursors.Hand,
					Background = System.Windows.Media.Brushes.Transparent, Tag = "aba:" + c, ToolTip = c,
					Child = new TextBlock { Text = c == "Tabelas/Quantidades" ? "Tabelas" : c, FontSize = 12, FontFamily = M_FONTE }
				};
				ab.MouseLeftButtonDown += (s, e) => { e.Handled = true; _DefinirCategoria(c); };
				_abasCategoria[c] = ab;
				_linhaAbas.Children.Add(ab);
			}
			_abaParam = new Border
			{
				BorderThickness = new Thickness(0, 0, 0, 2), Padding = new Thickness(0, 2, 0, 4),
				Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.Hand,
				Background = System.Windows.Media.Brushes.Transparent, Tag = "aba:Parâmetros",
				ToolTip = "Elementos da prancha e parâmetros",
				Child = new TextBlock { Text = ABA_PARAMETROS, FontSize = 12, FontFamily = M_FONTE }
			};
			_abaParam.MouseLeftButtonDown += (s, e) => { e.Handled = true; _abaAbertaPorClique = false; _DefinirAbaParametros(true); };
			_linhaAbas.Children.Add(_abaParam);
			lin1.Children.Add(_linhaAbas);
			_lblQtdVistas = new TextBlock
			{
				FontSize = 10.5, FontFamily = M_FONTE, Foreground = Shared.ArtemisTheme.TextoDicaBrush,
				VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 2),
				ToolTip = "Itens com estes filtros"
			};
			Grid.SetColumn(_lblQtdVistas, 1); lin1.Children.Add(_lblQtdVistas);
			Grid.SetRow(lin1, 0); col.Children.Add(lin1);

			Border busca = new Border
			{
				Background = Shared.ArtemisTheme.InputFundoBrush, BorderBrush = Shared.ArtemisTheme.InputBordaBrush,
				BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
				Height = CARIMBO_MIN_PX, Margin = new Thickness(0, 12, 0, 8)
			};
			Grid busc = new Grid();
			busc.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			busc.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

			Path lupa = _IconePath(ICONE_LUPA, Shared.ArtemisTheme.TextoDicaBrush, M_RAIO_CHIP, 1.4) ; lupa.Margin = new Thickness(8, 0, 4, 0);
			lupa.VerticalAlignment = VerticalAlignment.Center;
			Grid.SetColumn(lupa, 0); busc.Children.Add(lupa);
			_txtBuscaTela = new TextBox { FontSize = 11.5, FontFamily = M_FONTE, BorderThickness = new Thickness(0),
				Background = System.Windows.Media.Brushes.Transparent, Foreground = Shared.ArtemisTheme.InputTextoBrush,
				VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(0, 0, 6, 0) };
			_txtBuscaTela.GotKeyboardFocus += (s, e) => { busca.BorderBrush = Shared.ArtemisTheme.BotaoPrimarioBrush; };
			_txtBuscaTela.LostKeyboardFocus += (s, e) => { busca.BorderBrush = Shared.ArtemisTheme.InputBordaBrush; };
			// Refreshes are skipped while _sincronizandoFiltros is set.
			_txtBuscaTela.TextChanged += (s, e) => { if (!_sincronizandoFiltros) { _RefreshFiltrosDireita(); _RefreshListaDireita(); } };
			Grid.SetColumn(_txtBuscaTela, 1); busc.Children.Add(_txtBuscaTela);
			busca.Child = busc;
			Grid.SetRow(busca, 1); col.Children.Add(busca);
			_caixaBuscaDireita = busca;

			Grid filtros = new Grid { Margin = new Thickness(0, 0, 0, 8) };
			filtros.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.18, GridUnitType.Star) });
			filtros.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			filtros.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			int lin = 0;
			// The lin counter places combos in columns 0, 1 and 2 in creation order, and only the
			// first two get a 4 px right margin. The calls below therefore put Tipo, Sistema and
			// Organizar in that order.
			Func<string, ComboBox> mkC = (rot) =>
			{
				ComboBox cb = new ComboBox { Height = 28, FontSize = 11, FontFamily = M_FONTE,
					Margin = new Thickness(0, 0, lin < 2 ? 4 : 0, 0), ToolTip = rot };
				_AplicarEstiloCombo(cb);
				cb.Padding = new Thickness(7, 4, 20, 4);
				Grid.SetColumn(cb, lin); filtros.Children.Add(cb); lin++; return cb;
			};
			_cmbTipo = mkC("Tipo"); _cmbSistema = mkC("Sistema");
			_cmbOrganizar = mkC("Organizar");
			_cmbOrganizar.Items.Add(new ComboBoxItem { Content = "Navegador", Tag = "navegador", ToolTip = "Como no Navegador de Projeto" });
			_cmbOrganizar.Items.Add(new ComboBoxItem { Content = "Pavimento", Tag = "pavimento", ToolTip = "Cada pavimento com as plantas globais e as de cada ambiente" });
			_Selecionar(_cmbOrganizar, _organizacaoVistas);
			_cmbOrganizar.SelectionChanged += (s, e) =>
			{
				if (_sincronizandoFiltros) return;
				// An item without a string tag is treated as "navegador".
				_DefinirOrganizacao(((_cmbOrganizar.SelectedItem as ComboBoxItem)?.Tag as string) ?? "navegador");
			};
			// A missing selection or tag resets the filter to "*", and the filter options are
			// rebuilt before the list.
			_cmbTipo.SelectionChanged += (s, e) => { if (_sincronizandoFiltros) return; _filtroTipo = (_cmbTipo.SelectedItem as ComboBoxItem)?.Tag as string ?? "*"; _RefreshFiltrosDireita(); _RefreshListaDireita(); };
			_cmbSistema.SelectionChanged += (s, e) => { if (_sincronizandoFiltros) return; _filtroSistema = (_cmbSistema.SelectedItem as ComboBoxItem)?.Tag as string ?? "*"; _RefreshFiltrosDireita(); _RefreshListaDireita(); };
			Grid.SetRow(filtros, 2); col.Children.Add(filtros);
			_caixaFiltrosDireita = filtros;

			StackPanel extraPainel = new StackPanel();
			extraPainel.Children.Add(_MontarChipSoltas());
			extraPainel.Children.Add(_MontarBarraGrupo());
			Grid.SetRow(extraPainel, 3); col.Children.Add(extraPainel);

			_listaDireita = _MontarListaVirtual();
			Grid.SetRow(_listaDireita, 4); col.Children.Add(_listaDireita);

			// Painel de Parâmetros (alternância) — cobre a mesma área (busca, filtros, chips e lista), na mesma coluna.
			Grid painelParam = _MontarPainelParametros();
			// Spanning rows 1 to 4 and being added last, the parameters panel lies over the
			// search, filters, chips and list in the same cell.
			Grid.SetRow(painelParam, 1); Grid.SetRowSpan(painelParam, 4); col.Children.Add(painelParam);
			card.Child = col;
			return card;
		}
	}
}
