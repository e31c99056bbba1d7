/*
 * Builds a page for configuring connection tags on a Revit document, and offers a light mode that
 * only opens the condition-tree editor. The public constructor runs its steps in a fixed order,
 * each inside a DiagAba.Passo scope: collect families, load methods and disciplines, collect
 * project systems and pipe families, then _Build. Reaproveitar attaches an already built page to a
 * new window. The private constructor stores only the document, window, sample category and
 * model-field flag. Each static entry point uses it to set the dialog title and explanation, then
 * calls _AbrirDialogArvoreNo.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Shared;
using ListaMateriaisCore.CondicoesAvancadas;

namespace Artemis.FrontEnd.Familias.TagConexao
{
    public partial class TagConexaoPage : ITagPage, IPaginaReaproveitavel, IParteRestauravel
    {
        /// <summary>Familia selecionada pelo usuario.</summary>
        public string FamiliaSelecionada { get; private set; }

        /// <summary>Dicionario disciplina->valor tipo.</summary>
        public Dictionary<string, string> TiposPorDisciplina { get; private set; }

        private Dictionary<string, string> _discSalvasCfg = new Dictionary<string, string>();
        /// <summary>
        /// Per-key controls and their saved values are kept in parallel dictionaries, so the same
        /// string key is used to find a combo box or text box and its stored value.
        /// </summary>
        private readonly Dictionary<string, System.Windows.Controls.ComboBox> _cmbDisc = new Dictionary<string, System.Windows.Controls.ComboBox>();
        private readonly Dictionary<string, System.Windows.Controls.ComboBox> _cmbFamOverride = new Dictionary<string, System.Windows.Controls.ComboBox>();
        private readonly Dictionary<string, System.Windows.Controls.TextBox> _txtNomenclatura = new Dictionary<string, System.Windows.Controls.TextBox>();
        private readonly Dictionary<string, string> _famOverrideSalva = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _nomenclaturaSalva = new Dictionary<string, string>();

        private bool _orgModoSistema = true;
        private List<string> _sistemasProjeto = new List<string>();

        private List<string> _familiasTuboProjeto = new List<string>();

        private int _poluicaoVisual = 50;

        // metodos selecionados: disciplina -> hashset de valores
        private readonly Dictionary<string, HashSet<string>> _metodosSelecionados = new Dictionary<string, HashSet<string>>();
        private int _arrastandoDe = -1;
        private int _larguraCampoN = -1;
        private double _larguraCampo = 156;

        public TagConexaoPage(Document doc, Window window)
        {
            // The document and window are stored before any collection step, so the steps that
            // follow can use them.
            _doc = doc;
            _window = window;
            using (DiagAba.Passo("TagConexao", "construtor"))
            {
                using (DiagAba.Passo("TagConexao", "coleta de familias (ColetarFamiliasAction)"))
                    _familias = Artemis.FrontEnd.Familias.Actions.ColetarFamiliasAction.Execute(doc);
                using (DiagAba.Passo("TagConexao", "cfg: metodos, disciplinas"))
                { CarregarMetodos(); CarregarDisciplinas(); }
                using (DiagAba.Passo("TagConexao", "coleta de sistemas e familias de tubo"))
                    _ColetarSistemasEFamilias();
                // The label is built before _Build runs, so the count shown is the one left by
                // _ColetarSistemasEFamilias; a null list shows 0.
                using (DiagAba.Passo("TagConexao", "_Build (XAML, regras, " + (_sistemasProjeto != null ? _sistemasProjeto.Count : 0) + " sistema(s), lista, familia salva)"))
                    _Build();
            }
            // The fields are passed by ref, so the action can change the page's open family
            // document and preview view when the window closes.
            if (_window != null) _window.Closed += (s, e) => Artemis.FrontEnd.Familias.Actions.EditarFamiliaAction.FecharFamiliaAberta(ref _familyDocAberto, ref _viewPreviewAberta);
        }

        public UIElement GetContent() => _root;

        /// <summary>Reaproveita esta instancia reabrindo na <paramref name="janela"/> nova: refaz o vinculo do Closed e a preview.</summary>
        public bool Reaproveitar(System.Windows.Window janela)
        {
            // Returns false and changes nothing when there is no new window or no built root, so
            // the caller cannot reuse the page.
            if (janela == null || _root == null) return false;
            _window = janela;
            // A new handler is attached for the new window; the handler on the earlier window
            // stays with that window.
            _window.Closed += (s, e) => Artemis.FrontEnd.Familias.Actions.EditarFamiliaAction.FecharFamiliaAberta(ref _familyDocAberto, ref _viewPreviewAberta);
            // The preview is requested again only while a family is selected; the callback reuses
            // the preview-type change handler, passing null sender and arguments.
            PreviaMotor.RepedirAoVoltar("TagConexao", _imgPreview,
                () => _famSelecionada != null,
                () => _OnPreviewTipoChanged(null, null));
            return true;
        }

        /// <summary>Construtor sem projeto nem UI, so com o contexto do construtor de regras (uso via
        /// <see cref="AbrirConstrutorCondicoes"/>): nunca coleta familias, renderiza preview nem le sistemas.</summary>
        private TagConexaoPage(Document doc, Window window, BuiltInCategory categoriaAmostra,
                               bool camposDoModeloTagTubo = false)
        { _doc = doc; _window = window; _categoriaAmostra = categoriaAmostra; _camposDoModeloTagTubo = camposDoModeloTagTubo; }

        /// <summary>Editor de condicoes da TagConexao, isolado: so o construtor, sem a UI completa
        /// (sem coleta de familias/sistemas nem preview).</summary>
        internal static bool AbrirConstrutorCondicoes(Document doc, System.Windows.Window dono, BuiltInCategory categoriaAmostra,
            No raizAtual, string rotulo, string subtituloVazio, out No resultado, bool camposDoModeloTagTubo = false)
        {
            // This instance never runs the collection steps or _Build; it exists only to open the
            // dialog.
            var page = new TagConexaoPage(doc, dono, categoriaAmostra, camposDoModeloTagTubo);
            return page._AbrirDialogArvoreNo(raizAtual, rotulo, subtituloVazio, out resultado);
        }

        /// <summary>Editor de EXCECOES da TagConexao: o elemento que casar com a condicao nao recebe tag.</summary>
        internal static bool AbrirConstrutorExcecao(Document doc, System.Windows.Window dono, BuiltInCategory categoriaAmostra,
            No raizAtual, string rotulo, string sujeito, out No resultado)
        {
            var page = new TagConexaoPage(doc, dono, categoriaAmostra);
            page._tituloConstrutor = "Exceção";
            // The subject is trimmed and a leading space is kept, for example "  Tubo " gives "
            // Tubo que casar com a exceção não recebe tag."; a blank subject falls back to "O
            // elemento".
            page._explicacaoConstrutor = " " + (string.IsNullOrWhiteSpace(sujeito) ? "O elemento" : sujeito.Trim()) + " que casar com a exceção não recebe tag.";
            // The subtitle uses the same subject in lowercase, so "Tubo" gives "Monte a condição:
            // tubo que casar não recebe tag.".
            return page._AbrirDialogArvoreNo(raizAtual, rotulo, "Monte a condição: " +
                (string.IsNullOrWhiteSpace(sujeito) ? "o elemento" : sujeito.Trim().ToLowerInvariant()) + " que casar não recebe tag.", out resultado);
        }

        /// <summary>Regra de INVERSAO DE FLUXO da TagConexao: o tubo que casar com a condicao
        /// recebe a seta com o sentido contrario ao calculado.</summary>
        internal static bool AbrirConstrutorInversaoFluxo(Document doc, System.Windows.Window dono,
            No raizAtual, string rotulo, out No resultado)
        {
            // The category is fixed to pipe curves and the tag-pipe model fields are switched on,
            // so callers pass no category.
            var page = new TagConexaoPage(doc, dono, BuiltInCategory.OST_PipeCurves, camposDoModeloTagTubo: true);
            page._tituloConstrutor = "Fluxo invertido";
            page._explicacaoConstrutor = " O tubo que casar recebe a seta do sentido contrário ao calculado.";
            return page._AbrirDialogArvoreNo(raizAtual, rotulo,
                "Monte a condição: o tubo que casar tem o sentido do fluxo invertido.", out resultado);
        }
    }
}
