using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Artemis.Shared;
using Artemis.FrontEnd.Shared;
using FamiliasActions = Artemis.FrontEnd.Familias.Actions;

namespace Artemis.FrontEnd.Familias.TagPeca
{
    public partial class TagPecaPage : ITagPage, IPaginaReaproveitavel, Artemis.FrontEnd.Preferencias.IParteRestauravel
    {
        private readonly Document _doc;
        private Window _window; // sem readonly: muda na cache de aba (Reaproveitar troca pela janela nova)
        private UIElement _root;
        private List<FamiliaInfo> _familias;

        private FamiliaInfo _famSelecionada;

        // Documento da família da tag que esta página deixou aberto no editor (pra fechar ao sair da aba).
        private Document _familyDocAberto;
        private View _viewPreviewAberta;

        public string FamiliaSelecionada { get; private set; }
        public Dictionary<string, string> TiposPorDisciplina { get; private set; }

        // A aba LEVA a oferta de reset de tudo: quando um PainelSiglas dela pergunta, ela avisa o Eixo 1 (AoRestaurarTudo).
        // O painel já carrega seu próprio padrão; aqui repassa (= o mesmo que clicar esse painel), + as condições, a família e a densidade de fábrica.
        public System.Action AoRestaurarTudo
        {
            get { return _aoRestaurarTudo; }
            // Re-forwards the callback to the sigla panel whenever it is set, so a panel built
            // before or after the assignment reports to the same handler.
            set { _aoRestaurarTudo = value; if (_painelSiglas != null) _painelSiglas.AoRestaurarTudo = value; }
        }
        public void AposRestaurarTudo()
        {
            // Restore order is the sigla panel first, then family, conditions and density; each
            // step resets only its own part, so a missing panel skips the siglas and the rest
            // still runs.
            if (_painelSiglas != null) _painelSiglas.RestaurarFabrica();
            _RestaurarFamiliaPadrao();
            _RestaurarCondicoesDeFabrica();
            _RestaurarDensidadeDeFabrica();
        }

        // Acrescenta as condições de fábrica que faltam e redesenha a tabela.
        internal void _RestaurarCondicoesDeFabrica()
        {
            // Conditions can be null here; the list is recreated so the factory entries are merged
            // into an empty list instead of failing.
            if (_condicoes == null) _condicoes = new List<CondicaoPeca>();
            CondicoesPecaFabrica.AcrescentarFaltantes(_condicoes);
            // The pending conditions warning is cleared before redrawing, so the table is drawn
            // without a stale message about the rows just replaced.
            _avisoCondicoes = null;
            _RefreshCondicoes();
        }

        // Prefixo de Configuracoes desta aba (não colide com o TagTubulacao).
        private const BuiltInCategory CATEGORIA_FILTRO = BuiltInCategory.OST_PlumbingFixtureTags; // Tags de peças hidrossanitárias
        private const string _cfgPrefix = "metodo_peca";

        // Condições de sigla (dentro do expansor), no mesmo molde da hidrantes.
        private List<CondicaoPeca> _condicoes = new List<CondicaoPeca>();
        private StackPanel _stackCondicoes;
        private string _avisoCondicoes;

        // --- Família da tag (preferência Família.Peca): picker igual ao da hidrante (TagFamiliaEscolhaPanel). ---
        private ListBox _lstFamilias;
        private TextBox _txtBusca;
        private TextBlock _lblInfo;
        private TextBlock _lblPreviewVazio;     // "selecione uma família pra pré-visualizar"
        private Border _panelPreviewTag;         // véu da tag real (H = da peça; L = do texto renderizado)
        private Image _imgPreview;               // a imagem da tag desenhada (mesma da hidrante) — mostrada SÓ na 3D
        private TextBlock _lblTagNome, _lblTagTipo;   // nome da família + 'Tipo' (na fila de baixo do véu)
        private ComboBox _cmbPreviewTipo;
        private TextBox _txtSkipKeywords;
        private string _famSalvaCfg;
        private string _skipKeywordsSalvas;

        // SIGLA: agora com o mesmo padrão Texto/Condição da tag hidrante, usando o componente comum
        // TabelaSiglas. Esse componente grava cada linha em cfg, mantendo SiglaPeca.tbl como exportação.
        private Artemis.FrontEnd.Familias.Siglas.PainelSiglas _painelSiglas;
        private TabelaSiglas _tabelaSiglas;

        // Tipo por disciplina (chave de cfg + ComboBox do picker da família) — igual ao da hidrante.
        private string _tipoSalvoCfg;   // 'Tipo' herdado (chave COMUM tag_<cat>_tipo)
        private bool _suppressTipoPersist;
        private Action _aoRestaurarTudo;
        private bool _restaurandoFamilia;
        private const string SKIP_KEYWORDS_DEFAULT = "antiespuma, porta grelha, porta-grelha, prolongamento, grelha quadrada";
        // Ao fechar o preview, este callback desliga o teste na família aberta.
        private Action<string/*motivo*/> _fecharPreviewTeste;
        private string _cfgTeste;

        // Densidade de peça usada na simulação do preview.
        internal const int DENSIDADE_PECA_PADRAO = 100;
        internal const string PREFIXO_PREVIEW_DENSIDADE_PECA = "Artemis.PreviewDensidadePeca.densidade_";
        private int? _densidadePecaLida;
        private int _densidadePeca;
        private Slider _sliderDensidadePeca;
        private TextBlock _lblDensidadePecaValor;
        private Border _badgeDensidadePeca; // badge "Teste Ativo — Simulação"
        private Image _imgPreviewDensidadePeca;
        private StackPanel _avisoPreviewDensidadePeca;
        private TextBlock _lblResumoDensidadePeca; // "Densidade de Peça — Teste Adensado/Espaçado/Neutro (valor)"
        // Painel de exceções (filtros de ignorar) desta aba.
        internal Artemis.FrontEnd.Familias.Siglas.PainelExcecoes _painelExcecoes;
        private List<FiltroIgnorar> _filtrosIgnorarLidos;

        // Amostra usada na pré-visualização da tag: sigla + Ø + h.
        internal const string AMOSTRA_SIGLA = "BSCA";
        internal const string AMOSTRA_DIAMETRO = "ø100";
        internal const string AMOSTRA_ALTURA = "h=+1.80";
        private static DrawingImage _previaTagCache;


        #region REJEICAO
        public TagPecaPage(Document doc, Window window)
        {
            _doc = doc;
            _window = window;

            using (DiagAba.Passo("TagPeca", "construtor"))
            {
                using (DiagAba.Passo("TagPeca", "coleta de familias (ColetarFamiliasAction)"))
                    _familias = FamiliasActions.ColetarFamiliasAction.Execute(doc);
                using (DiagAba.Passo("TagPeca", "cfg: metodos, disciplinas, siglas"))
                {
                    CarregarMetodos();
                    CarregarDisciplinas();
                    _CarregarSiglas();
                }
                using (DiagAba.Passo("TagPeca", "_Build (XAML, lista, familia salva -> preview, PainelSiglas)"))
                    _Build();
                // Runs after _Build because it hooks Unloaded on _root, which is null before the
                // build.
                _FecharPreviewAoSair();
                _DiagCarregado("TagPeca");
            }
        }

        // Diagnóstico: regista quando a página realmente apareceu (Loaded) e quando o dispatcher
        // ficou ocioso pela 1ª vez depois do Loaded.
        private void _DiagCarregado(string aba)
        {
            var fe = _root as FrameworkElement;
            if (fe == null) return;
            var rel = System.Diagnostics.Stopwatch.StartNew();
            RoutedEventHandler h = null;
            // The handler is declared first as null and then assigned, so the lambda can
            // unsubscribe itself and log only the first Loaded.
            h = (s, e) =>
            {
                fe.Loaded -= h;
                DiagAba.Linha("   " + aba + ": Loaded " + rel.ElapsedMilliseconds + " ms depois do construtor");
                // ContextIdle runs after layout and render work is queued, so the second line
                // measures the first time the UI is idle, not just the Loaded event.
                fe.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
                    new Action(() => DiagAba.Linha("   " + aba + ": 1o ocio da UI depois do Loaded em " + rel.ElapsedMilliseconds + " ms")));
            };
            fe.Loaded += h;
        }
        #endregion

        /// <summary>Desliga o teste do preview e fecha a família da tag aberta no editor.</summary>
        private void _FecharPreview(string motivo)
        {
            // The test is switched off before the family document is closed, so the callback still
            // sees the open family.
            _fecharPreviewTeste?.Invoke(motivo);
            // Passed by ref so the fields are cleared here and a second close, from Closed then
            // Unloaded, finds nothing to close.
            FamiliasActions.EditarFamiliaAction.FecharFamiliaAberta(ref _familyDocAberto, ref _viewPreviewAberta);
        }

        // Quando a janela do app FECHA ou a página sai da tela, fecha a tag também: sem isso ela ficava aberta no Revit.
        private void _FecharPreviewAoSair()
        {
            if (_window != null)
                _window.Closed += (s, e) => _FecharPreview("janela fechada");
            var fe = _root as FrameworkElement;
            if (fe != null)
                fe.Unloaded += (s, e) => _FecharPreview("pagina fora da tela");
        }

        private void _CarregarSiglas()
        {
            _tabelaSiglas = RegrasSigla.Carregar(CategoriaSigla.Peca);
        }

        // Famílias do picker que podem servir a TAG DE PEÇA: mesma regra para Revit e fabricante.
        private IList<Artemis.FrontEnd.Familias.Siglas.FamiliaDeTagOpcao> _FamiliasDeTag()
        {
            // Null means no list could be built (no document or no collected families), which
            // differs from an empty list where no family fits.
            if (_doc == null || _familias == null) return null;
            var l = new List<Artemis.FrontEnd.Familias.Siglas.FamiliaDeTagOpcao>();
            foreach (var f in _familias)
            {
                // Entries without a first symbol cannot be checked for category and are left out
                // of the picker.
                if (f == null || f.PrimeiroSimboloId == null) continue;
                FamilySymbol fs = null;
                // A failed lookup leaves fs null and the family is judged by ServeNaAba with a
                // null symbol, not aborted.
                try { fs = _doc.GetElement(f.PrimeiroSimboloId) as FamilySymbol; }
                catch { }
                if (FamiliasActions.TagMulticategoriaRevit.ServeNaAba(fs, CATEGORIA_FILTRO))
                    l.Add(new Artemis.FrontEnd.Familias.Siglas.FamiliaDeTagOpcao { Nome = f.Nome, Tipos = new List<string>(f.Tipos) });
            }
            return l;
        }

        // Importa .rfa de tag de peça pelo botão "Importar do computador" da CONDIÇÃO (WPF OpenFileDialog):
        // mesmo fluxo de família da sigla/tabela — carrega, atualiza _familias e o picker da aba e devolve o nome.
        private string _ImportarFamiliaDaCondicao(Window dono)
        {
            // _familias is passed by ref because the import can replace the collected list; a null
            // owner falls back to the page's window.
            var nome = FamiliasActions.BotaoImportarFamilia.Importar(_doc, dono ?? _window, ref _familias,
                FamiliasActions.BotaoImportarFamilia.DaCategoria(CATEGORIA_FILTRO),
                "uma tag de peças hidrossanitárias");
            // Only a successful import (non-null name) is added to the visible list.
            if (nome != null) FamiliasActions.BotaoImportarFamilia.AcrescentarNaLista(_lstFamilias, nome);
            return nome;
        }

        // Família atualmente marcada (seleção de agora ou, se nenhuma, a salva em Configurações).
        private string _FamiliaDasPreferencias()
            => _famSelecionada != null ? _famSelecionada.Nome
                : TagConexaoPadrao.FamiliaEfetiva(CategoriaTagRaltaTix.Peca, _famSalvaCfg);

        // Chave de cfg de uma linha "chave=valor": o texto antes do '=' (null se não houver chave).
        private static string _ChaveDaLinha(string linha)
        {
            if (string.IsNullOrEmpty(linha)) return null;
            int i = linha.IndexOf('=');
            // i <= 0 also rejects lines starting with '=', e.g. "=abc" gives null, while " cor =
            // azul" gives "cor".
            if (i <= 0) return null;
            return linha.Substring(0, i).Trim();
        }


        public UIElement GetContent() => _root;


        // Restaura esta aba na janela desta entrada e repõe o preview quando ele já estava ligado.
        public bool Reaproveitar(Window janela)
        {
            // Without a built root there is nothing to reuse, and the caller must build a new
            // page.
            if (janela == null || _root == null) return false;
            _window = janela;
            // The handler added in the constructor belongs to the old window; each reused window
            // needs its own so closing it still closes the tag family.
            _window.Closed += (s, e) => _FecharPreview("janela fechada"); // a janela nova precisa fechar a tag junto (a 1ª fecha limpa)
            PreviaMotor.RepedirAoVoltar("TagPeca", _imgPreview, () => _famSelecionada != null, () =>
            {
                // Persisting is suppressed while the preview is redrawn, so replaying the type
                // change does not write the type back to cfg; the previous flag is restored in
                // finally even on error.
                var em = _suppressTipoPersist; _suppressTipoPersist = true;
                try { _OnPreviewTipoChanged(null, null); }
                finally { _suppressTipoPersist = em; }
            });
            return true;
        }

    }
}
