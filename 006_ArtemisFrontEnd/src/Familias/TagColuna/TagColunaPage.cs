/*
 * Builds a WPF page from inline XAML to list and manage the project's pipe tag families, preview
 * the selected tag through Revit and host the column tag rules panel. The constructor collects
 * families, loads methods and mapping selections from a key=value cfg, gathers the system and pipe
 * type names used by pipes, then _Build creates controls, wires events and reselects the saved
 * family. A list selection flows through _RefreshMapeamento and _RefreshPrevia, and the Salvar
 * methods write state back while keeping unrelated cfg lines. The mapping and method cards stay
 * out of _root, yet the mapping combos still feed _selsTodas and the rules panel, and the method
 * cards feed the cfg.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using Autodesk.Revit.DB.Plumbing;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Familias.Siglas;
using Artemis.FrontEnd.Preferencias;
using Artemis.Shared;
using RevitApplication = Autodesk.Revit.DB.Document;
using RevitView = Autodesk.Revit.DB.View;
using BuiltInCategory = Autodesk.Revit.DB.BuiltInCategory;
using BuiltInParameter = Autodesk.Revit.DB.BuiltInParameter;
using Element = Autodesk.Revit.DB.Element;
using ElementId = Autodesk.Revit.DB.ElementId;
using ElementIdCompat = Autodesk.Revit.DB.ElementIdCompat;
using FamilySymbol = Autodesk.Revit.DB.FamilySymbol;
using FilteredElementCollector = Autodesk.Revit.DB.FilteredElementCollector;

namespace Artemis.FrontEnd.Familias.TagColuna
{
    // Tag de Coluna Vertical (familia de fabrica 'RaltaTix - Tag Coluna'): lista de familias
    // de tag de tubo (importar/copiar/renomear/excluir, Editar), previa da tag, metodos de
    // detalhamento por vista, Mapeamento por sistema/familia de tubo e as regras (PainelSiglas).
    public class TagColunaPage : ITagPage, IPaginaReaproveitavel, IParteRestauravel
    {
        /// <summary>
        /// Revit project document. When it is null and _familiasTeste is set, families come from
        /// names alone, and the null checks in the list, type lookup and preview helpers take their
        /// Revit-free paths.
        /// </summary>
        private readonly RevitApplication _doc;
        private Window _window;
        private UIElement _root;
        /// <summary>
        /// Families collected at construction. The import, copy, rename and delete actions receive
        /// this field by ref, so the handlers read the field at click time rather than an earlier
        /// list.
        /// </summary>
        private List<FamiliaInfo> _familias;
        /// <summary>
        /// Family whose Nome equals the selected list entry, or null. Together with
        /// _selecaoAutomatica it decides whether combos are captured into _selsTodas and which name
        /// _FamiliaEscolhidaParaSalvar returns.
        /// </summary>
        private FamiliaInfo _famSelecionada;
        /// <summary>
        /// Family document opened by the Edit action for the current family, with its preview view
        /// below; the list SelectionChanged handler swaps both with entries of _familyDocCache, and
        /// _LimparCacheDocs sets both to null.
        /// </summary>
        private RevitApplication _familyDocAberto;
        private RevitView _viewPreviewAberta;
        /// <summary>
        /// Selected family name exposed to callers; set at the end of the list SelectionChanged
        /// handler and null when nothing is selected.
        /// </summary>
        public string FamiliaSelecionada { get; private set; }
        /// <summary>
        /// Direction combo values collected by ColetarMapeamentoAction; rebuilt on each list
        /// selection and by _RefreshPrevia whenever a mapping combo changes outside a code-driven
        /// fill.
        /// </summary>
        public Dictionary<string, string> TiposPorDisciplina { get; private set; }

        /// <summary>
        /// Family name stored under _famKey in the cfg. It can name a family that is not in this
        /// project, so it is kept apart from _famSelecionada and survives a fallback selection;
        /// SalvarDisciplinas hands it to TagConexaoPadrao.FamiliaAoSalvar.
        /// </summary>
        private string _famSalvaCfg = null;
        /// <summary>
        /// Holds only the "__modo__" entry read from the "&lt;_discKey&gt;_modo" cfg line;
        /// _AplicarDisciplinasSalvas turns it into the organization mode.
        /// </summary>
        private Dictionary<string, string> _discSalvasCfg = new Dictionary<string, string>();
        /// <summary>
        /// Open family documents and their preview views keyed by family name, so reselecting a
        /// family reuses the document the Edit action opened. Entries are closed with Close(false)
        /// when invalidated or when the cache is cleared.
        /// </summary>
        private readonly Dictionary<string, (RevitApplication doc, RevitView view)> _familyDocCache = new Dictionary<string, (RevitApplication, RevitView)>();
        /// <summary>
        /// Preview images keyed by strings that start with "familyName|"; _InvalidarCacheFamilia
        /// removes one family's entries by that prefix and _LimparCacheDocs empties it.
        /// </summary>
        private readonly Dictionary<string, BitmapImage> _previewCache = new Dictionary<string, BitmapImage>();
        /// <summary>
        /// Mapping values kept across family and mode changes, keyed "item|Sobe", "item|Passa",
        /// "item|Desce", "item|__familia__" and "item|__nomenclatura__", where item is a system or
        /// pipe type name. A "-- Nenhum --" choice is stored as "". Each entry is saved as
        /// "&lt;_discKey&gt;_&lt;key&gt;=&lt;value&gt;", e.g. "seldisc_coluna_Esgoto|Sobe=Tipo A".
        /// </summary>
        private readonly Dictionary<string, string> _selsTodas = new Dictionary<string, string>();
        /// <summary>
        /// Rebuilt by _ConstruirCombosMapeamento for the current mode, so it only holds the rows of
        /// one mode at a time.
        /// </summary>
        private readonly Dictionary<string, ComboBox> _cmbDisc = new Dictionary<string, ComboBox>();   // chave: "item|sentido"
        private readonly Dictionary<string, ComboBox> _cmbFamiliaPorItem = new Dictionary<string, ComboBox>(); // chave: "sistema/familia"
        private readonly Dictionary<string, TextBox> _txtNomenclaturaPorItem = new Dictionary<string, TextBox>(); // chave: "sistema/familia"
        /// <summary>
        /// True when the mapping rows are piping system names, false when they are pipe type names;
        /// saved as "modo=sistema" or "modo=familia".
        /// </summary>
        private bool _orgModoSistema = true;
        /// <summary>
        /// True while the list shows the factory family that _AplicarFamiliaSalva picked as a
        /// fallback. In that state the family is not saved as the column family and combos are not
        /// captured; the list SelectionChanged handler and a click on the selected item clear it.
        /// </summary>
        private bool _selecaoAutomatica;
        /// <summary>
        /// Set when a "coluna_padrao_fabrica=" cfg line passes TagConexaoPadrao.TemMarcaColunaD340,
        /// and on each save; it is passed to FamiliaColunaDoCfg whenever a saved family name is
        /// read back.
        /// </summary>
        private bool _marcaD340;
        private int _restauracoesFamilia;
        /// <summary>
        /// Category used to filter the family list, the import and the copy, rename and delete
        /// actions.
        /// </summary>
        private const BuiltInCategory CATEGORIA_FILTRO = BuiltInCategory.OST_PipeTags;
        /// <summary>
        /// Fallback family selected when the saved one is not in the list, and the one set by
        /// _RestaurarFamiliaPadrao; matched by exact ordinal name.
        /// </summary>
        private const string _famDeFabrica = "RaltaTix - Tag Coluna";

        private ListBox _lstFamilias;
        private TextBox _txtBuscaFamilia;
        private TextBlock _lblInfo;
        private TextBlock _lblPreviewVazio;
        private Border _panelPreviewTag;
        private Image _imgPreview;
        private TextBlock _lblTagNome;
        private TextBlock _lblTagTipo;
        private ComboBox _cmbPreviewTipo;
        private TextBlock _lblMapeamentoVazio;
        private TextBlock _lblMapeamentoHeader;
        private ScrollViewer _panelMapeamento;
        /// <summary>
        /// Raised while code clears, fills or selects the mapping combos, so their SelectionChanged
        /// handlers skip repopulating and recomputing mid-fill; each place that raises it resets it
        /// in a finally block, so an exception cannot leave the handlers muted.
        /// </summary>
        private bool _suprimirEventosCombo;
        private Border _btnOrgSistema;
        private Border _btnOrgFamilia;
        private StackPanel _stackMapeamento;
        private StackPanel _stackPlantaBaixa;
        private StackPanel _stackCorte;
        private StackPanel _stackElevacao;
        private StackPanel _stackVista3D;
        private Border _btnPlantaBaixa;
        private Border _btnCorte;
        private Border _btnElevacao;
        private Border _btnVista3D;
        /// <summary>
        /// Rules panel hosted in hostRegrasColuna; null when that border is not found, and then
        /// saving copies the stored rule lines verbatim and the part-restore members report nothing
        /// to restore.
        /// </summary>
        private PainelSiglas _painelRegras;
        /// <summary>
        /// Rule table taken from the saved column table when one exists, otherwise the default
        /// table; its MigracoesTela list feeds the migration notice.
        /// </summary>
        private TabelaSiglas _tabelaRegras;

        /// <summary>
        /// Sorted names of piping system types used by at least one pipe; these are the mapping
        /// rows in system mode.
        /// </summary>
        private List<string> _sistemasProjeto = new List<string>();
        /// <summary>
        /// Sorted names of pipe types used by at least one pipe; these are the mapping rows in pipe
        /// type mode.
        /// </summary>
        private List<string> _familiasTuboProjeto = new List<string>();
        /// <summary>
        /// Discipline list handed to ColetarMapeamentoAction when the list selection changes.
        /// </summary>
        private static readonly string[] DISCIPLINAS = new[] { "Ventilacao", "Pluvial", "Esgoto", "Agua Quente", "Agua Fria" };
        /// <summary>
        /// Direction names; their order is the order of the combo rows under each item, and the
        /// same strings form the "item|direction" keys.
        /// </summary>
        private static readonly string[] SENTIDOS = { "Sobe", "Passa", "Desce" };
        /// <summary>
        /// Base of the cfg keys: methods are stored as "metodo_coluna_&lt;view&gt;", and _famKey
        /// and _discKey derive "selfam_coluna" and "seldisc_coluna" from it by replacing "metodo_".
        /// </summary>
        private const string _cfgPrefix = "metodo_coluna";
        /// <summary>
        /// Value written for a view whose method set is empty, so loading can tell an explicit
        /// empty choice from a view with nothing saved.
        /// </summary>
        private const string METODO_NENHUM = "NENHUM";
        /// <summary>
        /// Only these names survive SalvarMetodos, compared ignoring case, and a view with nothing
        /// saved is given all five.
        /// </summary>
        private static readonly string[] METODOS_VALIDOS = { "Coluna", "Linha", "Split", "Cascata", "Escalonado" };

        /// <summary>
        /// Marked methods per view key ("Planta", "Corte", "Elevacao", "Vista3D"); CarregarMetodos
        /// fills it before _Build so the cards show the saved state, and card clicks toggle the
        /// sets in place.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _metodosSelecionados = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Restore-all action; kept here so the panel created later in _Build receives it, and
        /// forwarded by the AoRestaurarTudo setter when the panel already exists.
        /// </summary>
        private Action _aoRestaurarTudo;
        /// <summary>
        /// Static test hooks: family names used when the document is null, and a cfg path.
        /// _CfgArquivo prefers the instance _cfgTeste, then _cfgTesteGlobal, then the real AppData
        /// file.
        /// </summary>
        private static string[] _familiasTeste;
        private static string _cfgTesteGlobal;
        private string _cfgTeste;

        /// <summary>
        /// Loads in a fixed order: families, then methods and mapping selections from the cfg, then
        /// the system and pipe type names, and only then _Build, because the method cards, the
        /// mapping combos and the saved-family selection all read that state while the controls are
        /// created.
        /// </summary>
        public TagColunaPage(RevitApplication doc, Window window)
        {
            _doc = doc;
            _window = window;
            using (DiagAba.Passo("TagColuna", "construtor"))
            {
                // With no document and test names set, families are built from the names alone;
                // otherwise ColetarFamiliasAction gets the document as it is.
                using (DiagAba.Passo("TagColuna", "coleta de familias (ColetarFamiliasAction)"))
                    _familias = doc == null && _familiasTeste != null
                        ? _FamiliasSemRevit()
                        : ColetarFamiliasAction.Execute(doc);
                using (DiagAba.Passo("TagColuna", "cfg: metodos, disciplinas"))
                {
                    CarregarMetodos();
                    CarregarDisciplinas();
                }
                using (DiagAba.Passo("TagColuna", "coleta de sistemas e familias de tubo"))
                    _ColetarSistemasEFamilias();
                using (DiagAba.Passo("TagColuna", "_Build (XAML, regras, lista, familia salva)"))
                    _Build();
            }
            // Closing the host window closes every cached family document and empties the caches;
            // Reaproveitar adds the same handler to a new window.
            if (_window != null)
                _window.Closed += (s, e) => _LimparCacheDocs();
        }

        /// <summary>
        /// _root is set by _Build during construction and keeps the same tree when the page is
        /// reused.
        /// </summary>
        public UIElement GetContent() => _root;

        // Botao "Aplicar às regras": abre o DialogoAplicarRegrasColuna com o painel de regras vivo.
        private void _AbrirAplicarRegras()
        {
            // Needs a selected family with a name and a rules panel. The type list for the dialog
            // comes from the pipe tag options the panel sees, matched by trimmed name ignoring
            // case; if that lookup throws or finds nothing, the selected family's own types are
            // used.
            if (_famSelecionada == null || _painelRegras == null
                || string.IsNullOrWhiteSpace(_famSelecionada.Nome)) return;
            var nome = _famSelecionada.Nome.Trim();
            // Tipos da familia como o painel de regras os ve; se nao achar, os da selecao.
            List<string> tiposMotor = null;
            try
            {
                // Example: selected "Tag A " trims to "Tag A" and matches an option named "tag a";
                // that option's Tipos are copied into a new list for the dialog.
                var escolhida = (_FamiliasDeTagColuna() ?? new List<FamiliaDeTagOpcao>())
                    .FirstOrDefault(x => x != null && string.Equals((x.Nome ?? "").Trim(), nome, StringComparison.OrdinalIgnoreCase));
                if (escolhida != null)
                    tiposMotor = new List<string>(escolhida.Tipos);
            }
            catch { }
            if (tiposMotor == null)
                tiposMotor = new List<string>((_famSelecionada.Tipos ?? new List<string>()));

            var dono = _window;
            try
            {
                // The dialog's owner is the window that holds the panel root when WPF finds one,
                // otherwise _window.
                var j = Window.GetWindow(_painelRegras.Raiz);
                if (j != null) dono = j;
            }
            catch { }
            var dialogo = new DialogoAplicarRegrasColuna(dono, _painelRegras, nome, tiposMotor);
            if (!dialogo.Mostrar()) return;   // cancelou: nao muda nada
            try { DiagAba.Linha("   TagColuna: Aplicar as regras - " + nome + ": " + dialogo.Resumo); }
            catch { }
            // Recusados counts directions the dialog did not store; only then is the user warned,
            // with the dialog's summary.
            if (dialogo.Recusados > 0)
                DialogoAviso.Alerta(dono, "Alguns sentidos não foram gravados: "
                    + dialogo.Resumo + ".", "Aplicar às regras");
        }

        // Familias de tag de tubo do projeto, para os combos do painel de regras.
        private IList<FamiliaDeTagOpcao> _FamiliasDeTagColuna()
        {
            // Options for the rules panel combos. Returns null, not an empty list, when there is
            // no document or family list; families without a first symbol, or whose first symbol
            // is not a pipe tag, are left out. PrimeiroTipo is the first symbol's name, or "" when
            // it has none.
            if (_doc == null || _familias == null) return null;
            var lista = new List<FamiliaDeTagOpcao>();
            foreach (var f in _familias)
            {
                if (f == null || f.PrimeiroSimboloId == null) continue;
                FamilySymbol sim = null;
                try { sim = _doc.GetElement(f.PrimeiroSimboloId) as FamilySymbol; } catch { }
                if (sim == null || sim.Category == null) continue;
                // The category id is compared as a long through ElementIdCompat.ValorId against
                // the enum value cast to long.
                if (ElementIdCompat.ValorId(sim.Category.Id) != (long)BuiltInCategory.OST_PipeTags) continue;
                lista.Add(new FamiliaDeTagOpcao
                {
                    Nome = f.Nome,
                    Tipos = new List<string>(f.Tipos),
                    PrimeiroTipo = sim.Name ?? ""
                });
            }
            return lista;
        }

        // Importar uma .rfa de tag de tubo existente de dentro da condicao. Mesma mecanica do
        // botao da coluna esquerda; a familia importada entra na lista. Devolve o nome
        // escolhido ou null.
        private string _ImportarFamiliaDaCondicao(Window dono)
        {
            // Uses the same category filter and label as the left-column button, and _familias may
            // be updated through the ref. A non-null result is appended to the list box so it can
            // be selected like the other families.
            var selecionado = BotaoImportarFamilia.Importar(
                _doc, dono ?? _window, ref _familias,
                BotaoImportarFamilia.DaCategoria(CATEGORIA_FILTRO), "uma tag de tubo");
            if (selecionado != null)
                BotaoImportarFamilia.AcrescentarNaLista(_lstFamilias, selecionado);
            return selecionado;
        }

        // A familia do cabecalho ao salvar: a escolhida na lista; senao a gravada no cfg;
        // senao a primeira familia por sistema ja gravada.
        private string _FamiliaDasPreferenciasColuna()
        {
            // Example: with no chosen family, a blank _famSalvaCfg and _selsTodas holding
            // "Esgoto|__familia__" = "Tag A", the result is "Tag A"; with none of those, "".
            var escolhida = _FamiliaEscolhidaParaSalvar();
            if (escolhida != null) return escolhida;
            if (!string.IsNullOrWhiteSpace(_famSalvaCfg)) return _famSalvaCfg.Trim();
            foreach (var chave in _selsTodas)
                if (chave.Key.EndsWith("|__familia__", StringComparison.Ordinal)
                    && !string.IsNullOrWhiteSpace(chave.Value))
                    return chave.Value.Trim();
            return "";
        }

        // Pares "Sistema/familia de tubo" que ja tem uma tag propria gravada em algum
        // sentido (sobe/passa/desce).
        private IList<KeyValuePair<string, string>> _FamiliasPorSistemaLegadas()
        {
            // Example: _selsTodas {"Esgoto|__familia__": "Tag A", "Esgoto|Passa": "T1"} yields the
            // pair ("Esgoto", "Tag A"); if all three Esgoto direction values were blank, the pair
            // would be skipped.
            var lista = new List<KeyValuePair<string, string>>();
            foreach (var chave in _selsTodas)
            {
                if (!chave.Key.EndsWith("|__familia__", StringComparison.Ordinal)) continue;
                if (string.IsNullOrWhiteSpace(chave.Value)) continue;
                // Strips the 12-character suffix "|__familia__", so "Esgoto|__familia__" becomes
                // "Esgoto".
                var sistema = chave.Key.Substring(0, chave.Key.Length - "|__familia__".Length);
                var temAlgumSentido = false;
                foreach (var sentido in SENTIDOS)
                {
                    if (_selsTodas.TryGetValue(sistema + "|" + sentido, out var t)
                        && !string.IsNullOrWhiteSpace(t))
                    { temAlgumSentido = true; break; }
                }
                if (temAlgumSentido)
                    lista.Add(new KeyValuePair<string, string>(sistema, chave.Value.Trim()));
            }
            return lista;
        }

        // Le o estado do Mapeamento (combos por sistema ou por familia de tubo e o modo de
        // organizacao) para o motor da Tag de Coluna (EstadoMapeamentoColuna).
        private EstadoMapeamentoColuna _EstadoMapeamentoColuna()
        {
            // Works on a copy, so reading the live combos here never changes _selsTodas; only
            // _CapturarSelsAtuais writes combo values back.
            var sels = new Dictionary<string, string>(_selsTodas);
            // So re-le a tela quando ha familia escolhida — mesmo criterio do
            // _CapturarSelsAtuais; senao vale o que ja esta em _selsTodas.
            if (_famSelecionada != null && !_selecaoAutomatica)
            {
                // Combo values override the stored ones key by key; nomenclature text is not read
                // here, so its stored value passes through unchanged.
                foreach (var kv in _cmbDisc)
                {
                    var s = kv.Value.SelectedItem?.ToString();
                    sels[kv.Key] = string.IsNullOrEmpty(s) || s == "-- Nenhum --" ? "" : s;
                }
                foreach (var kv in _cmbFamiliaPorItem)
                    sels[kv.Key + "|__familia__"] = (kv.Value.SelectedItem as FamiliaInfo)?.Nome ?? "";
            }
            List<FamiliaInfo> fams = _familias;   // nao clona: so leitura por nome
            Func<string, IList<string>> tiposDaFamilia = null;
            if (_doc != null && _familias != null)
            {
                // Looks a family up by exact ordinal name in the list captured above and returns a
                // copy of its types, or null for an unknown name. Without a document the whole
                // delegate stays null.
                tiposDaFamilia = nome =>
                {
                    var f = fams.FirstOrDefault(x => x != null && string.Equals(x.Nome, nome, StringComparison.Ordinal));
                    return f == null ? null : (IList<string>)new List<string>(f.Tipos);
                };
            }

            // Tipos is the stored-plus-live selection reshaped by
            // MapeamentoColunaLegado.TiposComoOMotorLe, and ModoFamilia is the inverse of the
            // system mode flag.
            return new EstadoMapeamentoColuna
            {
                Tipos = MapeamentoColunaLegado.TiposComoOMotorLe(sels),
                ModoFamilia = !_orgModoSistema,
                // Mesma regra que o Salvar usa para gravar a familia da coluna.
                SelFam = TagConexaoPadrao.FamiliaAoSalvar(_FamiliaEscolhidaParaSalvar(), _famSalvaCfg),
                TiposDaFamilia = tiposDaFamilia
            };
        }

        /// <summary>
        /// Rewrites the method keys: every existing line starting with "metodo_coluna_" is dropped
        /// and one line per view is added. Example: Planta = {Coluna, Split} writes
        /// "metodo_coluna_Planta=Coluna,Split"; Corte = {} writes "metodo_coluna_Corte=NENHUM",
        /// which CarregarMetodos reads back as an explicit empty choice instead of giving the view
        /// all methods.
        /// </summary>
        public void SalvarMetodos()
        {
            var path = _CfgArquivo;
            var linhas = new List<string>();
            if (File.Exists(path))
                foreach (var l in CfgTexto.LerLinhas(path))
                    if (!l.StartsWith("metodo_coluna_"))
                        linhas.Add(l);
            foreach (var kv in _metodosSelecionados)
            {
                var chave = "metodo_coluna_" + kv.Key;
                // Unknown names are dropped before joining, so a set holding only unknown names is
                // saved as NENHUM.
                var validos = kv.Value.Where(m => METODOS_VALIDOS.Contains(m, StringComparer.OrdinalIgnoreCase)).ToList();
                var valor = validos.Count == 0 ? METODO_NENHUM : string.Join(",", validos);
                linhas.Add(chave + "=" + valor);
            }
            // The existing file goes through PadraoFabrica.CopiarAntesDeMarcar before it is
            // overwritten, and the lines to write pass through LinhasComMarca, both for the
            // "metodos" group.
            PadraoFabrica.CopiarAntesDeMarcar(path, new[] { "metodos" });
            linhas = PadraoFabrica.LinhasComMarca(linhas, new[] { "metodos" });
            // Creates the Artemis folder on the first save; Directory.CreateDirectory does nothing
            // when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            CfgTexto.GravarLinhas(path, linhas);
        }

        /// <summary>
        /// Parses key=value lines, skipping blank lines and lines starting with "#" and taking the
        /// key before the first "=" (at least one character), lets PadraoFabrica.Aplicar act on the
        /// values for the "metodos" group, then rebuilds each view's set from the "metodo_coluna_"
        /// entries. Keys compare ignoring case and a later duplicate replaces an earlier one.
        /// </summary>
        public void CarregarMetodos()
        {
            var path = _CfgArquivo;
            var semMetodo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var linhasMetodo = new List<string>();
            var valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(path))
            {
                foreach (var bruta in CfgTexto.LerLinhas(path))
                {
                    var l = (bruta ?? "").Trim();
                    if (l.Length == 0 || l.StartsWith("#")) continue;
                    int eq = l.IndexOf('=');
                    if (eq >= 1)
                        valores[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
                }
            }
            PadraoFabrica.Aplicar(valores, new[] { "metodos" }, null);
            foreach (var kv in valores)
                if (kv.Key.StartsWith("metodo_coluna_"))
                    linhasMetodo.Add(kv.Key + "=" + kv.Value);

            // Each entry resets its view's set before filling it, so loading twice does not merge
            // old and new choices. Example: "metodo_coluna_Corte=Linha, Split" gives Corte =
            // {Linha, Split} after trimming each part.
            foreach (var l in linhasMetodo)
            {
                if (!l.StartsWith("metodo_coluna_") || !l.Contains("=")) continue;
                int eq = l.IndexOf('=');
                var chave = l.Substring(0, eq);
                var valor = l.Substring(eq + 1);
                var vista = chave.Substring("metodo_coluna_".Length);
                if (!_metodosSelecionados.ContainsKey(vista))
                    _metodosSelecionados[vista] = new HashSet<string>();
                else
                    _metodosSelecionados[vista].Clear();
                // An explicit NENHUM leaves the set empty and records the view in semMetodo so the
                // default below skips it.
                if (string.Equals(valor.Trim(), METODO_NENHUM, StringComparison.OrdinalIgnoreCase))
                    semMetodo.Add(vista);
                else if (!string.IsNullOrEmpty(valor))
                {
                    foreach (var p in valor.Split(','))
                        if (!string.IsNullOrEmpty(p.Trim()))
                            _metodosSelecionados[vista].Add(p.Trim());
                }
            }

            // Vista sem nada gravado (e sem NENHUM explicito) abre com todos os metodos.
            foreach (var vista in new[] { "Planta", "Corte", "Elevacao", "Vista3D" })
            {
                // Example: nothing saved for Elevacao, or "metodo_coluna_Elevacao=" with an empty
                // value, gives Elevacao all five methods; "metodo_coluna_Elevacao=NENHUM" keeps it
                // empty.
                if (semMetodo.Contains(vista)) continue;
                if (!_metodosSelecionados.ContainsKey(vista) || _metodosSelecionados[vista].Count == 0)
                    _metodosSelecionados[vista] = new HashSet<string>(METODOS_VALIDOS);
            }
        }

        /// <summary>
        /// Real preferences file in the Artemis folder under the user's roaming AppData; the saves
        /// here rewrite only the keys they own and copy every other line back.
        /// </summary>
        private static string _CfgPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "preferencias.cfg");
        // Fonte unica do arquivo na leitura e na gravacao: o cfg de teste, se houver; senao o real.
        private string _CfgArquivo => _cfgTeste ?? _cfgTesteGlobal ?? _CfgPath;

        /// <summary>
        /// Example: "metodo_coluna" becomes "selfam_coluna" and "seldisc_coluna", the prefixes of
        /// the saved family line and of the mapping lines.
        /// </summary>
        private string _famKey   => _cfgPrefix.Replace("metodo_", "selfam_");
        private string _discKey  => _cfgPrefix.Replace("metodo_", "seldisc_");

        // Regrava as chaves da Tag de Coluna (familia, marca de fabrica, modo, selecoes do
        // Mapeamento e as regras do painel), mantendo as demais linhas do cfg.
        public void SalvarDisciplinas()
        {
            // Rewrites the column keys (family line, factory marker, mode, every _selsTodas entry
            // and the rules panel lines) and copies the other cfg lines back. The debug log sits
            // next to the test cfg when one is set, else in AppData, and is written only when
            // SaidaDeDados.Ligada; any exception is swallowed.
            var debugSavePath = ((_cfgTeste ?? _cfgTesteGlobal) != null)
                ? Path.Combine(Path.GetDirectoryName(_cfgTeste ?? _cfgTesteGlobal) ?? "", "debug_salvar.txt")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "debug_salvar.txt");
            try
            {
                var path = _CfgArquivo;   // FONTE UNICA: ver _CfgArquivo
                if (SaidaDeDados.Ligada) File.AppendAllText(debugSavePath,
                    $"SalvarDisc: famKey={_famKey} discKey={_discKey} famSel={_famSelecionada?.Nome ?? "NULL"} path={path}\n");
                var linhas = new List<string>();
                if (File.Exists(path))
                    foreach (var l in CfgTexto.LerLinhas(path))
                    {
                        // Rule lines belong to the panel: without a panel they are copied back
                        // untouched, otherwise they are dropped here and replaced by
                        // LinhasParaSalvar below.
                        var regraPropria = l.StartsWith("regra_sigla_coluna_")
                            || l.StartsWith("sigla_coluna_resto=");
                        // Sem o painel de regras, as linhas de regra gravadas ficam como estao.
                        if (regraPropria && _painelRegras == null)
                        {
                            linhas.Add(l);
                            continue;
                        }
                        // Drops the old factory marker, the old family line and every
                        // "<_discKey>_" line, so the values written below are not duplicated.
                        if (!l.StartsWith("coluna_padrao_fabrica=") && !regraPropria
                            && !l.StartsWith(_famKey + "=") && !l.StartsWith(_discKey + "_"))
                            linhas.Add(l);
                    }
                // TagConexaoPadrao.FamiliaAoSalvar decides the name from the chosen family (null
                // during a fallback selection) and the stored one; a null result writes no family
                // line.
                var textoFamilia = TagConexaoPadrao.FamiliaAoSalvar(_FamiliaEscolhidaParaSalvar(), _famSalvaCfg);
                if (textoFamilia != null) linhas.Add(_famKey + "=" + textoFamilia);
                // The marker is written on every save, and the in-memory flag is set to match the
                // file.
                linhas.Add("coluna_padrao_fabrica=D340");
                _marcaD340 = true;
                linhas.Add(_discKey + "_modo=" + (_orgModoSistema ? "sistema" : "familia"));
                // Captures the live combos into _selsTodas before the loop, so the values on
                // screen are the ones saved; during a fallback selection the capture is skipped
                // and the stored values are written as they were.
                _CapturarSelsAtuais();
                foreach (var kv in _selsTodas)
                    linhas.Add(_discKey + "_" + kv.Key + "=" + kv.Value);
                if (_painelRegras != null) linhas.AddRange(_painelRegras.LinhasParaSalvar());
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                CfgTexto.GravarLinhas(path, linhas);
                // Updated only after the write returns, so a failed save leaves the previous
                // stored name in memory.
                _famSalvaCfg = textoFamilia;
                if (SaidaDeDados.Ligada) File.AppendAllText(debugSavePath, $"SalvarDisc: escreveu {linhas.Count} linhas OK\n");
            }
            catch (Exception ex) { if (SaidaDeDados.Ligada) File.AppendAllText(debugSavePath, "SalvarDisc ERRO: " + ex.Message + "\n"); }
        }

        /// <summary>
        /// Replaces the mapping state from the cfg; with no file it returns before clearing, so the
        /// current values stay. The factory marker is read in a first pass because
        /// FamiliaColunaDoCfg needs it to convert each saved family name.
        /// </summary>
        public void CarregarDisciplinas()
        {
            var path = _CfgArquivo;   // FONTE UNICA: ver _CfgArquivo
            if (!File.Exists(path)) return;
            _famSalvaCfg = null;
            _discSalvasCfg.Clear();
            _selsTodas.Clear();
            // Linhas lidas uma vez.
            var linhasCfg = new List<string>(CfgTexto.LerLinhas(path));
            // A marca de fabrica (D-340) e lida antes das chaves que dependem dela.
            var pfx = "coluna_padrao_fabrica=";
            _marcaD340 = false;
            foreach (var l in linhasCfg)
                if (l.StartsWith(pfx) && TagConexaoPadrao.TemMarcaColunaD340(l.Substring(pfx.Length)))
                    _marcaD340 = true;
            // Example: "seldisc_coluna_modo=familia" stores "__modo__" = "familia";
            // "seldisc_coluna_Esgoto|__familia__=Tag A" stores key "Esgoto|__familia__" with the
            // name passed through FamiliaColunaDoCfg; "seldisc_coluna_Esgoto|Sobe=T1" stores "T1"
            // as is.
            foreach (var l in linhasCfg)
            {
                if (l.StartsWith(_famKey + "="))
                    _famSalvaCfg = TagConexaoPadrao.FamiliaColunaDoCfg(
                        l.Substring((_famKey + "=").Length), _marcaD340);
                else if (l.StartsWith(_discKey + "_") && l.Contains("="))
                {
                    int eq = l.IndexOf('=');
                    // The key is the text between the prefix and the first "=", so a value may
                    // contain "=" but a key cannot.
                    var key = l.Substring((_discKey + "_").Length, eq - (_discKey + "_").Length);
                    var val = l.Substring(eq + 1);
                    if (key == "modo")
                        _discSalvasCfg["__modo__"] = val;
                    else _selsTodas[key] = key.EndsWith("|__familia__", StringComparison.Ordinal)
                        ? TagConexaoPadrao.FamiliaColunaDoCfg(val, _marcaD340) : val;
                }
            }
        }

        // Seleciona na lista a familia salva; se ela nao esta neste projeto, abre na de
        // fabrica 'RaltaTix - Tag Coluna' (D-340) como selecao automatica, sem trocar a
        // gravada. Sem a de fabrica na lista, deixa como esta.
        private void _AplicarFamiliaSalva()
        {
            // Order matters: selecting by index fires the list SelectionChanged handler, which
            // overwrites _famSalvaCfg and clears _selecaoAutomatica, so both are set again after
            // the selection. With neither the saved family nor the factory family in the list,
            // nothing is selected.
            if (_lstFamilias == null) return;
            var idx = _IndiceNaLista(_famSalvaCfg);
            if (idx >= 0)
            {
                _lstFamilias.SelectedIndex = idx;
                return;
            }
            var defIdx = _IndiceNaLista(_famDeFabrica);
            if (defIdx < 0) return;
            // O SelectionChanged troca _famSalvaCfg; repoe a gravada depois.
            var famSalvaOriginal = _famSalvaCfg;
            // Example: saved "Tag X" is not in this project, so the factory family is shown;
            // _famSalvaCfg goes back to "Tag X" and the flag marks the selection as automatic, so
            // _FamiliaEscolhidaParaSalvar returns null and the stored "Tag X" is what
            // SalvarDisciplinas passes on.
            _lstFamilias.SelectedIndex = defIdx;
            _famSalvaCfg = famSalvaOriginal;
            _selecaoAutomatica = true;
            // The panel is told to refresh its general family only after the stored name and the
            // flag are final.
            if (_painelRegras != null)
                _painelRegras.AtualizarFamiliaGeral();
            try { DiagAba.Linha("   TagColuna: abriu na de fabrica '" + _famDeFabrica
                    + "' (D-340): " + (string.IsNullOrWhiteSpace(famSalvaOriginal) ? "nada gravado"
                    : "a gravada '" + famSalvaOriginal + "' nao esta neste projeto (o Salvar a mantem)")); }
            catch { }
        }

        /// <summary>
        /// Aplica o modo de organizacao salvo (por sistema, por padrao, ou por familia de tubo).
        /// </summary>
        private void _AplicarDisciplinasSalvas()
        {
            // Any saved mode other than "familia", or no saved mode, means system mode.
            // capturarAntes is false, so the combos built before the mode was known do not
            // overwrite the loaded _selsTodas.
            var porSistema = true;
            if (_discSalvasCfg.TryGetValue("__modo__", out var modoSalvo))
                porSistema = modoSalvo != "familia";
            _SetOrganizacao(porSistema, false);
        }

        #region Restauracao, selecao e montagem da tela

        /// <summary>
        /// Acao de restaurar tudo, repassada ao painel de regras.
        /// </summary>
        public Action AoRestaurarTudo { get => _aoRestaurarTudo;
            // Also pushed to an existing panel; before the panel exists the value waits in the
            // field and _Build passes it on.
            set { _aoRestaurarTudo = value; if (_painelRegras != null) _painelRegras.AoRestaurarTudo = value; } }

        /// <summary>
        /// Restores the panel's factory rules first and the factory family second.
        /// </summary>
        public void AposRestaurarTudo()
        {
            // Regras de fabrica e, em seguida, a familia de fabrica.
            if (_painelRegras != null) _painelRegras.RestaurarFabrica();
            _RestaurarFamiliaPadrao();
        }

        /// <summary>
        /// Deixa a selecao da aba na familia de fabrica (RaltaTix - Tag Coluna): marcada na
        /// lista se estiver no projeto, e gravada como familia da coluna no proximo Salvar.
        /// </summary>
        internal void _RestaurarFamiliaPadrao()
        {
            // Clears any search text first (the TextChanged handler then removes the list filter),
            // selects the factory family if it is listed, otherwise drops any selection, and in
            // both cases stores it as the saved family with the automatic flag off.
            var norm = _famDeFabrica;   // RaltaTix - Tag Coluna
            _restauracoesFamilia++;
            // Com filtro ativo a de fabrica poderia nao aparecer.
            if (_txtBuscaFamilia != null && !string.IsNullOrEmpty(_txtBuscaFamilia.Text))
                _txtBuscaFamilia.Text = "";
            var idx = _IndiceNaLista(norm);
            if (idx >= 0 && _lstFamilias != null)
            {
                // Ja selecionada: solta antes para o SelectionChanged disparar de novo.
                if (_lstFamilias.SelectedIndex == idx) _lstFamilias.SelectedIndex = -1;
                _lstFamilias.SelectedIndex = idx;
            }
            else if (_lstFamilias != null && _lstFamilias.SelectedIndex >= 0)
            {
                // Not in this project: a stale selection is dropped, and the SelectionChanged
                // handler then sets _famSelecionada to null.
                _lstFamilias.SelectedIndex = -1;  // de fabrica fora deste projeto: sem selecao visivel
            }
            // Set after the selection change, because the SelectionChanged handler writes
            // _famSalvaCfg only when a family was found.
            _famSalvaCfg = norm;
            _selecaoAutomatica = false;
            if (_painelRegras != null) _painelRegras.AtualizarFamiliaGeral();
            try { DiagAba.Linha("   TagColuna: Restaurar (D-340) - familia principal = " + norm
                    + (idx >= 0 ? " (selecionada)"
                    : " (fora do projeto: gravada no Salvar)")); } catch { }
        }

        // Clique humano no item ja selecionado automaticamente: a selecao vira escolha.
        private void _CliqueNaSelecionada(DependencyObject origem)
        {
            // Runs on PreviewMouseLeftButtonUp. Clicking an item that is already selected fires no
            // SelectionChanged, so this is the path that turns the fallback selection into a
            // choice; clicks on other items are left to SelectionChanged.
            if (!_selecaoAutomatica || _famSelecionada == null || _lstFamilias == null
                || origem == null) return;
            // Maps the clicked visual to its ListBoxItem; a click on empty list space yields null
            // and returns.
            var item = ItemsControl.ContainerFromElement(_lstFamilias, origem) as ListBoxItem;
            if (item == null || !item.IsSelected) return;
            _selecaoAutomatica = false;
            _famSalvaCfg = _famSelecionada.Nome;
            if (_painelRegras != null) _painelRegras.AtualizarFamiliaGeral();
            try { DiagAba.Linha("   TagColuna: clique na '" + _famSelecionada.Nome
                    + "' (a selecao automatica virou escolha)"); } catch { }
        }

        /// <summary>
        /// Familia gravada depois de uma exclusao: se a excluida era a gravada e saiu do
        /// projeto, nao fica nenhuma (null); senao a gravada se mantem. Comparacao por nome.
        /// </summary>
        internal static string GravadaDepoisDeExcluir(string gravada, string excluida, bool excluidaAindaNoProjeto)
        {
            // Examples: ("A", "A", false) gives null; ("A", "B", false) gives "A"; ("A", "A",
            // true) gives "A"; an empty deleted name gives the stored one unchanged. Names are
            // compared ordinally.
            if (string.IsNullOrEmpty(excluida) | excluidaAindaNoProjeto)
                return gravada;
            return string.Equals(gravada, excluida, StringComparison.Ordinal)
                ? null : gravada;
        }

        /// <summary>Indice da familia de nome <paramref name="nome"/> na lista, ou -1 (comparacao exata).</summary>
        private int _IndiceNaLista(string nome)
        {
            // Compares each item's ToString ordinally, so "tag coluna" does not match "Tag
            // Coluna"; a null or empty name returns -1.
            if (_lstFamilias == null || string.IsNullOrEmpty(nome)) return -1;
            for (int i = 0; i < _lstFamilias.Items.Count; i++)
                if (string.Equals(_lstFamilias.Items[i]?.ToString(), nome, StringComparison.Ordinal))
                    return i;
            return -1;
        }

        // A familia do cabecalho que "vale" pra gravar: so a escolhida, nunca a selecao
        // automatica.
        private string _FamiliaEscolhidaParaSalvar()
        {
            // Example: after _AplicarFamiliaSalva falls back to the factory family, this returns
            // null until the user clicks that item or picks another one.
            if (!_selecaoAutomatica && _famSelecionada != null) return _famSelecionada.Nome;
            return null;
        }

        // Familias sem documento Revit (testes): so os nomes de _familiasTeste.
        private static List<FamiliaInfo> _FamiliasSemRevit()
        {
            // Creates FamiliaInfo entries with only Nome set; _PreencherListaFamilias lists them
            // through its no-document branch, which needs no symbol id.
            var lista = new List<FamiliaInfo>();
            if (_familiasTeste != null)
                foreach (var n in _familiasTeste)
                    lista.Add(new FamiliaInfo { Nome = n });
            return lista;
        }

        // Reaproveita a tela numa janela nova: religa o fechamento e pede a previa de novo.
        public bool Reaproveitar(Window janela)
        {
            // Returns false when the new window is null or the page was never built. The old
            // window's Closed handler stays and a new one is added. PreviaMotor.RepedirAoVoltar
            // gets the image, a check that a family is selected and a callback that reruns the
            // preview type handler with null arguments.
            if (janela == null || _root == null) return false;
            _window = janela;
            _window.Closed += (s, e) => _LimparCacheDocs();
            PreviaMotor.RepedirAoVoltar("TagColuna",
                _imgPreview,
                () => _famSelecionada != null,
                () => _OnPreviewTipoChanged(null, null));
            return true;
        }

        // ---------------------------------------------------------
        // BUILD
        // ---------------------------------------------------------
        private void _Build()
        {
            // Page layout: a 300-pixel family column, the preview column and the rules host
            // column, separated by 8-pixel gaps. Code looks the named elements up after loading,
            // so renaming one here makes the matching lookup return null.
            var xaml = @"
<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
      xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
      Margin='10,8,10,6'>

    <Grid.Resources>
" + ArtemisStyles.ResourcesXaml + @"
    </Grid.Resources>

    <Grid.ColumnDefinitions>
        <ColumnDefinition Width='300'/>
        <ColumnDefinition Width='8'/>
        <ColumnDefinition Width='*'/>
        <ColumnDefinition Width='8'/>
        <ColumnDefinition Width='*'/>
    </Grid.ColumnDefinitions>

    <!-- ═══════════════════════════════════════════════════
         COLUNA 0 — FAMILIAS DE ANOTACAO
    ═══════════════════════════════════════════════════ -->
    <Border Grid.Column='0' Background='White'
            BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
        <Border.Effect>
            <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
        </Border.Effect>
        <Grid Margin='14,14,14,14'>
            <Grid.RowDefinitions>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='8'/>
                <RowDefinition Height='34'/>
                <RowDefinition Height='8'/>
                <RowDefinition Height='*'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
            </Grid.RowDefinitions>

            <StackPanel Grid.Row='0' Orientation='Horizontal' VerticalAlignment='Center'>
                <TextBlock Text='&#xE1CB;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                           Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                <TextBlock Text='Famílias de Anotação'
                           Foreground='#0F1B3D' FontWeight='SemiBold'
                           FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
            </StackPanel>

            <Border Grid.Row='2' Background='#F5F7FB' BorderBrush='#E5E8F0'
                    BorderThickness='1' CornerRadius='8' Padding='10,0'>
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='Auto'/>
                        <ColumnDefinition Width='6'/>
                        <ColumnDefinition Width='*'/>
                    </Grid.ColumnDefinitions>
                    <TextBlock Grid.Column='0' Text='&#x1F50D;' FontSize='12'
                               Foreground='#8B92A3' VerticalAlignment='Center'/>
                    <Grid Grid.Column='2'>
                        <TextBlock Name='txtBuscaPlaceholder' Text='Buscar família...'
                                   FontFamily='Segoe UI' FontSize='12'
                                   Foreground='#9CA3AF' VerticalAlignment='Center'
                                   IsHitTestVisible='False' Padding='2,4,0,4'/>
                        <TextBox Name='txtBuscaFamilia'
                                 BorderThickness='0' Background='Transparent'
                                 FontFamily='Segoe UI' FontSize='12' Foreground='#0F1B3D'
                                 VerticalAlignment='Center' Padding='0,4'/>
                    </Grid>
                </Grid>
            </Border>

            <ListBox Name='lstFamilias' Grid.Row='4' BorderThickness='0'
                     Background='Transparent'
                     ScrollViewer.VerticalScrollBarVisibility='Auto'
                     ScrollViewer.HorizontalScrollBarVisibility='Disabled'/>

            <Border Grid.Row='5' Background='Transparent' Margin='0,10,0,0' Padding='0'>
                <Grid>
                    <Grid.RowDefinitions>
                        <RowDefinition Height='Auto'/>
                        <RowDefinition Height='4'/>
                        <RowDefinition Height='Auto'/>
                    </Grid.RowDefinitions>
                    <Button Grid.Row='0' Name='btnImportarFamilia'
                            Style='{StaticResource BtnPillPrimary}'
                            FontSize='12' Padding='10,10' HorizontalAlignment='Stretch'>
                        <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                            <TextBlock Text='&#x2B06;' FontSize='12' Margin='0,0,6,0' VerticalAlignment='Center'/>
                            <TextBlock Text='Importar Família' VerticalAlignment='Center'/>
                        </StackPanel>
                    </Button>
                    <Grid Grid.Row='2'>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='6'/>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='6'/>
                            <ColumnDefinition Width='*'/>
                        </Grid.ColumnDefinitions>
                        <Button Grid.Column='0' Name='btnCopiarFamilia'
                                Style='{StaticResource BtnPillOutline}' FontSize='10.5' Padding='4,7'>
                            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                                <TextBlock Text='&#x2398;' FontSize='11' Margin='0,0,4,0' VerticalAlignment='Center'/>
                                <TextBlock Text='Copiar' VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                        <Button Grid.Column='2' Name='btnRenomearFamilia'
                                Style='{StaticResource BtnPillOutline}' FontSize='10.5' Padding='4,7'>
                            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                                <TextBlock Text='&#x270E;' FontSize='11' Margin='0,0,4,0' VerticalAlignment='Center'/>
                                <TextBlock Text='Renomear' VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                        <Button Grid.Column='4' Name='btnExcluirFamilia'
                                Style='{StaticResource BtnPillOutline}' FontSize='10.5' Padding='4,7'>
                            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                                <TextBlock Text='&#x1F5D1;' FontSize='11' Margin='0,0,4,0' VerticalAlignment='Center'/>
                                <TextBlock Text='Excluir' VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                    </Grid>
                </Grid>
            </Border>

            <Border Grid.Row='6' Background='#F5F7FB'
                    BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='8'
                    Margin='0,8,0,0' Padding='10,8'>
                <TextBlock Name='lblInfo' Text='Nenhuma família selecionada.'
                           FontFamily='Segoe UI' FontSize='11' Foreground='#6B7280'
                           TextWrapping='Wrap'/>
            </Border>
        </Grid>
    </Border>

    <!-- ═══════════════════════════════════════════════════
         COLUNA 1 — PREVIEW + MAPEAMENTO
    ═══════════════════════════════════════════════════ -->
    <Grid Grid.Column='2'>
        <!-- (22/09) so o Preview da Tag: o Mapeamento foi para a coluna da direita,
             na vista ao lado das Condicoes. -->
        <Grid.RowDefinitions>
            <RowDefinition Height='*'/>
        </Grid.RowDefinitions>

        <!-- PREVIEW DA TAG -->
        <Border Grid.Row='0' Background='White'
                BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
            <Border.Effect>
                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
            </Border.Effect>
            <Grid Margin='14,14,14,14'>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='10'/>
                    <RowDefinition Height='*'/>
                </Grid.RowDefinitions>

                <StackPanel Grid.Row='0' Orientation='Horizontal' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE890;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Text='Preview da Tag Selecionada'
                               Foreground='#0F1B3D' FontWeight='SemiBold'
                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                </StackPanel>

                <Grid Grid.Row='2'>
                    <TextBlock Name='lblPreviewVazio'
                               Text='Selecione uma família para visualizar a tag.'
                               FontFamily='Segoe UI' FontSize='12' Foreground='#9CA3AF'
                               HorizontalAlignment='Center' VerticalAlignment='Center'/>
                    <!-- (23/09) A TAG EMBAIXO, nao ao lado. Caio: 'nao a tag na direita e o texto
                         na esquerda, deixe a tag em baixo para aproveitar melhor esse espaco e
                         deixe mais moderno como e para peca hidrossanitaria e conexoes'.
                         A coluna das colunas e ALTA e estreita: em duas colunas a tag ficava numa
                         faixa de 140 px com a altura toda sobrando. Empilhado, o desenho fica com
                         o resto da altura (linha '*') e a moldura clara e a MESMA das irmas
                         (#F4F6FA + fio de 1 px pelo tema, AplicarMolduraDaPrevia).
                         O 'Aplicar a Todos' saiu a pedido dele: ele aplicava a familia a todos os
                         sistemas do Mapeamento, que virou DORMENTE - quem decide a tag agora sao
                         as regras da direita. -->
                    <Border Name='panelPreviewTag' Visibility='Collapsed'
                            Background='Transparent' VerticalAlignment='Stretch'>
                        <Grid>
                            <Grid.RowDefinitions>
                                <RowDefinition Height='Auto'/>
                                <RowDefinition Height='*'/>
                            </Grid.RowDefinitions>
                            <StackPanel Grid.Row='0' Margin='4,0,4,0'>
                                <TextBlock Name='lblTagNome' Text='Nome da Família'
                                           FontSize='13' FontWeight='Bold' Foreground='#1E3A6A'
                                           TextWrapping='Wrap' Margin='0,0,0,4'/>
                                <TextBlock Name='lblTagTipo' Text='Tipos disponíveis: --'
                                           FontSize='10' Foreground='#888' Margin='0,0,0,12'/>
                                <!-- (08/10, D-275) Caio: 'tira essa parte de visualizar o tipo aqui
                                     em particular'. O rotulo Visualizar tipo saiu da arvore; o seletor
                                     FICA, Collapsed: e o SelectionChanged dele (SelectedIndex 0 em
                                     _RefreshMapeamento e no AtualizarDadosFamiliaAction do Editar) que
                                     pede a previa do 1o tipo (_OnPreviewTipoChanged, PrimeiroSimboloId).
                                     Tirar o Name quebraria o _FindName e calaria a previa.
                                     So na Coluna; Peca, Acessorio, Conexao e Equip* mantem o seletor. -->
                                <ComboBox Name='cmbPreviewTipo' FontSize='11' Visibility='Collapsed'
                                          Height='26' Margin='0,0,0,10'/>
                                <!-- (07/11) Caio: 'aqui seria interessante ter um botao para aplicar as regras [...]
                                     porque e muito ruim ter que ir em condicao por condicao ajustando'. O secundario
                                     (BtnPillOutline) ao lado do Editar; abre o DialogoAplicarRegrasColuna. -->
                                <WrapPanel Orientation='Horizontal'>
                                <Button Name='btnEditarFamilia'
                                        Style='{StaticResource BtnPillPrimary}' FontSize='11.5'
                                        Padding='12,7' HorizontalAlignment='Left' Margin='0,0,8,6'>
                                    <StackPanel Orientation='Horizontal'>
                                        <TextBlock Text='&#xE70F;' FontFamily='Segoe MDL2 Assets' FontSize='12'
                                                   Margin='0,0,6,0' VerticalAlignment='Center'/>
                                        <TextBlock Text='Editar Família' VerticalAlignment='Center'/>
                                    </StackPanel>
                                </Button>
                                <Button Name='btnAplicarRegras'
                                        Style='{StaticResource BtnPillOutline}' FontSize='11.5'
                                        Padding='12,7' HorizontalAlignment='Left' Margin='0,0,0,6'
                                        ToolTip='Escolher em quais regras esta família entra e o tipo para Sobe, Passa e Desce'>
                                    <StackPanel Orientation='Horizontal'>
                                        <TextBlock Text='&#xE8FD;' FontFamily='Segoe MDL2 Assets' FontSize='12'
                                                   Margin='0,0,6,0' VerticalAlignment='Center'/>
                                        <TextBlock Text='Aplicar às regras' VerticalAlignment='Center'/>
                                    </StackPanel>
                                </Button>
                                </WrapPanel>
                            </StackPanel>
                            <Border Name='bordaPreviewTag' Grid.Row='1' Background='#F4F6FA'
                                    CornerRadius='8' Padding='14' Margin='4,14,4,0'>
                                <Image Name='imgPreview' Stretch='Uniform'
                                       HorizontalAlignment='Center' VerticalAlignment='Center'
                                       SnapsToDevicePixels='True'
                                       RenderOptions.BitmapScalingMode='HighQuality'/>
                            </Border>
                        </Grid>
                    </Border>
                </Grid>
            </Grid>
        </Border>

    </Grid>

    <!-- ═══════════════════════════════════════════════════
         COLUNA DA DIREITA — AS REGRAS (PainelSiglas, montado em codigo)
         (23/09) No lugar do Mapeamento por sistema/familia, que virou DORMENTE
         (_MontarCartaoMapeamentoDormente): pedido do Caio, 'tirar essa parte por
         tipo de sistema e por familia de tubulacao' e 'criar regras como na
         imagem 2 e 3 para qual tag selecionar'.
    ═══════════════════════════════════════════════════ -->
    <Border Name='hostRegrasColuna' Grid.Column='4'/>
</Grid>";

            // Cores do template conforme o tema.
            bool escuro = ArtemisTheme.IsEscuro;
            // Theme colours replace literal colours in the template text before parsing; the dark
            // variants apply when ArtemisTheme.IsEscuro is true.
            string fundoCards = ArtemisTheme.FundoCardHex, bordaCards = ArtemisTheme.BordaHex;
            string textoTitulo = ArtemisTheme.TextoTituloHex,
                   textoDica   = ArtemisTheme.TextoDicaHex,
                   fundoFlutuante = escuro ? "#0E1220" : "#F5F7FB",
                   acento = escuro ? "#6FB3FF" : "#1E50A0",
                   bordaMedia   = escuro ? "#2A3050" : "#D8DEEC",
                   textoHeader  = escuro ? ArtemisTheme.NavTextoHex : "#6B7280";
            // Replacements match whole attribute text such as "Background='White'", so only exact
            // literals change; the last one swaps every remaining "#1E50A0" for the accent, inside
            // any attribute.
            xaml = xaml.Replace("Background='White'",      "Background='" + fundoCards + "'")
                       .Replace("BorderBrush='#E5E8F0'",  "BorderBrush='" + bordaCards + "'")
                       .Replace("BorderBrush='#D8DEEC'",  "BorderBrush='" + bordaMedia + "'")
                       .Replace("Background='#F5F7FB'",   "Background='" + fundoFlutuante + "'")
                       .Replace("Foreground='#0F1B3D'",   "Foreground='" + textoTitulo + "'")
                       .Replace("Foreground='#6B7280'",   "Foreground='" + textoHeader + "'")
                       .Replace("Foreground='#9CA3AF'",   "Foreground='" + textoDica + "'")
                       .Replace("Foreground='#8B92A3'",   "Foreground='" + textoDica + "'")
                       .Replace("Foreground='#374151'",   "Foreground='" + ArtemisTheme.TextoCorpoHex + "'")
                       .Replace("#1E50A0",               acento);

            using (DiagAba.Passo("TagColuna", "XAML (AplicarTema + XamlReader.Load)"))
            {
                // ArtemisStyles.AplicarTema runs on the text after the replacements above, then
                // XamlReader builds the tree that becomes _root.
                xaml = ArtemisStyles.AplicarTema(xaml);
                var reader = XmlReader.Create(new StringReader(xaml));
                _root = (UIElement)XamlReader.Load(reader);
            }

            // Controls are found by Name in the logical tree under _root; a missing name returns
            // null, and most wiring below checks for that before attaching handlers.
            var grid = _root as Grid;
            _lstFamilias = _FindName<ListBox>(grid, "lstFamilias");
            // Busca textual: filtro da lista por trecho do nome, sem diferenciar caixa.
            var txtBusca       = _FindName<TextBox>(grid, "txtBuscaFamilia");
            _txtBuscaFamilia = txtBusca;
            var txtPlaceholder = _FindName<TextBlock>(grid, "txtBuscaPlaceholder");
            // The placeholder shows only while the box is empty, and a term that is empty after
            // trimming removes the filter instead of matching everything.
            if (txtBusca != null && _lstFamilias != null)
                txtBusca.TextChanged += (s, e) =>
                {
                    // Matching ignores case because both sides are lowered with the invariant
                    // culture. Example: "tag col" matches "RaltaTix - Tag Coluna".
                    var termo = (txtBusca.Text ?? "").Trim().ToLowerInvariant();
                    if (txtPlaceholder != null)
                        txtPlaceholder.Visibility = string.IsNullOrEmpty(txtBusca.Text)
                            ? Visibility.Visible : Visibility.Collapsed;
                    // The filter is set on the list's default collection view, so it hides items
                    // without removing them from Items.
                    var view = System.Windows.Data.CollectionViewSource.GetDefaultView(_lstFamilias.Items);
                    if (view == null) return;
                    view.Filter = string.IsNullOrEmpty(termo)
                        ? (Predicate<object>)null
                        : (o =>
                        {
                            var nome = (o != null ? o.ToString() : null) ?? "";
                            return nome.ToLowerInvariant().Contains(termo);
                        });
                };
            _lblInfo          = _FindName<TextBlock>(grid, "lblInfo");
            _lblPreviewVazio  = _FindName<TextBlock>(grid, "lblPreviewVazio");
            _panelPreviewTag  = _FindName<Border>(grid, "panelPreviewTag");
            _imgPreview       = _FindName<Image>(grid, "imgPreview");
            _lblTagNome       = _FindName<TextBlock>(grid, "lblTagNome");
            _lblTagTipo       = _FindName<TextBlock>(grid, "lblTagTipo");
            _cmbPreviewTipo   = _FindName<ComboBox>(grid, "cmbPreviewTipo");
            // The mapping card is parsed separately and not placed into _root; its named controls
            // are found from its own root, so the combos exist and feed _selsTodas and
            // _EstadoMapeamentoColuna without being shown.
            var hostMapeamento = _MontarCartaoMapeamentoDormente() as FrameworkElement;
            _lblMapeamentoVazio = _FindName<TextBlock>(hostMapeamento, "lblMapeamentoVazio");
            _lblMapeamentoHeader = _FindName<TextBlock>(hostMapeamento, "lblMapeamentoHeader");
            _panelMapeamento  = _FindName<ScrollViewer>(hostMapeamento, "panelMapeamento");
            _btnOrgSistema    = _FindName<Border>(hostMapeamento, "btnOrgSistema");
            _btnOrgFamilia    = _FindName<Border>(hostMapeamento, "btnOrgFamilia");
            if (_btnOrgSistema != null)
                _btnOrgSistema.CornerRadius = new CornerRadius(8);
            if (_btnOrgFamilia != null)
                _btnOrgFamilia.CornerRadius = new CornerRadius(8);

            // Clicking a mode toggle switches the rows between systems and pipe types, capturing
            // the current combos first when the mode really changes.
            if (_btnOrgSistema != null)
                _btnOrgSistema.MouseLeftButtonDown += (s, e) => _SetOrganizacao(true);
            if (_btnOrgFamilia != null)
                _btnOrgFamilia.MouseLeftButtonDown += (s, e) => _SetOrganizacao(false);

            // The method card is also parsed and kept out of _root; its four stacks get method
            // cards under the keys "Planta", "Corte", "Elevacao" and "Vista3D", the same keys
            // SalvarMetodos writes.
            var hostCorpo = _MontarCartaoMetodoColunaDormente() as FrameworkElement;
            _btnPlantaBaixa   = _FindName<Border>(hostCorpo, "btnPlantaBaixa");
            _btnCorte         = _FindName<Border>(hostCorpo, "btnCorte");
            _btnElevacao      = _FindName<Border>(hostCorpo, "btnElevacao");
            _btnVista3D       = _FindName<Border>(hostCorpo, "btnVista3D");
            _stackPlantaBaixa = _FindName<StackPanel>(hostCorpo, "stackPlantaBaixa");
            _stackCorte       = _FindName<StackPanel>(hostCorpo, "stackCorte");
            _stackElevacao    = _FindName<StackPanel>(hostCorpo, "stackElevacao");
            _stackVista3D     = _FindName<StackPanel>(hostCorpo, "stackVista3D");
            _PreencherCardsMetodo(_stackPlantaBaixa, "Planta");
            _PreencherCardsMetodo(_stackCorte, "Corte");
            _PreencherCardsMetodo(_stackElevacao, "Elevacao");
            _PreencherCardsMetodo(_stackVista3D, "Vista3D");
            // Vista do corpo: Planta, Corte, Elevacao ou Vista3D.
            if (_btnPlantaBaixa != null)
                _btnPlantaBaixa.MouseLeftButtonDown += (s, e) => _TrocarMetodo("PlantaBaixa");
            if (_btnCorte != null)
                _btnCorte.MouseLeftButtonDown += (s, e) => _TrocarMetodo("Corte");
            if (_btnElevacao != null)
                _btnElevacao.MouseLeftButtonDown += (s, e) => _TrocarMetodo("Elevacao");
            if (_btnVista3D != null)
                _btnVista3D.MouseLeftButtonDown += (s, e) => _TrocarMetodo("Vista3D");

            // Import, copy, rename and delete get _familias by ref and the list box, so the
            // actions can change both; rename and delete drop cached documents of the previous
            // name afterwards.
            var btnImportar      = _FindName<Button>(grid, "btnImportarFamilia");
            var btnCopiar        = _FindName<Button>(grid, "btnCopiarFamilia");
            var btnRenomear      = _FindName<Button>(grid, "btnRenomearFamilia");
            var btnExcluir       = _FindName<Button>(grid, "btnExcluirFamilia");
            var btnEditarFamilia = _FindName<Button>(grid, "btnEditarFamilia");
            var btnAplicarRegras = _FindName<Button>(grid, "btnAplicarRegras");
            if (btnAplicarRegras != null)
                btnAplicarRegras.Click += (s, e) => _AbrirAplicarRegras();

            // The handler reads _window at click time, so after Reaproveitar dialogs open over the
            // new window.
            if (btnImportar != null)
                btnImportar.Click += (s, e) => ImportarFamiliaAction.Execute(
                    _doc, _window, ref _familias, _lstFamilias, CATEGORIA_FILTRO);
            if (btnCopiar != null)
                btnCopiar.Click += (s, e) => CopiarFamiliaAction.Execute(
                    _doc, _window, _famSelecionada, ref _familias, _lstFamilias, CATEGORIA_FILTRO);
            if (btnRenomear != null)
                btnRenomear.Click += (s, e) =>
                {
                    // The name is read before the action because the rename may change
                    // _famSelecionada.Nome, and the cache is keyed by the old name.
                    var nomeAnt = _famSelecionada?.Nome;
                    RenomearFamiliaAction.Execute(_doc, _window, _famSelecionada, ref _familias, _lstFamilias, CATEGORIA_FILTRO);
                    _InvalidarCacheFamilia(nomeAnt);
                };
            if (btnExcluir != null)
                btnExcluir.Click += (s, e) =>
                {
                    // After a delete the stored family is cleared only if it was the deleted one
                    // and no family of that name remains; the selection is reset to none and the
                    // preview and combos are refreshed empty.
                    var nomeAnt = _famSelecionada?.Nome;
                    ExcluirFamiliaAction.Execute(_doc, _famSelecionada, ref _familias, _lstFamilias, CATEGORIA_FILTRO);
                    _InvalidarCacheFamilia(nomeAnt);
                    // A gravada deixa de valer se era a excluida e ela saiu do projeto.
                    _famSalvaCfg = GravadaDepoisDeExcluir(
                        _famSalvaCfg, nomeAnt,
                        _familias != null && _familias.Any(f => f != null && f.Nome == nomeAnt));
                    _famSelecionada = null;
                    if (_painelRegras != null) _painelRegras.AtualizarFamiliaGeral();
                    // A exclusao nao seleciona outra familia.
                    _RefreshMapeamento();
                    _RefreshPrevia();
                };
            if (btnEditarFamilia != null)
                btnEditarFamilia.Click += (s, e) =>
                {
                    // The family's cache entry is closed before the edit, and the current preview
                    // image is kept so it can be put back if the edit clears it.
                    var nomeAnt = _famSelecionada?.Nome;
                    _InvalidarCacheFamilia(nomeAnt);
                    // Guarda a imagem atual: se a edicao apagar a previa, ela volta.
                    var imagemLevada = _imgPreview?.Source;
                    // The first callback refreshes the hidden type combo and the type label after
                    // the edit; the second recomputes TiposPorDisciplina and keeps the document
                    // the action left open in _familyDocCache under the old name.
                    EditarFamiliaAction.Execute(
                        _doc, _window, _famSelecionada,
                        ref _familyDocAberto, ref _viewPreviewAberta,
                        () => AtualizarDadosFamiliaAction.Execute(
                            _doc, _famSelecionada, _cmbPreviewTipo, _lblTagTipo),
                        () =>
                        {
                            _RefreshPrevia();
                            // Memoriza o documento aberto para as proximas selecoes da mesma familia.
                            if (nomeAnt != null && _familyDocAberto != null)
                                _familyDocCache[nomeAnt] = (_familyDocAberto, _viewPreviewAberta);
                        });
                    // Restores only when the edit left the image empty and there was an image
                    // before it.
                    if (_imgPreview != null && _imgPreview.Source == null && imagemLevada != null)
                        _imgPreview.Source = imagemLevada;
                };

            var btnAplicarATodos = _FindName<Button>(grid, "btnAplicarATodos");
            if (btnAplicarATodos != null)
                btnAplicarATodos.Click += (s, e) => _AplicarFamiliaPrincipalATodos();

            // Moldura da previa: a mesma das telas irmas.
            TagConexao.TagConexaoPage.AplicarMolduraDaPrevia(_FindName<Border>(grid, "bordaPreviewTag"));

            // O seletor de tipo (oculto) pede a previa do tipo escolhido.
            if (_cmbPreviewTipo != null)
                _cmbPreviewTipo.SelectionChanged += _OnPreviewTipoChanged;

            // Row stack of the off-screen mapping card, filled next by _ConstruirCombosMapeamento
            // in the mode set so far, which is system mode until _AplicarDisciplinasSalvas runs.
            _stackMapeamento = _FindName<StackPanel>(hostMapeamento, "stackMapeamento");

            _ConstruirCombosMapeamento();

            // Regras: o painel mora no hostRegrasColuna do XAML (coluna da direita).
            var hostRegras = _FindName<Border>(grid, "hostRegrasColuna");
            // Without hostRegrasColuna no panel is created; _painelRegras stays null, and applying
            // to rules, saving rule lines and the part restore are skipped.
            if (hostRegras != null)
            {
                using (DiagAba.Passo("TagColuna", "regras (PainelSiglas)"))
                {
                // A saved column table takes precedence over the default one.
                _tabelaRegras = RegrasSigla.TemTabelaGravada(CategoriaSigla.Coluna)
                    ? RegrasSigla.Carregar(CategoriaSigla.Coluna)
                    : RegrasSigla.Padrao(CategoriaSigla.Coluna);
                // The panel gets the document, the window and two callbacks: the pipe tag options
                // for its combos and the header family used when it saves.
                _painelRegras = new Siglas.PainelSiglas(
                    CategoriaSigla.Coluna, _tabelaRegras, _doc, _window,
                    _FamiliasDeTagColuna,
                    _FamiliaDasPreferenciasColuna);
                // Importar uma .rfa de tag de tubo de dentro da condicao.
                _painelRegras.ImportarFamilia = _ => _ImportarFamiliaDaCondicao(_window);
                // Passes the restore-all action known at this point; later assignments reach the
                // panel through the AoRestaurarTudo setter.
                _painelRegras.AoRestaurarTudo = _aoRestaurarTudo;
                // Restaurar a secao tambem volta a familia de fabrica.
                _painelRegras.AoRestaurarSecao = _RestaurarFamiliaPadrao;
                // Places the panel's root in the right column.
                hostRegras.Child = _painelRegras.Raiz;

                // Legacy per-system families and the live mapping state are given as delegates, so
                // the panel reads current values whenever it calls them rather than values from
                // creation time.
                _painelRegras.FamiliasPorSistemaLegadas = _FamiliasPorSistemaLegadas;
                _painelRegras.MapeamentoColuna = _EstadoMapeamentoColuna;
                // Refreshes the panel's general family once wiring is done; a migration notice
                // follows when the table reports migrations, e.g. entries m1 and m2 give
                // "Atualização das regras de fábrica: m1; m2."
                _painelRegras.AtualizarFamiliaGeral();
                // Aviso das migracoes aplicadas as regras de fabrica.
                if (_tabelaRegras != null
                    && _tabelaRegras.MigracoesTela != null
                    && _tabelaRegras.MigracoesTela.Count > 0)
                    _painelRegras.AvisoMigracao =
                        "Atualização das regras de fábrica: "
                        + string.Join("; ", _tabelaRegras.MigracoesTela) + ".";
                }
            }

            // With a document, only families whose first symbol is a pipe tag are listed.
            using (DiagAba.Passo("TagColuna", "lista de familias"))
                _PreencherListaFamilias();
            // Handler order matters: the combos are captured while the old family and flag are
            // still in place, the old family's open document is cached, then the new family is
            // looked up by exact name and stored as the saved family, its cached document is
            // restored, the preview and combos are refreshed, and the public properties and the
            // panel are updated last.
            _lstFamilias.SelectionChanged += (s, e) =>
            {
                // Captura combos ANTES de trocar de familia.
                if (_cmbFamiliaPorItem.Count > 0)
                    _CapturarSelsAtuais();
                // Salvar familia anterior no cache antes de trocar
                var nomeAntigo = _famSelecionada?.Nome;
                // The open document is kept under the previous family's name, so returning to that
                // family reuses it.
                if (!string.IsNullOrEmpty(nomeAntigo) && _familyDocAberto != null)
                    _familyDocCache[nomeAntigo] = (_familyDocAberto, _viewPreviewAberta);

                // Any selection change, including one made by code, clears the flag;
                // _AplicarFamiliaSalva sets it again after its own selection.
                _selecaoAutomatica = false;

                // SelectedIndex -1 yields no family, which hides the preview and shows the empty
                // texts.
                var nomeSel = _lstFamilias.SelectedIndex >= 0
                    ? _lstFamilias.SelectedItem?.ToString()
                    : null;
                _famSelecionada = !string.IsNullOrEmpty(nomeSel)
                    ? _familias.FirstOrDefault(f => f.Nome == nomeSel)
                    : null;
                // A real selection becomes the stored family at once; a null selection leaves the
                // stored name untouched.
                if (_famSelecionada != null)
                    _famSalvaCfg = _famSelecionada.Nome;

                // Restaurar cache — se não existe, fica null (abre ao clicar no Editar Familia)
                if (_famSelecionada != null && _familyDocCache.TryGetValue(_famSelecionada.Nome, out var cached))
                {
                    _familyDocAberto     = cached.doc;
                    _viewPreviewAberta   = cached.view;
                }
                else
                {
                    _familyDocAberto   = null;
                    _viewPreviewAberta = null;
                }
                // _RefreshMapeamento resets the hidden type selector to index 0, which requests
                // the preview; after the refresh an open document is cached if none is stored yet
                // for this family.
                _RefreshMapeamento();
                _RefreshPrevia();
                // Cachear doc aberto — Editar Familia vai reusar
                if (_famSelecionada != null && _familyDocAberto != null
                    && !_familyDocCache.ContainsKey(_famSelecionada.Nome))
                    _familyDocCache[_famSelecionada.Nome] = (_familyDocAberto, _viewPreviewAberta);

                // TiposPorDisciplina is null without a family.
                FamiliaSelecionada    = _famSelecionada?.Nome;
                TiposPorDisciplina    = _famSelecionada != null
                    ? ColetarMapeamentoAction.Execute(DISCIPLINAS, _cmbDisc)
                    : null;
                if (_painelRegras != null)
                    _painelRegras.AtualizarFamiliaGeral();
            };
            // So o clique humano no item selecionado automaticamente o torna escolha.
            _lstFamilias.PreviewMouseLeftButtonUp += (s, e) =>
                _CliqueNaSelecionada(e.OriginalSource as DependencyObject);

            // Selects the saved family, or the factory fallback, after the handler above is
            // attached, so the selection runs through it.
            using (DiagAba.Passo("TagColuna", "familia salva (selecao -> mapeamento, previa)"))
                _AplicarFamiliaSalva();

            // Queued on the dispatcher, so the saved mode is applied after the constructor
            // returns; it rebuilds the rows for that mode and refills them.
            _lstFamilias.Dispatcher.BeginInvoke(
                new Action(() => _AplicarDisciplinasSalvas()));
        }

        /// <summary>
        /// Without a document every non-empty name is listed. With one, each family is checked
        /// through its first symbol and only pipe tags are added; families without a first symbol
        /// are skipped.
        /// </summary>
        private void _PreencherListaFamilias()
        {
            if (_lstFamilias == null) return;
            if (_doc == null)   // sem documento Revit (testes)
            {
                foreach (var f in _familias)
                    if (f != null && !string.IsNullOrEmpty(f.Nome))
                        _lstFamilias.Items.Add(f.Nome);
                return;
            }

            foreach (var f in _familias)
            {
                if (f.PrimeiroSimboloId == null) continue;
                var sym = _doc.GetElement(f.PrimeiroSimboloId) as FamilySymbol;
                var catId = sym?.Category?.Id;
                if (sym == null || catId == null || ElementIdCompat.ValorId(catId) != (long)BuiltInCategory.OST_PipeTags) continue;
                _lstFamilias.Items.Add(f.Nome);
            }
        }
        #endregion

        #region Mapeamento

        // Extrai os sistemas (PipingSystemType) e tipos de tubo (PipeType)
        // realmente usados no projeto, pra montar o Mapeamento.
        private void _ColetarSistemasEFamilias()
        {
            // Scans every pipe instance once, keeping the id of its pipe type and, for pipes in a
            // piping system, the id of that system's type. An error on one pipe skips that pipe;
            // an error in the scan leaves the id sets partial, and an error in a name query leaves
            // that list empty.
            var sistemasUsados = new HashSet<long>();
            var pipeTypesUsados = new HashSet<long>();
            try
            {
                var pipes = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PipeCurves)
                    .WhereElementIsNotElementType()
                    .Cast<Element>();
                foreach (var pipe in pipes)
                {
                    try { var tid = pipe.GetTypeId(); if (tid != ElementId.InvalidElementId) pipeTypesUsados.Add(ElementIdCompat.ValorId(tid)); } catch { }
                    try
                    {
                        // Only Pipe elements whose MEPSystem is a PipingSystem add a system type;
                        // pipes without a system add only their pipe type.
                        if (pipe is Pipe p && p.MEPSystem is PipingSystem piping)
                        {
                            var psTypeId = piping.GetTypeId();
                            if (psTypeId != ElementId.InvalidElementId) sistemasUsados.Add(ElementIdCompat.ValorId(psTypeId));
                        }
                    }
                    catch { }
                }
            }
            catch { }

            try
            {
                // System type names sorted by the default string comparison; a type used by many
                // pipes appears once because the id set holds it once.
                _sistemasProjeto = new FilteredElementCollector(_doc)
                    .OfClass(typeof(PipingSystemType))
                    .Cast<PipingSystemType>()
                    .Where(s => sistemasUsados.Contains(ElementIdCompat.ValorId(s.Id)))
                    .Select(s => s.Name)
                    .OrderBy(n => n)
                    .ToList();
            }
            catch { _sistemasProjeto = new List<string>(); }

            try
            {
                // Same filtering and sorting for pipe types, keyed by the pipe type ids collected
                // above.
                _familiasTuboProjeto = new FilteredElementCollector(_doc)
                    .OfClass(typeof(PipeType))
                    .Cast<PipeType>()
                    .Where(t => pipeTypesUsados.Contains(ElementIdCompat.ValorId(t.Id)))
                    .Select(t => t.Name)
                    .OrderBy(n => n)
                    .ToList();
            }
            catch { _familiasTuboProjeto = new List<string>(); }
        }

        // Cartao do Mapeamento por sistema/familia de tubulacao. Nao entra na tela, mas os
        // combos dele continuam entregando a preferencia ao motor (EstadoMapeamentoColuna).
        private UIElement _MontarCartaoMapeamentoDormente()
        {
            // Card with the organization toggle and the mapping rows; _Build uses
            // lblMapeamentoVazio, lblMapeamentoHeader, panelMapeamento, btnOrgSistema,
            // btnOrgFamilia and stackMapeamento from it.
            var xaml = @"
    <Border xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Background='White'
            BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
        <Border.Effect>
            <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
        </Border.Effect>
        <Grid Margin='14,14,14,14'>
            <Grid.RowDefinitions>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='12'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='12'/>
                <RowDefinition Height='*'/>
            </Grid.RowDefinitions>

            <!-- (22/09) O cabecalho ganhou o seletor de vistas (Condicoes | Mapeamento),
                 como nas Pecas/Acessorios/Conexoes. O titulo ficou CURTO de proposito: o
                 nome da familia ao lado do seletor nao cabia (a licao das Pecas, 22/09). -->
            <Grid Grid.Row='0'>
                <Grid.ColumnDefinitions>
                    <ColumnDefinition Width='*'/>
                    <ColumnDefinition Width='Auto'/>
                </Grid.ColumnDefinitions>
                <StackPanel Grid.Column='0' Orientation='Horizontal' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE8AB;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Name='lblMapeamentoHeader' Text='Colunas'
                               Foreground='#0F1B3D' FontWeight='SemiBold'
                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                </StackPanel>
                <Border Name='hostSeletorColuna' Grid.Column='1' VerticalAlignment='Center'/>
            </Grid>

            <StackPanel Grid.Row='2' Name='panelOrganizacaoColuna'>
                <TextBlock Text='Sistema de Organização' FontFamily='Segoe UI' FontSize='11'
                           Foreground='#6B7280' Margin='0,0,0,6'/>
                <Border Background='#F5F7FB' BorderBrush='#E5E8F0' BorderThickness='1'
                        CornerRadius='12' Padding='4'>
                    <Grid Name='gridToggleOrganizacao'>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='*'/>
                        </Grid.ColumnDefinitions>
                        <Border Name='btnOrgSistema' Grid.Column='0'
                                Background='#1E50A0' Cursor='Hand'
                                CornerRadius='8' Padding='0,9'>
                            <TextBlock Text='Por Tipo de Sistema' FontFamily='Segoe UI' FontSize='11.5'
                                       FontWeight='SemiBold' Foreground='White'
                                       HorizontalAlignment='Center'/>
                        </Border>
                        <Border Name='btnOrgFamilia' Grid.Column='1'
                                Background='Transparent' Cursor='Hand'
                                CornerRadius='8' Padding='0,9'>
                            <TextBlock Text='Por Família de Tubulação' FontFamily='Segoe UI' FontSize='11.5'
                                       FontWeight='SemiBold' Foreground='#6B7280'
                                       HorizontalAlignment='Center'/>
                        </Border>
                    </Grid>
                </Border>
            </StackPanel>

            <Grid Grid.Row='4'>
                <!-- (22/09) VISTA CONDICOES (abre nela). Os cartoes sao montados em codigo
                     (TagColunaPage.Condicoes.cs); aqui so o lugar deles. -->
                <Grid Name='vistaCondicoesColuna'>
                    <Grid.RowDefinitions>
                        <RowDefinition Height='Auto'/>
                        <RowDefinition Height='*'/>
                        <RowDefinition Height='Auto'/>
                    </Grid.RowDefinitions>
                    <StackPanel Grid.Row='0' Margin='0,0,0,8'>
                        <TextBlock Name='lblCondicoesColuna' Text='Condições de tag (0)'
                                   FontFamily='Segoe UI' FontSize='12.5' FontWeight='SemiBold'
                                   Foreground='#0F1B3D'/>
                        <TextBlock Text='Cada condição diz quando usar aquela família de tag, o tipo de cada sentido (sobe, passa, desce) e o prefixo do nome. A primeira que casar vence; sem nenhuma, vale o Mapeamento.'
                                   FontFamily='Segoe UI' FontSize='11' Foreground='#6B7280'
                                   TextWrapping='Wrap' Margin='0,4,0,0'/>
                    </StackPanel>
                    <ScrollViewer Name='rolagemCondicoesColuna' Grid.Row='1' Visibility='Collapsed'
                                  VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled'>
                        <StackPanel Name='stackCondicoesColuna'/>
                    </ScrollViewer>
                    <Border Name='vazioCondicoesColuna' Grid.Row='1' VerticalAlignment='Top'
                            Background='#F5F7FB' BorderBrush='#E5E8F0' BorderThickness='1'
                            CornerRadius='8' Padding='12'>
                        <StackPanel>
                            <TextBlock Text='Nenhuma condição.' FontFamily='Segoe UI' FontSize='12'
                                       FontWeight='SemiBold' Foreground='#0F1B3D'/>
                            <TextBlock Text='Todas as colunas usam a família e os tipos do Mapeamento. Crie uma condição para um grupo de colunas usar outra tag, outro tipo por sentido ou outro prefixo de nome.'
                                       FontFamily='Segoe UI' FontSize='11' Foreground='#6B7280'
                                       TextWrapping='Wrap' Margin='0,4,0,0'/>
                        </StackPanel>
                    </Border>
                    <Border Name='btnNovaCondicaoColuna' Grid.Row='2' HorizontalAlignment='Left'
                            Margin='0,10,0,0' CornerRadius='6' BorderThickness='1'
                            Padding='12,6,12,6' Cursor='Hand'>
                        <TextBlock Text='+  Nova condição' FontFamily='Segoe UI' FontSize='11'
                                   FontWeight='SemiBold' Foreground='#1464BE'/>
                    </Border>
                </Grid>
                <!-- VISTA MAPEAMENTO: o de sempre, por sistema ou por familia de tubo -->
                <Grid Name='vistaMapeamentoColuna' Visibility='Collapsed'>
                    <TextBlock Name='lblMapeamentoVazio'
                               Text='Selecione uma família para mapear os tipos por disciplina.'
                               FontFamily='Segoe UI' FontSize='12' Foreground='#9CA3AF'
                               HorizontalAlignment='Center' VerticalAlignment='Center'/>
                    <ScrollViewer Name='panelMapeamento' Visibility='Collapsed'
                                  VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled'>
                        <StackPanel Name='stackMapeamento'/>
                    </ScrollViewer>
                </Grid>
            </Grid>
        </Grid>
    </Border>";

            // Themed and parsed on its own; the returned tree has no parent, so _Build looks names
            // up in it separately from _root.
            xaml = ArtemisStyles.AplicarTema(xaml);
            using (var sr = new StringReader(xaml))
            using (var reader = XmlReader.Create(sr))
            {
                return (UIElement)XamlReader.Load(reader);
            }
        }

        // Cartao do Metodo de Detalhamento (abas por vista e os cards de metodo); nao entra
        // na tela, mas os cards guardam a escolha dos metodos.
        private UIElement _MontarCartaoMetodoColunaDormente()
        {
            // Card with four view tabs and four stacks; the template styles the first tab as
            // active and shows the first stack, and _TrocarMetodo changes that at run time.
            var xaml = @"
    <Border xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Background='White'
            BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
        <Border.Effect>
            <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
        </Border.Effect>
        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='*'/>
            </Grid.RowDefinitions>

            <!-- Header branco -->
            <Border Grid.Row='0' Background='White'
                    CornerRadius='10,10,0,0' Padding='18,14'>
                <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE179;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Text='Método de Detalhamento'
                               Foreground='#0F1B3D' FontWeight='SemiBold'
                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                </StackPanel>
            </Border>

            <!-- Sub-tabs (Planta / Corte / Elevacao / Vista 3D) -->
            <Border Grid.Row='1' Background='White' BorderBrush='#E5E8F0'
                    BorderThickness='0,0,0,1' Padding='14,0'>
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                    </Grid.ColumnDefinitions>

                    <Border Grid.Column='0' Name='btnPlantaBaixa' Cursor='Hand'
                            Background='Transparent' BorderBrush='#1E50A0' BorderThickness='0,0,0,2'
                            Padding='0,14'>
                        <TextBlock Text='Planta Baixa' FontFamily='Segoe UI' FontSize='12.5'
                                   FontWeight='SemiBold' Foreground='#1E50A0' HorizontalAlignment='Center'/>
                    </Border>

                    <Border Grid.Column='1' Name='btnCorte' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,14'>
                        <TextBlock Text='Corte' FontFamily='Segoe UI' FontSize='12.5'
                                   FontWeight='Medium' Foreground='#6B7280' HorizontalAlignment='Center'/>
                    </Border>

                    <Border Grid.Column='2' Name='btnElevacao' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,14'>
                        <TextBlock Text='Elevação' FontFamily='Segoe UI' FontSize='12.5'
                                   FontWeight='Medium' Foreground='#6B7280' HorizontalAlignment='Center'/>
                    </Border>

                    <Border Grid.Column='3' Name='btnVista3D' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,14'>
                        <TextBlock Text='Vista 3D' FontFamily='Segoe UI' FontSize='12.5'
                                   FontWeight='Medium' Foreground='#6B7280' HorizontalAlignment='Center'/>
                    </Border>
                </Grid>
            </Border>

            <!-- Conteudo dos metodos -->
            <ScrollViewer Grid.Row='2' VerticalScrollBarVisibility='Auto'
                          HorizontalScrollBarVisibility='Disabled' Padding='14,14'>
                <Grid>
                    <StackPanel Name='stackPlantaBaixa' Visibility='Visible'/>
                    <StackPanel Name='stackCorte' Visibility='Collapsed'/>
                    <StackPanel Name='stackElevacao' Visibility='Collapsed'/>
                    <StackPanel Name='stackVista3D' Visibility='Collapsed'/>
                </Grid>
            </ScrollViewer>
        </Grid>
    </Border>";

            xaml = ArtemisStyles.AplicarTema(xaml);
            using (var sr = new StringReader(xaml))
            using (var reader = XmlReader.Create(sr))
            {
                return (UIElement)XamlReader.Load(reader);
            }
        }

        // Constroi os combos por sentido e o campo de nomenclatura por item
        // (sistema ou familia de tubo), conforme o modo atual.
        private void _ConstruirCombosMapeamento()
        {
            // Clears the stack and all three control dictionaries, then adds per row item a family
            // combo, three direction combos and a nomenclature box. With no items it shows a
            // notice and leaves the dictionaries empty, so the capture and refresh loops have
            // nothing to do.
            if (_stackMapeamento == null) return;
            _stackMapeamento.Children.Clear();
            _cmbDisc.Clear();
            _cmbFamiliaPorItem.Clear();
            _txtNomenclaturaPorItem.Clear();

            // Example: in system mode with items ["Esgoto", "Pluvial"], the direction combos get
            // keys "Esgoto|Sobe" through "Pluvial|Desce" and the family combos the keys "Esgoto"
            // and "Pluvial".
            var itens = _orgModoSistema ? _sistemasProjeto : _familiasTuboProjeto;
            var tituloCampo = _orgModoSistema ? "Mapeamento: Sistema -> Tipo da Familia" : "Mapeamento: Familia de Tubo -> Tipo da Familia";
            _stackMapeamento.Children.Add(LayoutHelper.MakeSectionLabel(tituloCampo));

            if (itens.Count == 0)
            {
                _stackMapeamento.Children.Add(new TextBlock
                {
                    Text = _orgModoSistema ? "Nenhum sistema de tubulacao encontrado no projeto." : "Nenhuma familia de tubulacao encontrada no projeto.",
                    FontSize = 11,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    FontStyle = FontStyles.Italic,
                    Margin = new Thickness(0, 8, 0, 0)
                });
                return;
            }

            foreach (var item in itens)
            {
                var itemLocal = item;
                _stackMapeamento.Children.Add(new TextBlock
                {
                    Text       = item,
                    FontSize   = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.TextoTituloBrush,
                    Margin     = new Thickness(0, 10, 0, 2)
                });
                _stackMapeamento.Children.Add(new Border
                {
                    Height     = 1,
                    Background = ArtemisTheme.BordaBrush,
                    Margin     = new Thickness(0, 0, 0, 4)
                });

                var famGrid = new Grid { Margin = new Thickness(16, 3, 16, 3) };
                famGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(95) });
                famGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                famGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var famLabel = new TextBlock
                {
                    Text = "Família", FontSize = 11,
                    Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(famLabel, 0);
                famGrid.Children.Add(famLabel);

                // Created disabled and empty; _RefreshMapeamento fills and enables it when a
                // family is selected.
                var cmbFam = new ComboBox { IsEnabled = false, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Stretch };
                Grid.SetColumn(cmbFam, 2);
                // A user change of the row's family refills that row's direction combos with the
                // new family's types and recomputes TiposPorDisciplina; code-driven changes are
                // muted by _suprimirEventosCombo.
                cmbFam.SelectionChanged += (s, e) =>
                {
                    if (_suprimirEventosCombo) return;
                    _RepopularCombosSentido(itemLocal);
                    _RefreshPrevia();
                };
                _cmbFamiliaPorItem[itemLocal] = cmbFam;
                famGrid.Children.Add(cmbFam);
                _stackMapeamento.Children.Add(famGrid);

                foreach (var sentido in SENTIDOS)
                {
                    var key = item + "|" + sentido;
                    var grid = new Grid { Margin = new Thickness(16, 3, 16, 0) };
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(95) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    var label = new TextBlock
                    {
                        Text = sentido, FontSize = 11,
                        Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(label, 0);
                    grid.Children.Add(label);

                    // Disabled until _RepopularCombosSentido fills it with "-- Nenhum --" at index
                    // 0 followed by the family's types.
                    var combo = new ComboBox { IsEnabled = false, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Stretch };
                    Grid.SetColumn(combo, 2);
                    _cmbDisc[key] = combo;
                    combo.SelectionChanged += (s, e) =>
                    {
                        if (_suprimirEventosCombo) return;
                        _RefreshPrevia();
                    };
                    grid.Children.Add(combo);
                    _stackMapeamento.Children.Add(grid);
                }

                var nomGrid = new Grid { Margin = new Thickness(16, 3, 16, 0) };
                nomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(95) });
                nomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                nomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var nomLabel = new TextBlock
                {
                    Text = "Nomenclatura", FontSize = 11,
                    Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(nomLabel, 0);
                nomGrid.Children.Add(nomLabel);

                // Free-text prefix per row; read only by _CapturarSelsAtuais, and filled by
                // _RefreshMapeamento with the saved value or a suggestion.
                var txtNomenclatura = new TextBox
                {
                    FontSize = 11,
                    Padding = new Thickness(6, 3, 6, 3),
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.TextoCorpoHex),
                    CaretBrush = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.TextoTituloHex),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    ToolTip = "Prefixo usado ao renumerar as colunas. Ex: 'ESG' gera ESG01, ESG02..."
                };
                _txtNomenclaturaPorItem[itemLocal] = txtNomenclatura;

                var nomCard = new Border
                {
                    BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.BordaHex),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Background = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.InputFundoHex),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Width = 120,
                    Child = txtNomenclatura
                };
                Grid.SetColumn(nomCard, 2);
                nomGrid.Children.Add(nomCard);
                _stackMapeamento.Children.Add(nomGrid);
            }

            // Hint shown below the rows; it is added only when there is at least one row.
            _stackMapeamento.Children.Add(LayoutHelper.MakeDica(
                "Cada sistema/familia pode usar uma familia de tag diferente.\n" +
                "Selecione 'Nenhum' para ignorar um sentido."));
        }

        // Aplica a familia principal (a selecionada na lista) ao combo de familia de cada
        // item do Mapeamento que a tiver; se ja estava nela, so repovoa os sentidos.
        private void _AplicarFamiliaPrincipalATodos()
        {
            // Selects the main family in each row's family combo where it is listed; a row already
            // on it gets its direction combos refilled directly, because setting the same index
            // fires no SelectionChanged. Rows without it keep their choice.
            if (_famSelecionada == null || _cmbFamiliaPorItem.Count == 0) return;
            foreach (var kv in _cmbFamiliaPorItem)
            {
                var cmb = kv.Value;
                int match = -1;
                for (int i = 0; i < cmb.Items.Count; i++)
                    if (cmb.Items[i] is FamiliaInfo fias && fias.Nome == _famSelecionada.Nome)
                    { match = i; break; }
                if (match >= 0)
                {
                    if (cmb.SelectedIndex == match)
                        _RepopularCombosSentido(kv.Key);
                    else
                        cmb.SelectedIndex = match;
                }
            }
            _RefreshPrevia();
        }

        // Repovoa os combos de sentido (sobe/passa/desce) de um item a partir da
        // familia atualmente selecionada no combo de familia daquela linha.
        private void _RepopularCombosSentido(string item)
        {
            // Unknown row names return without change. A row whose family combo has no FamiliaInfo
            // selected gets only "-- Nenhum --".
            if (!_cmbFamiliaPorItem.TryGetValue(item, out var cmbFamilia)) return;
            var tipos = (cmbFamilia.SelectedItem as FamiliaInfo)?.Tipos ?? new List<string>();
            // Muted while filling, so Items.Clear and the selection changes below do not trigger
            // _RefreshPrevia once per combo.
            _suprimirEventosCombo = true;
            try
            {
                foreach (var sentido in SENTIDOS)
                {
                    var key = item + "|" + sentido;
                    if (_cmbDisc.TryGetValue(key, out var combo))
                    {
                        combo.Items.Clear();
                        combo.Items.Add("-- Nenhum --");
                        foreach (var t in tipos) combo.Items.Add(t);
                        // Reselects the saved or auto-mapped type for this key, or index 0, and
                        // only then enables the combo.
                        _AplicarSelsEm(combo, key);
                        combo.IsEnabled = true;
                    }
                }
            }
            finally { _suprimirEventosCombo = false; }
        }
        #endregion

        #region Métodos (cards clicaveis, padrão Colunas)

        // Popula o stack de uma vista com os cards de metodo (clique marca/desmarca).
        private void _PreencherCardsMetodo(StackPanel stack, string prefixo)
        {
            // Rebuilds a view's five cards from the current set; clicking a card toggles its
            // method and calls this method again, so the cards are redrawn from the set rather
            // than patched.
            if (stack == null) return;

            // Ensures the view has a set, so the click handler below can index it.
            if (!_metodosSelecionados.ContainsKey(prefixo))
                _metodosSelecionados[prefixo] = new HashSet<string>();

            var metodos = new[]
            {
                (Nome: "Coluna",     Icone: "⇓", Desc: "Tags uma abaixo da outra em ordem vertical.",          CorAcento: "#3A6FCC"),
                (Nome: "Linha",      Icone: "⇒", Desc: "Tags uma ao lado da outra, alinhadas acima.",         CorAcento: "#2A8A50"),
                (Nome: "Split",      Icone: "⇌", Desc: "Duas colunas, uma em cada lado do grupo.",            CorAcento: "#C07010"),
                (Nome: "Cascata",    Icone: "⇣⇣", Desc: "Compacta, alternando altura e distancia.",            CorAcento: "#8040A0"),
                (Nome: "Escalonado", Icone: "↗", Desc: "Escada diagonal compacta.",                           CorAcento: "#5A8A50"),
            };

            stack.Children.Clear();
            foreach (var m in metodos)
            {
                // The marked state drives the border colour, the shadow opacity and the fill and
                // tick of the check box.
                bool marcado = _metodosSelecionados[prefixo].Contains(m.Nome);
                var corAcento = new SolidColorBrush((Color)ColorConverter.ConvertFromString(m.CorAcento));
                var corSuperficie = new SolidColorBrush((Color)ColorConverter.ConvertFromString(m.CorAcento + "12"));

                var card = new Border
                {
                    Margin        = new Thickness(0, 0, 0, 10),
                    Background    = ArtemisTheme.FundoCardBrush,
                    BorderBrush   = marcado ? corAcento : ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius  = new CornerRadius(10),
                    Cursor        = Cursors.Hand,
                    Effect        = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color       = Color.FromRgb(0x20, 0x2A, 0x3A),
                        ShadowDepth = 0,
                        BlurRadius  = 8,
                        Opacity     = marcado ? 0.08 : 0.04,
                    },
                };

                var cardGrid = new Grid { Margin = new Thickness(16, 14, 14, 14) };
                cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
                cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
                cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
                cardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                var iconBox = new Border
                {
                    Width  = 44, Height = 44,
                    CornerRadius = new CornerRadius(8),
                    Background   = corAcento,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text       = m.Icone,
                        FontSize   = 20,
                        FontWeight = FontWeights.Bold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment   = VerticalAlignment.Center,
                        Foreground = Brushes.White,
                    },
                };
                Grid.SetColumn(iconBox, 0);
                cardGrid.Children.Add(iconBox);

                var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                textStack.Children.Add(new TextBlock
                {
                    Text       = m.Nome,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontWeight = FontWeights.SemiBold,
                    FontSize   = 14,
                    Foreground = corAcento,
                });
                textStack.Children.Add(new TextBlock
                {
                    Text         = m.Desc,
                    FontFamily   = new FontFamily("Segoe UI"),
                    FontSize     = 11.5,
                    Foreground   = ArtemisTheme.TextoDicaBrush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin       = new Thickness(0, 3, 0, 0),
                });
                Grid.SetColumn(textStack, 2);
                cardGrid.Children.Add(textStack);

                var checkBox = new Border
                {
                    Width  = 24, Height = 24,
                    CornerRadius = new CornerRadius(6),
                    Background   = marcado ? corAcento : Brushes.Transparent,
                    BorderBrush  = marcado ? corAcento : ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(1.5),
                    VerticalAlignment   = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Child = new TextBlock
                    {
                        Text       = "✓",
                        FontSize   = 14,
                        FontWeight = FontWeights.Bold,
                        Foreground = Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment   = VerticalAlignment.Center,
                        Visibility = marcado ? Visibility.Visible : Visibility.Hidden,
                    },
                };
                Grid.SetColumn(checkBox, 3);
                cardGrid.Children.Add(checkBox);

                card.Child = cardGrid;

                var capturedMetodo  = m.Nome;
                var capturedPrefixo = prefixo;
                var capturedStack   = stack;
                // Toggle, then redraw; the set changes in place, so GetMetodosSelecionados and
                // SalvarMetodos see the click at once.
                card.MouseLeftButtonDown += (ss, ee) =>
                {
                    var set = _metodosSelecionados[capturedPrefixo];
                    if (set.Contains(capturedMetodo))
                        set.Remove(capturedMetodo);
                    else
                        set.Add(capturedMetodo);
                    _PreencherCardsMetodo(capturedStack, capturedPrefixo);
                };

                stack.Children.Add(card);
            }
        }

        /// <summary>Retorna os metodos selecionados para a tag da coluna (planta/corte/elevacao/vista3D).</summary>
        public HashSet<string> GetMetodosSelecionados(string prefixo)
        {
            // Returns the stored set itself, not a copy; an unknown key gets a new empty set that
            // is not stored.
            if (_metodosSelecionados.ContainsKey(prefixo))
                return _metodosSelecionados[prefixo];
            return new HashSet<string>();
        }
        #endregion
        #region Toggle do modo de visualizacao do Mapeamento

        /// <summary>
        /// Does nothing when either toggle is missing, and then the mode flag stays as it was.
        /// Otherwise, when capturarAntes is set and the mode really changes, the old mode's combos
        /// are captured first, then the toggles are restyled and the rows rebuilt and refilled.
        /// </summary>
        private void _SetOrganizacao(bool porSistema, bool capturarAntes = true)
        {
            if (_btnOrgSistema == null || _btnOrgFamilia == null) return;
            // Ao trocar de modo, guarda as selecoes do modo atual antes de reconstruir.
            if (capturarAntes && _orgModoSistema != porSistema) _CapturarSelsAtuais();
            _orgModoSistema = porSistema;

            var corAtivo     = ArtemisTheme.BotaoPrimarioBrush;
            var corInativo   = (SolidColorBrush)ArtemisTheme.NavTextoBrush;

            // Each toggle's child is cast to TextBlock, so the toggles in the mapping XAML must
            // keep a single TextBlock as content.
            if (porSistema)
            {
                _btnOrgSistema.Background = corAtivo;
                ((TextBlock)_btnOrgSistema.Child).Foreground = Brushes.White;
                _btnOrgFamilia.Background = Brushes.Transparent;
                ((TextBlock)_btnOrgFamilia.Child).Foreground = corInativo;
            }
            else
            {
                _btnOrgFamilia.Background = corAtivo;
                ((TextBlock)_btnOrgFamilia.Child).Foreground = Brushes.White;
                _btnOrgSistema.Background = Brushes.Transparent;
                ((TextBlock)_btnOrgSistema.Child).Foreground = corInativo;
            }

            // Reconstroi o Mapeamento pra refletir o novo modo
            _ConstruirCombosMapeamento();
            // Refill after the rebuild, so the new rows get their families, types and nomenclature
            // from _selsTodas.
            _RefreshMapeamento();
        }
        #endregion
        #region Mapeamento - Preview de Seleção

        // Captura combos visuais antes de trocar de familia ou de modo.
        private void _CapturarSelsAtuais()
        {
            // Sem familia escolhida (ou em selecao automatica) nao captura: os combos
            // estariam derivados da familia automatica, nao de uma escolha.
            if (_famSelecionada == null || _selecaoAutomatica) return;
            // Every direction combo, family combo and nomenclature box of the current mode is
            // written into _selsTodas; rows of the other mode keep their stored values because
            // their keys are not touched. Example: row "Esgoto" with family "Tag A" stores
            // "Esgoto|__familia__" = "Tag A", and a direction on "-- Nenhum --" stores "".
            foreach (var kv in _cmbDisc)
            {
                var s = kv.Value.SelectedItem?.ToString();
                _selsTodas[kv.Key] = string.IsNullOrEmpty(s) || s == "-- Nenhum --" ? "" : s;
            }
            foreach (var kv in _cmbFamiliaPorItem)
            {
                var chave = kv.Key + "|__familia__";
                var val = (kv.Value.SelectedItem as FamiliaInfo)?.Nome ?? "";
                _selsTodas[chave] = val;
            }
            foreach (var kv in _txtNomenclaturaPorItem)
            {
                var chave = kv.Key + "|__nomenclatura__";
                _selsTodas[chave] = kv.Value.Text?.Trim() ?? "";
            }
        }

        // Seleciona tipo salvo; se nao existe, tenta mapeamento automatico conhecido.
        // Se nem isso, fica em '-- Nenhum --'.
        private void _AplicarSelsEm(ComboBox cmb, string key)
        {
            // Searches from index 1, so "-- Nenhum --" is never matched by name. A stored empty
            // value is treated like no value and goes on to auto-mapping.
            _selsTodas.TryGetValue(key, out var sel);
            if (!string.IsNullOrEmpty(sel))
            {
                for (int i = 1; i < cmb.Items.Count; i++)
                    if (cmb.Items[i]?.ToString() == sel) { cmb.SelectedIndex = i; return; }
            }
            // Only keys of the form "item|direction" are auto-mapped; a row name containing "|"
            // splits into more parts and skips it.
            var partes = (key ?? "").Split('|');
            if (partes.Length == 2)
            {
                var tipos = new List<string>();
                for (int i = 1; i < cmb.Items.Count; i++)
                { var s = cmb.Items[i]?.ToString(); if (!string.IsNullOrEmpty(s)) tipos.Add(s); }
                var auto = _AutoMapearTipo(partes[0], partes[1], tipos);
                if (!string.IsNullOrEmpty(auto))
                    for (int i = 1; i < cmb.Items.Count; i++)
                        if (cmb.Items[i]?.ToString() == auto) { cmb.SelectedIndex = i; return; }
            }
            // No saved match and no auto-mapped type: "-- Nenhum --".
            cmb.SelectedIndex = 0;
        }

        // Familias candidatas para os combos de familia do Mapeamento: apenas as da
        // categoria Pipe Tags (OST_PipeTags). A familia principal aparece primeiro.
        private List<FamiliaInfo> _ColetarFamiliasTagColuna(string familiaPrincipal)
        {
            // Same pipe tag filter as the list, with the family named familiaPrincipal moved to
            // the front and the others kept in order. _RefreshMapeamento relies on that: index 0
            // is the default for rows with no stored family.
            var resultado = new List<FamiliaInfo>();
            var outras    = new List<FamiliaInfo>();

            if (_familias != null)
            {
                foreach (var f in _familias)
                {
                    if (f.PrimeiroSimboloId == null) continue;
                    var sym = _doc.GetElement(f.PrimeiroSimboloId) as FamilySymbol;
                    var catId = sym?.Category?.Id;
                    if (catId == null || ElementIdCompat.ValorId(catId) != (long)BuiltInCategory.OST_PipeTags)
                        continue;

                    if (string.Equals(f.Nome, familiaPrincipal, StringComparison.Ordinal))
                        resultado.Add(f);
                    else
                        outras.Add(f);
                }
            }

            resultado.AddRange(outras);
            return resultado;
        }

        // Sugere nomenclatura pra um item com base no texto (sistema ou familia).
        private static string _SugerirNomenclatura(string textoItem)
        {
            // The first rule in array order with a keyword contained in the lowercased text wins,
            // so specific words come before broad ones. Examples: "Agua Quente" gives "AQ" before
            // "agua" can reach "AF"; "Esgoto Sanitario" gives "ESG"; text with no keyword gives
            // "C".
            var texto = (textoItem ?? "").ToLowerInvariant();
            var regras = new (string prefixo, string[] keywords)[]
            {
                ("REC", new[] { "recalque" }),
                ("RE",  new[] { "recirc" }),
                ("AQ",  new[] { "quente" }),
                ("GOR", new[] { "gordura" }),
                ("ESP", new[] { "espuma" }),
                ("ESG", new[] { "esgoto", "sanit" }),
                ("PLU", new[] { "pluvial", "agp", "chuva" }),
                ("CV",  new[] { "ventila", "ventilac" }),
                ("IC",  new[] { "incend", "hidrante", "sprinkler" }),
                ("IR",  new[] { "irriga" }),
                ("GER", new[] { "bypass", "by-pass", "by pass", "misto", "geral" }),
                ("AF",  new[] { "fria", "agua", "af" }),
            };
            foreach (var (prefixo, keywords) in regras)
                foreach (var kw in keywords)
                    if (texto.Contains(kw)) return prefixo;
            return "C";
        }

        // Mesmas palavras-chave usadas pelo mapeamento automatico.
        private static readonly (string disciplina, string[] keywords)[] _classificadorItem = new[]
        {
            ("Agua Quente",  new[] { "quente", "recirc", "aq" }),
            ("Gordura",      new[] { "gordura" }),
            ("Espuma",       new[] { "espuma" }),
            ("Esgoto",       new[] { "esgoto", "sanit" }),
            ("Pluvial",      new[] { "pluvial", "agp", "chuva" }),
            ("Ventilacao",   new[] { "ventila", "ventilac" }),
            ("Incendio",     new[] { "incend", "hidrante", "sprinkler" }),
            ("Irrigacao",    new[] { "irriga" }),
            ("Generica",     new[] { "bypass", "by-pass", "by pass", "misto", "geral", "generic" }),
            ("Agua Fria",    new[] { "fria", "agua", "af" }),
        };

        /// <summary>
        /// Keywords looked for inside type names per discipline; short tokens such as "af" or "pl"
        /// match anywhere in the lowercased type name.
        /// </summary>
        private static readonly Dictionary<string, string[]> _keywordsNoTipo = new Dictionary<string, string[]>
        {
            { "Agua Fria",   new[] { "agua fria", "fria", "af" } },
            { "Agua Quente", new[] { "agua quente", "quente", "aq" } },
            { "Esgoto",      new[] { "esgoto", "sanit", "eg" } },
            { "Pluvial",     new[] { "pluvial", "pl", "agp", "chuva" } },
            { "Ventilacao",  new[] { "ventila", "cv", "vent" } },
            { "Gordura",     new[] { "gordura", "ge" } },
            { "Espuma",      new[] { "espuma" } },
            { "Incendio",    new[] { "incend", "hidrante", "sprinkler", "ic" } },
            { "Irrigacao",   new[] { "irriga", "ir" } },
            { "Generica",    new[] { "generic", "geral", "misto" } },
        };

        private static string _InferirDisciplinaDoItem(string texto)
        {
            var low = (texto ?? "").ToLowerInvariant();
            // Same first-match rule as the nomenclature: hot water sits before cold water, so
            // "agua quente" classifies as "Agua Quente" even though it contains "agua"; text with
            // no keyword is treated as "Agua Fria".
            foreach (var (disc, keywords) in _classificadorItem)
                foreach (var kw in keywords)
                    if (low.Contains(kw)) return disc;
            return "Agua Fria";
        }

        private static string _BuscarTipoPorDisciplinaESentido(IReadOnlyList<string> tipos, string disciplina, string labelLow)
        {
            // A type qualifies only when its lowercased name contains the direction text and one
            // of the discipline's keywords; the first such type in list order is returned, and an
            // unknown discipline returns null.
            if (tipos == null || !_keywordsNoTipo.TryGetValue(disciplina, out var kws)) return null;
            foreach (var t in tipos)
            {
                var tl = (t ?? "").ToLowerInvariant();
                if (!tl.Contains(labelLow)) continue;
                foreach (var kw in kws)
                    if (tl.Contains(kw)) return t;
            }
            return null;
        }

        // Tenta mapear um tipo pro item usando keywords de disciplina e do sentido.
        // Para 'passa', aceita tambem um tipo de 'desce' ou 'sobe' da mesma disciplina.
        private string _AutoMapearTipo(string chaveItem, string label, IReadOnlyList<string> tipos)
        {
            // Tries in order the item's discipline, "Generica", "Agua Fria", any type containing
            // the direction text, and for "passa" the first type. Example: item "Esgoto
            // Sanitario", direction "Passa", types ["EG Sobe", "EG Desce"]: no type contains
            // "passa", so the Esgoto search retries with "desce" and returns "EG Desce".
            if (tipos == null || tipos.Count == 0) return null;
            var disc = _InferirDisciplinaDoItem(chaveItem);
            var labelLow = (label ?? "").ToLowerInvariant();

            string _TentarDisc(string d)
            {
                var achado = _BuscarTipoPorDisciplinaESentido(tipos, d, labelLow);
                if (achado != null) return achado;
                // For "passa" a "desce" type of the same discipline is preferred over a "sobe"
                // one.
                if (labelLow == "passa")
                {
                    var dn = _BuscarTipoPorDisciplinaESentido(tipos, d, "desce");
                    if (dn != null) return dn;
                    var sb = _BuscarTipoPorDisciplinaESentido(tipos, d, "sobe");
                    if (sb != null) return sb;
                }
                return null;
            }

            var encontrado = _TentarDisc(disc);
            if (encontrado != null) return encontrado;
            if (disc != "Generica") { var g = _TentarDisc("Generica"); if (g != null) return g; }
            if (disc != "Agua Fria") { var af = _TentarDisc("Agua Fria"); if (af != null) return af; }
            // These fallbacks ignore the discipline; "sobe" and "desce" with no match return null,
            // leaving the combo on "-- Nenhum --".
            foreach (var t in tipos)
                if ((t ?? "").ToLowerInvariant().Contains(labelLow)) return t;
            if (labelLow == "passa") return tipos.FirstOrDefault();
            return null;
        }

        /// <summary>
        /// Resets all four tabs and hides all four stacks, then styles and shows the pair for the
        /// given tab name; an unknown name leaves every tab inactive and every stack hidden.
        /// </summary>
        private void _TrocarMetodo(string metodo)
        {
            // Reset todas abas
            foreach (var b in new[] { _btnPlantaBaixa, _btnCorte, _btnElevacao, _btnVista3D })
            {
                if (b == null) continue;
                b.Background = Brushes.Transparent;
                b.BorderBrush = Brushes.Transparent;
                if (b.Child is TextBlock t) t.Foreground = ArtemisTheme.NavTextoBrush;
            }
            if (_stackPlantaBaixa != null) _stackPlantaBaixa.Visibility = Visibility.Collapsed;
            if (_stackCorte != null) _stackCorte.Visibility = Visibility.Collapsed;
            if (_stackElevacao != null) _stackElevacao.Visibility = Visibility.Collapsed;
            if (_stackVista3D != null) _stackVista3D.Visibility = Visibility.Collapsed;

            Border active = null;
            StackPanel activeStack = null;
            switch (metodo)
            {
                case "PlantaBaixa": active = _btnPlantaBaixa; activeStack = _stackPlantaBaixa; break;
                case "Corte":       active = _btnCorte; activeStack = _stackCorte; break;
                case "Elevacao":    active = _btnElevacao; activeStack = _stackElevacao; break;
                case "Vista3D":     active = _btnVista3D; activeStack = _stackVista3D; break;
            }
            if (active != null)
            {
                active.Background = ArtemisTheme.TabAtivoFundoBrush;
                active.BorderBrush = ArtemisTheme.AccentSecundarioBrush;
                if (active.Child is TextBlock t) t.Foreground = ArtemisTheme.TextoTituloBrush;
            }
            if (activeStack != null) activeStack.Visibility = Visibility.Visible;
        }
        #endregion
        #region Eventos - Preview

        private void _OnPreviewTipoChanged(object sender, SelectionChangedEventArgs e)
        {
            // Needs a selected family and a selected item in the hidden combo, and returns while
            // _imgPreview is null.
            if (_famSelecionada == null || _cmbPreviewTipo?.SelectedItem == null) return;
            if (_imgPreview == null) return;   // tela em construcao

            var nomeTipo = _cmbPreviewTipo.SelectedItem.ToString();
            // "-- Nenhum --" at index 0, as set by _RefreshMapeamento, resolves to the default
            // preview type or the first symbol; a named type not found in the family cancels the
            // preview in the window.
            var simboloId = _ResolverSymbolId(_famSelecionada, nomeTipo);
            if (simboloId == null) { PreviaMotor.CancelarNaJanela(_imgPreview, "TagColuna: tipo nao encontrado"); return; }

            _PedirPreviaDoRevit(simboloId);
        }

        /// <summary>
        /// Skips the request while the Edit action runs. Otherwise the open family document goes to
        /// EditarFamiliaAction.FecharFamiliaAberta and every cached document is closed before
        /// PreviaMotor is asked, so the document cache is empty after each request; the image
        /// arrives through the callback.
        /// </summary>
        private void _PedirPreviaDoRevit(ElementId simboloId)
        {
            // Durante o Editar o documento da familia fica aberto: nao pede previa.
            if (EditarFamiliaAction.EmCurso)
            {
                DiagAba.Linha("   previa TagColuna: pedido PULADO - dentro do botao Editar (o documento dele fica aberto)");
                return;
            }
            // Fecha o documento de familia aberto antes de pedir a previa ao Revit.
            EditarFamiliaAction.FecharFamiliaAberta(ref _familyDocAberto, ref _viewPreviewAberta);
            _LimparCacheDocs();
            PreviaMotor.PedirDoRevit("TagColuna", _imgPreview, _doc, simboloId, false, true,
                img => { if (_imgPreview != null) _imgPreview.Source = img; });
        }
        #endregion
        #region Helpers — Preview Tag Coluna

        private ElementId _ResolverSymbolId(FamiliaInfo fam, string nomeTipo)
        {
            // Returns null for a null family. An empty name or "-- Nenhum --" asks for the type
            // named by TagConexaoPadrao.TipoDaPreviaColuna and falls back to the first symbol; any
            // other name must match exactly.
            if (fam == null) return null;
            // '-- Nenhum --' (indice 0) ou vazio: o tipo padrao da previa; senao o primeiro simbolo.
            if (string.IsNullOrEmpty(nomeTipo) || nomeTipo == "-- Nenhum --")
                return _ResolverSymbolId(fam, TagConexaoPadrao.TipoDaPreviaColuna(), false) ?? fam.PrimeiroSimboloId;

            return _ResolverSymbolId(fam, nomeTipo, true);
        }

        // Procura, entre os tipos da familia, o de nome <nomeTipo>; null se nao achar.
        private ElementId _ResolverSymbolId(FamiliaInfo fam, string nomeTipo, bool soPeloNome)
        {
            // Reaches the family through its first symbol and compares each symbol's
            // SYMBOL_NAME_PARAM with the name by ordinal equality; any Revit exception yields
            // null.
            if (fam == null || _doc == null || fam.PrimeiroSimboloId == null) return null;
            try
            {
                var sym = _doc.GetElement(fam.PrimeiroSimboloId) as FamilySymbol;
                var fam2 = sym?.Family;
                if (fam2 == null) return null;
                foreach (var id in fam2.GetFamilySymbolIds())
                {
                    var s = _doc.GetElement(id) as FamilySymbol;
                    if (s?.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() == nomeTipo)
                        return id;
                }
            }
            catch { }
            return null;
        }
        #endregion

        #region Refresh

        // Atualiza previa e Mapeamento quando a familia muda; repopula o combo de preview com os tipos disponiveis.
        private void _RefreshMapeamento()
        {
            // Shows the preview and mapping panels only with a family. With one it clears the old
            // image, fills the labels and the hidden type combo, then refills the family combos,
            // the direction combos and the nomenclature boxes from _selsTodas.
            bool temFam = _famSelecionada != null;

            if (_lblPreviewVazio != null) _lblPreviewVazio.Visibility = temFam ? Visibility.Collapsed : Visibility.Visible;
            if (_panelPreviewTag  != null) _panelPreviewTag.Visibility  = temFam ? Visibility.Visible   : Visibility.Collapsed;
            if (_lblMapeamentoVazio != null) _lblMapeamentoVazio.Visibility = temFam ? Visibility.Collapsed : Visibility.Visible;
            if (_panelMapeamento    != null) _panelMapeamento.Visibility    = temFam ? Visibility.Visible   : Visibility.Collapsed;

            if (!temFam)
            {
                if (_lblInfo != null) _lblInfo.Text = "Nenhuma família selecionada.";
                // Sem selecao, a previa anterior nao pode ficar na tela.
                PreviaMotor.CancelarNaJanela(_imgPreview, "TagColuna: nenhuma familia selecionada");
                return;
            }

            if (_imgPreview != null && _lblTagNome != null && _lblTagTipo != null)
            {
                // Limpa a previa da familia anterior.
                _imgPreview.Source = null;
                _lblTagNome.Text = _famSelecionada.Nome;
                _lblTagTipo.Text = $"Tipos disponíveis: {_famSelecionada.Tipos.Count}";

                if (_cmbPreviewTipo != null)
                {
                    _cmbPreviewTipo.Items.Clear();
                    _cmbPreviewTipo.Items.Add("-- Nenhum --");
                    foreach (var t in _famSelecionada.Tipos)
                        _cmbPreviewTipo.Items.Add(t);
                    // Setting index 0 after the refill fires SelectionChanged, which runs
                    // _OnPreviewTipoChanged and requests the preview of the default type.
                    _cmbPreviewTipo.SelectedIndex = 0;
                }
            }

            if (_lblInfo != null)
                _lblInfo.Text = $"{_famSelecionada.Nome}\n{_famSelecionada.Tipos.Count} tipo(s) disponível(is).";

            // Popula combos de familia com as familias de Pipe Tags (OST_PipeTags).
            var familiasTag = _ColetarFamiliasTagColuna(_famSelecionada.Nome);

            // Family combos are filled while muted, so they do not refill their rows one by one;
            // the direction rows are refilled once for all right after.
            _suprimirEventosCombo = true;
            try
            {
                foreach (var kv in _cmbFamiliaPorItem)
                {
                    var item = kv.Key;
                    var cmb  = kv.Value;
                    cmb.Items.Clear();
                    foreach (var f in familiasTag)
                        cmb.Items.Add(f);

                    var familiaKey = item + "|__familia__";
                    _selsTodas.TryGetValue(familiaKey, out var selSalva);
                    // The row's stored family wins when it is listed; otherwise index 0, the
                    // selected family, since _ColetarFamiliasTagColuna puts it first. Example:
                    // nothing stored for "Pluvial" and "Tag A" selected, so the Pluvial row shows
                    // "Tag A".
                    var matchIdx = 0;
                    if (!string.IsNullOrEmpty(selSalva))
                    {
                        for (int i = 0; i < cmb.Items.Count; i++)
                            if (cmb.Items[i] is FamiliaInfo f && f.Nome == selSalva) { matchIdx = i; break; }
                    }
                    cmb.SelectedIndex = matchIdx;
                    // An empty candidate list leaves the combo disabled.
                    cmb.IsEnabled = cmb.Items.Count > 0;
                }
            }
            finally { _suprimirEventosCombo = false; }

            // Repovoa os combos de tipo pra refletir a familia recem-selecionada em cada linha.
            foreach (var item in _cmbFamiliaPorItem.Keys.ToList())
                _RepopularCombosSentido(item);

            // Restaura campo de nomenclatura por item (sistema/familia de tubo)
            _suprimirEventosCombo = true;
            try
            {
                foreach (var kv in _txtNomenclaturaPorItem)
                {
                    var chave = kv.Key + "|__nomenclatura__";
                    _selsTodas.TryGetValue(chave, out var nomSalva);
                    // A blank stored prefix is replaced by a suggestion, e.g. row "Agua Pluvial"
                    // gets "PLU".
                    kv.Value.Text = !string.IsNullOrWhiteSpace(nomSalva) ? nomSalva : _SugerirNomenclatura(kv.Key);
                }
            }
            finally { _suprimirEventosCombo = false; }
        }

        // Atualiza TiposPorDisciplina a partir dos combos do Mapeamento.
        private void _RefreshPrevia()
        {
            // Passes all "item|direction" keys of the current mode with their combos to
            // ColetarMapeamentoAction; with no family selected TiposPorDisciplina keeps its last
            // value.
            if (_famSelecionada == null) return;

            var keysMapeamento = _cmbDisc.Keys.ToArray();
            TiposPorDisciplina = ColetarMapeamentoAction.Execute(keysMapeamento, _cmbDisc);
        }

        /// <summary>
        /// Remove doc e imagens em cache da familia ao renomear/excluir/editar.
        /// </summary>
        private void _InvalidarCacheFamilia(string nome)
        {
            // Closes the family's cached document without saving and removes it, then removes
            // cached images whose key starts with "name|"; an empty name does nothing.
            if (string.IsNullOrEmpty(nome)) return;
            if (_familyDocCache.TryGetValue(nome, out var cached))
            {
                try { cached.doc?.Close(false); } catch { }
                _familyDocCache.Remove(nome);
            }
            var prefix = nome + "|";
            foreach (var k in _previewCache.Keys.Where(k => k.StartsWith(prefix)).ToArray())
                _previewCache.Remove(k);
        }

        // Fecha documentos cacheados (libera arquivo .rfa travado e memoria).
        private void _LimparCacheDocs()
        {
            // Closes every cached document without saving, ignoring errors, and clears both caches
            // and the open document fields; the open document itself is closed here only when it
            // is also in the cache.
            foreach (var kv in _familyDocCache)
            {
                try { kv.Value.doc?.Close(false); } catch { }
            }
            _familyDocCache.Clear();
            _previewCache.Clear();
            _familyDocAberto   = null;
            _viewPreviewAberta = null;
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Finds the first element of type T with the given Name under parent, depth-first through
        /// the logical tree; null when parent is null or nothing matches.
        /// </summary>
        private static T _FindName<T>(DependencyObject parent, string name)
            where T : FrameworkElement
            => _FindInTree<T>(parent, name);

        // Busca recursiva pelo Name na arvore logica.
        private static T _FindInTree<T>(DependencyObject parent, string name)
            where T : FrameworkElement
        {
            if (parent == null) return null;
            // Logical children can be plain objects such as strings, so only DependencyObjects are
            // searched further.
            foreach (var child in LogicalTreeHelper.GetChildren(parent))
            {
                if (child is T el && el.Name == name) return el;
                if (child is DependencyObject dep)
                {
                    var found = _FindInTree<T>(dep, name);
                    if (found != null) return found;
                }
            }
            return null;
        }
        #endregion
        #region IParteRestauravel — restaurar SO a Tag de Coluna

        /// <summary>
        /// Label of the part that can be restored on its own.
        /// </summary>
        public string NomeParteRestaurar
        {
            get { return "Tag de Coluna Vertical"; }
        }

        /// <summary>
        /// A part restore is offered only when the rules panel exists.
        /// </summary>
        public bool PodeRestaurarParte
        {
            get { return _painelRegras != null; }
        }

        /// <summary>
        /// Texto do que a restauracao desta parte faz (vem do painel de regras).
        /// </summary>
        public string TextoRestaurarParte => _painelRegras == null ? "" : _painelRegras.TextoRestaurarSecao();

        /// <summary>
        /// Restores only the rules panel's section, whose AoRestaurarSecao callback also restores
        /// the factory family.
        /// </summary>
        public void RestaurarParte()
        {
            if (_painelRegras != null)
                _painelRegras.RestaurarSecao();
        }
        #endregion
    }
}
