/*
 * Saves, loads, imports, exports and merges the page's key=value preferences file, and builds the
 * Sistemas and Vistas sections. Writes keep every existing line whose key the page does not own,
 * so keys written by other code survive a save. _valoresSalvos is the shared in-memory store:
 * saving fills it from the controls, loading fills it from the file, and it also holds values for
 * keys with no field on screen. Each path that writes the file calls _CarregarPersistencia and
 * then _TrocarSecao with the active section, so the fields and memory match what was written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artemis.Shared;
using Artemis.FrontEnd.Shared;
using NomeVistaPadrao = Artemis.Shared.NomeVistaPadrao;
using Media = System.Windows.Media;

namespace Artemis.FrontEnd.Preferencias;

public partial class PreferenciasPage : IParteRestauravel
{
    // ═══ Persistence ══════════════════════════════════════════════════

    private void _SalvarPersistencia()
    {
        // Any exception from directory creation, reading or writing is caught and shown in an
        // alert. Values already copied into _valoresSalvos before the failure stay updated in
        // memory.
        try
        {
            var dir = PREF_DIR;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // Keys of elevation fields that still follow the section pattern. Collected before the
            // field values are copied so their old file lines can be dropped and their in-memory
            // values removed below, leaving them absent from the file.
            var elevHerdadaFinal = _ElevacaoAindaHerdada();

            // Copies current control values into the store so memory matches the screen. A toggle
            // counts as checked only when IsChecked is true, so an indeterminate (null) toggle is
            // stored as "0".
            foreach (var tb in _textFields) _valoresSalvos[tb.Key] = tb.Value.Text;
            foreach (var tog in _toggleFields) _valoresSalvos[tog.Key] = tog.Value.IsChecked == true ? "1" : "0";
            foreach (var cb in _comboFields) _valoresSalvos[cb.Key] = _ValorComboAtual(cb.Value);
            _valoresSalvos["tema"] = TemaAtivo;

            // These are the keys this page owns. The case-insensitive comparer makes a file line
            // such as "Tema=x" match "tema", so it is replaced rather than duplicated.
            var allKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in _textFields.Keys) allKeys.Add(k);
            foreach (var k in _toggleFields.Keys) allKeys.Add(k);
            foreach (var k in _comboFields.Keys) allKeys.Add(k);
            allKeys.Add("tema");
            foreach (var k in _chavesExtras) allKeys.Add(k);

            // Elevação ainda herdada não é gravada.
            foreach (var k in elevHerdadaFinal)
            {
                // Adding the key makes its old file line be dropped below. Removing its value
                // means the final write loop finds nothing for it, so the key ends up absent from
                // the file.
                allKeys.Add(k);
                _valoresSalvos.Remove(k);
            }

            // Keep existing lines from file that are NOT in our current keys
            var existingLines = new List<string>();
            if (File.Exists(PREF_PATH))
                existingLines.AddRange(CfgTexto.LerLinhas(PREF_PATH));

            var mergedLines = new List<string>();
            foreach (var line in existingLines)
            {
                // A line with no '=' (idx -1) or with '=' first (idx 0) is kept verbatim. The same
                // applies to blanks, header comments and malformed lines.
                var idx = line.IndexOf('=');
                if (idx > 0)
                {
                    var existingKey = line.Substring(0, idx).Trim();
                    // Owned keys are dropped here and their fresh value is appended later. A key
                    // found only in _chavesARemover is dropped with no replacement, which deletes
                    // it from the file.
                    if (allKeys.Contains(existingKey) || _chavesARemover.Contains(existingKey))
                        continue; // skip - we'll write new value
                }
                mergedLines.Add(line);
            }

            // If file was empty, add header
            if (existingLines.Count == 0)
            {
                mergedLines.Add("# Artemis — Preferencias do Plugin");
                mergedLines.Add("# Gerado automaticamente. Nao edite manualmente.");
                mergedLines.Add("");
            }

            // Append our keys
            foreach (var key in allKeys)
            {
                if (_valoresSalvos.TryGetValue(key, out var val))
                    mergedLines.Add(key + "=" + val);
            }

            CfgTexto.GravarLinhas(PREF_PATH, mergedLines);
            // The pending removals are cleared only after a successful write. If writing throws,
            // they are applied again on the next save.
            _chavesARemover.Clear();
        }
        catch (Exception ex)
        {
            System.Windows.Window janelaPai = null;
            // Looking up the owner window has its own guard so that a failure there still shows
            // the alert, with a null owner.
            try { janelaPai = System.Windows.Window.GetWindow(_root); } catch { }
            DialogoAviso.Alerta(janelaPai,
                "Tente salvar de novo. Se o erro se repetir, copie os detalhes abaixo para relatar o problema.",
                "Não foi possível salvar as preferências",
                new OpcoesAviso { Detalhes = ex.Message });
        }
    }

    private void _CarregarPersistencia()
    {
        // With no file, the controls keep their defaults and nothing is reported.
        if (!File.Exists(PREF_PATH)) return;
        try
        {
            // Keys are matched case-insensitively, and a key that appears twice takes its later
            // value.
            var saved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in CfgTexto.LerLinhas(PREF_PATH))
            {
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                var idx = line.IndexOf('=');
                // idx < 1 skips lines with no '=' and lines starting with '='. The value is
                // everything after the first '=', so "a=b=c" gives key "a" and value "b=c".
                if (idx < 1) continue;
                var key = line.Substring(0, idx).Trim();
                var val = line.Substring(idx + 1).Trim();
                saved[key] = val;
            }

            // Armazena em memória todos os valores do arquivo (para campos invisíveis)
            foreach (var kv in saved)
                _valoresSalvos[kv.Key] = kv.Value;

            // Only keys present in the file change a control; missing keys leave the current
            // control value in place. For toggles, any text other than exactly "1" unchecks.
            foreach (var tb in _textFields)
                if (saved.ContainsKey(tb.Key)) { tb.Value.Text = saved[tb.Key]; }

            foreach (var tog in _toggleFields)
                if (saved.ContainsKey(tog.Key)) { tog.Value.IsChecked = saved[tog.Key] == "1"; }

            foreach (var cb in _comboFields)
                if (saved.ContainsKey(cb.Key))
                {
                    // Combos are matched by item text; see _SetComboByText for the unmatched case.
                    _SetComboByText(cb.Value, saved[cb.Key]);
                }
        }
        catch (Exception) { }
    }

    /// <summary>Gera o arquivo de preferências (.cfg) a partir do conteúdo de outro arquivo.</summary>
    public void ImportarDeArquivo(string caminhoArquivo)
    {
        if (!File.Exists(caminhoArquivo)) return;
        // Replaces the preferences file with the source file's lines, unfiltered and without a
        // backup. Fields whose keys are absent from the source keep their current values after the
        // reload. Read and write errors are not caught here and reach the caller.
        CfgTexto.GravarLinhas(PREF_PATH, CfgTexto.LerLinhas(caminhoArquivo));
        _CarregarPersistencia();
        _TrocarSecao(_secaoAtiva);
    }

    /// <summary>Carrega os valores de um arquivo na tela e na memória da página, sem
    /// tocar o disco.</summary>
    public void CarregarEmMemoria(string caminhoArquivo)
    {
        // Parses the file the same way as _CarregarPersistencia. Keys already in _valoresSalvos
        // but absent from this file are not cleared, and nothing reaches disk until a later save.
        if (!File.Exists(caminhoArquivo)) return;
        try
        {
            var saved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in CfgTexto.LerLinhas(caminhoArquivo))
            {
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                var idx = line.IndexOf('=');
                if (idx < 1) continue;
                saved[line.Substring(0, idx).Trim()] = line.Substring(idx + 1).Trim();
            }
            foreach (var kv in saved) _valoresSalvos[kv.Key] = kv.Value;
            foreach (var tb in _textFields)
                if (saved.ContainsKey(tb.Key)) { tb.Value.Text = saved[tb.Key]; }
            foreach (var tog in _toggleFields)
                if (saved.ContainsKey(tog.Key)) { tog.Value.IsChecked = saved[tog.Key] == "1"; }
            foreach (var cb in _comboFields)
                if (saved.ContainsKey(cb.Key)) { _SetComboByText(cb.Value, saved[cb.Key]); }
            // Recarrega a seção ativa.
            _TrocarSecao(_secaoAtiva);
        }
        catch (Exception) { }
    }

    /// <summary>Salva as preferências e copia o arquivo para o caminho escolhido.</summary>
    internal void ExportarParaArquivo(string caminhoArquivo)
    {
        // Saves first so the copy reflects the screen. If the save failed it has already alerted,
        // and the copy may hold older file content. If no file exists even after saving, nothing
        // is exported and nothing is reported.
        _SalvarPersistencia();
        if (!File.Exists(PREF_PATH)) return;
        // The overwrite flag replaces an existing file at the destination.
        File.Copy(PREF_PATH, caminhoArquivo, true);
    }

    /// <summary>Escreve o dicionário direto no preferencias.cfg e recarrega a página.</summary>
    internal void MergeFromDictionary(Dictionary<string, string> chaves) => MergeFromDictionary(chaves, null);

    /// <summary>linhasMultiValor: linhas prontas "chave=valor", gravadas como vêm.</summary>
    internal void MergeFromDictionary(Dictionary<string, string> chaves, List<string> linhasMultiValor)
    {
        // Returns without touching the file only when both inputs are null or empty.
        if ((chaves == null || chaves.Count == 0) && !(linhasMultiValor != null && linhasMultiValor.Count > 0)) return;
        var existentes = new List<string>();
        if (File.Exists(PREF_PATH)) existentes.AddRange(CfgTexto.LerLinhas(PREF_PATH));
        // As chaves do dicionário substituem as que já existem.
        var mexidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // mexidas holds every key to replace. Keys from the multi-value lines are included so that
        // all old lines for such a key are dropped, not just one.
        if (chaves != null) foreach (var k in chaves.Keys) mexidas.Add(k);
        if (linhasMultiValor != null && linhasMultiValor.Count > 0)
        {
            foreach (var ln in linhasMultiValor)
            {
                var idxL = ln.IndexOf('=');
                if (idxL > 0) mexidas.Add(ln.Substring(0, idxL).Trim());
            }
        }
        var mantidas = new List<string>();
        foreach (var ln in existentes)
        {
            var i = ln.IndexOf('=');
            // Unlike _SalvarPersistencia, this filter does not consult _chavesARemover.
            if (i > 0 && mexidas.Contains(ln.Substring(0, i).Trim())) continue;
            mantidas.Add(ln);
        }
        if (existentes.Count == 0)
        {
            mantidas.Add("# Artemis — Preferencias do Plugin");
            mantidas.Add("# Gerado automaticamente. Nao edite manualmente.");
            mantidas.Add("");
        }
        // A dictionary entry whose key also appears in the multi-value lines is skipped, so the
        // key is not written twice with conflicting values. For example, with chaves {x:1} and
        // lines ["x=a","x=b"], the file gets only x=a and x=b.
        var chavesMulti = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (linhasMultiValor != null && linhasMultiValor.Count > 0)
        {
            foreach (var ln in linhasMultiValor)
            {
                var idxL = ln.IndexOf('=');
                if (idxL > 0) chavesMulti.Add(ln.Substring(0, idxL).Trim());
            }
        }
        if (chaves != null)
        {
            foreach (var kv in chaves)
            {
                // Chave multivalor é escrita abaixo como linha inteira.
                if (chavesMulti.Contains(kv.Key)) continue;
                mantidas.Add(kv.Key + "=" + kv.Value);
            }
        }
        if (linhasMultiValor != null && linhasMultiValor.Count > 0)
            mantidas.AddRange(linhasMultiValor);
        var dir = PREF_DIR;
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        // Backup só se havia conteúdo.
        try
        {
            // The backup is made only when there was previous content. Its failure is swallowed so
            // it cannot block the merge.
            if (existentes.Count > 0)
                Artemis.FrontEnd.Shared.CfgTexto.CopiarIntacto(PREF_PATH, PREF_PATH + ".bak_import");
        }
        catch { }
        // Write errors propagate. After a successful write, the reload brings _valoresSalvos and
        // the fields in line with the merged file.
        Artemis.FrontEnd.Shared.CfgTexto.GravarLinhas(PREF_PATH, mantidas);
        _CarregarPersistencia();
        _TrocarSecao(_secaoAtiva);
    }

    /// <summary>
    /// Builds a snapshot of the current values without touching disk. It uses the default
    /// case-sensitive comparer, unlike the other dictionaries here.
    /// </summary>
    public Dictionary<string, string> ColetarValores()
    {
        var dict = new Dictionary<string, string>();

        // 1º Valores em memória das chaves extras, que não têm campo nesta tela.
        foreach (var k in _chavesExtras)
            if (_valoresSalvos.TryGetValue(k, out var val)) dict[k] = val;

        // 2º Sobrepõe com os campos da UI
        foreach (var tb in _textFields)
            dict[tb.Key] = tb.Value.Text;

        // UI values are written after the extra keys, so a field overrides an extra key with the
        // same name. Toggles use the same "1"/"0" rule as saving.
        foreach (var tog in _toggleFields)
            dict[tog.Key] = tog.Value.IsChecked == true ? "1" : "0";

        foreach (var cb in _comboFields)
            dict[cb.Key] = _ValorComboAtual(cb.Value);

        dict["tema"] = TemaAtivo;

        // 3º Elevação ainda herdada do corte não é coletada.
        foreach (var k in _ElevacaoAindaHerdada()) dict.Remove(k);

        return dict;
    }

    static void _SetComboByText(ComboBox cmb, string texto)
    {
        // Selects the first item whose ToString equals the text exactly, including case.
        foreach (var item in cmb.Items)
        {
            if (item?.ToString() == texto)
            {
                cmb.SelectedItem = item;
                return;
            }
        }
        // With no match, an editable combo takes the raw text. A non-editable combo keeps its
        // previous selection.
        if (cmb.IsEditable) cmb.Text = texto ?? "";
    }

    /// <summary>Lê o valor atual de um combo, editável ou não.</summary>
    static string _ValorComboAtual(ComboBox cmb)
    {
        if (cmb == null) return "";
        // An editable combo reports its typed Text, which may not be an item; otherwise it reports
        // the selected item's text. Either way, null becomes "".
        return cmb.IsEditable ? (cmb.Text ?? "") : (cmb.SelectedItem?.ToString() ?? "");
    }

    // ══════════════════════════════════════════════════════════════════════
    // SECTION: PREFERENCIAS
    // ══════════════════════════════════════════════════════════════════════

    // ═══ Param Helpers ════════════════════════════════════════════════

    HashSet<string> _ChavesDaSecaoAtiva() =>
        _chavesPorSecao.TryGetValue(_secaoAtiva ?? "", out var c) ? c : null;

    /// <summary>True quando a seção ativa é a de Exportar.</summary>
    bool _EhExportar() => string.Equals(_secaoAtiva, SECAO_EXPORTAR, StringComparison.OrdinalIgnoreCase);

    // ───────── IParteRestauravel ─────────
    public string NomeParteRestaurar => _NomeDaSecao(_secaoAtiva);
    public bool PodeRestaurarParte
    {
        get
        {
            // Restore is offered only when the page is not read-only, a section is active and that
            // section is not in development. The section must also have registered keys, except
            // Exportar, which is allowed with none.
            if (SomenteLeitura) return false;
            if (string.IsNullOrEmpty(_secaoAtiva) || SECOES_EM_DESENVOLVIMENTO.Contains(_secaoAtiva)) return false;
            var chavesHabilitadas = _ChavesDaSecaoAtiva();
            return (chavesHabilitadas != null && chavesHabilitadas.Count > 0) || _EhExportar();
        }
    }
    public string TextoRestaurarParte
    {
        get
        {
            var aviso = _AvisoDisciplinasDoUsuario();
            // The user-disciplines notice is appended only for Vistas and only when it is
            // non-empty.
            var restoTextoAdicional = string.Equals(_secaoAtiva, "Vistas", StringComparison.OrdinalIgnoreCase) && aviso.Length > 0
                    ? " " + aviso
                : "";
            return "Volta os campos de " + _NomeDaSecao(_secaoAtiva) + " ao padrão de fábrica. Grava na hora." + restoTextoAdicional;
        }
    }
    public void RestaurarParte()
    {
        // The guard is rechecked here so a direct call cannot bypass the conditions of
        // PodeRestaurarParte.
        if (!PodeRestaurarParte) return;
        _restauracoesSecao++;
        // Copies the section's key set so that adding the navigator keys below does not change the
        // registered set itself.
        var chaves = new HashSet<string>(_ChavesDaSecaoAtiva() ?? new HashSet<string>(), StringComparer.OrdinalIgnoreCase);
        // Em Vistas, restaura também as chaves da regra do navegador.
        if (string.Equals(_secaoAtiva, "Vistas", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var k in Artemis.Shared.NavegadorRegra.Chaves()) chaves.Add(k);
        }
        _RestaurarSecaoAtiva(chaves);
    }

    public string AvisoDoTudo()
    {
        // Any exception while building the notice yields an empty string instead of failing the
        // caller.
        try { return _AvisoDisciplinasDoUsuario(); }
        catch { return ""; }
    }

    // ───────── Sistemas ─────────
    void _BuildSecaoSistemas()
    {
        // The order of these calls is the on-screen order.
        _AddBarraAcoes(RestaurarPadroes, Salvar);
        _AddTitulo("Sistemas", "Palavras-chave usadas para classificar sistemas MEP automaticamente.");
        _AddDica("O plugin lê o parâmetro 'Classificação do sistema' e verifica se contém uma das palavras-chave abaixo (sem distinção de maiúsculas).");
        _AddSeparador();

        // Each row holds a key, a label, and comma-separated keyword text, passed in that order to
        // _AddCampoTexto.
        var classificacoes = new[]
        {
            new[] { "sis_af", "🔵  Água Fria (AF)", "fria, frio, abastecimento, água" },
            new[] { "sis_aq", "🔴  Água Quente (AQ)", "quente, recircula" },
            new[] { "sis_eg", "🟤  Esgoto (EG)", "sanitário, esgoto, esgot" },
            new[] { "sis_pl", "🩵  Pluvial (PL)", "pluvial" },
            new[] { "sis_cv", "⚫  Ventilação (CV)", "ventilação, ventila, vent" },
            new[] { "sis_rc", "🟡  Recirculação (RC)", "recirculação, recircula" },
            new[] { "sis_es", "🟫  Esgoto Sabão (ES)", "sabão, sabao" },
            new[] { "sis_gd", "🟧  Gordura (GD)", "gordura, gorduroso, cozinha" },
            new[] { "sis_dr", "🟢  Irrigação/Drenagem (DR)", "irrigação, drenagem" },
        };

        foreach (var c in classificacoes)
            _AddCampoTexto(c[0], c[1], c[2]);

        _AddSeparador();
        _AddSubtitulo("Parâmetro de Classificação");
        _AddDica("Nome exato do parâmetro Revit que contém a classificação do sistema.");
        _AddCampoTexto("param_classificacao", "Nome do parâmetro", "Classificação do sistema");
        _AddCampoTexto("param_nome_sistema", "Nome do sistema", "Nome do sistema");
        _AddCampoTexto("param_coluna", "Parâmetro Coluna", "Coluna");
    }

    // ───────── Vistas ─────────

    /// <summary>Disciplina selecionada na seção Vistas.</summary>
    public string DisciplinaSelecionada { get => _discSel; set => _discSel = value; }
    /// <summary>
    /// The list is loaded on the first call and cached in _discsPagina for later builds.
    /// </summary>
    List<DisciplinaVistaDef> _Discs() => _discsPagina ??= DisciplinasVista.Todas().ToList();
    void _BuildSecaoVistas()
    {
        // Previews vão ser reconstruídas a cada build; snapshot fresh.
        _previewLabels.Clear();
        // The previews are recreated on every build, so the lookup tables are emptied first to
        // avoid entries pointing at discarded controls.
        _previewTitulos.Clear();
        _previewChaveTitulo.Clear();
        _previewBlocosTitulo.Clear();
        _AddBarraAcoes(RestaurarPadroes, Salvar);
        _AddTitulo("Vistas", "Configure os modelos de vista utilizados para cada disciplina.");
        var discs = _Discs();
        // An empty cached list is reloaded once from DisciplinasVista.Todas().
        if (discs.Count == 0) discs = _discsPagina = DisciplinasVista.Todas().ToList();

        foreach (var d in discs)
        {
            // Registers the keys of every discipline, not only the selected one, plus the
            // section-wide keys below.
            foreach (var k in d.TodasAsChaves()) _RegistrarChave(k);
        }
        _RegistrarChave("disc_ordem");
        _RegistrarChave("cv_3d_vinculo_transparencia");
        _RegistrarChave("cv_3d_ocultar_importacoes");
        _RegistrarChave("faixa_offset_assinado");
        // Campo oculto, sempre com o valor "1".
        if (!_textFields.TryGetValue("faixa_offset_assinado", out var tbOff))
        {
            // The hidden box is created once and kept in _textFields, so every save writes this
            // key from it.
            var escondido = new TextBox { Text = "1" };
            escondido.Visibility = Visibility.Collapsed;
            _textFields["faixa_offset_assinado"] = tbOff = escondido;
        }
        else { (VisualTreeHelper.GetParent(tbOff) as Panel)?.Children.Remove(tbOff); }
        // Text is forced back to "1" on every build, whatever was loaded.
        tbOff.Text = "1";
        _Alvo.Children.Add(tbOff);

        // "-XX" remove a disciplina XX; "=XX" abre a edição dela; "+" cria uma nova.
        var extLiteral = false; string extrairAPor = null; string extrairDeProtecao = null;
        // For "-AB", extrairAPor becomes the normalized "AB" and the selection moves to it. For
        // "=AB", the same happens for editing.
        if (_discSel != null && _discSel.StartsWith("-") && _discSel.Length > 1) { extLiteral = true; extrairAPor = DisciplinasVista.Normalizar(_discSel.Substring(1)); _discSel = extrairAPor; }
        else if (_discSel != null && _discSel.StartsWith("=") && _discSel.Length > 1) { extrairDeProtecao = DisciplinasVista.Normalizar(_discSel.Substring(1)); _discSel = extrairDeProtecao; }
        var criarNova = _discSel == "+";
        // Falls back to the first discipline when nothing is selected, when "+" was requested, or
        // when the sigla is unknown. A removal request for an unknown sigla therefore fails the
        // check below and removes nothing.
        if (_discSel == null || _discSel == "+" || discs.All(d => d.Sigla != _discSel)) _discSel = discs[0].Sigla;
        var sel = discs.First(d => d.Sigla == _discSel);
        // Protected disciplines are never removed this way.
        if (extLiteral && sel.Sigla == extrairAPor && !sel.Protegida)
        {
            var alvoRemover = sel;
            // BeginInvoke at Loaded priority defers the removal until after this build has
            // finished laying out its controls.
            _conteudoArea.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => _RemoverDisciplina(alvoRemover)));
        }

        // Lado a lado: o card das disciplinas à esquerda, a edição da selecionada à direita.
        var grade = new Grid { Margin = new Thickness(0, 4, 0, 8) };
        // The layout uses a 268-unit column for the discipline card, a 16-unit gap, and a star
        // column that fills the remaining width for the editor.
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(268) });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var cardDiscs = _CardDisciplinas(discs, sel);
        Grid.SetColumn(cardDiscs, 0);
        grade.Children.Add(cardDiscs);

        var direita = _PainelDisciplina(sel);
        Grid.SetColumn(direita, 2);
        grade.Children.Add(direita);
        _conteudoArea.Children.Add(grade);

        // This is an untitled block holding only the tip.
        _AbrirBloco(null, null);
        _AddDica("Os modelos listados são os disponíveis no modelo atual. Para adicionar novos, carregue um modelo que contenha as vistas necessárias — ou escolha um padrão RALTATIX, que é importado quando faltar.");
        _FecharBloco();

        _AbrirBloco("Nomenclatura — " + (sel.Nome ?? sel.Sigla),
            "Arraste os blocos {área}, {ambiente} e {n} para dentro do padrão — o que ficar de fora não será utilizado. O {n} é o número: 01, 02... Troque Corte, Elevação e 3D pelo termo que quiser.",
            ICONE_ETIQUETA, sel.Pincel,
            "Defina como cada vista desta disciplina será nomeada.");
        _AddCampoNomeChips(sel.ChaveNome("planta"), "Planta Baixa", sel.NomePadrao("planta"), CHIPS_SEM_NUMERO);
        _AddCampoNomeChips(sel.ChaveNome("depend"), "Ambiente", sel.NomePadrao("depend"), CHIPS_SEM_NUMERO);

        _AddCampoNomeChips(sel.ChaveNome("corte"), "Corte",
            sel.NomePadrao("corte"), CHIPS_COM_NUMERO,
            v => NomeVistaPadrao.PadraoDeDetalhe(v, sel.NomePadrao("corte"), "Corte"));
        // A elevação herda o padrão do corte.
        var elevOrigem = NomeVistaPadrao.PadraoDeDetalhe(
            _SalvoOu(sel.ChaveNome("corte"), sel.NomePadrao("corte")), sel.NomePadrao("corte"), "Corte");
        _AddCampoNomeChips(sel.ChaveNome("elevacao"), "Elevação", DisciplinaVistaDef.ElevacaoHerdada(elevOrigem, sel.NomePadrao("elevacao")), CHIPS_COM_NUMERO,
            v => NomeVistaPadrao.PadraoDeDetalhe(v, sel.NomePadrao("elevacao"), "Elevação"));
        // Marks the elevation key as inheriting, and the next call mirrors corte edits into the
        // elevation field. Keys still inheriting are left out of saves and of ColetarValores.
        _RegistrarHerdadaElevacao(sel.ChaveNome("elevacao"));
        _EspelharCorteNaElevacao(sel.ChaveNome("corte"), sel.ChaveNome("elevacao"),
            v => DisciplinaVistaDef.ElevacaoHerdada(v, sel.NomePadrao("elevacao")));
        _AddCampoNomeChips(sel.ChaveNome("3d"), "Vista 3D", sel.NomePadrao("3d"), CHIPS_COM_NUMERO,
            v => NomeVistaPadrao.PadraoDeDetalhe(v, sel.NomePadrao("3d"), "3D"));
        _FecharBloco();

        // ═══ Ordem de criação das vistas ═══
        _BuildBlocoNavegador(sel);

        _AbrirBloco("Título de Página — " + (sel.Nome ?? sel.Sigla),
            "O padrão define o título inteiro; termine com “-” para o nome da vista vir depois. Em branco, nenhum título. O {n} é o número do corte, da elevação ou da vista 3D: 01, 02...",
            ICONE_TITULO, sel.Pincel,
            "O texto gravado no parâmetro \"Título da página\" de cada vista, que aparece sob ela na prancha.");

        // The section patterns lack {n}, while the detail patterns include it. Per the tip text,
        // only corte, elevação and 3D titles are numbered.
        var camposSecao = new[] { "area", "subarea", "disciplina" };
        var camposDetalhe = new[] { "area", "subarea", "n", "disciplina" };

        // Troca o termo do detalhe pelo termo do tipo de vista.
        Func<string, Func<string, string>> comTermo = tipo => v => NomeVistaPadrao.TrocarDetalhePeloTermo(v, NomeVistaPadrao.TermoDoTipo(tipo));
        _AddCampoNomeChips(sel.ChaveTitulo("detalhe"), "Padrão — Planta/Detalhe", sel.TituloPadrao("detalhe"), camposSecao);
        _AddCampoNomeChips(sel.ChaveTitulo("corte"), "Padrão — Corte", sel.TituloPadrao("corte"), camposDetalhe, comTermo("corte"));
        // The elevation title inherits from the corte title the same way the elevation name
        // inherits from the corte name above.
        var elevTituloOrigem = comTermo("corte")(_SalvoOu(sel.ChaveTitulo("corte"), sel.TituloPadrao("corte")));
        _AddCampoNomeChips(sel.ChaveTitulo("elevacao"), "Padrão — Elevação",
            DisciplinaVistaDef.ElevacaoHerdada(elevTituloOrigem, sel.TituloPadrao("elevacao")), camposDetalhe, comTermo("elevacao"));
        _RegistrarHerdadaElevacao(sel.ChaveTitulo("elevacao"));
        _EspelharCorteNaElevacao(sel.ChaveTitulo("corte"), sel.ChaveTitulo("elevacao"),
            v => DisciplinaVistaDef.ElevacaoHerdada(v, sel.TituloPadrao("elevacao")));
        _AddCampoNomeChips(sel.ChaveTitulo("3d"), "Padrão — Vista 3D", sel.TituloPadrao("3d"), camposDetalhe, comTermo("3d"));
        _FecharBloco();

        _BuildPreviewVistas(sel);

        // Creating or editing is deferred until after this build, like removal. Editing happens
        // only when the requested sigla matched an existing discipline.
        if (criarNova) _conteudoArea.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(_CriarDisciplina));
        else if (extrairDeProtecao != null && sel.Sigla == extrairDeProtecao)
        {
            var alvoEditar = sel;
            _conteudoArea.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => _EditarDisciplina(alvoEditar)));
        }
    }

}
