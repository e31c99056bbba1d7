using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE
{
	// o plano, os grupos, o rascunho, o papel e as previas: os ajudantes sem tela
	public partial class MainWindowCP
	{
		private string _NivelNomeDe(PlaceableItem it) => (_niveisDoc ?? new List<NivelDoPlano>()).FirstOrDefault(n => n.Id == it.NivelId)?.Nome ?? "";

		// as regras de sigla e de titulo em edicao: as do titulo na aba do titulo
		private List<RegraDePadrao> _PadRegras => _padAbaTitulo
			? (_padTitulos ??= RegraDePadrao.TitulosDeFabrica())
			: (_padSiglas ??= RegraDePadrao.SiglasDeFabrica());

		// os padroes: os do projeto (no plano) valem sobre os gerais (nas preferencias)
		private PadroesDePrancha _Padroes()
		{
			var d = new PadroesDePrancha();
			var chaves = new List<string> { PadroesDePrancha.CARIMBO, PadroesDePrancha.DET_MODO, PadroesDePrancha.DET_INICIO,
				PadroesDePrancha.NUM_MODELO, PadroesDePrancha.NUM_INICIO, CHAVE_REGRAS_SIGLA, CHAVE_REGRAS_TITULO };
			foreach (var tv in (_allItems ?? new List<PlaceableItem>()).Select(FiltroDeVistas.Tipo).Distinct())
			{
				chaves.Add(PadroesDePrancha.ChaveDoTipoDeVista(tv));
				chaves.Add(PadroesDePrancha.ChaveDoModeloDeTitulo(tv));
			}
			foreach (var k in chaves)
			{
				string v = ArtemisConfig.GetRaw(PadroesDePrancha.PREFIXO + k, null);
				if (v != null) d.Global[k] = v;
			}
			if (_plano?.PadroesDoProjeto != null) foreach (var kv in _plano.PadroesDoProjeto) d.Projeto[kv.Key] = kv.Value;
			return d;
		}

		private void _GravarPadroes(Dictionary<string, string> lote, bool soProjeto)
		{
			if (soProjeto)
			{
				if (_plano.PadroesDoProjeto == null) _plano.PadroesDoProjeto = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				foreach (var kv in lote) _plano.PadroesDoProjeto[kv.Key] = kv.Value;
				_SalvarRascunhoAgora();
				_ultimoLocalGravado = "este projeto";
				return;
			}
			_ultimoLocalGravado = ArtemisConfig.GravarChaves(lote.ToDictionary(kv => PadroesDePrancha.PREFIXO + kv.Key, kv => kv.Value));
		}

		// ---------------- grupos e zonas (a pagina do plano) ----------------

		private Rect _RectDaVistaColocada(SheetGroup g, LayoutRegion zona, PlaceableItem it, out bool cabe, out bool conhecido)
		{
			PosicaoNaFolha? pos = null;
			if (g.Posicoes != null && g.Posicoes.TryGetValue(_IdDe(it), out var p)) pos = p;
			return MiniaturaDeLayout.RectDaVista(it.Papel, zona, pos, _geoMontar, out cabe, out conhecido);
		}

		private void _GravarPosicao(SheetGroup g, long id, Rect rcPx)
		{
			if (g.Posicoes == null) g.Posicoes = new Dictionary<long, PosicaoNaFolha>();
			g.Posicoes[id] = MiniaturaDeLayout.CentroPxParaMm(rcPx, _geoMontar);
		}

		private static void _EsquecerPosicao(SheetGroup g, long id) => g?.Posicoes?.Remove(id);

		private bool _TemPosicaoLivre(SheetGroup g, PlaceableItem it)
			=> g?.Posicoes != null && g.Posicoes.TryGetValue(_IdDe(it), out var p) && p.Valida;

		// zona -> vista, so com as zonas e as vistas que ainda existem
		private Dictionary<string, PlaceableItem> _AtribuicoesResolvidas(SheetGroup g, LayoutTemplate t)
		{
			var r = new Dictionary<string, PlaceableItem>();
			if (g?.RegionAssignments == null || t == null) return r;
			foreach (var kv in g.RegionAssignments)
			{
				var it = g.Items.FirstOrDefault(x => _IdDe(x) == kv.Value);
				if (it != null && t.Regions.Any(z => z.Id == kv.Key)) r[kv.Key] = it;
			}
			return r;
		}

		// tira as atribuicoes de zonas que o layout nao tem mais e de vistas que sairam do grupo
		private void _ReconciliarAtribuicoes(SheetGroup g, LayoutTemplate t)
		{
			if (g?.RegionAssignments == null) return;
			var validas = _AtribuicoesResolvidas(g, t);
			foreach (var k in g.RegionAssignments.Keys.ToList())
				if (!validas.ContainsKey(k)) g.RegionAssignments.Remove(k);
		}

		// o tamanho da folha do grupo: o do layout, ou o do formato escolhido
		private void _FolhaDoGrupo(SheetGroup g, LayoutTemplate t, out double fw, out double fh, out bool estimada, out string fonte)
		{
			fw = t?.LarguraMm ?? 0; fh = t?.AlturaMm ?? 0; estimada = false; fonte = "layout";
			if (fw > 0 && fh > 0) return;
			var s = SheetSize.GetStandardSizes().FirstOrDefault(x => x.Name == (g?.SheetSizeName ?? t?.SheetSizeName));
			if (s != null) { fw = s.WidthMm; fh = s.HeightMm; fonte = "formato"; return; }
			fw = 841; fh = 594; estimada = true; fonte = "A1";
		}

		// a area util do grupo: a folha menos as margens e o carimbo do layout
		private AreaUtilFolha? _AreaUtilDoGrupo(SheetGroup g, LayoutTemplate t, double fw, double fh)
		{
			if (t == null || fw <= 0 || fh <= 0) return null;
			return new AreaUtilFolha { FolhaW = fw, FolhaH = fh, Esq = t.MargemEsq, Dir = t.MargemDir, Sup = t.MargemSup, Inf = t.MargemInf, Fonte = "layout" };
		}

		private string _TitleBlockIdDoGrupo(SheetGroup g)
		{
			if (!string.IsNullOrEmpty(g?.TitleBlockId)) return g.TitleBlockId;
			long id = _CarimboEscolhidoId();
			return id > 0 ? id.ToString(CultureInfo.InvariantCulture) : null;
		}

		private ContextoDerivacao _CtxDerivacao() => new ContextoDerivacao
		{
			Regioes = id => _layoutManager?.Templates?.FirstOrDefault(t => t.Id == id)?.Regions,
			LayoutEfetivo = id => id,
			CentroDaZona = (sg, zonaId) =>
			{
				var t = _TemplateDoGrupo(sg);
				var z = t?.Regions.FirstOrDefault(r => r.Id == zonaId);
				if (z == null) return null;
				_FolhaDoGrupo(sg, t, out double fw, out double fh, out _, out _);
				var geo = MiniaturaDeLayout.Calcular(t, 1000, 1000, 0, fw, fh);
				return MiniaturaDeLayout.CentroPxParaMm(MiniaturaDeLayout.RegiaoPx(z, geo), geo);
			}
		};

		private string _ValorNavegadorDe(PlanoGrupo g) => g == null ? "" : (g.ValorNavegadorManual || !string.IsNullOrEmpty(g.ValorNavegador) ? g.ValorNavegador : g.Titulo);

		private static string _TextoTituloLinha(PlanoLinha l) => l == null ? "" : ((l.Numero ?? "") + "  " + (l.Nome ?? "")).Trim();

		private string _TextoSubtituloPlano()
		{
			int n = _plano?.Linhas.Count(l => l.Marcada) ?? 0;
			return n == 0 ? "Escolha as pranchas a criar por pavimento." : n + (n == 1 ? " prancha marcada para criar." : " pranchas marcadas para criar.");
		}

		// ---------------- o rascunho ----------------

		private void _SalvarRascunhoAgora()
		{
			if (!_telaNova || _plano == null || _edicao == null || _plano.Id == null) return;
			try
			{
				_TelaNovaAntesDeSalvar();
				RascunhoDoPlano.Salvar(_plano);
			}
			catch (Exception ex) { try { global::CriarVistas.DiagVistas.Log("Criar Pranchas: rascunho nao salvo: " + ex.Message); } catch { } }
		}

		// o plano pede gravar o rascunho: espera 1 s de sossego e grava uma vez
		private void _AgendarSalvarRascunho()
		{
			if (_timerRascunho == null)
			{
				_timerRascunho = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
				_timerRascunho.Tick += (s, e) => { _timerRascunho.Stop(); _SalvarRascunhoAgora(); };
			}
			_timerRascunho.Stop();
			_timerRascunho.Start();
		}

		// o rascunho gravado deste projeto volta; sem ele, o plano nasce das marcas das pranchas
		private void _CarregarRascunhoOuMarcas()
		{
			string erro;
			var salvo = _plano?.Id != null ? RascunhoDoPlano.Carregar(_plano.Id, out erro) : null;
			if (salvo?.LinhasEdicao != null) _plano.LinhasEdicao = salvo.LinhasEdicao;
		}

		// o papel medido de cada vista fica guardado entre as sessoes, com a marca da versao
		private void _CarregarPapelGuardado()
		{
			foreach (var it in _allItems ?? new List<PlaceableItem>())
			{
				if (it == null || !it.Papel.Provisorio) continue;
				string marca;
				string txt = ArmazemDePrevias.Obter(_plano?.Id, "papel:" + _IdDe(it), out marca);
				var partes = ArmazemDePrevias.LerTexto(txt)?.Split(';');
				if (partes == null || partes.Length < 2) continue;
				if (!double.TryParse(partes[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double w)
					|| !double.TryParse(partes[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double h)) continue;
				if (_MarcaVencida(marca, _MarcaNoArmazem(it.MarcaVersao))) (_papelVencido ??= new HashSet<long>()).Add(_IdDe(it));
				var pe = it.Papel;
				pe.LarguraMm = w; pe.AlturaMm = h; pe.Estimado = false; pe.Fonte = "guardado";
				it.Papel = pe;
			}
		}

		private void _SalvarPapelGuardado()
		{
			string aviso;
			foreach (var it in _allItems ?? new List<PlaceableItem>())
				if (it != null && !it.Papel.Provisorio && it.Papel.Conhecido && it.Papel.Fonte != "guardado")
					ArmazemDePrevias.GuardarTexto(_plano?.Id, "papel:" + _IdDe(it), _MarcaNoArmazem(it.MarcaVersao),
						it.Papel.LarguraMm.ToString(CultureInfo.InvariantCulture) + ";" + it.Papel.AlturaMm.ToString(CultureInfo.InvariantCulture), out aviso);
		}

		// mede o papel de uma vista no contexto do Revit e ajusta as vistas novas que a usam
		private void _RodarPapel(PedidoPrevia p)
		{
			var it = p.PapelItem;
			TamanhoEmPapel medida = it.Papel;
			Action medir = () => { try { medida = _MedirPapelAgora(it); } catch (Exception ex) { medida = TamanhoEmPapel.Desconhecido(ex.Message); } };
			Action fim = () =>
			{
				if (medida.Conhecido) { it.Papel = medida; _AjustarVistasNovasAoPapel(it); }
				_DescansarDepoisDeJob();
				_previaRodando = false;
				if (_edicao?.Prancha(_chaveSel)?.Vista(_IdDe(it)) != null) _RenderFolhaDeFundo();
				_AtualizarRodapeTelaNova();
				_ProximaPrevia();
			};
			if (_SemRevitNemPonte) { medir(); fim(); return; }
			_NoContextoRevit(medir, fim, _RotuloDe(p));
		}

		// as vistas que entraram nas folhas com o papel provisorio ganham o tamanho medido
		private void _AjustarVistasNovasAoPapel(PlaceableItem so)
		{
			if (_edicao == null) return;
			foreach (var p in _edicao.Pranchas)
				foreach (var v in p.Vistas)
				{
					if (so != null && v.VistaId != _IdDe(so)) continue;
					var it = so ?? _ItemDaVista(v.VistaId);
					if (it == null || it.Papel.Provisorio || !it.Papel.Conhecido || !_VistaNovaNaFolha(p, v)) continue;
					v.WMm = it.Papel.LarguraMm; v.HMm = it.Papel.AlturaMm;
				}
		}

		// ---------------- tabelas, elementos e imagens que chegam ----------------

		private void _ColunasChegaram(PedidoPrevia p, string caminho, double wMm, double hMm, string motivo)
		{
			if (string.IsNullOrEmpty(caminho)) _colunasMotivo[p.Chave] = motivo ?? "sem imagem";
			else
			{
				_colunasImagem[p.Chave] = caminho;
				if (hMm > 0) _colunasAltura[p.Chave] = hMm;
				_EsquecerImagem(caminho);
			}
			if (_ColunasSaoAsAtuais(p) && !_ZoomOcupado()) _RenderFolhaDeFundo();
		}

		private void _EsquecerImagensDasColunas()
		{
			_chavesTentadas?.RemoveWhere(k => k.StartsWith("colunas:", StringComparison.Ordinal));
			_colunasImagem.Clear(); _colunasMotivo.Clear(); _colunasAltura.Clear();
		}

		private bool _ImagemSeraAtualizada() => _RenderPrevias && _TemRevit && (_edicao?.Alteracoes().Count ?? 0) > 0;

		private void _ElementosChegaram(string chave, ElementosDaFolha el)
		{
			_elementosPorFolha[chave] = el;
			if (chave == _chaveSel) _RefreshArvoreElementos(_edicao?.Prancha(chave));
		}

		// pede ao Revit os elementos da folha ainda nao lidos
		private void _GarantirElementos(PranchaTela p, bool naFrente)
		{
			if (p == null || p.Nova || !_TemLeituraDeElementos || _elementosPorFolha.ContainsKey(p.Chave)) return;
			_GarantirEstadoPrevias();
			_Enfileirar(new PedidoPrevia { Chave = "elementos:" + p.Chave, ElementosDaChave = p.Chave, ElementosDaFolhaId = _IdDaFolha(p) }, naFrente);
		}

		// depois de Aplicar, as folhas que mudaram tem a imagem exportada de novo
		private void _ReexportarAfetadas(HashSet<string> chaves)
		{
			foreach (var chave in chaves ?? new HashSet<string>())
			{
				long fid = _IdDaFolha(_edicao?.Prancha(chave));
				if (fid < 0) continue;
				_imagensFolha?.Remove(fid);
				_elementosPorFolha.Remove(chave);
				_Enfileirar(new PedidoPrevia { Chave = ArmazemDePrevias.ChaveImagemDaFolha(fid), FolhaImagemId = fid, Forcado = true }, false, true);
			}
		}

		// ---------------- previas abertas ----------------

		// a prévia e as de onde ela veio (a cadeia das associadas)
		private HashSet<long> _CaminhoAte(PreviaAberta p)
		{
			var r = new HashSet<long>();
			for (var o = p?.Origem; o != null; o = o.Origem) r.Add(o.Id);
			return r;
		}

		private double _AlturaDasPrevias()
		{
			double h = _pageTelaNova?.ActualHeight ?? 0;
			return h > 0 ? Math.Max(300, h - 2 * M_S6) : PREVIA_IMG_H + PREVIA_ARVORE_H;
		}

		private void _FecharTodasAsPrevias()
		{
			foreach (var p in _previasAbertas.ToList()) _FecharPrevia(p);
			_previasAbertas.Clear();
		}

		// o tamanho de um membro de grupo: o que ele tinha na folha de origem, senao o papel
		private void _TamanhoDoMembro(PlaceableItem it, long id, out double w, out double h)
		{
			var v = _edicao?.Pranchas.SelectMany(p => p.Vistas).FirstOrDefault(x => x.VistaId == id);
			if (v != null && v.WMm > 0 && v.HMm > 0) { w = v.WMm; h = v.HMm; return; }
			_TamanhoParaArrumar(it, id, out w, out h);
		}

		private void _TamanhoParaArrumar(PlaceableItem it, long id, out double w, out double h)
		{
			w = it != null && it.Papel.Conhecido ? it.Papel.LarguraMm : 100;
			h = it != null && it.Papel.Conhecido ? it.Papel.AlturaMm : 80;
		}

		// os lugares livres na folha para as vistas, arrumadas em volta do ponto pedido; as que ja estao nela contam como ocupadas
		private List<LugarDaVista> _ProcurarLugares(PranchaTela p, IEnumerable<PlaceableItem> itens, IEnumerable<AreaAberta> areas, double xMm, double yMm, out List<long> naoCouberam)
		{
			var paraArrumar = new List<VistaParaArrumar>();
			foreach (var item in itens)
			{
				_TamanhoParaArrumar(item, _IdDe(item), out double wi, out double hi);
				paraArrumar.Add(new VistaParaArrumar { Id = _IdDe(item), WMm = wi, HMm = hi, TituloMm = _EhTabela(item) ? 0 : TITULO_RESERVADO_MM });
			}
			var ocupado = new List<CaixaDeElo>();
			foreach (var v in p.Vistas)
			{
				_TamanhoNaFolha(v, _ItemDaVista(v.VistaId), out double wv, out double hv);
				ocupado.Add(new CaixaDeElo(v.XMm - wv / 2, v.YMm - hv / 2 - TITULO_RESERVADO_MM, v.XMm + wv / 2, v.YMm + hv / 2, ""));
			}
			return ArrumadorDeVistas.Arrumar(paraArrumar, areas, ocupado, new CaixaDeElo(0, 0, p.FolhaWMm, p.FolhaHMm, ""), xMm, yMm, null, out naoCouberam);
		}
	}
}
