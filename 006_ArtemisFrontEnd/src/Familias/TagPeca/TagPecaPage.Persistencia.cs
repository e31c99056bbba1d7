/*
 * Reads and writes the piece-tag settings in a line-based key=value cfg file that also holds the
 * keys of other categories. Each save reads the whole file, drops the lines this page owns,
 * appends fresh values and rewrites the file, so lines with other keys survive. The method pair
 * for methods covers skip keywords, ignore filters, density, conditions and sigla rules. The
 * disciplines pair and _SalvarTipoPadrao cover the chosen family and type. _RestaurarFamiliaPadrao
 * moves the selection back to the built-in default without writing the type. The load methods
 * first reset their fields, so a missing file or key leaves them null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.Siglas;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.TagPeca
{
    public partial class TagPecaPage
    {
        /// <summary>
        /// Returns a new empty set for every prefix.
        /// </summary>
        public HashSet<string> GetMetodosSelecionados(string prefixo) => new HashSet<string>();

        public void SalvarMetodos()
        {
            string path = _CfgArquivo;
            // Sigla lines are dropped and rewritten only when the sigla panel exists. Without it,
            // the sigla lines already in the file are kept as they are.
            bool regrasPropriasPecas = _painelSiglas != null;
            string chaveMarca = RegrasSigla.ChaveMarcadorMigracao(CategoriaSigla.Peca);
            var all = new List<string>();

            // Preserva as demais linhas do cfg (as excecoes do filtro sao reescritas
            // por PainelExcecoes)
            if (File.Exists(path))
            {
                foreach (var line in CfgTexto.LerLinhas(path))
                {
                    if (line.StartsWith("peca_skip_keywords=")) continue;
                    if (line.StartsWith("peca_condicao=")) continue;
                    // The eqC > 0 test means only lines with a non-empty key before '=' are
                    // checked against the condition keys.
                    int eqC = line.IndexOf('=');
                    if (eqC > 0 && CondicoesPecaFabrica.EhChaveDaMarca(line.Substring(0, eqC))) continue;
                    if (line.StartsWith("poluicao_peca=")) continue; // sai na linha "poluicao_peca=<n>" abaixo
                    // Filter lines are removed only when the exceptions panel exists, because only
                    // then are they written back below.
                    if (_painelExcecoes != null && FiltrosIgnorar.EhChave(_ChaveDaLinha(line), "filtro_ignorar_peca_")) continue;
                    if (line.StartsWith(chaveMarca + "=")) continue;
                    if (regrasPropriasPecas && RegrasSigla.EhChaveDeSigla(_ChaveDaLinha(line), CategoriaSigla.Peca)) continue;
                    all.Add(line);
                }
            }

            // An empty text box saves an empty list; when the box itself is missing, the value read
            // from the cfg is kept, or the default if none was read.
            string skipKeywords = _txtSkipKeywords?.Text?.Trim() ?? _skipKeywordsSalvas ?? SKIP_KEYWORDS_DEFAULT;
            // New lines follow the kept ones in this order: skip keywords, ignore filters,
            // density, conditions, condition marker, then sigla rules.
            all.Add("peca_skip_keywords=" + skipKeywords);

            // Exceções do filtro "Ignorar"
            if (_painelExcecoes != null)
                all.AddRange(_painelExcecoes.LinhasParaSalvar());

            // The density is always clamped to 0..DENSIDADE_PECA_PADRAO. If the slider was never
            // built, the value read from the cfg is saved, or the default if none was read.
            all.Add("poluicao_peca=" + _ValorDensidadeParaSalvar());

            // Condições da peça
            foreach (var c in _condicoes)
                all.Add("peca_condicao=" + c.Serializar());

            all.Add(CondicoesPecaFabrica.LinhaDaMarca());

            // The condition warning read at load is cleared once the conditions are written.
            _avisoCondicoes = null;
            if (_painelSiglas != null) _painelSiglas.AvisoCondicoes = null;

            if (regrasPropriasPecas)
                all.AddRange(_painelSiglas.LinhasParaSalvar());

            // Creates the folder if it is absent; if it exists, nothing happens.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            CfgTexto.GravarLinhas(path, all);
        }

        /// <summary>
        /// Resets every field this loader fills before reading. A key absent from the cfg therefore
        /// stays null, and the page falls back to its defaults.
        /// </summary>
        public void CarregarMetodos()
        {
            string path = _CfgArquivo;
            _skipKeywordsSalvas = null;
            _condicoes = new List<CondicaoPeca>();
            _avisoCondicoes = null;
            _densidadePecaLida = null;
            _filtrosIgnorarLidos = null;
            if (!File.Exists(path))
            {
                // cfg sem nada de peca: condicoes de fabrica, como o primeiro uso
                _condicoes = CondicoesPecaFabrica.Ler(null).Condicoes;
                // A missing file gives factory conditions, and every other field stays null.
                return;
            }
            var ler = CfgTexto.LerLinhas(path);
            // Condições da peça e o aviso a mostrar na tela.
            var leitura = CondicoesPecaFabrica.Ler(ler);
            _condicoes = leitura.Condicoes;
            _avisoCondicoes = leitura.AvisoTela;
            _filtrosIgnorarLidos = FiltrosIgnorar.CarregarDeLinhas("filtro_ignorar_peca_", ler);

            // Each matching line overwrites the field, so with duplicate keys the last one wins.
            // "poluicao_peca= -5" becomes 0 after Trim and clamping, and a non-numeric value
            // leaves the density null.
            foreach (string line in ler)
            {
                if (line.StartsWith("peca_skip_keywords="))
                    _skipKeywordsSalvas = line.Substring("peca_skip_keywords=".Length);
                else if (line.StartsWith("poluicao_peca=")
                         && int.TryParse(line.Substring("poluicao_peca=".Length).Trim(), out int dPeca))
                    _densidadePecaLida = Math.Max(0, Math.Min(DENSIDADE_PECA_PADRAO, dPeca));
            }
        }

        /// <summary>
        /// Default location: an "Artemis" folder under the user's roaming AppData, file
        /// preferencias.cfg.
        /// </summary>
        private static string _CfgPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "preferencias.cfg");

        /// <summary>
        /// When _cfgTeste is set, it replaces the default path for every read and write in this
        /// class.
        /// </summary>
        private string _CfgArquivo => _cfgTeste ?? _CfgPath;

        /// <summary>
        /// Rewrites only the seltipo_peca line. Any copies of it are removed, and the single new
        /// line goes to the end of the file.
        /// </summary>
        private void _SalvarTipoPadrao(string nomeTipo)
        {
            string path = _CfgArquivo;
            var ls = new List<string>();
            if (File.Exists(path))
                foreach (var l in CfgTexto.LerLinhas(path))
                    if (!l.StartsWith("seltipo_peca=")) ls.Add(l);
            ls.Add("seltipo_peca=" + nomeTipo);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            CfgTexto.GravarLinhas(path, ls);
        }

        public void SalvarDisciplinas()
        {
            string path = _CfgArquivo;
            var all = new List<string>();

            // Preserva tudo que não é seltipo_peca/selfam_peca (filtros skip, outras categorias).
            if (File.Exists(path))
                foreach (var l in CfgTexto.LerLinhas(path))
                    if (!l.StartsWith("selfam_peca=") && !l.StartsWith("seltipo_peca=")) all.Add(l);

            // The family line is written only when FamiliaAoSalvar returns non-null. The type line
            // below is always written, even when its value is empty.
            string famCfg = Artemis.Shared.TagConexaoPadrao.FamiliaAoSalvar(_famSelecionada?.Nome, _famSalvaCfg);
            if (famCfg != null) all.Add("selfam_peca=" + famCfg);

            string tipoSel = null;
            if (_cmbPreviewTipo?.SelectedItem != null)
            {
                string ts = _cmbPreviewTipo.SelectedItem.ToString();
                // "-- Nenhum --" is stored as an empty string, not as the placeholder text.
                tipoSel = ts == "-- Nenhum --" ? "" : ts;
            }
            string tipoCfg = Artemis.Shared.TagConexaoPadrao.TipoAoSalvar(_famSelecionada != null, tipoSel, _tipoSalvoCfg);
            all.Add("seltipo_peca=" + tipoCfg);

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            CfgTexto.GravarLinhas(path, all);
            // The cached values are updated only after the write, so they match what is on disk.
            _famSalvaCfg = famCfg;
            _tipoSalvoCfg = tipoCfg;
        }

        public void CarregarDisciplinas()
        {
            string path = _CfgArquivo;
            _famSalvaCfg = null;
            _tipoSalvoCfg = null;
            if (!File.Exists(path)) return;

            string chaveFam = Artemis.Shared.TagConexaoPadrao.ChaveFamilia(Artemis.Shared.CategoriaTagRaltaTix.PecaHidrossanitaria) + "=";
            string chaveTipo = Artemis.Shared.TagConexaoPadrao.ChaveTipo(Artemis.Shared.CategoriaTagRaltaTix.PecaHidrossanitaria) + "=";
            // The keys come from TagConexaoPadrao for the piece category; if a key appears more
            // than once, the last line wins.
            foreach (var line in CfgTexto.LerLinhas(path))
            {
                if (line.StartsWith(chaveFam))
                    _famSalvaCfg = line.Substring(chaveFam.Length);
                else if (line.StartsWith(chaveTipo))
                    _tipoSalvoCfg = line.Substring(chaveTipo.Length);
            }
        }

        private void _AplicarFamiliaSalva()
        {
            if (_lstFamilias == null) return;
            var itens = new List<string>();
            // Takes the item texts as a snapshot; null items stay in the list as null, so the
            // indexes keep matching the list box.
            for (int i = 0; i < _lstFamilias.Items.Count; i++) itens.Add(_lstFamilias.Items[i]?.ToString());
            int sel = Artemis.Shared.TagConexaoPadrao.IndiceDaFamiliaEfetiva(
                Artemis.Shared.CategoriaTagRaltaTix.PecaHidrossanitaria, itens, _famSalvaCfg);
            // An index of -1 means no match, and the current selection is left as it is.
            if (sel >= 0) _lstFamilias.SelectedIndex = sel;
        }

        // Botao "Restaurar padrao": volta a familia e o tipo ao padrao embarcado.
        internal void _RestaurarFamiliaPadrao()
        {
            // Clearing the cached choices means the next save works from the default instead of
            // the old cfg values.
            _famSalvaCfg = null;
            _tipoSalvoCfg = null;
            if (_lstFamilias == null) return;
            // A busca pode estar escondendo o alvo: limpa.
            if (_txtBusca != null && !string.IsNullOrEmpty(_txtBusca.Text)) _txtBusca.Text = "";
            var itens = new List<string>();
            for (int i = 0; i < _lstFamilias.Items.Count; i++) itens.Add(_lstFamilias.Items[i]?.ToString());
            int sel = Artemis.Shared.TagConexaoPadrao.IndiceDaFamiliaEfetiva(
                Artemis.Shared.CategoriaTagRaltaTix.PecaHidrossanitaria, itens, null);
            // The flag is up only while the index changes, and the finally block lowers it again
            // even if the change throws.
            _restaurandoFamilia = true;
            try
            {
                if (_lstFamilias.SelectedIndex != sel) _lstFamilias.SelectedIndex = sel;
            }
            finally { _restaurandoFamilia = false; }
            // When no default is found (sel is -1), the target is null and the selected family is
            // cleared.
            string alvo = sel >= 0 ? itens[sel] : null;
            if ((_famSelecionada?.Nome) != alvo)
            {
                _famSelecionada = (alvo != null && _familias != null)
                    ? _familias.FirstOrDefault(f => f.Nome == alvo) : null;
                FamiliaSelecionada = _famSelecionada?.Nome;
            }
            // Volta o combo ao tipo padrão sem gravar.
            if (_cmbPreviewTipo != null)
            {
                // With this flag set, _OnPreviewTipoChanged skips _SalvarTipoPadrao, so the reset
                // is not written to the cfg.
                _suppressTipoPersist = true;
                try
                {
                    // Item 0 is the "-- Nenhum --" placeholder that _RefreshPreview puts first.
                    if (_famSelecionada == null) _cmbPreviewTipo.Items.Clear();
                    else if (_cmbPreviewTipo.Items.Count > 0) _cmbPreviewTipo.SelectedIndex = 0;
                }
                finally { _suppressTipoPersist = false; }
            }
        }

    }
}
