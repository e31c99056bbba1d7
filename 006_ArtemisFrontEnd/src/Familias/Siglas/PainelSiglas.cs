using Artemis.FrontEnd.Familias.TagConexao;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Shared;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Document = Autodesk.Revit.DB.Document;

namespace Artemis.FrontEnd.Familias.Siglas;

// Condições e siglas do Preferências. Uma regra liga uma CONDIÇÃO (sem nenhuma, vale para
// toda a obra) a uma SIGLA — e, na de peça, também à TAG da família. Cada regra é uma linha
// gravada nas mesmas chaves que o painel de tag de conexão lê (Shared/RegrasSigla.cs).
public sealed partial class PainelSiglas : IParteRestauravel {
	private const string SETA_CIMA = "M 5,4 L 5,14 M 1,8 L 5,4 L 9,8";
	private const string SETA_BAIXO = "M 5,14 L 5,4 M 1,10 L 5,14 L 9,10";
	private const string CRUZ = "M 1,1 L 9,9 M 9,1 L 1,9";
	private const string CHEVRON = "M 1,1 L 5,5 L 1,9";
	private const string CHEVRON_BAIXO = "M 1,1 L 5,5 L 9,1";
	private const string FILTRO = "M 0,1 L 12,1 L 7.5,6.5 L 7.5,12 L 4.5,10 L 4.5,6.5 Z";
	private const string ICONE_TAG = "M 1.5,6.2 L 6.2,1.5 L 11,1.5 L 11,6.2 L 6.2,11 Z M 8.3,4.2 L 8.35,4.25";
	private const string ICONE_SIGLA = "M 8,1.5 L 14.5,8 L 8,14.5 L 1.5,8 Z M 8,5.5 L 10.5,8 L 8,10.5 L 5.5,8 Z";
	private const string LUPA = "M 1.5,6 A 4.5,4.5 0 1 1 10.5,6 A 4.5,4.5 0 1 1 1.5,6 Z M 9.3,9.3 L 12.5,12.5";

	public const string ITEM_HERDAR = "(herdar da exceção)";
	public const string ITEM_TIPO_PADRAO = "(tipo padrão)";
	public const string PREFIXO_GERAL = "(geral) ";

	// Token textual de uma condição que vale para TODA A OBRA ("(geral) NomeDimensão = 75mm").
	public const string PREFIXO_GERAL_LEGADO = "(geral*) ";
	public const string PREFIXO_SEM_TAG = "(abaixo ou geral) ";
	public const string ITEM_TIPO_GERAL = "(tipo da geral)";
	public const string ITEM_TIPO_HERDADO = "(tipo herdado)";
	public const string ITEM_TIPO_VARIA = "(varia por sistema)";
	public const string ITEM_TIPO_AUSENTE = "(tipo ausente)";

	// Pacote do arraste de regra entre listas.
	private const string FORMATO_ARRASTE = "ArtemisRegraSigla";

	private readonly CategoriaSigla _cat;
	private readonly Document _doc;
	private readonly Window _dono;
	private readonly Func<IList<FamiliaDeTagOpcao>> _familias;
	private readonly Func<string> _familiaDasPreferencias;

	// "Restaurar toda esta seção" (botão do topo).
	public Action AoRestaurarTudo;
	// "Restaurar esta seção" (botão do topo, ao lado do principal): restaura só a seção.
	public Action AoRestaurarSecao;
	// Nome da outra seção que o botão principal restaura além da própria.
	public string RestaurarSecaoTambem;

	private Point _arrastePartida;
	private string _avisoMigracao;
	private List<ContextoConexao> _contextos;
	private bool _contextosLidos;
	private readonly Border _raiz;
	private StackPanel _lista;
	private ScrollViewer _rolagem;
	private TextBox _txtFiltro;
	private TextBlock _lblPlaceholder;
	private TextBlock _lblMigracao;
	internal Border _btnNova;
	internal Border _btnRestaurar;
	private Grid _vistaCondicoes;
	private Grid _vistaSiglas;
	private Border _vistaFiltros;
	internal Border _segCondicoes;
	internal Border _segSiglas;
	internal Border _segFiltros;
	internal int _vista;
	internal bool _vistaEhSiglas;

	// A tabela que o painel usa vive numa propriedade (inicial: a passada). Um chamador que
	// passe null cai na fábrica da categoria.
	public TabelaSiglas Tabela { get; private set; }

	public Func<IList<KeyValuePair<string, string>>> FamiliasPorSistemaLegadas { get; set; }

	// Null mostra só o seletor de origem neutro.
	public Func<EstadoMapeamentoColuna> MapeamentoColuna {
		get;
		set;
	}

	// Importação de família (qualquer .rfa); cada consumidor decide.
	public Func<Window, string> ImportarFamilia {
		get;
		set;
	}

	// Conteúdo a colocar num card.
	public UIElement Raiz => _raiz;

	internal int _expandida = -1;
	internal string _filtro = "";
	private int _arrastandoDe = -1;
	private readonly List<Border> _selos = new List<Border>();
	private readonly List<TextBlock> _avisos = new List<TextBlock>();
	private readonly List<Border> _cartoes = new List<Border>();
	private readonly List<Action> _herdados = new List<Action>();
	private readonly ConditionalWeakTable<object, Dictionary<string, string>> _autoColuna = new ConditionalWeakTable<object, Dictionary<string, string>>();
	private readonly List<Action<IList<FamiliaDeTagOpcao>>> _listasDeFamilia = new List<Action<IList<FamiliaDeTagOpcao>>>();

	private TextBlock _avisoExcecao; // aviso local da exceção (Passa / Desce / Sobe), embaixo

	public PainelSiglas(CategoriaSigla categoria, TabelaSiglas tabela, Document doc, Window dono,
		Func<IList<FamiliaDeTagOpcao>> familias, Func<string> familiaDasPreferencias) {
		_cat = categoria;
		// A null table falls back to the category's factory table, so Tabela is never null after
		// construction; the two checks below also fill a null rule list or exception from a
		// caller-supplied table.
		Tabela = tabela ?? RegrasSigla.Padrao(categoria);
		if (Tabela.Regras == null)
			Tabela.Regras = new List<RegraSigla>();
		if (Tabela.Excecao == null)
			Tabela.Excecao = ExcecaoSigla.Padrao();
		_doc = doc;
		_dono = dono;
		_familias = familias;
		_familiaDasPreferencias = familiaDasPreferencias;
		// The tree must exist before _Render, which fills the lists built by _Montar.
		_raiz = _Montar();
		_Render();
	}

	public string AvisoMigracao {
		get => _avisoMigracao;
		set {
			_avisoMigracao = value;
			// Setting this before _Montar has built the label only stores the value; once the
			// label exists, blank or whitespace text collapses it.
			if (_lblMigracao == null)
				return;
			_lblMigracao.Text = value ?? "";
			_lblMigracao.Visibility = string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
		}
	}

	// Seção das condições ligadas de outras abas (só EXIBIÇÃO — a fonte é o consumidor).
	public IList<CondicaoAnteriorResumo> CondicoesAnteriores {
		get => _condicoesAnteriores;
		set {
			_condicoesAnteriores = value;
			_AtualizarAvisos();
		}
	}
	// Em qual anterior esta regra da PEÇA morre — por token COMUM de nome, não igualdade.
	private CondicaoAnteriorResumo _AnteriorQueEncobre(RegraSigla r) {
		var ants = _condicoesAnteriores;
		if (ants == null || r == null || !r.Ativa || !r.TemTag)
			return null;
		var filhas = RegrasSigla.ClausulasDeNome(r.Raiz, false);
		// A rule with no name clauses can never be covered by an earlier condition.
		if (filhas == null || filhas.Count == 0)
			return null;
		foreach (var a in ants) {
			if (a != null && !string.IsNullOrWhiteSpace(a.TagFamilia)
				&& a.Clausulas != null
				&& RegrasSigla.ClausulasImplicam(filhas, a.Clausulas))
				return a;
		}
		return null;
	}
	private IList<CondicaoAnteriorResumo> _condicoesAnteriores;
	private string _avisoCondicoes;
	private Func<bool> _novaCondicao;

	public string AvisoCondicoes {
		get => _avisoCondicoes;
		set {
			_avisoCondicoes = value;
			// Like AvisoMigracao, a value set before the label exists is kept in the field and not
			// shown.
			if (_lblAvisoCondicoes == null)
				return;
			_lblAvisoCondicoes.Text = value ?? "";
			_lblAvisoCondicoes.Visibility = string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
		}
	}

	// Fonte do "+ Nova condição": sem ela, o botão cria regras.
	public Func<bool> NovaCondicao {
		get => _novaCondicao;
		set {
			_novaCondicao = value;
			// The button text and the empty-section text both depend on whether this source
			// exists, so both are redone on every set.
			_AtualizarBotaoNova();
			_AtualizarTextoVazio();
		}
	}
	// "Nova condição" para regras de siglas e "Nova regra" para peças/acessórios/colunas.
	private const string TXT_NOVA_REGRA = "+  Nova regra";
	private const string TXT_NOVA_CONDICAO = "+  Nova condição";

	private Border _secaoAnteriores;
	private TextBlock _lblAnteriores;
	private ScrollViewer _rolagemAnteriores;
	private Border _vazioAnteriores;
	private TextBlock _txtVazioAnteriores;
	private TextBlock _descAnteriores;
	private TextBlock _lblAvisoCondicoes;

	public const string TEXTO_PASSA_NO_MAPEAMENTO = "A coluna que corta o topo e a base da vista (Passa) usa, no mapeamento, o tipo do Desce (esgoto, pluvial, ventilação) ou o do Sobe (as outras): este Passa do mapeamento só vale quando falta o tipo do sentido.";
	public const string TEXTO_PASSA_PELO_SENTIDO = "em branco = a coluna que corta o topo e a base usa a tag do Desce (esgoto, pluvial, ventilação) ou a do Sobe (as outras)";
	private const string ITEM_COMO_PASSA = "(como o Passa)";

	// Recoloca o texto do botão conforme a vista corrente; com a fonte de condições, a
	// largura mínima é a do texto mais longo, para o botão não pular ao trocar de vista.
	private void _AtualizarBotaoNova() {
		// Runs before _Montar has created the button too, and then does nothing.
		var txt = _btnNova != null ? _btnNova.Child as TextBlock : null;
		if (txt == null)
			return;
		// Only the conditions view (_vista 0) with a condition source says "Nova condição"; every
		// other case says "Nova regra".
		txt.Text = _vista == 0 && _novaCondicao != null ? TXT_NOVA_CONDICAO : TXT_NOVA_REGRA;
		if (_novaCondicao != null) {
			// A throwaway TextBlock with the same font measures the longer text; for example, a
			// width of 101.3 becomes a MinWidth of 102, so the button stays the same size in every
			// view.
			var medida = new TextBlock {
				Text = TXT_NOVA_CONDICAO,
				FontFamily = txt.FontFamily,
				FontSize = txt.FontSize,
				FontWeight = txt.FontWeight
			};
			medida.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			txt.MinWidth = Math.Ceiling(medida.DesiredSize.Width);
			txt.TextAlignment = TextAlignment.Center;
			return;
		}
		// Without a condition source the text never changes, so the width goes back to its natural
		// size.
		txt.MinWidth = 0;
	}

	// Cola o texto do vazio conforme haja ou não a fonte do "+ Nova condição".
	private void _AtualizarTextoVazio() {
		if (_txtVazioAnteriores == null)
			return;
		if (_novaCondicao == null) {
			_txtVazioAnteriores.Text =
				"As siglas e a família de tag de cada " + _NomeItem + " são decididas pelas regras em Siglas.";
			return;
		}
		_txtVazioAnteriores.Text =
			"Crie uma com + Nova condição."
			+ ((int)_cat == (int)CategoriaSigla.Peca ? " As de fábrica voltam com Restaurar padrões (no alto da janela)." : "");
	}

	// Restaura a tabela à fábrica, recolhe cartões e limpa a busca.
	public void RestaurarFabrica() {
		// A fresh factory table replaces the one in use, so no edits carry over; the expanded card
		// index goes back to -1, meaning none.
		Tabela = RegrasSigla.Padrao(_cat);
		_expandida = -1;
		_filtro = "";
		// The box is written only when it holds text, so setting it adds no change event when it
		// is already empty.
		if (_txtFiltro != null && _txtFiltro.Text.Length > 0)
			_txtFiltro.Text = "";
		AvisoMigracao = null;
		_Render();
	}

	// Linhas da Tabela para gravar; igual à fábrica grava só a linha de fábrica.
	public List<string> LinhasParaSalvar() {
		// A table equal to the factory one is saved as the single factory line of its category
		// rather than as its rules.
		if (RegrasSigla.EhIgualAFabrica(Tabela)) {
			return new List<string> { RegrasSigla.LinhaDeFabrica(_cat) };
		}
		return RegrasSigla.LinhasParaSalvar(Tabela);
	}

	// ---- Textos que mudam com a categoria da seção.

	private string _NomeCategoria =>
		_cat == CategoriaSigla.Acessorio ? "Acessórios" :
		_cat == CategoriaSigla.Coluna ? "Colunas" : "Peças";
	private string _ComArtigo =>
		_cat == CategoriaSigla.Acessorio ? "dos Acessórios" :
		_cat == CategoriaSigla.Coluna ? "das Colunas" : "das Peças";
	private string _NomeItens =>
		_cat == CategoriaSigla.Acessorio ? "acessórios" :
		_cat == CategoriaSigla.Coluna ? "colunas" : "peças";
	private string _NomeItem =>
		_cat == CategoriaSigla.Acessorio ? "acessório" :
		_cat == CategoriaSigla.Coluna ? "coluna" : "peça";

	// ---- montagem --------------------------------------------------

	private Border _Montar() {
		// Casca-card: flat branco, borda cinza clara, sombra.
		var raiz = new Border {
			Background = BR_CARD,
			BorderBrush = BR_BORDA_COLUNA,
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(10),
			Tag = "painel-siglas"
		};
		// Zero depth and low opacity give a soft even halo and no offset shadow.
		raiz.Effect = new DropShadowEffect {
			Color = (Color)ColorConverter.ConvertFromString("#202A3A"),
			ShadowDepth = 0, BlurRadius = 12, Opacity = 0.06
		};

		// The dialog styles go on the root so every control inside the card picks them up.
		raiz.Resources = TagConexaoPage._EstilosDialogo(true);
		var grid = new Grid { Margin = new Thickness(14, 14, 14, 12) };
		grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 0 topo
		grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 1 corpo
		raiz.Child = grid;

		// ---- 0. TOPO -----------------------------------------------------
		var topo = new Grid();
		topo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		topo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		topo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		var topoEsq = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
		topoEsq.Children.Add(_Icone(ICONE_SIGLA, BR_ACC, 1.6, new Thickness(0, 0, 8, 0)));
		topoEsq.Children.Add(new TextBlock {
			Text = _NomeCategoria,
			FontFamily = new FontFamily("Segoe UI"),
			FontSize = 13,
			FontWeight = FontWeights.SemiBold,
			Foreground = BR_NAVY,
			TextTrimming = TextTrimming.CharacterEllipsis,
			VerticalAlignment = VerticalAlignment.Center,
			ToolTip = $"Condições e siglas {_ComArtigo}",
			Tag = "titulo-painel"
		});
		Grid.SetColumn(topoEsq, 0);
		topo.Children.Add(topoEsq);

		// ---- seletor de vista ----
		var seletor = _MontarSeletor();
		seletor.Margin = new Thickness(8, 0, 0, 0);
		Grid.SetColumn(seletor, 1);
		topo.Children.Add(seletor);

		_btnNova = _BotaoRodape(TXT_NOVA_REGRA, HX_NOVA_FUNDO, HX_NOVA_BORDA,
			HX_NOVA_FUNDO_HOVER, HX_NOVA_BORDA_HOVER, BR_ACC, true);
		_btnNova.Tag = "nova-regra";
		_btnNova.VerticalAlignment = VerticalAlignment.Center;
		_btnNova.Margin = new Thickness(8, 0, 0, 0);
		// Handled is set so the click does not reach the parent elements.
		_btnNova.MouseLeftButtonDown += (s, e) => { e.Handled = true; _NovaRegra(); };
		Grid.SetColumn(_btnNova, 2);
		topo.Children.Add(_btnNova);
		Grid.SetRow(topo, 0);
		grid.Children.Add(topo);


		// ---- 1. CORPO: as vistas empilhadas no mesmo lugar; a troca é visibilidade em _MostrarVista ----
		var corpo = new Grid { Margin = new Thickness(0, 10, 0, 0) };
		Grid.SetRow(corpo, 1);
		grid.Children.Add(corpo);

		_vistaCondicoes = _MontarVistaCondicoes();
		_vistaSiglas = _MontarVistaSiglas();
		// The filters view starts collapsed; all three views share one grid cell and only
		// visibility changes.
		_vistaFiltros = new Border { Tag = "vista-filtros", Visibility = Visibility.Collapsed };
		corpo.Children.Add(_vistaCondicoes);
		corpo.Children.Add(_vistaSiglas);
		corpo.Children.Add(_vistaFiltros);

		// The Coluna category opens in the siglas view and the others in the conditions view.
		_MostrarVista(_cat == CategoriaSigla.Coluna);
		return raiz;
	}

	/// <summary>
	/// The theme is read on every call, so a brush property returns the color of the theme in use
	/// at that moment.
	/// </summary>
	private static string _Par(string claro, string escuro) => ArtemisTheme.IsEscuro ? escuro : claro;

	// Cache por hex de brushes congelados.
	private static readonly Dictionary<string, Brush> _cacheBr = new();
	/// <summary>
	/// Brushes are frozen so they can be shared between elements and threads; the lock protects the
	/// static cache, which can be reached from more than one thread.
	/// </summary>
	private static Brush _Br(string hex) {
		lock (_cacheBr) {
			if (!_cacheBr.TryGetValue(hex, out var c)) {
				// A hex BrushConverter cannot parse throws here, and nothing is cached for it.
				c = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
				c.Freeze();
				_cacheBr[hex] = c;
			}
			return c;
		}
	}

	// Texto corpo: claro #242B3A
	private static Brush BR_TEXTO => _Br(_Par("#242B3A", ArtemisTheme.TextoCorpoHex));

	// Suave (rótulo/ícone de seção): claro #6B748C
	private static Brush BR_SUAVE => _Br(_Par("#6B748C", ArtemisTheme.TextoDicaHex));
	// Descrição: claro #8B92A3
	private static Brush BR_DESC => _Br(_Par("#8B92A3", ArtemisTheme.TextoDicaHex));
	// Accent: claro #1464BE
	private static Brush BR_ACC => _Br(_Par("#1464BE", ArtemisTheme.AccentHex));
	// Borda: claro #DEE3EF
	private static Brush BR_BORDA => _Br(_Par("#DEE3EF", ArtemisTheme.BordaHex));
	// Borda fina da coluna do card e do divisor entre as strips da regra (mais tênue que BR_BORDA).
	private static Brush BR_BORDA_COLUNA => _Br(_Par("#E5E8F0", ArtemisTheme.BordaHex));
	// Azul navy (cabeçalho do card): claro #0D1B3E
	private static Brush BR_NAVY => _Br(_Par("#0D1B3E", ArtemisTheme.TextoTituloHex));
	// Fundo da caixa: claro #FFFFFF
	private static Brush BR_CARD => _Br(_Par("#FFFFFF", ArtemisTheme.FundoCardHex));
	// Fundo de seção: claro #F7F9FC
	private static Brush BR_FUNDO => _Br(_Par("#F7F9FC", ArtemisTheme.FundoSecaoSutilHex));
	// Fundo de grupo (condição por sentido): claro #EEF3FB
	private static Brush BR_GRUPO => _Br(_Par("#EEF3FB", ArtemisTheme.NavAtivoFundoHex));
	// Vermelho (contador/marca de erro/aviso): claro #C0392B
	private static Brush BR_VERM => _Br(_Par("#C0392B", ArtemisTheme.StatusErroTextoHex));
	// Fundo vermelho suave (caixa de aviso de erro): claro #FDECEA
	private static Brush BR_VERM_FUNDO => _Br(_Par("#FDECEA", ArtemisTheme.StatusErroFundoHex));
	// Âmbar #C87820, igual nos dois temas.
	private static Brush BR_AMBAR => _Br("#C87820");

	// Ponto neutro: claro #C3CDDF.
	private static Brush BR_PONTO => _Br(_Par("#C3CDDF", ArtemisTheme.InputBordaHex));
	/// <summary>
	/// Empty-badge text color: #5F6880 in the light theme.
	/// </summary>
	private static Brush BR_SELO_VAZIO => _Br(_Par("#5F6880", ArtemisTheme.TextoDicaHex));

	// Fundo/borda do botão "+ Nova regra": um tom azul claro.
	private static string HX_NOVA_FUNDO => _Par("#EEF3FB", ArtemisTheme.NavAtivoFundoHex);
	/// <summary>
	/// The hover border uses the accent, so the button reads as active on hover.
	/// </summary>
	private static string HX_NOVA_BORDA => _Par("#C9D8EE", ArtemisTheme.InputBordaHex);
	private static string HX_NOVA_FUNDO_HOVER => _Par("#DCE7F7", ArtemisTheme.InputBordaHex);
	private static string HX_NOVA_BORDA_HOVER => _Par("#1464BE", ArtemisTheme.AccentHex);

	// Secundário do rodapé: branco com texto navy — mais leve que o "+ Nova regra" azul.
	private static string HX_REST_FUNDO => _Par("#FFFFFF", ArtemisTheme.FundoCardHex);
	private static string HX_REST_BORDA => _Par("#DEE3EF", ArtemisTheme.InputBordaHex);
	private static string HX_REST_FUNDO_HOVER => _Par("#F4F6FA", ArtemisTheme.InputFundoHex);
	private static string HX_REST_BORDA_HOVER => _Par("#B9C6DE", ArtemisTheme.TextoDicaHex);
}
