using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Shared;
using CriarVistas;

namespace Artemis.FrontEnd.CriarVistas.Configuracao
{
    public partial class ConfiguracaoPage
    {
        private readonly Document _doc;
        private readonly UIDocument _uidoc;
        private readonly UIElement _root;
        private AreaPrincipal _area;
        private SubArea _sub;
        private DetalheItem _det;

        private bool _atualizando;
        /// <summary>Pavimento de criação. Inicializado com o pavimento da Planta Baixa aberta.</summary>
        private Level _nivel;
        private Autodesk.Revit.DB.View _viewAtiva;
        private System.Windows.Controls.ComboBox _cmbNivelTopo;
        private bool _atualizandoTopo;
        private const string SEM_NIVEL_ACIMA = "(nenhum nível acima — teto de 3,00 m)";
        private TextBlock _lblNivel;
        private TextBlock _lblHeaderSub;
        private TextBlock _lblSubVazio;
        private TextBlock _lblDetVazio;
        private readonly Dictionary<SubArea, Dictionary<string, string>> _cachePreview3D = new Dictionary<SubArea, Dictionary<string, string>>();
        private List<AreaPrincipal> _areas = new List<AreaPrincipal>();
        private Dictionary<string, Dictionary<string, bool>> _checksArea = new Dictionary<string, Dictionary<string, bool>>();
        private Dictionary<string, Dictionary<string, bool>> _checksSub = new Dictionary<string, Dictionary<string, bool>>();
        private Dictionary<string, Dictionary<string, bool>> _checksDet = new Dictionary<string, Dictionary<string, bool>>();
        private readonly HashSet<string> _previaAbertos = new HashSet<string>();
        private StackPanel _previaTree;
        private ListBox _lstAreas;
        private ListBox _lstSubs;
        private ListBox _lstDets;
        private Button _btnAddArea;
        private Button _btnDelArea;
        private Button _btnAddSub;
        private Button _btnDelSub;
        private Button _btnAddCorte;
        private Button _btnAdd3D;
        private Button _btnDelDet;
        private Button _btnAddElevacao;

        /// <summary>Minutagem esgotada: bloqueia a criação de qualquer item (área, planta, corte, etc.).</summary>
        private bool _bloquearCriacao;
        private TextBlock _lblMinutagem;
        private TextBlock _lnkGanharHoras;
        private Button _btnRenArea;
        private Button _btnRenSub;
        private Button _btnRenDet;
        private const string ICONE_SLIDERS =
            "M 3,4.5 L 13,4.5 M 3,8 L 13,8 M 3,11.5 L 13,11.5 " +
            "M 6,4.5 m -1.4,0 a 1.4,1.4 0 1,0 2.8,0 a 1.4,1.4 0 1,0 -2.8,0 " +
            "M 10.5,8 m -1.4,0 a 1.4,1.4 0 1,0 2.8,0 a 1.4,1.4 0 1,0 -2.8,0 " +
            "M 7,11.5 m -1.4,0 a 1.4,1.4 0 1,0 2.8,0 a 1.4,1.4 0 1,0 -2.8,0";
        private const double DIAM_SETA = 46;

        private const double VAO_ETAPA = 12;
        internal const string IconeLixeira =
            "M 3,5 L 13,5 M 6.5,5 L 6.5,3.5 L 9.5,3.5 L 9.5,5 " +
            "M 4.5,5 L 5.2,13.5 L 10.8,13.5 L 11.5,5 M 7,7.5 L 7,11 M 9,7.5 L 9,11";
        internal const string IconeLapis =
            "M 3,13 L 3,10.5 L 10.5,3 L 13,5.5 L 5.5,13 Z M 9,4.5 L 11.5,7";
        internal const string IconeMais = "M 8,3.5 L 8,12.5 M 3.5,8 L 12.5,8";
        internal const string IconeCorte = "M 2,11 L 14,11 M 4,11 L 4,6 M 12,11 L 12,6 M 4,6 L 6.5,3.5 M 12,6 L 9.5,3.5";
        internal const string IconeElevacao = "M 3,3 L 13,3 L 13,12 L 3,12 Z M 2,14 L 14,14 M 6.5,12 L 6.5,8 L 9.5,8 L 9.5,12";
        internal const string IconeCubo = "M 8,2 L 14,5.5 L 14,11 L 8,14.5 L 2,11 L 2,5.5 Z M 2,5.5 L 8,9 L 14,5.5 M 8,9 L 8,14.5";
        internal const string IconePlanta = "M 2.5,3 L 13.5,3 L 13.5,13 L 2.5,13 Z M 2.5,8 L 9,8 M 9,3 L 9,13";
        public System.Action OnHideWindow { get; set; }
        public System.Action OnShowWindow { get; set; }

        /// <summary>Ação pendente do palco: a criação em curso foi interrompida
        /// para abrir outra janela e volta aqui pra ser retomada (ver
        /// <see cref="RetomarCriacao"/>).</summary>
        public PedidoRetomada RetomadaPendente { get; private set; }

        public System.Action OnSuspender { get; set; }

        public Shared.BalaoDica BalaoSuspenso { get; private set; }

        /// <summary>Retoma a criação depois que uma janela do palco fechou — o
        /// <see cref="PedidoRetomada"/> guardado em <see cref="RetomadaPendente"/>,
        /// ou <c>null</c> para só reabrir a tela como estava (ação cancelada).</summary>
        public void RetomarCriacao(PedidoRetomada pedido)
        {
            // Limpa a pendência ANTES de retomar: se a criação retomada pedir
            // a Editar Modelo outra vez, a pendência é recriada naquela passagem.
            RetomadaPendente = null;
            BalaoSuspenso = null;
            // A null request means the action was cancelled: the screen reopens as it was and no
            // creation is retried.
            if (pedido == null)
            {
                OnShowWindow?.Invoke();
                return;
            }
            DiagVistas.Log("RetomarCriacao: " + pedido);
            if (pedido.Tipo == "sub")
            {
                // Looks up the area again by name, since the list may have been rebuilt while the
                // other window was open; if no area matches, the current one is kept.
                _area = _areas.FirstOrDefault(a => a.Nome == pedido.AreaNome) ?? _area;
                // With no area there is nowhere to create a sub, so the screen is only redrawn and
                // shown again.
                if (_area == null)
                {
                    _RefreshTudo();
                    OnShowWindow?.Invoke();
                    return;
                }
                _CriarSubComPick();
            }
            else
            {
                _CriarAreaComPick();
            }
        }

        /// <summary>Guarda o pedido da criação em curso e posta ESC ao Revit para
        /// cancelar a escolha de elementos em curso.</summary>
        private void _PedirEdicaoDoModelo(PedidoRetomada pedido)
        {
            // Stored before ESC is posted so that, when the pick is cancelled and the stage
            // reopens the screen, the request is already there to pass back to RetomarCriacao.
            RetomadaPendente = pedido;
            var esc = RevitTeclas.PostarEscape();
            DiagVistas.Log("Editar Modelo: pedido (" + pedido + "); ESC postado ao Revit = " + esc);
        }

        /// <summary>Pede a Migração de Pavimento ao palco.</summary>
        public System.Action OnMigrarPavimento { get; set; }

        /// <summary>Editar uma disciplina: <c>+</c> adicionar, <c>=SIGLA</c> editar, <c>-SIGLA</c> remover.</summary>
        public System.Func<string, bool> OnEditarDisciplina { get; set; }

        private DisciplinaAcoes _AcoesDisciplina()
            => OnEditarDisciplina == null ? null : new DisciplinaAcoes
            {
                Adicionar = () => _DepoisDasPreferencias(OnEditarDisciplina("+")),
                Editar = sg => _DepoisDasPreferencias(OnEditarDisciplina("=" + sg)),
                Remover = sg => _DepoisDasPreferencias(OnEditarDisciplina("-" + sg)),
            };

        private void _DepoisDasPreferencias(bool concluiu)
        {
            // A cancelled or failed edit reloads nothing; otherwise the config is reread before
            // redrawing so the new discipline list is what gets shown.
            if (!concluiu) return;
            ArtemisConfig.Recarregar();
            _RefreshTudo();
        }

        private static string[] _Siglas() => DisciplinasVista.Siglas();
        private static Dictionary<string, bool> _Dic(Dictionary<string, Dictionary<string, bool>> mapa, string sigla)
        {
            // Creates and stores the inner map on first access, so callers can write to the
            // returned dictionary and have it persist under that code.
            if (!mapa.TryGetValue(sigla, out var d)) mapa[sigla] = d = new Dictionary<string, bool>();
            return d;
        }
        private static bool _Chk(Dictionary<string, bool> d, string chave)
            => d == null || chave == null || !d.ContainsKey(chave) || d[chave];
        // disciplina nunca alterada: vale o padrão da disciplina;
        // alterada, prevalece o valor salvo
        private static bool _Chk(Dictionary<string, bool> d, string chave, string sigla)
            => (d != null && chave != null && d.ContainsKey(chave)) ? d[chave]
               : RegraCheckVista.PadraoDaDisciplina(sigla);

        /// <summary>Chave com TODAS as escolhas que mudam o que será criado, para
        /// refazer a pré-visualização quando qualquer uma delas mudar.</summary>
        public string Assinatura()
        {
            // Entries are appended in list order for areas, subs and details, so reordering them
            // changes the signature too.
            var sb = new StringBuilder();
            foreach (var a in _areas)
            {
                sb.Append("A|").Append(a.Nome).Append('|').Append(a.Escala).Append('|').Append(a.LevelId).Append(';');
                foreach (var sub in a.Subs)
                {
                    sb.Append("S|").Append(sub.Nome).Append('|').Append(sub.Escala).Append(';');
                    foreach (var d in sub.Detalhes)
                        sb.Append("D|").Append(d.Nome).Append('|').Append(d.Escala).Append('|')
                          .Append(d.Tipo).Append('|').Append(d.Direcao).Append(';');
                }
            }
            // Separate '#' sections keep the same code and key in the area, sub and detail maps
            // from merging into one identical text.
            var mapas = new[] { _checksArea, _checksSub, _checksDet };
            foreach (var disciplina in mapas)
            {
                sb.Append('#');
                // Ordinal ordering of codes and keys makes the string independent of dictionary
                // insertion order, so equal selections always produce equal signatures.
                foreach (var sigla in disciplina.Keys.OrderBy(k => k, StringComparer.Ordinal))
                {
                    sb.Append(sigla).Append(':');
                    foreach (var par in disciplina[sigla].OrderBy(k => k.Key, StringComparer.Ordinal))
                        sb.Append(par.Key).Append('=').Append(par.Value ? '1' : '0').Append(',');
                }
            }
            return sb.ToString();
        }

        public List<AreaPrincipal> Areas { get { return _areas; } }
        public Dictionary<string, Dictionary<string, bool>> ChecksArea { get { return _checksArea; } }
        public Dictionary<string, Dictionary<string, bool>> ChecksSub { get { return _checksSub; } }
        public Dictionary<string, Dictionary<string, bool>> ChecksDet { get { return _checksDet; } }
        public Level NivelAtivo { get { return _nivel; } }

        /// <summary>Nível de topo escolhido pelo usuário para cada pavimento
        /// (ver NivelTopoDe/NivelTopoAtual/RestaurarNiveisTopo).</summary>
        private readonly Dictionary<long, long> _nivelTopoPorNivel = new Dictionary<long, long>();
        /// <summary>Pavimentos candidatos a topo (acima do pavimento de criação), em
        /// ordem de elevação. Vazia enquanto não há Planta Baixa aberta.</summary>
        private List<Level> _opcoesTopo = new List<Level>();

        public ConfiguracaoPage(Document doc, UIDocument uidoc)
        {
            _doc = doc;
            _uidoc = uidoc;
            _viewAtiva = doc.ActiveView;
            var planta = _viewAtiva as ViewPlan;
            // Only a plan view with an associated level sets the creation floor; with any other
            // view _nivel stays null and adding subs remains disabled.
            if (planta != null && planta.GenLevel != null)
                _nivel = doc.GetElement(planta.GenLevel.Id) as Level;
            // Built last, because _Build may read _nivel and _viewAtiva.
            _root = _Build();
        }

        public UIElement GetContent() => _root;

        /// <summary>Recupera da sessão o que foi definido no backstage: áreas
        /// principais, subs, detalhes e preenchimento dos checkboxes.</summary>
        public void RestaurarEstado(List<AreaPrincipal> areas,
                                    Dictionary<string, Dictionary<string, bool>> checksArea,
                                    Dictionary<string, Dictionary<string, bool>> checksSub,
                                    Dictionary<string, Dictionary<string, bool>> checksDet)
        {
            // Null arguments become empty collections, so the rest of the class never has to check
            // these fields for null.
            _areas = areas ?? new List<AreaPrincipal>();
            _checksArea = checksArea ?? new Dictionary<string, Dictionary<string, bool>>();
            _checksSub = checksSub ?? new Dictionary<string, Dictionary<string, bool>>();
            _checksDet = checksDet ?? new Dictionary<string, Dictionary<string, bool>>();
            // Selections are cleared because they would point at objects from the previous lists.
            _area = null;
            _sub = null;
            _det = null;
            _RefreshTudo();
        }

        /// <summary>Relê o estado dos checkboxes e redesenha.</summary>
        public void RecarregarChecks()
        {
            _AposMudarDisciplina("area", false);
        }

        /// <summary>Redesenha a tela depois que a escala compartilhada
        /// (<see cref="ArtemisConfig.ScaleFactor"/>) mudou por fora.</summary>
        public void RedesenharAposEscalaExterna() => _RefreshTudo();
        /// <summary>Troca o pavimento alvo da criação ao vivo: repopula os níveis de
        /// topo, limpa a seleção e redesenha.</summary>
        public void AtualizarNivelAtivo(Level novoNivel, Autodesk.Revit.DB.View novaVista)
        {
            _nivel = novoNivel;
            // A null view keeps the previous one, while a null level is accepted and shows the
            // "open a floor plan" prompt.
            _viewAtiva = novaVista ?? _viewAtiva;
            if (_lblNivel != null) _lblNivel.Text = _nivel != null ? _nivel.Name : "Abra uma Planta Baixa antes de usar esta ferramenta.";
            // Repopulated before redrawing, because the top-level candidates depend on the new
            // creation floor.
            _RepopularNivelTopo();
            _area = null;
            _sub = null;
            _det = null;
            _RefreshTudo();
        }

        /// <summary>Níveis acima do pavimento de criação com os rótulos da ComboBox.
        /// <paramref name="idxSel"/> sai apontando o nível escolhido pelo usuário para
        /// esse pavimento nesta sessão (ou 0, o sugerido).</summary>
        private string[] _MontarOpcoesTopo(out int idxSel)
        {
            // -1 is the result when there are no candidates; callers receive an empty array
            // together with it.
            idxSel = -1;
            _opcoesTopo = new List<Level>();
            if (_doc == null || _nivel == null) return new string[0];
            try
            {
                double elev = _nivel.Elevation;
                // A level counts as a top candidate only if it sits more than 1 mm above the
                // creation level (1/304.8 ft), so a level at the same height as the floor is never
                // offered.
                double tol = 1.0 / 304.8; // 1 mm em pés internos
                _opcoesTopo = new FilteredElementCollector(_doc).OfClass(typeof(Level))
                    .Cast<Level>().Where(l => l.Elevation > elev + tol)
                    .OrderBy(l => l.Elevation).ToList();
            }
            catch (Exception e) { DiagVistas.Erro("_MontarOpcoesTopo", e); }
            if (_opcoesTopo.Count == 0) return new string[0];

            // From here on the list is non-empty, so index 0 (the lowest level above) is a valid
            // default; a saved choice replaces it only if that level is still among the
            // candidates.
            idxSel = 0;
            long escolhido;
            long chave = ElementIdCompat.ValorId(_nivel.Id);
            if (_nivelTopoPorNivel.TryGetValue(chave, out escolhido))
            {
                int i = _opcoesTopo.FindIndex(l => ElementIdCompat.ValorId(l.Id) == escolhido);
                if (i >= 0) idxSel = i;
            }
            var itens = new string[_opcoesTopo.Count];
            for (int i = 0; i < _opcoesTopo.Count; i++)
            {
                // Revit stores elevations in feet; 0.3048 converts to metres, so a level 9.8425 ft
                // above the creation level shows as "+3.00 m".
                double altura = (_opcoesTopo[i].Elevation - _nivel.Elevation) * 0.3048; // pés → metros
                // Tab-separated label: name, height above the floor and, for index 0 only, the
                // "sugerido" tag.
                itens[i] = _opcoesTopo[i].Name + "\t+" + altura.ToString("0.00") + " m" + (i == 0 ? "\tsugerido" : "");
            }
            return itens;
        }

        private void _RepopularNivelTopo()
        {
            if (_cmbNivelTopo == null) return;
            // The flag stops _OnNivelTopoChanged from recording the programmatic selection made
            // while the items are refilled as if the user had chosen it; the finally block clears
            // it even if filling throws.
            _atualizandoTopo = true;
            try
            {
                int idxSel;
                var itens = _MontarOpcoesTopo(out idxSel);
                PreencherOpcoesTopo(_cmbNivelTopo, itens, idxSel);
            }
            finally { _atualizandoTopo = false; }
        }

        private void _OnNivelTopoChanged(object s, SelectionChangedEventArgs e)
        {
            if (_atualizandoTopo) return;
            if (_nivel == null || _cmbNivelTopo == null) return;
            int i = _cmbNivelTopo.SelectedIndex;
            // Guards against the -1 index the ComboBox reports when cleared, and against a list
            // that shrank after repopulation.
            if (i < 0 || i >= _opcoesTopo.Count) return;
            var topo = _opcoesTopo[i];
            // Keyed by the creation level's id, so each floor keeps its own top choice when the
            // user switches floors in the same session.
            _nivelTopoPorNivel[ElementIdCompat.ValorId(_nivel.Id)] = ElementIdCompat.ValorId(topo.Id);
            // limpar o cache garante a regeneração do preview 3D na hora
            _cachePreview3D.Clear();
            DiagVistas.Log("nivel de topo para '" + _nivel.Name + "' -> '" + topo.Name + "' (" + (i == 0 ? "o sugerido" : "escolhido pelo usuario") + "); cache do preview 3D limpo");
        }

        /// <summary>Nível de topo escolhido para
        /// <paramref name="levelId"/>, ou <c>-1</c> se a tela não o conhece.</summary>
        public long NivelTopoDe(long levelId)
        {
            long v;
            return _nivelTopoPorNivel.TryGetValue(levelId, out v) ? v : -1;
        }

        /// <summary>Restaura do snapshot de sessão as escolhas de nível de topo e
        /// repopula a ComboBox a partir do mapa.</summary>
        public void RestaurarNiveisTopo(Dictionary<long, long> mapa)
        {
            if (mapa != null)
                foreach (var par in mapa)
                    if (par.Value >= 0) _nivelTopoPorNivel[par.Key] = par.Value;
            // Runs even when mapa is null, so the ComboBox matches whatever the map now holds.
            _RepopularNivelTopo();
        }

        /// <summary>ElementId do nível de topo para o pavimento de criação atual,
        /// ou <c>null</c> enquanto não há Planta Baixa aberta / não há escolha.</summary>
        public ElementId NivelTopoAtual()
        {
            if (_nivel == null) return null;
            long v;
            // No entry or a negative id both mean no choice; the caller gets null rather than an
            // invalid ElementId.
            if (!_nivelTopoPorNivel.TryGetValue(ElementIdCompat.ValorId(_nivel.Id), out v) || v < 0) return null;
            return ElementIdCompat.DeId(v);
        }

        // --- Aviso de minutagem --------------------------------------------
        // Aviso + bloqueio de criação de novos itens (área, planta, corte,
        // elevação, vista 3D) → Artemis.Acesso.Minutagem.

        /// <summary>Cria, na faixa de controles, o rótulo do aviso de minutagem e o
        /// atalho "Ganhar horas" — logo após o <see cref="_lblNivel"/> (pavimento),
        /// ocultos até <see cref="DefinirMinutagem"/> exibi-los. Rodar uma vez na montagem.</summary>
        private void _MontarAvisoMinutagem()
        {
            // Depends on _lblNivel already being inside a Panel; if it is not, the warning is
            // never created and DefinirMinutagem only updates the buttons.
            var faixa = _lblNivel?.Parent as System.Windows.Controls.Panel;
            if (faixa == null) return;
            _lblMinutagem = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE8, 0x8A, 0x1A)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(18, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Visibility = Visibility.Collapsed,
            };
            _lnkGanharHoras = new TextBlock
            {
                Text = "Ganhar horas",
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.AccentBrush,
                TextDecorations = System.Windows.TextDecorations.Underline,
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
                Visibility = Visibility.Collapsed,
            };
            _lnkGanharHoras.MouseLeftButtonUp += (s, e) => Artemis.Acesso.Minutagem.AbrirGanharHorasAsync();
            int iLabel = faixa.Children.IndexOf(_lblNivel);
            // Inserted right after the floor label, so the warning appears next to it whatever
            // else the strip contains.
            faixa.Children.Insert(iLabel + 1, _lblMinutagem);
            faixa.Children.Insert(iLabel + 2, _lnkGanharHoras);
        }

        /// <summary>Exibe o aviso de minutagem e o atalho "Ganhar horas",
        /// e bloqueia/libera a criação de itens. Passar
        /// <paramref name="bloquearCriacao"/> <c>false</c> e <paramref name="aviso"/>
        /// vazio para limpar.</summary>
        public void DefinirMinutagem(bool bloquearCriacao, string aviso, bool mostrarGanharHoras)
        {
            _bloquearCriacao = bloquearCriacao;
            if (_lblMinutagem != null)
            {
                _lblMinutagem.Text = aviso ?? "";
                _lblMinutagem.ToolTip = string.IsNullOrEmpty(aviso) ? null : aviso;
                _lblMinutagem.Visibility = string.IsNullOrEmpty(aviso) ? Visibility.Collapsed : Visibility.Visible;
            }
            if (_lnkGanharHoras != null)
                _lnkGanharHoras.Visibility = mostrarGanharHoras ? Visibility.Visible : Visibility.Collapsed;
            // Rename, delete and area editing stay enabled; only creating new items is blocked,
            // while items already configured can still be created.
            if (_btnAddArea != null) _btnAddArea.IsEnabled = !bloquearCriacao;
            // Each add button keeps its own precondition as well as the block: a sub needs a
            // creation floor, and detail views need a selected sub.
            if (_btnAddSub != null) _btnAddSub.IsEnabled = _nivel != null && !bloquearCriacao;
            if (_btnAddCorte != null) _btnAddCorte.IsEnabled = _sub != null && !bloquearCriacao;
            if (_btnAddElevacao != null) _btnAddElevacao.IsEnabled = _sub != null && !bloquearCriacao;
            if (_btnAdd3D != null) _btnAdd3D.IsEnabled = _sub != null && !bloquearCriacao;
        }

        /// <summary>Criação de itens bloqueada enquanto a minutagem permitida está
        /// esgotada. Avisa o usuário ao tentar criar.</summary>
        private bool _CriacaoBloqueada()
        {
            // When blocked, the user is told why instead of the click doing nothing silently;
            // callers should stop when this returns true.
            if (!_bloquearCriacao) return false;
            DialogoAviso.Info(System.Windows.Window.GetWindow(_lblNivel),
                "Seu tempo de uso acabou: criar novas áreas, plantas, cortes, elevações e vistas 3D está bloqueado.\n\nO que você já configurou ainda pode ser criado em \"Prosseguir\". Para continuar criando, ganhe mais horas.",
                "Tempo esgotado");
            return true;
        }
    }
}
