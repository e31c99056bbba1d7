/*
 * Handles the sheet editor's internal-element editing and the links (elos) that tie one sheet item
 * to another item or to a fitting rail. Pointer release and arrow keys turn a displacement into
 * millimetres and move the unlocked selected elements. Links use a key per item ("v:", "i:", "f:",
 * "t:", "c:", "e:", "p:"), and _CaixasDaFolha builds boxes in sheet millimetres with the origin at
 * the bottom-left. _RecalcularElos feeds those boxes and the rails to MotorDeElos and applies the
 * displacements it returns. Rails come from the model through the preview queue (_GarantirEncaixes
 * then _RodarEncaixes) or from the sheet image, and are cached per sheet id in _encaixesFolha.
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
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE;

public partial class MainWindowCP
{
	private void _DetSoltar(Point pos, Rect rc)
	{
		// Read before clearing the drag state; a click without movement only redraws.
		var arrastou = _detAndou;
		_detArr = false;
		if (!arrastou)
		{
			_RenderFolha();
			return;
		}
		// Pixels become millimetres by dividing by pixels per mm; Y is negated because screen Y
		// grows downward while sheet Y grows upward, so dragging 10 px up at 2 px/mm gives dy =
		// +5.
		double dx = (pos.X - _detPega.X) / (rc.Width / _detConteudo.WMm);
		double dy = -(pos.Y - _detPega.Y) / (rc.Height / _detConteudo.HMm);
		_DetAplicar(dx, dy);
	}

	private void _DetAplicar(double dxMm, double dyMm)
	{
		// Every move carries the name of the view being edited, or an empty string when it is not
		// found.
		var nome = _ItemDaVista(_detId)?.Name ?? "";
		foreach (var id in _detSel)
		{
			var el = _detConteudo.Elementos.FirstOrDefault(x => x.Id == id);
			// Ids that no longer exist in the content, and locked elements, are skipped without
			// stopping the loop.
			if (el == null || el.Travado)
				continue;
			_edicao.MoverInterno(_detId, id, nome, dxMm, dyMm);
		}
		// Runs once after the whole batch, not once per element.
		_DepoisDeEditar(false, true);
	}

	/// <summary>Esc sai da edicao; Tab anda pelos elementos; setas movem o que estiver
	/// selecionado (0,5 mm, 5 mm com Shift).</summary>
	private bool _TeclaEdicaoInterna(KeyEventArgs e)
	{
		// Keys typed into a panel text box are returned as unhandled so the box receives them.
		if (Keyboard.FocusedElement is TextBox)
			return false; // digitando num numero no painel: a tecla nao pertence ao editor
		if (e.Key == Key.Escape)
		{
			_SairEdicaoInterna();
			return true;
		}
		if (e.Key == Key.Tab)
		{
			var ids = _detConteudo.Elementos.Select(x => x.Id).ToList();
			if (ids.Count == 0)
				return true;
			// With zero or several selected, the cycle starts from -1, so Tab picks the first
			// element and Shift+Tab picks the last; an id missing from the list also yields -1.
			int atual = _detSel.Count == 1
				? ids.IndexOf(_detSel.First())
				: -1;
			int prox;
			// Shift+Tab wraps from the first element (or none) to the last; plain Tab wraps with
			// modulo, e.g. index 2 of 3 goes to 0.
			if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 || _rigShiftTab)
				prox = atual <= 0 ? ids.Count - 1 : atual - 1;
			else
				prox = (atual + 1) % ids.Count;
			_detSel.Clear();
			_detSel.Add(ids[prox]);
			_RenderFolha();
			return true;
		}
		if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down)
		{
			// Arrow keys are swallowed even when nothing is selected, so they do not reach other
			// handlers.
			if (_detSel.Count == 0)
				return true;
			double passo = (_Teclas & ModifierKeys.Shift) != 0 ? 5.0 : 0.5;
			double dx = e.Key == Key.Left ? -passo : (e.Key == Key.Right ? passo : 0);
			// Up is positive because sheet millimetres grow upward, the opposite of screen pixels.
			double dy = e.Key == Key.Up ? passo : (e.Key == Key.Down ? -passo : 0);
			_DetAplicar(dx, dy);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Alt counts as held when the rig flag is set or the real keyboard has it down.
	/// </summary>
	private bool _EloAlt => _rigAlt || (Keyboard.Modifiers & ModifierKeys.Alt) != 0;

	/// <summary>Le os trilhos de encaixe? No Revit sim — ou com um leitor injetado.</summary>
	private bool _EloTemLeituraDeEncaixes => _TemRevit || _rigLerEncaixes != null;

	private void _DesenharBotaoElo(PranchaTela p, string chave, double x, double y, Canvas? destino = null)
	{
		// The button shows the linked state when any link has this item as its child.
		bool preso = p.Elos.Any(e => e.Filho == chave);
		var btn = new Border
		{
			Width = TITULO_RESERVADO_MM, Height = TITULO_RESERVADO_MM,
			CornerRadius = new CornerRadius(9),
			Background = preso ? ArtemisTheme.MarcaAssociadaBrush : ArtemisTheme.FundoCardBrush,
			BorderBrush = preso ? ArtemisTheme.MarcaAssociadaBrush : ArtemisTheme.BotaoPrimarioBrush,
			BorderThickness = new Thickness(1.2),
			Cursor = Cursors.Hand,
			ToolTip = preso ? _DicaDoEloPreso(p, chave) : "Associar a outro elemento"
		};
		// Marcador proprio do botao de associacao.
		btn.Tag = "elo-botao:" + chave;
		// The icon colour is inverted on the filled linked background.
		var icone = _IconePath(ICONE_ELO, preso ? ArtemisTheme.TextoSobreAcentoBrush : ArtemisTheme.BotaoPrimarioBrush, 16, 1.2);
		icone.Margin = new Thickness(-0.2);
		btn.Child = icone;
		btn.MouseLeftButtonDown += (_, e) =>
		{
			e.Handled = true;
			// A linked item with fewer than two items in the link selection opens its existing
			// link; otherwise link mode starts for this key.
			if (preso && (_eloSelecao == null || _eloSelecao.Count < 2))
			{
				_CliqueNoEloPreso(p, chave);
				return;
			}
			_EntrarEloModo(chave, -1, false);
		};
		Canvas.SetLeft(btn, x);
		Canvas.SetTop(btn, y);
		// The Z-index keeps the button above the sheet's items so it can be clicked.
		Panel.SetZIndex(btn, 30);
		(destino ?? _canvasFolha)!.Children.Add(btn);
	}

	/// <summary>
	/// Converts sheet millimetres to canvas pixels with Y flipped: yMm = 0 maps to OY + FolhaH, the
	/// bottom of the drawn sheet.
	/// </summary>
	private Point _PxDe(double xMm, double yMm) => new Point(_geoFolha!.OX + xMm * _geoFolha.Escala,
		_geoFolha.OY + _geoFolha.FolhaH - yMm * _geoFolha.Escala);

	private bool _PontoDoAlvoMm(PranchaTela p, Dictionary<string, CaixaDeElo> cx, EloDeFolha e, out double x, out double y)
	{
		// A rail target always returns true: the reserve position is the fallback when the rail
		// line cannot be resolved.
		x = y = 0;
		// Alvo no trilho: a posicao de reserva, ou o gancho da linha de encaixe quando
		// ela nao veio da imagem.
		if (e.AlvoTipo == "l")
		{
			x = e.ReservaX;
			y = e.ReservaY;
			string[] pi = e.AlvoId.Split(':');
			var enc = _EncaixesDe(p);
			// AlvoId must split into exactly two parts with an integer index; lines detected from
			// the image are not used for the hook point, and the reserve position stays.
			if (enc != null && pi.Length == 2 && int.TryParse(pi[1], out int idx) && (enc.Linhas.Count == 0 || enc.Linhas[0].Origem != "imagem"))
			{
				var ln = enc.Linhas.FirstOrDefault(q => q.Indice == idx);
				if (ln != null)
				{
					x = ln.PX(e.PontoAlvo);
					y = ln.PY(e.PontoAlvo);
				}
			}
			return true;
		}
		// Any other target needs a box under e.Alvo; false means the target is not on the sheet.
		if (!cx.TryGetValue(e.Alvo, out var c))
			return false;
		x = c.PX(e.PontoAlvo);
		y = c.PY(e.PontoAlvo);
		return true;
	}

	private static string _ChaveDaVista(long id) => "v:" + id.ToString(CultureInfo.InvariantCulture);

	private static string _ChaveDaImagem(long id) => "i:" + id.ToString(CultureInfo.InvariantCulture);

	private static string _ChaveDaForma(string id) => "f:" + id;

	/// <summary>
	/// Returns 0, 1 or 2: how many axes of the child are held by any of its links, X and Y each
	/// counted once; a null sequence counts as empty.
	/// </summary>
	private static int _EixosPresos(IEnumerable<EloDeFolha> elos, string filho)
	{
		bool presoX = false, presoY = false;
		foreach (var e in elos ?? new EloDeFolha[0])
		{
			if (e.Filho != filho)
				continue;
			presoX |= e.TemX;
			presoY |= e.TemY;
		}
		return (presoX ? 1 : 0) + (presoY ? 1 : 0);
	}

	/// <summary>
	/// Priority is view, then image, then shape; an image only counts when it belongs to the
	/// selected sheet.
	/// </summary>
	private string? _ChaveSelecionada()
	{
		if (_vistaSelFolha != -1)
			return _ChaveDaVista(_vistaSelFolha);
		if (_elementoSel != 0)
		{
			var pp = _edicao.Prancha(_chaveSel);
			if (pp != null && pp.Imagens.Any(x => x.ElementoId == _elementoSel))
				return _ChaveDaImagem(_elementoSel);
		}
		if (!string.IsNullOrEmpty(_formaSelId))
			return _ChaveDaForma(_formaSelId);
		return null;
	}

	private void _GarantirEncaixes(PranchaTela? p)
	{
		// New sheets, and sessions with neither Revit nor an injected reader, never request rails.
		if (p == null || p.Nova || !_EloTemLeituraDeEncaixes)
			return;
		if (_encaixesFolha == null)
			_encaixesFolha = new Dictionary<long, EncaixesDaFolha>();
		long fid = _IdDaFolha(p);
		// A sheet already holding an entry, even an empty one, is not requested again.
		if (fid < 0 || _encaixesFolha.ContainsKey(fid))
			return;
		_GarantirEstadoPrevias();
		_Enfileirar(new PedidoPrevia { Chave = "encaixes:" + fid, EncaixesDaFolhaId = fid }, true, false);
	}

	private void _RodarEncaixes(PedidoPrevia p)
	{
		EncaixesDaFolha? lido = null;
		bool rodou = false;
		Action leitura = () =>
		{
			rodou = true;
			try
			{
				// Reads from the Revit document when there is one, otherwise through the injected
				// reader; an exception is logged and leaves lido null.
				lido = _doc != null
					? LeitorDeEncaixes.Ler(_doc, p.EncaixesDaFolhaId)
					: _rigLerEncaixes?.Invoke(p.EncaixesDaFolhaId);
			}
			catch (Exception ex)
			{
				try { global::CriarVistas.DiagVistas.Log("Encaixes da folha " + p.EncaixesDaFolhaId + ": " + ex.Message); }
				catch { }
			}
			// Without a bridge, the result is stored right after reading; a failed read stores an
			// empty set, so _GarantirEncaixes will not request that sheet again.
			if (_ponte == null)
			{
				if (_encaixesFolha == null)
					_encaixesFolha = new Dictionary<long, EncaixesDaFolha>();
				_encaixesFolha[p.EncaixesDaFolhaId] = lido ?? new EncaixesDaFolha();
			}
			try
			{
				if (lido != null)
					global::CriarVistas.DiagVistas.Log("Encaixes da folha " + p.EncaixesDaFolhaId + ": " + lido.Linhas.Count + " linhas em " + lido.Ms + " ms");
			}
			catch { }
		};
		Action fim = () =>
		{
			// With a bridge, the result is stored in the completion step, and only if the read
			// actually ran.
			if (rodou && _ponte != null)
			{
				if (_encaixesFolha == null)
					_encaixesFolha = new Dictionary<long, EncaixesDaFolha>();
				_encaixesFolha[p.EncaixesDaFolhaId] = lido ?? new EncaixesDaFolha();
			}
			// The completion always frees the preview slot and starts the next queued job, whether
			// the read ran or not.
			_DescansarDepoisDeJob();
			_previaRodando = false;
			_ProximaPrevia();
		};
		// Without Revit and without a bridge, both steps run inline, in order.
		if (_SemRevitNemPonte)
		{
			leitura();
			fim();
			return;
		}
		_NoContextoRevit(leitura, fim, "encaixes", true);
	}

	/// <summary>Encaixes pela IMAGEM da folha: le os pixels do arquivo e entrega ao
	/// detector, com o tamanho da folha e o tipo de carimbo.</summary>
	private static EncaixesDaFolha? _DetectarNaImagem(string arq, PranchaTela p)
	{
		try
		{
			var bi = new BitmapImage();
			bi.BeginInit();
			// OnLoad decodes the whole file during EndInit, so the file is not held open
			// afterwards.
			bi.CacheOption = BitmapCacheOption.OnLoad;
			bi.UriSource = new Uri(arq);
			bi.EndInit();
			var conv = new FormatConvertedBitmap(bi, PixelFormats.Bgra32, null, 0);
			int pw = conv.PixelWidth, ph = conv.PixelHeight;
			// Bgra32 uses four bytes per pixel; a 1000 x 700 image gives stride 4000 and a
			// 2,800,000-byte buffer.
			int stride = pw * 4;
			var px = new byte[stride * ph];
			conv.CopyPixels(px, stride, 0);
			var enc = DetectorDeEncaixes.Detectar(px, pw, ph, stride, p.FolhaWMm, p.FolhaHMm, p.CarimboTipoId);
			// Fonte records the image path, which _EncaixesDe uses to tell image detections from
			// model reads and to reuse them.
			enc.Fonte = arq;
			return enc;
		}
		catch (Exception ex)
		{
			try { global::CriarVistas.DiagVistas.Log("Encaixes pela imagem: " + ex.Message); }
			catch { }
			return null;
		}
	}

	/// <summary>
	/// Chooses rails for a sheet: a model read with lines wins; otherwise detection from the sheet
	/// image is used and cached.
	/// </summary>
	private EncaixesDaFolha? _EncaixesDe(PranchaTela p)
	{
		EncaixesDaFolha? cur = null;
		long fid = p == null ? -1 : _IdDaFolha(p);
		if (fid < 0)
			return null;
		if (_encaixesFolha == null)
			_encaixesFolha = new Dictionary<long, EncaixesDaFolha>();
		_encaixesFolha.TryGetValue(fid, out cur);
		// Leitura do modelo com linhas: vale essa.
		if (cur != null && cur.Linhas.Count != 0 && cur.Fonte == null)
			return cur;
		// Senao, pela imagem da folha guardada em _carimbosFolha.
		_GarantirEstadoPrevias();
		// Without a stored image path, whatever is cached (possibly null or an empty read) is
		// returned.
		if (!_carimbosFolha.TryGetValue(fid, out var arq) || string.IsNullOrEmpty(arq))
			return cur;
		// The path comparison ignores case, so the same file is not detected twice.
		if (cur != null && string.Equals(cur.Fonte, arq, StringComparison.OrdinalIgnoreCase))
			return cur;
		var det = _DetectarNaImagem(arq, p);
		// Detection failure keeps the existing entry instead of overwriting it.
		if (det == null)
			return cur;
		_encaixesFolha[fid] = det;
		try
		{
			global::CriarVistas.DiagVistas.Log("Encaixes pela imagem da folha " + fid + ": "
				+ det.Linhas.Count + " pontos e linhas em " + det.Ms + " ms");
		}
		catch { }
		return det;
	}

	private Dictionary<string, CaixaDeElo> _CaixasDaFolha(PranchaTela p)
	{
		// Caixas em MM com a ORIGEM no canto de baixo-esquerda da folha.
		var d = new Dictionary<string, CaixaDeElo>(StringComparer.Ordinal)
		{
			["p:"] = new CaixaDeElo(0, 0, p.FolhaWMm, p.FolhaHMm, "Folha")
		};
		foreach (var vi in p.Vistas)
		{
			var it = _ItemDaVista(vi.VistaId);
			_TamanhoNaFolha(vi, it, out double wMm, out double hMm);
			// Tables shift the centre by half the column deltas before the box is built.
			double xMm = vi.XMm + (vi.EhTabela ? (_DeltaColunas(vi) / 2.0) : 0.0);
			double yMm = vi.YMm - (vi.EhTabela ? (_DeltaAlturaColunas(vi) / 2.0) : 0.0);
			var rc = _edicao.Recorte(vi.VistaId);
			double rl = rc?.L ?? 0, rr = rc?.R ?? 0, rt = rc?.T ?? 0, rb = rc?.B ?? 0;
			string nome = it?.Name ?? vi.Nome;
			// Crop margins shrink each side inward: a 100 mm wide view centred at x = 200 with L =
			// 5 has its left edge at 150 + 5 = 155.
			d[_ChaveDaVista(vi.VistaId)] = new CaixaDeElo(xMm - wMm / 2.0 + rl, yMm - hMm / 2.0 + rb,
				xMm + wMm / 2.0 - rr, yMm + hMm / 2.0 - rt, nome);
			// O titulo da vista tambem e alvo.
			if (vi.TituloWMm > 0.1)
			{
				double txMm = vi.XMm + vi.TituloRelXMm + _TituloDxDaEscala(vi, it);
				double tyMm = vi.YMm + vi.TituloRelYMm + _TituloDyDaEscala(vi, it);
				d["t:" + vi.VistaId.ToString(CultureInfo.InvariantCulture)] = new CaixaDeElo(
					txMm - vi.TituloWMm / 2.0, tyMm - vi.TituloHMm / 2.0,
					txMm + vi.TituloWMm / 2.0, tyMm + vi.TituloHMm / 2.0, "Título de " + nome);
			}
		}
		foreach (var im in p.Imagens)
			d[_ChaveDaImagem(im.ElementoId)] = new CaixaDeElo(im.XMm - im.WMm / 2.0, im.YMm - im.HMm / 2.0,
				im.XMm + im.WMm / 2.0, im.YMm + im.HMm / 2.0, string.IsNullOrEmpty(im.Nome) ? "Imagem" : im.Nome);
		foreach (var fm in p.Formas)
		{
			// Forma sem pontos nao tem caixa.
			if (fm.Pontos.Count > 0)
				d[_ChaveDaForma(fm.Id)] = new CaixaDeElo(fm.Pontos.Min(q => q[0]), fm.Pontos.Min(q => q[1]),
					fm.Pontos.Max(q => q[0]), fm.Pontos.Max(q => q[1]), GeometriaDeForma.NomeDoTipo(fm.Tipo));
		}
		// Carimbos e anotacoes/grupos soltos na tela tambem sao alvos — SO se tiverem
		// caixa (TemCaixa).
		foreach (var ei in _ElementosNaTela(p))
		{
			if (!ei.TemCaixa)
				continue;
			if (ei.Categoria == "Carimbos")
				d["c:" + ei.Id.ToString(CultureInfo.InvariantCulture)] = new CaixaDeElo(
					ei.XMm - ei.WMm / 2.0, ei.YMm - ei.HMm / 2.0,
					ei.XMm + ei.WMm / 2.0, ei.YMm + ei.HMm / 2.0, ei.Nome);
			else if (ei.VistaId < 0 && (ei.Categoria == "Anotações" || ei.Categoria == "Grupos"))
				d["e:" + ei.Id.ToString(CultureInfo.InvariantCulture)] = new CaixaDeElo(
					ei.XMm - ei.WMm / 2.0, ei.YMm - ei.HMm / 2.0,
					ei.XMm + ei.WMm / 2.0, ei.YMm + ei.HMm / 2.0, ei.Nome);
		}
		return d;
	}

	private int _RecalcularElos(PranchaTela? p)
	{
		// The flag blocks re-entry while moves made here trigger further edits.
		if (p == null || p.Elos.Count == 0 || _recalculandoElos)
			return 0;
		if (_FolhaPendente(p))
			return 0;
		_recalculandoElos = true;
		try
		{
			// Rails are only read when some link targets a rail.
			var rl = p.Elos.Any(x => x.AlvoTipo == "l") ? _EncaixesDe(p) : null;
			var res = MotorDeElos.Calcular(p.Elos, _CaixasDaFolha(p),
				rl, rl != null ? rl.TipoCarimboId : -1, p.FolhaWMm, p.FolhaHMm);
			int mexidoElos = 0;
			foreach (var kv in res.Deslocar)
			{
				double dx = kv.Value[0], dy = kv.Value[1];
				string k = kv.Key;
				if (k.StartsWith("v:", StringComparison.Ordinal))
				{
					long vid = long.Parse(k.Substring(2), CultureInfo.InvariantCulture);
					var vi = p.Vista(vid);
					if (vi != null && _edicao.MoverVista(p.Chave, vid, vi.XMm + dx, vi.YMm + dy)) mexidoElos++;
				}
				else if (k.StartsWith("i:", StringComparison.Ordinal))
				{
					long did = long.Parse(k.Substring(2), CultureInfo.InvariantCulture);
					var ii = p.Imagens.FirstOrDefault(x => x.ElementoId == did);
					if (ii != null && _edicao.MoverImagem(p.Chave, did, ii.XMm + dx, ii.YMm + dy)) mexidoElos++;
				}
				else if (k.StartsWith("f:", StringComparison.Ordinal) && _edicao.MoverForma(p.Chave, k.Substring(2), dx, dy)) mexidoElos++;
			}
			_eloAvisos = res.Avisos;
			return mexidoElos;
		}
		finally
		{
			// Cleared in finally so an exception cannot leave recalculation blocked.
			_recalculandoElos = false;
		}
	}

	private void _RecalcularElosDaPranchaAberta()
	{
		var p = _edicao?.Prancha(_chaveSel);
		if (p == null || p.Elos.Count == 0)
			return;
		_RecalcularElos(p);
		// Several warnings are joined into one on-screen message.
		if (_eloAvisos != null && _eloAvisos.Count > 0)
			_avisoTela = string.Join(". ", _eloAvisos);
	}

	private void _AoMostrarPranchaElos(PranchaTela? p)
	{
		if (p == null || _FolhaPendente(p))
			return;
		// Rails are requested even when the sheet has no links yet, so they are ready when one is
		// made.
		_GarantirEncaixes(p);
		if (p.Elos.Count == 0)
			return;
		if (_elosAbertos == null)
			_elosAbertos = new HashSet<string>();
		// Recalculates only the first time each sheet key is shown; later showings return here.
		if (!_elosAbertos.Add(p.Chave))
			return;
		if (_RecalcularElos(p) <= 0)
			return;
		// A draft is saved only when at least one item actually moved.
		_SalvarRascunhoAgora();
		_RefreshPendencias();
	}
}
