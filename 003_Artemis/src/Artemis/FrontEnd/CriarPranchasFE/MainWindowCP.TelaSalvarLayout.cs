/*
 * Builds the pieces of the save-layout screen: how marked areas are drawn on the sheet, mouse
 * dragging to mark new areas, highlighting the selected item, and the left column with the layout
 * name and collapsible review sections. The three sheet mouse handlers share _inicioMarca,
 * _arrastando and _elastico. On release, MarcarArea converts the dragged pixel corners to
 * millimetres with _ox, _oy and _esc and appends an area to Pacote.Areas. Sheet millimetres
 * measure Y upward from the bottom (FolhaHMm minus Y), while canvas pixels grow downward.
 * _ColunaDaLista assembles its groups through _Secao, which builds each card and fills it through
 * a callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE;

public partial class MainWindowCP
{
/// <summary>
/// Tela de Salvar layout: nomear o layout e revisar o que vai junto.
/// </summary>
internal sealed partial class TelaSalvarLayout
{
	/// <summary>Desenha a área marcada: o véu quando cobre, o contorno
	/// tracejado, o selo com o tipo de área e, se fixo, o título.</summary>
	private void _PorArea(CriarPranchasEngine.ItemDoLayout i, Rect r, bool cobrir)
	{
		// The veil is white at alpha 205 of 255, so the item underneath shows faintly. Because it
		// is not hit-testable, clicks still reach the sheet.
		if (cobrir)
		{
			var fura = new Border { Background = new SolidColorBrush(Color.FromArgb(205, 255, 255, 255)) };
			fura.IsHitTestVisible = false;
			fura.Tag = "area-veu";
			_Por(fura, r);
		}
		var contorno = new Rectangle
		{
			Stroke = ArtemisTheme.BotaoPrimarioBrush,
			StrokeThickness = 1.5,
			StrokeDashArray = new DoubleCollection { 5, 3 },
			Fill = Brushes.Transparent,
			IsHitTestVisible = false,
			Tag = "area",
		};
		Panel.SetZIndex(contorno, Z_CONTORNO);
		_Por(contorno, r);

		var selo = new Border
		{
			Background = ArtemisTheme.NavAtivoFundoBrush,
			CornerRadius = new CornerRadius(3),
			Padding = new Thickness(4, 1, 4, 1),
			IsHitTestVisible = false,
			Tag = "area-selo",
			Child = new TextBlock
			{
				Text = "Área " + i.TipoDeArea,
				FontSize = 9.5,
				FontWeight = FontWeights.SemiBold,
				Foreground = ArtemisTheme.BotaoPrimarioBrush,
			},
		};
		// The seal sits 3 px inside the top-left corner of the area rectangle.
		Canvas.SetLeft(selo, r.X + 3);
		Canvas.SetTop(selo, r.Y + 3);
		Panel.SetZIndex(selo, 30);
		_folha.Children.Add(selo);

		// A etiqueta do título respeita o deslocamento fixado no item.
		if (i.TituloFixo && (Math.Abs(i.TituloRelXMm) > 0.01 || Math.Abs(i.TituloRelYMm) > 0.01))
		{
			var gota = new Border
			{
				Background = ArtemisTheme.BotaoPrimarioBrush,
				CornerRadius = new CornerRadius(2),
				Padding = new Thickness(3, 0, 3, 0),
				IsHitTestVisible = false,
				Tag = "area-titulo",
				Child = new TextBlock { Text = "Título", FontSize = 8.5, Foreground = ArtemisTheme.TextoSobreAcentoBrush },
			};
			// Measuring with unbounded size fills DesiredSize before the element joins the canvas,
			// so the tag can be centred on its point.
			gota.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			var cx = _ox + (i.XMm + i.TituloRelXMm) * _esc;
			// Y is flipped because sheet millimetres grow upward. Example: _oy 20, FolhaHMm 297,
			// YMm 100, TituloRelYMm 10 and _esc 2 give cy = 20 + (297 − 100 − 10) × 2 = 394.
			var cy = _oy + (Pacote.FolhaHMm - i.YMm - i.TituloRelYMm) * _esc;
			Canvas.SetLeft(gota, cx - gota.DesiredSize.Width / 2.0);
			Canvas.SetTop(gota, cy - gota.DesiredSize.Height / 2.0);
			Panel.SetZIndex(gota, 30);
			_folha.Children.Add(gota);
		}
	}

	/// <summary>Começa a marcar uma área na folha: o elástico tracejado segue
	/// o mouse até soltar.</summary>
	private void _FolhaDown(object s, MouseButtonEventArgs e)
	{
		// Outside marking mode the press is left unhandled and nothing starts.
		if (!Marcando) return;
		_inicioMarca = e.GetPosition(_folha);
		_arrastando = true;
		_elastico = new Rectangle
		{
			Stroke = ArtemisTheme.StatusErroTextoBrush,
			StrokeThickness = 1.5,
			StrokeDashArray = new DoubleCollection { 4, 3 },
			Fill = Brushes.Transparent,
			IsHitTestVisible = false,
			Tag = "elastico",
		};
		// The rectangle starts with no size at the press point; _FolhaMove gives it width and
		// height.
		Canvas.SetLeft(_elastico, _inicioMarca.X);
		Canvas.SetTop(_elastico, _inicioMarca.Y);
		_folha.Children.Add(_elastico);
		// Capturing the mouse keeps move and up events arriving even when the pointer leaves the
		// canvas.
		_folha.CaptureMouse();
		e.Handled = true;
	}

	private void _FolhaMove(object s, MouseEventArgs e)
	{
		if (!_arrastando || _elastico == null) return;
		var p = e.GetPosition(_folha);
		// Min and Abs normalise the rectangle, so dragging up or left still yields a positive
		// width and height anchored at the top-left.
		Canvas.SetLeft(_elastico, Math.Min(p.X, _inicioMarca.X));
		Canvas.SetTop(_elastico, Math.Min(p.Y, _inicioMarca.Y));
		_elastico.Width = Math.Abs(p.X - _inicioMarca.X);
		_elastico.Height = Math.Abs(p.Y - _inicioMarca.Y);
	}

	private void _FolhaUp(object s, MouseButtonEventArgs e)
	{
		// A release with no matching press on the sheet is ignored.
		if (!_arrastando) return;
		_arrastando = false;
		_folha.ReleaseMouseCapture();
		// Marking mode is switched off and the sheet redrawn whether MarcarArea accepts or rejects
		// the drag.
		MarcarArea(_inicioMarca, e.GetPosition(_folha));
		_elastico = null;
		DefinirMarcando(false);
		Redesenhar();
	}

	public bool MarcarArea(Point a, Point b)
	{
		// A scale of zero or less would make the pixel-to-millimetre division meaningless, so
		// nothing is added.
		if (_esc <= 0) return false;
		var pxW = Math.Abs(a.X - b.X);
		var pxH = Math.Abs(a.Y - b.Y);
		// A drag under 8 px in either direction counts as a stray click, returns false and adds
		// nothing.
		if (pxW < 8 || pxH < 8) return false;
		var xMm = (Math.Min(a.X, b.X) - _ox) / _esc;
		var yMm = (Math.Min(a.Y, b.Y) - _oy) / _esc;
		var wMm = pxW / _esc;
		var hMm = pxH / _esc;
		// The area is stored by its centre, with Y flipped. Example: _ox 10, _oy 20, _esc 2 and
		// corners (30,40)–(130,240) give wMm 50, hMm 100 and top-left 10,10 mm. The centre is then
		// X 35 and Y FolhaHMm − 60.
		Pacote.Areas.Add(new CarimboDeArea
		{
			XMm = xMm + wMm / 2,
			YMm = Pacote.FolhaHMm - yMm - hMm / 2,
			WMm = wMm,
			HMm = hMm,
		});
		_RefazerMarcadas();
		_AtualizarResumo();
		return true;
	}

	/// <summary>Destaca o item escolhido na lista e, se pedido, rola até a
	/// linha dele.</summary>
	public void Selecionar(string chave, bool rolar)
	{
		ItemSelecionado = chave;
		// Only the row whose key equals chave gets the highlight; a null chave clears every row.
		foreach (var par in _linhas)
		{
			par.Value.Background = par.Key == chave
				? ArtemisTheme.NavAtivoFundoBrush
				: Brushes.Transparent;
		}
		if (rolar && chave != null && _linhas.TryGetValue(chave, out var b))
		{
			// Any exception from BringIntoView is swallowed, so the selection and the redraw still
			// happen.
			try
			{
				b.BringIntoView();
			}
			catch
			{ }
		}
		Redesenhar();
	}

	private FrameworkElement _ColunaDaLista()
	{
		var col = new Grid();
		col.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		col.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

		var topo = new StackPanel { Margin = new Thickness(12) };
		topo.Children.Add(new TextBlock
		{
			Text = "Nome do layout",
			FontSize = 11.5,
			FontWeight = FontWeights.SemiBold,
			Foreground = ArtemisTheme.TextoTituloBrush,
			Margin = new Thickness(0, 0, 0, 4),
		});
		_nome = new TextBox
		{
			Text = Pacote.Nome ?? "",
			FontSize = 13,
			Padding = new Thickness(6, 4, 6, 4),
			Background = ArtemisTheme.InputFundoBrush,
			BorderBrush = ArtemisTheme.InputBordaBrush,
			Foreground = ArtemisTheme.InputTextoBrush,
			Cursor = Cursors.IBeam,
		};
		// The summary is recomputed on every keystroke in the name box.
		_nome.TextChanged += (s, e) => _AtualizarResumo();
		topo.Children.Add(_nome);
		var card = _Card(topo);
		card.Margin = new Thickness(0, 0, 0, 12);
		Grid.SetRow(card, 0);
		col.Children.Add(card);

		var miolo = new StackPanel { Margin = new Thickness(0, 0, 4, 0) };

		/* Para decidir: itens e parâmetros que pedem confirmação. */
		var confirmar = Avisos.Where(a => a.Gravidade == GravidadeDoAviso.Confirmar
			&& string.IsNullOrEmpty(a.Parametro)).ToList();
		// Confirmation warnings are split in two: those with no Parametro concern a whole item,
		// and those with one concern a single parameter.
		var deParametro = Avisos.Where(a => a.Gravidade == GravidadeDoAviso.Confirmar
			&& !string.IsNullOrEmpty(a.Parametro)).ToList();
		// This set records parameters already shown under "Para decidir". _Secao runs the fill
		// callback immediately, so the set is complete before the carimbo section reads it.
		var parametrosNaDecisao = new HashSet<ParametroDoLayout>();
		var chavesDecidir = new List<string>();
		// Item keys are deduplicated, and keys that resolve to no item or to a pure area are
		// skipped.
		foreach (var a in confirmar)
			if (!chavesDecidir.Contains(a.Item) && _Item(a.Item) is ItemDoLayout i && !_SoArea(i))
				chavesDecidir.Add(a.Item);
		// The count is the distinct items to decide plus every parameter warning.
		miolo.Children.Add(_Secao("Para decidir", ICONE_ALERTA, chavesDecidir.Count + deParametro.Count, true, c =>
		{
			foreach (var a in deParametro)
				if (_Item(a.Item) is ItemDoLayout i && i.Parametros.FirstOrDefault(x => x.Nome == a.Parametro) is ParametroDoLayout p
					&& parametrosNaDecisao.Add(p))
					c.Children.Add(_LinhaDeParametro(p, a.Texto));
			// All warning texts for the same item are joined with two spaces into a single row.
			foreach (var k in chavesDecidir)
				c.Children.Add(_LinhaDeItem(_Item(k), string.Join("  ", confirmar.Where(x => x.Item == k).Select(x => x.Texto)), true));
		}, "Nada para decidir"));

		/* Áreas marcadas para virar vistas. */
		var areas = Pacote.Itens.Where(_SoArea).ToList();
		miolo.Children.Add(_Secao("Áreas para vistas", ICONE_PRANCHA, areas.Count, false, c =>
		{
			foreach (var i in areas)
				c.Children.Add(_LinhaDeArea(i));
		}, null));

		/* Os itens que não pedem decisão vão junto. */
		var junto = Pacote.Itens.Where(i => !_SoArea(i) && !chavesDecidir.Contains(i.Chave)
			&& i.Tipo != TipoDeItemDoLayout.Forma).ToList();
		// As formas ficam agrupadas numa linha só, em vez de uma linha por forma.
		var formas = Pacote.Itens.Where(i => i.Tipo == TipoDeItemDoLayout.Forma
			&& !chavesDecidir.Contains(i.Chave)).ToList();
		// The grouped forms row adds exactly one to the count, however many forms there are.
		miolo.Children.Add(_Secao("Vai junto", ICONE_CHECK, junto.Count + (formas.Count > 0 ? 1 : 0), false, c =>
		{
			foreach (var i in junto)
				c.Children.Add(_LinhaDeItem(i, null, false));
			if (formas.Count > 0)
				c.Children.Add(_LinhaDeFormas(formas));
		}, null));

		// Only the first Carimbo item supplies parameters.
		var carimbo = Pacote.Itens.FirstOrDefault(i => i.Tipo == TipoDeItemDoLayout.Carimbo);
		var outros = carimbo?.Parametros.Where(x => !parametrosNaDecisao.Contains(x)).ToList();
		// Without a carimbo, outros is null and the section is omitted.
		if (outros != null && outros.Count > 0)
		{
			// Parâmetros do carimbo que não viraram decisão.
			miolo.Children.Add(_Secao("Parâmetros do carimbo", ICONE_LAPIS, outros.Count, false, c =>
			{
				foreach (var p in outros)
					c.Children.Add(_LinhaDeParametro(p, null));
			}, null));
		}

		// This section starts with a count of 0. Its filler stores the body panel in
		// _listaMarcadas, and _Secao stores its count text in _contaMarcadas, so _RefazerMarcadas
		// must run after this line.
		_secaoMarcadas = _Secao("REVISAR marcados na folha", ICONE_ALERTA, 0, true, c => _listaMarcadas = c, null);
		miolo.Children.Add(_secaoMarcadas);
		_RefazerMarcadas();

		_rolagem = new ScrollViewer
		{
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
			Content = miolo,
		};
		Grid.SetRow(_rolagem, 1);
		col.Children.Add(_rolagem);
		return col;
	}

	/// <summary>Cabeçalho clicável que recolhe um grupo.</summary>
	private FrameworkElement _Secao(string titulo, string icone, int n, bool aberta,
		Action<StackPanel> encher, string seVazia)
	{
		var cartao = new Border
		{
			Background = ArtemisTheme.FundoCardBrush,
			BorderBrush = ArtemisTheme.BordaBrush,
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(ESCALA_MAX),
			Margin = new Thickness(0, 0, 0, ESCALA_MAX),
			Tag = "secao:" + titulo,
		};
		var pilha = new StackPanel();
		var cab = new Border
		{
			Background = Brushes.Transparent,
			Padding = new Thickness(12, 9, ESCALA_MAX, 9),
			Cursor = Cursors.Hand,
			CornerRadius = new CornerRadius(ESCALA_MAX),
		};
		var linha = new Grid();
		linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		var ico = _IconePath(icone, ArtemisTheme.TextoTituloBrush, 16, 1.4);
		ico.Margin = new Thickness(0, 0, 8, 0);
		Grid.SetColumn(ico, 0);
		linha.Children.Add(ico);
		var txt = new TextBlock
		{
			Text = titulo,
			FontSize = 12.5,
			FontWeight = FontWeights.SemiBold,
			Foreground = ArtemisTheme.TextoTituloBrush,
			VerticalAlignment = VerticalAlignment.Center,
		};
		Grid.SetColumn(txt, 1);
		linha.Children.Add(txt);
		var contaTxt = new TextBlock
		{
			Text = n.ToString(CultureInfo.InvariantCulture),
			FontSize = 11.5,
			Foreground = ArtemisTheme.TextoDicaBrush,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, 0, 8, 0),
			Tag = "conta",
		};
		// The "REVISAR" title prefix is how the count label of the marked-areas section is
		// recognised and kept for later updates.
		if (titulo.StartsWith("REVISAR", StringComparison.Ordinal)) _contaMarcadas = contaTxt;
		Grid.SetColumn(contaTxt, 2);
		linha.Children.Add(contaTxt);
		var chev = _IconePath(ICONE_CHEVRON, ArtemisTheme.TextoDicaBrush, 16, 1.5);
		chev.RenderTransformOrigin = new Point(0.5, 0.5);
		// The chevron turns 180 degrees while the section is open.
		chev.RenderTransform = new RotateTransform(aberta ? 180 : 0);
		Grid.SetColumn(chev, 3);
		linha.Children.Add(chev);
		cab.Child = linha;
		var corpo = new StackPanel { Margin = new Thickness(0, 0, 0, 6), Visibility = aberta ? Visibility.Visible : Visibility.Collapsed };
		// The body is filled once, at build time; clicking the header afterwards only toggles its
		// visibility.
		encher(corpo);
		// The empty-state text appears only when the caller passed one and the filler added no
		// rows.
		if (corpo.Children.Count == 0 && seVazia != null)
			corpo.Children.Add(new TextBlock { Text = seVazia, FontSize = 11.5, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(12, 0, 12, 6) });
		cab.MouseEnter += (s, e) => cab.Background = ArtemisTheme.FundoSecaoSutilBrush;
		cab.MouseLeave += (s, e) => cab.Background = Brushes.Transparent;
		cab.MouseLeftButtonDown += (s, e) =>
		{
			// The click is marked handled so it does not bubble to parent elements.
			e.Handled = true;
			var abre = corpo.Visibility != Visibility.Visible;
			corpo.Visibility = abre ? Visibility.Visible : Visibility.Collapsed;
			chev.RenderTransform = new RotateTransform(abre ? 180 : 0);
		};
		pilha.Children.Add(cab);
		pilha.Children.Add(corpo);
		cartao.Child = pilha;
		return cartao;
	}

	/// <summary>Miniatura do item, para o usuário reconhecê-lo na lista.</summary>
	private FrameworkElement _Miniatura(CriarPranchasEngine.ItemDoLayout i)
	{
		var moldura = new Border
		{
			Width = 40,
			Height = 40,
			CornerRadius = new CornerRadius(5),
			BorderBrush = ArtemisTheme.BordaBrush,
			BorderThickness = new Thickness(1),
			Background = Brushes.White,
			Margin = new Thickness(0, 0, ESCALA_MAX, 0),
			VerticalAlignment = VerticalAlignment.Top,
		};
		// If no image is stored for the key, or _Bitmap returns null, the frame falls back to an
		// icon: the eye for Imagem items and the sheet for every other type.
		BitmapSource bmp = _imagens.TryGetValue(i.Chave, out var p) ? _Bitmap(p, 700) : null;
		if (bmp != null)
		{
			moldura.Child = new Image
			{
				Source = bmp,
				Stretch = Stretch.Uniform,
				Margin = new Thickness(2),
			};
		}
		else
		{
			var fb = _IconePath(i.Tipo == TipoDeItemDoLayout.Imagem ? ICONE_OLHO : ICONE_FOLHA,
				ArtemisTheme.TextoDicaBrush, 16, 1.3);
			fb.HorizontalAlignment = HorizontalAlignment.Center;
			fb.VerticalAlignment = VerticalAlignment.Center;
			moldura.Child = fb;
		}
		return moldura;
	}
}
}
