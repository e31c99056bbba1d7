using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE
{
	public partial class MainWindowCP
	{
		private void _AvisoJaPresoNaFaixa(PranchaTela p, StackPanel st)
		{
			// The notice is shown only when exactly one child is being linked.
			if (_eloFilhos == null || _eloFilhos.Count != 1) return;
			string filho = _eloFilhos[0];
			var l = p.Elos.Where(e => e.Filho == filho).ToList();
			if (l.Count == 0) return;
			// One link names its target; several just give the count.
			string alvo = l.Count == 1
				? _NomeDoAlvo(p, _CaixasDaFolha(p), l[0])
				: l.Count + " elementos";
			st.Children.Add(new TextBlock
			{
				Text = "Já preso a " + alvo, ToolTip = alvo, MaxWidth = 180, FontSize = 11,
				FontWeight = FontWeights.SemiBold, FontFamily = M_FONTE,
				Foreground = ArtemisTheme.MarcaAssociadaBrush,
				TextTrimming = TextTrimming.CharacterEllipsis,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 0, 4, 0), Tag = "elo-ja-preso",
			});
			// Link mode is left before the links are released, so the release runs outside the
			// mode.
			st.Children.Add(_ChipElo("Soltar", false, "elo-barra-soltar", () => { _SairEloModo(); _SoltarElos(p, l); }));
		}

		// ====== Soltas (ainda nao colocadas em nenhuma prancha) ======
		// Uma vista "solta" e uma vista de modelo que ainda nao esta em
		// prancha alguma. Aqui nao se cria nada nem se arruma a ordem - so
		// mostra, num chip, quantas faltam, e um clique alterna a lista pra
		// mostrar so elas.
		private bool _EhSolta(PlaceableItem it)
		{
			if (it == null) return false;
			// So vistas: nao os desenhos, nem as maes de dependentes, nem as
			// vistas internas que nao podem ser colocadas em prancha -
			// ficariam no contador pra sempre.
			if (FiltroDeVistas.Categoria(it) != "Vistas") return false;
			// Views that cannot be placed on a sheet would stay in the count forever, so they
			// never count as loose.
			if (it.Type == PlaceableType.Desenho || it.EhMaeDeDependentes) return false;
			if (VISTAS_INTERNAS.Contains(it.Name ?? "", StringComparer.OrdinalIgnoreCase)) return false;
			// A view is loose only when the edit session exists and reports no sheet for it; with
			// no session nothing counts.
			return _edicao?.OndeEsta(_IdDe(it)) == null;
		}

		private int _ContarSoltas()
		{
			return (_allItems ?? new List<PlaceableItem>()).Count(_EhSolta);
		}

		private Border _MontarChipSoltas()
		{
			_chipSoltas = new Border
			{
				CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
				Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 0, 8),
				Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left,
				Tag = "soltas-contador",
				ToolTip = "Vistas de modelo que ainda não estão em nenhuma prancha. Um clique mostra só elas; outro volta.",
			};
			_chipSoltasTexto = new TextBlock { FontSize = 11, FontFamily = M_FONTE };
			_chipSoltas.Child = _chipSoltasTexto;
			_chipSoltas.MouseLeftButtonDown += (s, e) =>
			{
				// The click is marked handled so it does not also reach the list under the chip.
				e.Handled = true;
				_filtroSoltas = !_filtroSoltas;
				_RefreshListaDireita();
			};
			return _chipSoltas;
		}

		private void _RefreshChipSoltas()
		{
			if (_chipSoltas == null) return;
			// The chip shows only in the Views category and outside the parameters tab; while
			// hidden the count is not computed.
			bool visivel = _filtroCategoria == "Vistas" && !_abaParametros;
			_chipSoltas.Visibility = visivel ? Visibility.Visible : Visibility.Collapsed;
			if (!visivel) return;
			int n = _ContarSoltas();
			_chipSoltasTexto.Text = n + (n == 1 ? " solta" : " soltas") + (_filtroSoltas ? " · mostrando só elas" : "");
			_chipSoltasTexto.Foreground = _filtroSoltas ? ArtemisTheme.TextoSobreAcentoBrush : ArtemisTheme.BotaoPrimarioBrush;
			_chipSoltas.Background = _filtroSoltas ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.FundoCardBrush;
			_chipSoltas.BorderBrush = ArtemisTheme.BotaoPrimarioBrush;
		}

		// Onde "Tab" olha: o ultimo ponto que o rig registrou; sem ele, onde
		// o mouse ta no canvas da folha.
		private Point _PontoNaFolha()
		{
			// The point saved by the rig wins over the live mouse position.
			return _rigPontoMouse ?? Mouse.GetPosition(_canvasFolha);
		}

		// Todos os elementos da folha sob um ponto, cada um com a caixa em px
		// da tela - pra se acender, ou pra andar entre uns e outros com Tab.
		private List<AlvoTab> _ElementosSobOPonto(PranchaTela p, Point pt)
		{
			var lista = new List<AlvoTab>();
			if (p == null || !_geoFolha.Valida) return lista;
			// Titulos primeiro.
			foreach (var vf in p.Vistas.AsEnumerable().Reverse())
			{
				FrameworkElement tf;
				if (_titulosFolhaPx == null || !_titulosFolhaPx.TryGetValue(vf.VistaId, out tf)) continue;
				var cx = new Rect(Canvas.GetLeft(tf), Canvas.GetTop(tf), tf.ActualWidth, tf.ActualHeight);
				if (!cx.Contains(pt)) continue;
				lista.Add(new AlvoTab { Tipo = "titulo", Id = vf.VistaId, Nome = "Título de " + (_ItemDaVista(vf.VistaId)?.Name ?? vf.Nome), Caixa = cx });
			}
			// Anotacoes e grupos da folha que tem caixa.
			ElementosDaFolha ef = null;
			if (_elementosPorFolha != null) _elementosPorFolha.TryGetValue(p.Chave, out ef);
			double es = _geoFolha.Escala;
			if (ef != null)
				foreach (var el in ef.Elementos)
				{
					if (el.Categoria != "Anotações" && el.Categoria != "Grupos") continue;
					if (!el.TemCaixa) continue;
					// A minimum of 8px keeps tiny annotations reachable by the pointer.
					double ww = System.Math.Max(8, el.WMm * es);
					double hh2 = System.Math.Max(8, el.HMm * es);
					// Sheet Y grows upward while canvas Y grows downward, so Y is flipped against
					// the sheet height and the box is centered on the element point.
					var cx = new Rect(_geoFolha.OX + el.XMm * es - ww / 2,
						_geoFolha.OY + _geoFolha.FolhaH - el.YMm * es - hh2 / 2, ww, hh2);
					if (!cx.Contains(pt)) continue;
					lista.Add(new AlvoTab { Tipo = "anotacao", Id = el.Id, Nome = el.Nome, Caixa = cx });
				}
			// Linha ou forma que passe a ate 7px do ponto, so no modo
			// selecionar. A caixa e a da forma inteira, com 3px de folga.
			if (_ferramenta == null || _ferramenta == "selecionar")
			{
				// 7 screen px turned into mm, since the distance to the shape is measured on the
				// sheet. Example: at scale 2 px/mm the tolerance is 3.5 mm.
				double tol = 7.0 / es;
				var pMm = _MmDoPx(pt);
				foreach (var f in p.Formas)
				{
					if (GeometriaDeForma.Distancia(f, pMm[0], pMm[1]) > tol) continue;
					// A shape with no points has no box, so it is skipped even when the distance
					// test passed.
					if (f.Pontos.Count == 0) continue;
					double x0 = f.Pontos.Min(q => q[0]), x1 = f.Pontos.Max(q => q[0]);
					double y0 = f.Pontos.Min(q => q[1]), y1 = f.Pontos.Max(q => q[1]);
					var cx = new Rect(_geoFolha.OX + x0 * es - 3, _geoFolha.OY + _geoFolha.FolhaH - y1 * es - 3,
						(x1 - x0) * es + 6, (y1 - y0) * es + 6);
					lista.Add(new AlvoTab { Tipo = "forma", FormaId = f.Id, Nome = GeometriaDeForma.NomeDoTipo(f.Tipo), Caixa = cx });
				}
			}
			// Vistas.
			foreach (var vf in p.Vistas.AsEnumerable().Reverse())
			{
				FrameworkElement ve;
				if (_vistasFolhaPx == null || !_vistasFolhaPx.TryGetValue(vf.VistaId, out ve)) continue;
				var cx = new Rect(Canvas.GetLeft(ve), Canvas.GetTop(ve), ve.Width, ve.Height);
				var vit = _ItemDaVista(vf.VistaId);
				// Vista maior que a folha: no Tab vale so a parte que tem
				// desenho.
				_TamanhoNaFolha(vf, vit, out double wm, out double hm);
				// Only a view larger than the sheet is cut down to its drawn part; otherwise its
				// empty margins would catch points across the whole sheet.
				if (wm > p.FolhaWMm || hm > p.FolhaHMm)
				{
					var par = _ParteComDesenho(vit, cx);
					cx = new Rect(cx.X + par.X, cx.Y + par.Y, par.Width, par.Height);
				}
				if (!cx.Contains(pt)) continue;
				lista.Add(new AlvoTab { Tipo = "vista", Id = vf.VistaId, Nome = vit?.Name ?? vf.Nome, Caixa = cx });
			}
			// Imagens coladas na folha.
			foreach (var imf in p.Imagens)
			{
				// Images get a 6px minimum and the same Y flip, with the box placed from the image
				// center.
				double wi = System.Math.Max(6, imf.WMm * _geoFolha.Escala);
				double hi = System.Math.Max(6, imf.HMm * _geoFolha.Escala);
				var ci = new Rect(_geoFolha.OX + (imf.XMm - imf.WMm / 2.0) * _geoFolha.Escala,
					_geoFolha.OY + _geoFolha.FolhaH - (imf.YMm + imf.HMm / 2.0) * _geoFolha.Escala, wi, hi);
				if (!ci.Contains(pt)) continue;
				lista.Add(new AlvoTab { Tipo = "anotacao", Id = imf.ElementoId,
					Nome = string.IsNullOrEmpty(imf.Nome) ? "Imagem" : imf.Nome, Caixa = ci });
			}
			// A vista selecionada vai na frente das outras vistas.
			int il = lista.FindIndex(a => a.Tipo == "vista" && a.Id == _vistaSelFolha);
			int iv = lista.FindIndex(a => a.Tipo == "vista");
			if (il > iv && iv >= 0) { var al = lista[il]; lista.RemoveAt(il); lista.Insert(iv, al); }
			// Se o ponto ta na tinta do carimbo, o carimbo entra por ultimo.
			if (_TemTintaDoCarimbo(p, pt))
			{
				var carimbo = _ElementosNaTela(p).FirstOrDefault(e => e.Categoria == "Carimbos");
				if (carimbo != null)
					lista.Add(new AlvoTab { Tipo = "carimbo", Id = carimbo.Id, Nome = carimbo.Nome, Caixa = _geoFolha.FolhaPx });
			}
			return lista;
		}

		// Tab na folha da secao Agrupar: anda entre os elementos sob o ponto.
		// false = o Tab nao foi tratado aqui.
		private bool _TeclaTab(bool voltar)
		{
			if (_canvasFolha == null || _edicao == null || _secaoAtual != "Agrupar") return false;
			if (Keyboard.FocusedElement is TextBox) return false;           // caixa de texto
			if (_camadaDialogo != null && _camadaDialogo.Visibility == Visibility.Visible) return false;
			if (_popupTitulo != null) return false;                         // ja tem o seletor na mao
			// Foco dentro da camada da ferramenta ou do editor de texto: o
			// Tab fica com eles.
			var used = Keyboard.FocusedElement as DependencyObject;
			while (used != null)
			{
				if (ReferenceEquals(used, _camadaDaFerramenta) || ReferenceEquals(used, _camadaEditorTexto)) return false;
				used = used is Visual || used is Visual3D ? VisualTreeHelper.GetParent(used) : null;
			}
			var pt = _PontoNaFolha();
			// The pointer must lie inside the canvas bounds; a stale rig point outside the sheet
			// area makes Tab fall through to normal focus navigation.
			if (pt.X < 0 || pt.Y < 0 || pt.X > _canvasFolha.ActualWidth || pt.Y > _canvasFolha.ActualHeight) return false;
			// Sem ponto do rig, so vale com o mouse em cima do canvas.
			if (!_rigPontoMouse.HasValue && !_canvasFolha.IsMouseOver) return false;
			var p = _edicao.Prancha(_chaveSel);
			if (p == null) return false;
			// The cycle list is rebuilt only when the point moved more than 3px since it was
			// built; within that radius repeated Tab presses keep stepping through the same list
			// instead of restarting at the top.
			if (_tabLista == null || (pt - _tabPonto).Length > 3)
			{
				_tabLista = _ElementosSobOPonto(p, pt);
				_tabPonto = pt;
				_tabIndice = -1;
			}
			// An empty list clears any old highlight and returns false so the Tab key keeps its
			// default behaviour.
			if (_tabLista.Count == 0) { _LimparTab(); return false; }
			// Backward from -1 or 0 wraps to the last item, so Shift+Tab on a fresh list starts at
			// the bottom; forward from -1 gives 0. Example with 3 items: forward goes 0,1,2,0;
			// backward from a fresh list goes 2,1,0,2.
			_tabIndice = voltar
				? (_tabIndice <= 0 ? _tabLista.Count - 1 : _tabIndice - 1)
				: (_tabIndice + 1) % _tabLista.Count;
			_DesenharDestaqueTab(pt);
			return true;
		}

		// Risca a caixa de quem ta aceso, pinta a etiqueta - nome + quantos
		// tem - perto do ponto e os circulos de associar dele;
		// _CliqueNoDestaqueTab abre o que seria aberto num clique comum.
		private void _DesenharDestaqueTab(Point pt)
		{
			_RemoverDestaqueTab();
			var al = _tabLista[_tabIndice];
			_tabDestaque = new Border
			{
				Width = System.Math.Max(4, al.Caixa.Width), Height = System.Math.Max(4, al.Caixa.Height),
				BorderBrush = ArtemisTheme.MarcaAssociadaBrush, BorderThickness = new Thickness(2.5),
				IsHitTestVisible = false, Tag = "tab-destaque",
			};
			Canvas.SetLeft(_tabDestaque, al.Caixa.X);
			Canvas.SetTop(_tabDestaque, al.Caixa.Y);
			Panel.SetZIndex(_tabDestaque, 40);
			_canvasFolha.Children.Add(_tabDestaque);
			string pos = _tabLista.Count > 1 ? "  (" + (_tabIndice + 1) + " de " + _tabLista.Count + ")" : "";
			_tabEtiqueta = new Border
			{
				Background = ArtemisTheme.FundoCardBrush, BorderBrush = ArtemisTheme.MarcaAssociadaBrush,
				BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
				Padding = new Thickness(6, 2, 6, 2), IsHitTestVisible = false, Tag = "tab-etiqueta",
				Child = new TextBlock
				{
					Text = al.Nome + pos, FontSize = 10.5, FontFamily = M_FONTE,
					Foreground = ArtemisTheme.TextoTituloBrush, MaxWidth = PREVIA_W, TextTrimming = TextTrimming.CharacterEllipsis,
				},
			};
			// The label is measured first so its width can keep it inside the canvas: it sits
			// right of the point but is pulled left to end 2px short of the right edge, never
			// below 0.
			_tabEtiqueta.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			double fw = _canvasFolha.ActualWidth;
			double ex = System.Math.Min(pt.X + M_RAIO_CHIP, System.Math.Max(0, fw - _tabEtiqueta.DesiredSize.Width - 2));
			double ey = System.Math.Max(0, pt.Y - M_S6);
			Canvas.SetLeft(_tabEtiqueta, ex); Canvas.SetTop(_tabEtiqueta, ey);
			Panel.SetZIndex(_tabEtiqueta, 41);
			_canvasFolha.Children.Add(_tabEtiqueta);
			// Os circulos de associar do que esta aceso.
			_LimparPontosDeBorda();
			var pg = _edicao.Prancha(_chaveSel);
			string rigId = pg == null ? null : _ChaveDoAlvoTab(pg, al);
			if (pg != null && _TemCirculoDeAssociar(pg, rigId))
				_tabCirculos = _DesenharCirculosDeAssociar(pg, rigId, false);
			// E a etiqueta do titulo da vista em que o Tab parou (tabelas nao
			// tem).
			if (pg != null && al.Tipo == "vista")
			{
				var vfo = pg.Vista(al.Id);
				// Schedules have no title label, whether flagged on the sheet view or on its item.
				if (vfo != null && !vfo.EhTabela && !_EhTabela(_ItemDaVista(al.Id)))
					_tabTitulo = _DesenharEtiquetaDoTitulo(vfo, al.Caixa);
			}
		}

		private void _RemoverDestaqueTab()
		{
			if (_tabDestaque != null) _canvasFolha?.Children.Remove(_tabDestaque);
			if (_tabEtiqueta != null) _canvasFolha?.Children.Remove(_tabEtiqueta);
			if (_tabTitulo != null) _canvasFolha?.Children.Remove(_tabTitulo);
			_tabTitulo = null;
			_tabDestaque = null; _tabEtiqueta = null;
			if (_tabCirculos != null)
				foreach (var c in _tabCirculos) _canvasFolha?.Children.Remove(c);
			_tabCirculos = null;
		}

		private void _LimparTab()
		{
			_RemoverDestaqueTab();
			_tabLista = null;
			_tabIndice = -1;
		}

		// ====== Tab: abre a ferramenta do alvo aceso ======
		// Um clique com um alvo aceso pelo Tab abre a mesma ferramenta que o
		// clique comum nele abriria. false = sem alvo aceso.
		private bool _CliqueNoDestaqueTab()
		{
			// A lit target needs a valid index and a highlight still on the canvas; otherwise the
			// click is an ordinary one.
			if (_tabLista == null || _tabIndice < 0 || _tabIndice >= _tabLista.Count) return false;
			if (_tabDestaque == null) return false;
			var al = _tabLista[_tabIndice];
			// The cycle is cleared before the target is selected, since selecting can redraw the
			// sheet and the highlight would point at stale elements.
			_LimparTab();
			_SelecionarAlvo(al);
			return true;
		}

		// Abre a ferramenta de cada tipo de alvo: titulo abre o popup do
		// titulo, vista seleciona na folha e na aba, forma seleciona a forma,
		// o resto seleciona na folha.
		private void _SelecionarAlvo(AlvoTab a)
		{
			switch (a.Tipo)
			{
				case "titulo":
					_AbrirPopupTitulo(a.Id);
					break;
				case "vista":
					_vistaSelFolha = a.Id;
					_RenderFolha();
					_SelecionarVistaNaAba(a.Id);
					break;
				case "forma":
					_SelecionarForma(a.FormaId);
					break;
				case "carimbo":
					_SelecionarNaFolha(a.Id);
					_RenderFolha();
					break;
				default:
					_SelecionarNaFolha(a.Id);
					break;
			}
		}

		// ====== Tab na folha: teclado e mouse ======
		// Liga o menu de contexto, o Tab da pagina, o fim do ciclo quando o
		// mouse anda e o clique sobre o destaque.
		private void _LigarTabNaFolha(Grid page)
		{
			_LigarMenuContexto(page);
			page.PreviewKeyDown += page_PreviewKeyDown_Tab;
			_canvasFolha.MouseMove += (s, e) =>
			{
				// Mouse andando sem Tab: o ciclo zera (senao o primeiro Tab
				// da proxima vez pula um alvo achando que ja passou)
				if (_tabLista != null && (_PontoNaFolha() - _tabPonto).Length > 3
					&& !_MouseNoFocoDoTab())
					_LimparTab();
			};
			// Clicar com um alvo aceso pelo Tab abre a ferramenta dele.
			_canvasFolha.PreviewMouseLeftButtonDown += (s, e) =>
			{
				_circulosEscondidos = null;
				// Clique fora da lista de elos: fecha a lista.
				_FecharListaDeElosSeFora(e.OriginalSource);
				// Clique no circulo de associar ou na etiqueta do titulo: eles
				// tem o proprio handler.
				if (_EhCirculoDeAssociar(e.OriginalSource) || _EhEtiquetaDoTitulo(e.OriginalSource))
					return;
				// Com alvo aceso, ou sobre uma forma por cima de vista, o
				// clique e tratado aqui.
				if (_CliqueNoDestaqueTab() || _CliqueEmFormaSobreVista(e))
					e.Handled = true;
			};
		}

		private bool _MouseNoFocoDoTab()
		{
			// Without circles or a title label there is nothing to reach, so any movement may end
			// the cycle.
			if ((_tabCirculos == null || _tabCirculos.Count == 0) && _tabTitulo == null) return false;
			if (_tabLista == null || _tabIndice < 0 || _tabIndice >= _tabLista.Count) return false;
			var cx = _tabLista[_tabIndice].Caixa;
			// The box is grown by the chip radius so the associate circles on its edges count as
			// inside.
			cx.Inflate(M_RAIO_CHIP, M_RAIO_CHIP);
			if (_tabTitulo != null)
				cx.Union(new Rect(Canvas.GetLeft(_tabTitulo), Canvas.GetTop(_tabTitulo),
					_tabTitulo.DesiredSize.Width, _tabTitulo.DesiredSize.Height));
			return cx.Contains(_PontoNaFolha());
		}

		// A origem do clique pode ser um DESCENDENTE do circulo - a tag esta
		// no elemento raiz, entao sobe a arvore visual procurando.
		private static bool _EhCirculoDeAssociar(object origem)
		{
			for (DependencyObject o = origem as DependencyObject; o != null;
				o = o is Visual ? VisualTreeHelper.GetParent(o) : null)
			{
				var fe = o as FrameworkElement;
				if (fe != null && fe.Tag is string t && t.StartsWith("elo-canto:", StringComparison.Ordinal))
					return true;
			}
			return false;
		}

		// Teclas que a janela recebe fora da pagina sao repassadas pra ela.
		private void _LigarTeclasForaDaPagina(Grid page)
		{
			// Liga agora e de novo no Loaded da pagina, pra pegar a janela
			// mesmo quando ela ainda nao existia na primeira vez.
			Action liga = () =>
			{
				var w = _window ?? Window.GetWindow(page);
				// Handlers are attached once per window; the same window seen again on a later
				// Loaded is skipped so keys are not forwarded twice.
				if (w == null || ReferenceEquals(w, _janelaDasTeclas)) return;
				_janelaDasTeclas = w;
				w.PreviewKeyDown += (s, e) =>
					_RepassarTecla(page, e, Keyboard.PreviewKeyDownEvent);
				w.PreviewKeyUp += (s, e) =>
					_RepassarTecla(page, e, Keyboard.PreviewKeyUpEvent);
			};
			liga();
			page.Loaded += (s, e) => liga();
		}

		// Repassa pra pagina uma tecla que nasceu fora dela.
		private void _RepassarTecla(Grid page, KeyEventArgs e, RoutedEvent evento)
		{
			if (_TelaCoberta) return;
			if (e.Handled || !_telaNova || !page.IsVisible) return;
			// Tecla que ja nasceu dentro da pagina chega por ela mesma.
			if (_DentroDe(e.OriginalSource as DependencyObject, page)) return;
			// Entrega uma copia do evento pra pagina e devolve o Handled.
			var e2 = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, e.Key) { RoutedEvent = evento };
			page.RaiseEvent(e2);
			if (e2.Handled) e.Handled = true;
		}

		// O pai visual nao chega sempre: fora da arvore visual vale a logica.
		private static bool _DentroDe(DependencyObject o, DependencyObject pai)
		{
			// Elements outside the visual tree, such as popup content, have no visual parent, so
			// the logical parent is followed instead.
			for (var d = o; d != null; d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
				? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
				if (ReferenceEquals(d, pai)) return true;
			return false;
		}

		// Esc no modo de elo: guarda a folha selecionada pra esconder os
		// circulos e sai do modo.
		private void _SairEloModoPorEsc()
		{
			// The selected sheet key is stored so its circles stay hidden after link mode ends;
			// the next click on the canvas resets it.
			_circulosEscondidos = _ChaveSelecionada();
			_SairEloModo();
		}

		private void _EloEscEsconderBorda()
		{
			// Only a border actually shown by link mode is remembered as hidden and cleared.
			if (_eloBordaDe == null) return; // Esc noutra coisa - nao toca borda nenhuma
			_eloBordaEscondida = _eloBordaDe;
			_LimparPontosDeBorda();
		}

		// Camada dos popups do titulo: Canvas por cima da pagina, nas 3
		// colunas. Clique fora do popup (e fora de lista aberta) fecha o
		// popup; com a caixa de escala aberta, confirma a escala.
		private void _MontarCamadaPopupTitulo(Grid page)
		{
			_camadaPopupTitulo = new Canvas { Background = null };
			Grid.SetColumnSpan(_camadaPopupTitulo, 3);
			Panel.SetZIndex(_camadaPopupTitulo, 55);
			page.Children.Add(_camadaPopupTitulo);
			page.PreviewMouseDown += (s, e) =>
			{
				// While the patterns panel is open the popup is left alone, so clicks inside that
				// panel do not close it.
				if (_popupTitulo == null || _padAberta) return;
				var dep = e.OriginalSource as DependencyObject;
				if (_DentroDoPopup(dep)) return;
				if (_ListaAbertaNoCartao()) return;
				// With the custom scale box open, a click outside confirms the typed scale and
				// keeps the popup open.
				if (_caixaEscalaAberta)
				{
					_ConfirmarEscalaPersonalizada(_escalaDoCartao);
					return;
				}
				_FecharPopupTitulo();
			};
			page.PreviewKeyDown += (s, e) =>
			{
				// Esc no modo de elo: sai do modo.
				if (e.Key == Key.Escape && _eloModo)
				{
					e.Handled = true;
					_SairEloModoPorEsc();
					return;
				}
				// Esc com os padroes abertos: fecha so os padroes.
				if (e.Key == Key.Escape && _padAberta)
				{
					e.Handled = true;
					_FecharPadroes();
					return;
				}
				// Esc com o popup do titulo aberto: fecha o popup - o mesmo do
				// clique fora. Lista aberta ou caixa de escala aberta passam.
				if (e.Key != Key.Escape || _popupTitulo == null
					|| _ListaAbertaNoCartao() || _caixaEscalaAberta) return;
				e.Handled = true;
				_FecharPopupTitulo();
			};
		}

		// Sobe a arvore visual e, onde ela acaba, a logica, procurando o
		// popup do titulo ou a lista de familias.
		private bool _DentroDoPopup(DependencyObject o)
		{
			try
			{
				while (o != null)
				{
					if (ReferenceEquals(o, _popupTitulo) || ReferenceEquals(o, _listaFamilias)) return true;
					// A ComboBox item lives in a separate dropdown tree; jumping to its owning
					// control lets a click in an open list count as inside the popup.
					if (o is ComboBoxItem cbi) o = ItemsControl.ItemsControlFromItemContainer(cbi);
					else
					{
						var par = o is Visual || o is Visual3D ? VisualTreeHelper.GetParent(o) : null;
						// When the visual tree ends, the templated parent, then the element
						// parent, then the logical parent carry the walk on.
						if (par == null)
						{
							var fe = o as FrameworkElement;
							par = fe?.TemplatedParent ?? fe?.Parent ?? LogicalTreeHelper.GetParent(o);
						}
						o = par;
					}
				}
			}
			catch { }
			return false;
		}

		private bool _ListaAbertaNoCartao()
		{
			return _popupTitulo != null && _Combos(_popupTitulo).Any(c => c.IsDropDownOpen);
		}
	}
}
