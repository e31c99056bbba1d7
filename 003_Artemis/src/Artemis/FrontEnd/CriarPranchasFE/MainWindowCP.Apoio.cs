/*
 * Small helpers that the other parts of the window share: a lazily created image cache, item ids,
 * frozen brushes, checks for duplicate sheet numbers, keys for edited schedule columns, fit tests
 * for selection handles, and the choice of decode width. Column previews are matched by a key
 * built from the view id and the edited widths, so an image or height that arrives late is used
 * only if the widths have not changed since. The zoom helpers keep one ZoomDaFolha per open sheet,
 * scale the base geometry by it, and after zooming in schedule a redraw at idle priority so images
 * decoded too small are read again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;
using ComboBox = System.Windows.Controls.ComboBox;
using Image = System.Windows.Controls.Image;

namespace Artemis.FrontEnd.CriarPranchasFE
{
	// os ajudantes pequenos que as partes da janela chamam
	public partial class MainWindowCP
	{
		// o cache das imagens decodificadas: 256 MB
		CacheDeImagens _Cache => _cacheImagens ??= new CacheDeImagens(256L * 1024 * 1024);

		/// <summary>
		/// A null item or a null Id both give -1.
		/// </summary>
		private static long _IdDe(PlaceableItem it) => it?.Id == null ? -1L : Autodesk.Revit.DB.ElementIdCompat.ValorId(it.Id);

		private static Brush _Brush(string hex)
		{
			// Freezing makes the brush read-only, so it can be shared and used from other threads
			// without change tracking.
			var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
			b.Freeze();
			return b;
		}

		private static bool _EhTabela(PlaceableItem it) => it != null && (it.Type == PlaceableType.Tabela || it.Type == PlaceableType.ListaMateriais);

		private bool _PodeReexportarColunas => _RenderPrevias && (_TemRevit || _rigExportarColunas != null);
		private bool _TemLeituraDeElementos => _TemRevit || _rigLerElementos != null;

		/// <summary>
		/// A conflict needs a marked, numbered line that is not an existing sheet, plus either
		/// another marked line or a sheet already in the document with the same number, compared
		/// ignoring case: "A-01" clashes with "a-01".
		/// </summary>
		private bool _EmConflitoDeNumero(PlanoLinha l) =>
			l != null && l.Marcada && !string.IsNullOrEmpty(l.Numero) && l.Existente == null
			&& (_plano.Linhas.Any(o => !ReferenceEquals(o, l) && o.Marcada && string.Equals(o.Numero, l.Numero, StringComparison.OrdinalIgnoreCase))
				|| (_pranchasDoc ?? new List<PranchaExistente>()).Any(x => string.Equals(x.Numero, l.Numero, StringComparison.OrdinalIgnoreCase)));

		/// <summary>
		/// With id 12 and widths {30, 45.26} this gives "colunas:12:30.0;45.3"; null widths give
		/// "colunas:12:".
		/// </summary>
		private static string _ChaveDasColunas(long id, double[] novas)
			=> "colunas:" + id.ToString(CultureInfo.InvariantCulture) + ":"
			+ string.Join(";", (novas ?? new double[0]).Select(x => x.ToString("0.0", CultureInfo.InvariantCulture)));

		private bool _ColunasSaoAsAtuais(PedidoPrevia p)
		{
			var c = _edicao?.Colunas(p.TabelaColunasId);
			// A preview requested for earlier widths no longer matches the key and is not treated
			// as current.
			return c != null && _ChaveDasColunas(p.TabelaColunasId, c.Novas) == p.Chave;
		}

		// os 8 pontos da borda cabem numa caixa de pelo menos 24 px; o do meio pede CABE_MEIO_PX
		private static bool _PontoCabe(int i, double larg, double alt)
		{
			// The nine points form a 3x3 grid in row order: i % 3 is the column and i / 3 the row.
			// Point 1 (top middle) needs only the width, point 3 (left middle) needs only the
			// height, and the corners 0, 2, 6 and 8 always fit.
			if (i == 4) return larg >= CABE_MEIO_PX && alt >= CABE_MEIO_PX;
			bool meioX = i % 3 == 1, meioY = i / 3 == 1;
			return (!meioX || larg >= M_S6) && (!meioY || alt >= M_S6);
		}

		// as alcas do recorte: um lado pede a outra medida de pelo menos 24 px; um canto, as duas
		private static bool _LadoCabe(string lado, double larg, double alt)
		{
			// A left or right handle sits at mid-height, so it needs the height; a top or bottom
			// one needs the width, and "TL" needs both.
			bool horizontal = lado.Contains("L") || lado.Contains("R"), vertical = lado.Contains("T") || lado.Contains("B");
			return (!horizontal || alt >= M_S6) && (!vertical || larg >= M_S6);
		}

		// a largura de decodificacao em degraus, para o cache nao guardar uma imagem por pixel
		private static int _DegrauDe(double larguraPx)
		{
			int[] degraus = { IMG_MINI, IMG_MEDIA, 800, IMG_GRANDE, IMG_2000 };
			// The first step not smaller than the width wins; anything wider than every step is
			// capped at IMG_2000.
			foreach (int d in degraus) if (larguraPx <= d) return d;
			return IMG_2000;
		}

		private int _DegrauDaFolha(string arquivo, double larguraPx, long vistaId, bool carimbo, bool naTela)
		{
			// fora da tela basta o degrau menor; na tela, o da largura com o zoom
			int d = _DegrauDe(naTela ? larguraPx * Math.Max(1, _ZoomAtual(false)?.Z ?? 1) : larguraPx / 2);
			double grande = _LarguraDoArquivo(arquivo);
			// The step never exceeds the file's own pixel width; when that width is unknown (0),
			// the step stands.
			return grande > 0 ? (int)Math.Min(d, grande) : d;
		}

		private static string _MarcaNoArmazem(string marca) => string.IsNullOrEmpty(marca) ? null : marca;

		// a largura em pixels do arquivo de imagem, lida do cabecalho uma vez
		private double _LarguraDoArquivo(string caminho)
		{
			if (string.IsNullOrEmpty(caminho)) return 0;
			// Failures are also remembered as 0, so an unreadable file is not opened again.
			if (_larguraDoArquivo.TryGetValue(caminho, out double w)) return w;
			try
			{
				using (var fs = File.OpenRead(caminho))
					w = BitmapFrame.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).PixelWidth;
			}
			catch { w = 0; }
			_larguraDoArquivo[caminho] = w;
			return w;
		}

		/// <summary>
		/// Edited widths take precedence over the widths read from the view.
		/// </summary>
		private double[] _LargurasDe(VistaNaFolha v) => _edicao?.Colunas(v.VistaId)?.Novas ?? v.LargurasColunaMm;

		// o quanto a tabela cresce em largura com as colunas novas
		private double _DeltaColunas(VistaNaFolha v)
		{
			var c = _edicao?.Colunas(v.VistaId);
			if (c?.Novas == null || c.Originais == null) return 0;
			// Widths edited from 30+40 to 30+50 give +10 mm.
			return c.Novas.Sum() - c.Originais.Sum();
		}

		// a altura real so o Revit da: a prevista e a mesma
		private double _DeltaAlturaColunas(VistaNaFolha v)
		{
			string k = _ChaveDasColunas(v.VistaId, _edicao?.Colunas(v.VistaId)?.Novas);
			// The height comes from the same key as the exported column image; until one has
			// arrived the change is 0.
			return _colunasAltura != null && _colunasAltura.TryGetValue(k, out double h) ? h - v.HMm : 0;
		}

		private string _GuardarImagemDoItem(string planoId, string chave, string marca, string caminho, bool preset, ref string msg)
		{
			string aviso;
			var g = ArmazemDePrevias.Guardar(planoId, chave, _MarcaNoArmazem(marca), caminho, out aviso, guardarAnterior: preset);
			// A warning replaces msg only when there is one, so an earlier message is kept
			// otherwise.
			if (!string.IsNullOrEmpty(aviso)) msg = aviso;
			return g;
		}

		// o zoom da prancha aberta
		private ZoomDaFolha _ZoomAtual(bool criar)
		{
			if (_chaveSel == null) return null;
			// Without criar, a sheet that was never zoomed gives null.
			if (!_zoomPorFolha.TryGetValue(_chaveSel, out var z) && criar) _zoomPorFolha[_chaveSel] = z = new ZoomDaFolha();
			return z;
		}

		private GeometriaFolha _ComZoom(GeometriaFolha g)
		{
			// The unzoomed geometry is kept before scaling.
			_geoBase = g;
			var z = _ZoomAtual(false);
			if (z == null || !g.Valida) return g;
			// Sizes are multiplied by Z, while the pan offsets Dx/Dy are added unscaled; Z = 2
			// turns Escala 0.5 into 1.
			g.Escala *= z.Z; g.FolhaW *= z.Z; g.FolhaH *= z.Z;
			g.MargemEsqPx *= z.Z; g.MargemTopPx *= z.Z; g.UtilW *= z.Z; g.UtilH *= z.Z;
			g.OX += z.Dx; g.OY += z.Dy;
			return g;
		}

		private bool _ZoomOcupado() => _zoomEmCurso;

		private void _ZoomAtualizarRotulo()
		{
			// Zoom 1.25 shows as "125%".
			if (_lblZoom != null) _lblZoom.Text = Math.Round((_ZoomAtual(false)?.Z ?? 1) * 100).ToString(CultureInfo.InvariantCulture) + "%";
		}

		// depois do zoom, as imagens que ficaram pequenas para o tamanho novo sao lidas de novo
		private void _ZoomIniciarMelhoria()
		{
			if ((_ZoomAtual(false)?.Z ?? 1) <= 1) return;
			// Idle priority lets pending input and rendering finish first, and the check skips the
			// redraw if another zoom has started meanwhile.
			_Dispatcher?.BeginInvoke(new Action(() => { if (!_zoomEmCurso) _RenderFolhaDeFundo(); }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
		}

		private static Brush _TintaSobrePapel() => Brushes.Black;

		private static ControlTemplate _FlatButtonTemplate()
		{
			// The template defines no triggers: a Border takes the button's own background, border
			// and padding, and the content is centered inside it.
			var t = new ControlTemplate(typeof(Button));
			var b = new FrameworkElementFactory(typeof(Border));
			b.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
			b.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
			b.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
			b.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
			var c = new FrameworkElementFactory(typeof(ContentPresenter));
			c.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
			c.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
			b.AppendChild(c);
			t.VisualTree = b;
			return t;
		}

		private static void _AplicarEstiloCombo(ComboBox c)
		{
			if (c == null) return;
			c.Background = ArtemisTheme.FundoCardBrush;
			c.Foreground = ArtemisTheme.TextoCorpoBrush;
			c.BorderBrush = ArtemisTheme.BordaBrush;
			c.FontFamily = M_FONTE;
			c.VerticalContentAlignment = VerticalAlignment.Center;
		}

		private ComboBox _ComboPref(string tag, double largura = 0)
		{
			var c = new ComboBox { Tag = tag, Height = CARIMBO_MIN_PX, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
			if (largura > 0) c.Width = largura;
			_AplicarEstiloCombo(c);
			return c;
		}

		private static TextBlock _SubtituloPref(string texto) => new TextBlock
		{
			Text = texto, FontSize = 12, FontWeight = FontWeights.SemiBold, FontFamily = M_FONTE,
			Foreground = ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 12, 0, 6)
		};

		private string _ExpandirModeloDeTitulo(string modelo, PlaceableItem it)
			=> ModeloDeTitulo.Expandir(modelo, it.Name, _NivelNomeDe(it), "", it.Discipline, it.Scale);
	}
}
