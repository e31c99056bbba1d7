/*
 * Keeps a plan of sheets as rows grouped by discipline, where each row owns the SheetGroup
 * assembly that the Montar page edits. Editing actions such as pasting, adding a row, removing a
 * row or making a row the model change `_plano` and then go through `_DepoisDeMudarPlano`. That
 * call fixes the selection, rebuilds `_groups` in the column's visual order and repaints the page.
 * `_PlanoAtualizar` derives every discipline from its model row, evaluates all rows with
 * `_EncaixeDaLinha` as the fit check, then repaints and schedules a draft save.
 * `_AtualizarCTAPlano` runs it and turns the row states into the footer text. `_linhaSel` holds a
 * row id, not an index; the three group indices are always reset together from it.
 */
using CriarPranchasEngine;
using Artemis.Core;
using Artemis.FrontEnd.Shared;
using CriarVistas;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using UserControl = System.Windows.Controls.UserControl;
using ComboBox = System.Windows.Controls.ComboBox;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using Brushes = System.Windows.Media.Brushes;
using Binding = System.Windows.Data.Binding;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using TextBox = System.Windows.Controls.TextBox;
using IWin32Window = System.Windows.Forms.IWin32Window;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Grid = System.Windows.Controls.Grid;
using View = Autodesk.Revit.DB.View;
using FontStyles = System.Windows.FontStyles;
using FontWeights = System.Windows.FontWeights;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Size = System.Drawing.Size;
using TabControl = System.Windows.Controls.TabControl;
using TextAlignment = System.Windows.TextAlignment;
using TextWrapping = System.Windows.TextWrapping;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Visibility = System.Windows.Visibility;

namespace Artemis.FrontEnd.CriarPranchasFE;

/// <summary>
/// Criar Pranchas: o plano de pranchas por disciplina e a montagem de cada prancha.
/// </summary>
public partial class MainWindowCP
{
    /// <summary>
    /// Each parsed pasted line becomes a new manual row in the discipline of the selected row. With
    /// nothing selected, the empty key is passed to `_GarantirGrupo`.
    /// </summary>
    private void _AdicionarColagem(string texto)
    {
        // If the text parses to no rows, the method returns before any state changes.
        var linhas = MotorPlano.LerColagem(texto);
        if (linhas.Count == 0) return;
        var sel = _LinhaSel();
        var g = _GarantirGrupo(sel?.GrupoChave ?? "");
        string primeiraId = null;
        foreach (var c in linhas)
        {
            // The level is looked up by name and number joined with a space, so name "Térreo" and
            // number "01" are matched as "Térreo 01".
            var nv = MotorPlano.NivelPeloNome(c.Nome + " " + c.Numero, _niveisDoc);
            // The id is "man:" plus the first 12 hex digits of a hyphen-free GUID. `_ordemManual`
            // is post-incremented, so the pasted rows keep their paste order.
            var l = new PlanoLinha
            {
                Id = "man:" + Guid.NewGuid().ToString("N")[..12],
                GrupoChave = g.Chave,
                Ordem = _ordemManual++,
                Prancha = _NovaMontagem(),
            };
            // Only non-empty cells set a value and its manual flag, so a blank number or name
            // leaves both untouched.
            if (!string.IsNullOrEmpty(c.Numero)) { l.Numero = c.Numero; l.NumeroManual = true; }
            if (!string.IsNullOrEmpty(c.Nome)) { l.Nome = c.Nome; l.NomeManual = true; }
            // When a level matched, the row takes its id, unique id, name (null becomes "") and
            // elevation.
            if (nv != null)
            {
                l.NivelId = nv.Id;
                l.NivelUniqueId = nv.UniqueId;
                l.Pavimento = nv.Nome ?? "";
                l.Cota = nv.Cota;
            }
            _plano.Linhas.Add(l);
            primeiraId ??= l.Id;
        }
        // A discipline without a model row adopts the first pasted row as its model.
        if (string.IsNullOrEmpty(g.ModeloLinhaId)) g.ModeloLinhaId = primeiraId;
        _painelPlanoAberto = null;
        _AlternarPainelPlano(null);
        // The previous selection is kept when there was one; otherwise the first pasted row is
        // selected.
        _DepoisDeMudarPlano(sel?.Id ?? primeiraId);
    }
    /// <summary>
    /// Adds one empty manual row with the same id and order scheme as pasting, in the selected
    /// row's discipline. It becomes that discipline's model only if none is set, and it is then
    /// selected.
    /// </summary>
    void _AdicionarLinhaAvulsa()
    {
        var sel = _LinhaSel();
        var g = _GarantirGrupo(sel?.GrupoChave ?? "");
        var l = new PlanoLinha
        {
            Id = "man:" + Guid.NewGuid().ToString("N")[..12],
            GrupoChave = g.Chave,
            Ordem = _ordemManual++,
            Prancha = _NovaMontagem(),
        };
        _plano.Linhas.Add(l);
        if (string.IsNullOrEmpty(g.ModeloLinhaId)) g.ModeloLinhaId = l.Id;
        _DepoisDeMudarPlano(l.Id);
    }
    /// <summary>
    /// An unknown id is a no-op.
    /// </summary>
    void _RemoverLinha(string id)
    {
        var l = _plano.Linha(id);
        if (l == null) return;
        var g = _plano.Grupo(l.GrupoChave);
        // Model status is read before the row leaves the list.
        var eraModelo = _plano.EhModelo(l);
        _plano.Linhas.Remove(l);
        if (g != null)
        {
            // Clearing the model id leaves the choice of the next model to `ModeloDo`.
            if (eraModelo) g.ModeloLinhaId = null;
            // A discipline whose last row was removed is dropped from `Grupos`.
            if (!_plano.LinhasDo(g.Chave).Any()) _plano.Grupos.Remove(g);
        }
        // Selection moves to the first remaining row (or null when none remain) only if the
        // removed row was the selected one.
        var novaSel = _linhaSel == id ? _plano.Linhas.FirstOrDefault()?.Id : _linhaSel;
        _DepoisDeMudarPlano(novaSel);
    }
    // "Refazer daqui": esta prancha vira o modelo da disciplina inteira.
    void _TornarModelo(PlanoLinha l)
    {
        // A null row or one that is already the model changes nothing.
        if (l == null || _EhLinhaModelo(l)) return;
        var g = _plano.Grupo(l.GrupoChave);
        if (g == null) return;
        var modelo = _plano.ModeloDo(g);
        // Re-chaveia as regras e máscaras deste grupo pelos itens: a mesma zona do modelo
        // antigo passa a apontar para o item desta linha (RegraDe).
        var regras = new Dictionary<string, RegraZona>();
        // The loop walks the old model's zone assignments. For each zone that this row also fills,
        // the rule built from the old model's item is stored under this row's item id. Zones this
        // row lacks get no rule.
        if (modelo?.Prancha != null && l.Prancha != null)
            foreach (var kv in modelo.Prancha.RegionAssignments)
            {
                var itemModelo = modelo.Prancha.Items.FirstOrDefault(x => _IdDe(x) == kv.Value);
                if (!l.Prancha.RegionAssignments.TryGetValue(kv.Key, out var itemAtual)) continue;
                regras[itemAtual.ToString()] = MotorPlano.RegraDe(g, kv.Value.ToString(), itemModelo, _plano);
                // Masks are copied under the new item ids without removing the old keys, unlike
                // the rules.
                if (g.Mascaras != null && g.Mascaras.TryGetValue(kv.Value.ToString(), out var m)) g.Mascaras[itemAtual.ToString()] = m;
            }
        // The whole rule dictionary is replaced, so rules for zones missing from this row are
        // lost.
        g.Regras = regras;
        g.ModeloLinhaId = l.Id;
        _DepoisDeMudarPlano(l.Id);
    }
    // ---------------- Ponte ViewModel (Plano ↔ SheetGroup) ----------------

    // As linhas na mesma ordem visual da coluna: por disciplina.
    private List<PlanoLinha> _LinhasNaOrdem()
    {
        // Rows come discipline by discipline in `Grupos` order. Rows whose key matches no group
        // are appended at the end, so none is left out.
        var ordem = new List<PlanoLinha>();
        if (_plano == null) return ordem;
        foreach (var g in _plano.Grupos)
            ordem.AddRange(_plano.LinhasDo(g.Chave));
        foreach (var l in _plano.Linhas)
            if (!ordem.Contains(l)) ordem.Add(l);
        return ordem;
    }

    /// <summary>
    /// Rebuilds `_groups` from scratch so that index i is the assembly of the i-th row in visual
    /// order. A missing assembly is created, and an id ≤ 0 gets the next `_nextGroupId`.
    /// </summary>
    void _SincronizarGroups()
    {
        _groups ??= new List<SheetGroup>();
        _groups.Clear();
        foreach (var l in _LinhasNaOrdem())
        {
            if (l.Prancha == null) l.Prancha = _NovaMontagem();
            if (l.Prancha.Id <= 0) l.Prancha.Id = _nextGroupId++;
            l.Prancha.Name = l.Nome;
            _groups.Add(l.Prancha);
        }
        var s = _LinhaSel();
        // With rows A, B, C and B selected, the index is 1. With no selection it is 0, and with no
        // rows it is -1.
        _grupoMontar = s != null ? _groups.IndexOf(s.Prancha) : (_groups.Count > 0 ? 0 : -1);
        _activeGroupIndex = _grupoMontar;
        _selectedGroupForPreview = _grupoMontar;
    }

    /// <summary>
    /// Returns null when there is no plan, no selected id, or `Linha` finds nothing for it.
    /// </summary>
    PlanoLinha _LinhaSel()
    {
        return _plano != null && !string.IsNullOrEmpty(_linhaSel) ? _plano.Linha(_linhaSel) : null;
    }

    bool _EhLinhaModelo(PlanoLinha l)
    {
        return _plano != null && _plano.EhModelo(l);
    }

    // Sem plano NÃO há montagem: a edição fica bloqueada enquanto não houver linha.
    bool _EdicaoBloqueada()
    {
        // Outside plan mode, or before a plan exists, editing is never blocked.
        if (!_modoPlano || _plano == null) return false;
        // A selection needs an existing row, so this is in practice true only for an empty plan.
        return _LinhaSel() == null && _plano.Linhas.Count == 0;
    }

    // Depois de qualquer mudança do plano: seleção válida, montagem, prévia, contagem.
    void _DepoisDeMudarPlano(string selecionar)
    {
        // The requested id wins if it still exists. Otherwise a stale selection falls back to the
        // first row in list order, which is null on an empty plan.
        if (selecionar != null && _plano.Linha(selecionar) != null) _linhaSel = selecionar;
        else if (_LinhaSel() == null) _linhaSel = _plano.Linhas.FirstOrDefault()?.Id;
        var nova = _LinhaSel();
        // The view list filter follows the discipline of the newly selected row.
        if (nova != null && !string.IsNullOrEmpty(nova.GrupoChave)) _filtroDiscVistas = nova.GrupoChave;
        _SincronizarGroups();
        _zonaSelecionada = null;
        _RefreshPaginaPlano();
    }

    // Trocar de prancha: limpa a zona selecionada da outra.
    void _SelecionarLinha(string id)
    {
        // Reselecting the same row returns early, so its selected zone survives a repeat click.
        if (id == _linhaSel) return;
        _linhaSel = id;
        _zonaSelecionada = null;
        _SincronizarGroups();
        var l = _LinhaSel();
        if (l != null && !string.IsNullOrEmpty(l.GrupoChave)) _filtroDiscVistas = l.GrupoChave;
        _RefreshPaginaPlano();
    }

    void _RefreshPaginaPlano()
    {
        // Nothing is painted until the Montar page exists and a plan is loaded.
        if (_pageMontar == null || _plano == null) return;
        // O relatório só continua aberto se houver o que mostrar.
        _MostrarRelatorio(_relatorio != null && _relatorio.Count > 0 && _relatorioConteudo.Visibility == Visibility.Visible);
        var vazio = _plano.Linhas.Count == 0;
        if (_vazioPlano != null) _vazioPlano.Visibility = vazio ? Visibility.Visible : Visibility.Collapsed;
        if (_centroMontar != null) _centroMontar.Visibility = vazio ? Visibility.Collapsed : Visibility.Visible;
        // In an empty plan the assembly state is reset to nothing (index -1, empty canvas), and
        // the inspector and call-to-action still refresh.
        if (vazio)
        {
            // Plano vazio não tem montagem nenhuma.
            _groups?.Clear();
            _grupoMontar = -1;
            _canvasMontar?.Children.Clear();
            _RefreshListaVistasMontar();
            _RefreshInspetor();
            _AtualizarCTA();
            return;
        }
        // The fallback here uses visual order, while `_DepoisDeMudarPlano` uses list order.
        if (_LinhaSel() == null) _linhaSel = _LinhasNaOrdem().FirstOrDefault()?.Id;
        _SincronizarGroups();
        _RefreshPaginaMontar();
    }

    // Derivar + avaliar + pintar, numa chamada só.
    void _PlanoAtualizar()
    {
        // With no plan there is nothing to derive or evaluate.
        if (_plano == null) return;
        // The plan always gets a level list, empty when the document gave none.
        _plano.Niveis = _niveisDoc ?? new List<NivelDoPlano>();
        // Deriva todas as disciplinas.
        var ctxDer = _CtxDerivacao();
        foreach (var g in _plano.Grupos)
        {
            foreach (var l0 in _plano.LinhasDo(g.Chave))
                try { MotorPlano.CapturarExcecoes(_plano, l0, ctxDer); } catch { }
            // A derivation failure is logged per discipline, and a failing log call is swallowed
            // too, so one discipline cannot stop the others.
            try { MotorPlano.Derivar(_plano, g, _allItems, ctxDer); }
            catch (Exception ex) { try { DiagVistas.Erro("Criar Pranchas: derivar " + g.Chave, ex); } catch { } }
            var modeloL = _plano.ModeloDo(g);
            // Copy warnings from derivation are appended to the model row's notes, and only when a
            // model exists.
            if (modeloL != null && g.AvisosCopia.Count > 0) modeloL.NotasDerivacao.AddRange(g.AvisosCopia);
        }
        try
        {
            // The title block check is enforced only with Revit present and on its thread;
            // otherwise every group passes it.
            MotorPlano.Avaliar(_plano, _pranchasDoc, sg => !_TemRevit || !_NaThreadDoRevit || _TitleBlockIdDoGrupo(sg) != null, _EncaixeDaLinha);
        }
        catch (Exception ex) { try { DiagVistas.Erro("Criar Pranchas: avaliar plano", ex); } catch { } }
        foreach (var l in _plano.Linhas)
            if (l.Prancha != null) { l.Prancha.Name = l.Nome; l.Prancha.NumeroDesejado = l.Numero; }
        _RefreshListaPlano();
        _RefreshDiferencas();
        _AgendarSalvarRascunho();
    }

    // Encaixe de uma linha: (erros, avisos) — mesma geometria da miniatura e da Montar Folha.
    KeyValuePair<List<string>, List<string>> _EncaixeDaLinha(PlanoLinha l)
    {
        // Returns errors as Key and warnings as Value. Both lists are empty when there is no
        // assembly, no template or no valid geometry.
        var errs = new List<string>();
        var avisos = new List<string>();
        var g = l?.Prancha;
        var t = _TemplateDoGrupo(g);
        if (g == null || t == null) return new KeyValuePair<List<string>, List<string>>(errs, avisos);
        _FolhaDoGrupo(g, t, out var fw, out var fh, out _, out _);
        // Geometry is computed on a fixed 1000×1000 canvas from the sheet size and the group's
        // usable area.
        var geo = MiniaturaDeLayout.Calcular(t, 1000, 1000, 0, fw, fh, _AreaUtilDoGrupo(g, t, fw, fh));
        if (!geo.Valida) return new KeyValuePair<List<string>, List<string>>(errs, avisos);
        foreach (var kv in g.RegionAssignments)
        {
            var region = t.Regions.FirstOrDefault(x => x.Id == kv.Key);
            var it = g.Items.FirstOrDefault(x => _IdDe(x) == kv.Value);
            // Zones without a template region, without an assigned item, or with an item of
            // unknown paper size are skipped.
            if (region == null || it == null || !it.Papel.Conhecido) continue;
            // Posição do modelo, quando houver; senão a automática da zona.
            var veioDoModelo = g.Posicoes != null && g.Posicoes.TryGetValue(kv.Value, out var pm) && pm.Valida;
            var r = MiniaturaDeLayout.RectDaVista(it.Papel, region, veioDoModelo ? g.Posicoes[kv.Value] : (PosicaoNaFolha?)null, geo, out var cabe, out var foraDaFolha);
            if (cabe) continue;
            // `&&` binds before `||`: this is an error if the position came from the model, or if
            // the view is off the sheet and its rectangle does not fit the sheet. Otherwise it is
            // a warning.
            if (veioDoModelo || foraDaFolha && !MiniaturaDeLayout.CabeNaFolha(r, geo)) errs.Add("'" + it.Name + "' sai da folha");
            else
            {
                MiniaturaDeLayout.CabeNaZona(it.Papel, region, geo, out var usoLarg, out var usoAlturaZ);
                // The overflow is the larger excess of width or height. A 300×200 mm view in
                // 250×190 mm of the zone gives max(50, 10) = 50.
                var areaX = Math.Max(it.Papel.LarguraMm - usoLarg, it.Papel.AlturaMm - usoAlturaZ);
                // O encaixe não mexe na escala; quando ela passa da zona, é só um aviso.
                avisos.Add("'" + it.Name + "' passa " + Math.Max(1, areaX).ToString("0") + " mm da zona (escala " + it.Scale + " mantida)");
            }
        }
        return new KeyValuePair<List<string>, List<string>>(errs, avisos);
    }

    void _AtualizarCTAPlano()
    {
        // The new screen has its own footer and skips recomputation here.
        if (_telaNova)
        {
            _AtualizarRodapeTelaNova();
            return;
        }
        // States are recomputed before counting, so the counts reflect the current plan.
        _PlanoAtualizar();
        // Título: a prancha atualmente no centro.
        if (_lblTituloLinha != null) _lblTituloLinha.Text = _TextoTituloLinha(_LinhaSel());
        var todas = _plano.Linhas;
        var prontas = todas.Count(l => l.Estado == EstadoLinha.Pronta);
        var comAviso = todas.Count(l => l.Estado == EstadoLinha.Aviso);
        var bloq = todas.Count(l => l.Estado == EstadoLinha.Bloqueada);
        var desm = todas.Count(l => l.Estado == EstadoLinha.Desmarcada);
        var jaExistem = todas.Count(l => l.Estado == EstadoLinha.JaExiste);
        // Only ready rows and rows with warnings can be created; blocked, unchecked and already
        // existing rows cannot.
        var criaveis = prontas + comAviso;
        if (_btnGerarFooter != null)
        {
            _btnGerarFooter.Content = criaveis == 1 ? "Criar 1 prancha" : "Criar " + criaveis + " pranchas";
            _btnGerarFooter.IsEnabled = criaveis > 0;
        }
        // Contador de linhas do plano.
        if (_lblPlanoContagem != null) _lblPlanoContagem.Text = todas.Count == 0 ? "" : todas.Count.ToString();
        if (_lblResumoRodape == null) return;
        if (todas.Count == 0)
        {
            // An empty plan shows a hint about how to start instead of counts.
            _lblResumoRodape.Text = "Comece pelo plano: Uma por pavimento, Colar do Excel ou Linha.";
            return;
        }
        var partes = new List<string> { prontas + (prontas == 1 ? " pronta" : " prontas") };
        if (comAviso > 0) partes.Add(comAviso + " com aviso");
        if (bloq > 0)
        {
            // Only the first blocked row is named, with its number and first reason.
            var b = todas.First(l => l.Estado == EstadoLinha.Bloqueada);
            partes.Add(bloq + (bloq == 1 ? " bloqueada" : " bloqueadas") + " (" + b.Numero + ": " + b.Motivos.FirstOrDefault() + ")");
        }
        if (desm > 0) partes.Add(desm + (desm == 1 ? " desmarcada" : " desmarcadas"));
        if (jaExistem > 0) partes.Add(jaExistem + " já " + (jaExistem == 1 ? "existe" : "existem"));
        // For example, five rows give "5 pranchas: 3 prontas, 1 com aviso, 1 bloqueada (…)".
        var msg = todas.Count + (todas.Count == 1 ? " prancha: " : " pranchas: ") + string.Join(", ", partes);
        // The "Nada a criar" prefix marks plans where the create button is disabled.
        if (criaveis == 0) msg = "Nada a criar · " + msg;
        _lblResumoRodape.Text = msg;
    }

    void _RefreshListaPlano()
    {
        if (_listaPlano == null || _plano == null) return;
        // While a row is being edited, the rebuild is deferred and the list is marked dirty
        // instead, so the editor is not destroyed.
        if (_editandoLinha) { _listaPlanoSuja = true; return; }
        _listaPlanoSuja = false;
        _listaPlano.Children.Clear();
        // Action buttons are refreshed even when the plan is empty.
        _RefreshAcoesPlano();
        if (_plano.Linhas.Count == 0)
        {
            _listaPlano.Children.Add(new TextBlock
            {
                Text = "Nenhuma prancha no plano.",
                FontSize = 11,
                FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(4, 8, 0, 0),
            });
            return;
        }
        // Agrupado por disciplina; cada grupo recolhível.
        foreach (var g in _plano.Grupos)
        {
            var pranchasG = _plano.LinhasDo(g.Chave);
            // Disciplines without rows get no header.
            if (pranchasG.Count == 0) continue;
            _listaPlano.Children.Add(_CabecalhoGrupoUI(g, pranchasG));
            // A collapsed discipline shows its header only.
            if (g.Recolhido) continue;
            var modeloG = _plano.ModeloDo(g);
            foreach (var l in pranchasG)
                _listaPlano.Children.Add(_LinhaPlanoUI(l, modeloG != null && modeloG.Id == l.Id, l.Id == _linhaSel));
        }
    }

    // Botões do rodapé da coluna: um para o que vale para TODAS as disciplinas
    // (copiar o modelo ao lado) e um para o que resolve TODOS os conflitos de uma vez.
    void _RefreshAcoesPlano()
    {
        // Rebuilds the footer buttons for the selected row; most need a selection.
        if (_acoesPlano == null) return;
        _acoesPlano.Children.Clear();
        var sel = _LinhaSel();
        // Other disciplines are the non-empty keys that differ, ignoring case, from the selected
        // row's key.
        var outras = _plano.Grupos.Where(g => sel != null && !string.Equals(g.Chave, sel.GrupoChave, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(g.Chave)).ToList();
        if (sel != null && outras.Count > 0)
        {
            var copiar = _BotaoGhost("Copiar modelo para " + string.Join(", ", outras.Select(g => g.Chave)), ICONE_COPIAR, _CopiarModeloParaOutras);
            copiar.ToolTip = "Leva carimbo, layout, zonas, regras e posições do modelo desta disciplina para as outras";
            _acoesPlano.Children.Add(copiar);
        }
        // "Usar próximos livres" appears whenever any row has a number conflict, whether or not a
        // row is selected.
        if (_plano.Linhas.Any(_EmConflitoDeNumero))
            _acoesPlano.Children.Add(_BotaoGhost("Usar próximos livres", ICONE_CHECK, _UsarProximosLivres));
        // "Completar" is offered only for a row linked to an existing sheet that still misses
        // views.
        if (sel != null && sel.Existente != null && sel.VistasFaltando > 0)
        {
            var comp = _BotaoGhost("Completar (" + sel.VistasFaltando + ")", ICONE_MAIS, () => _CompletarLinha(sel.Id));
            comp.ToolTip = "Acrescenta nesta prancha só as vistas do plano que faltam, na posição do modelo. Nunca apaga nem move o que já está lá.";
            _acoesPlano.Children.Add(comp);
        }
        // Prancha existente sem a marca do RaltaTix: adotar grava a marca só nela
        // e libera o Completar.
        if (sel != null && sel.ExistenteAlheia != null)
        {
            var adotar = _BotaoGhost("Adotar " + sel.ExistenteAlheia.Numero, ICONE_ESTRELA, () => _AdotarLinha(sel.Id));
            adotar.ToolTip = "Esta prancha é minha: grava a marca do RaltaTix nela (só nela) e libera o Completar";
            _acoesPlano.Children.Add(adotar);
        }
        // Remover a linha aberta.
        if (sel != null)
            _acoesPlano.Children.Add(_BotaoGhost("Remover linha", ICONE_LIXEIRA, () => _RemoverLinha(sel.Id), perigo: true));
        // The panel collapses when no button applies.
        _acoesPlano.Visibility = _acoesPlano.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // O cabeçalho de disciplina do plano, recolhível (chevron).
    Border _CabecalhoGrupoUI(PlanoGrupo g, List<PlanoLinha> linhas)
    {
        // The header is a transparent clickable border holding a three-column grid: chevron, title
        // and navigator, row count.
        var box = new Border
        {
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Padding = new Thickness(2, 5, 4, 3),
            Margin = new Thickness(0, 4, 0, 1),
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var chev = _IconePath(ICONE_CHEVRON, ArtemisTheme.TextoDicaBrush, 16, 1.6);
        chev.RenderTransformOrigin = new Point(0.5, 0.5);
        // The chevron points sideways (-90°) when collapsed and down when expanded, rotating
        // around its centre.
        chev.RenderTransform = new RotateTransform(g.Recolhido ? -90 : 0);
        chev.Margin = new Thickness(0, 0, 4, 0);
        chev.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(chev, 0);
        grid.Children.Add(chev);
        // Falls back to `_TituloDisciplina` of the key when the group has no title of its own.
        var tituloTb = new TextBlock
        {
            Text = string.IsNullOrEmpty(g.Titulo) ? _TituloDisciplina(g.Chave) : g.Titulo,
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            FontFamily = M_FONTE,
            Foreground = ArtemisTheme.TextoTituloBrush,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        col.Children.Add(tituloTb);
        // The navigator line is optional and is added under the title only when one is returned.
        var navGrupo = _LinhaNavegadorDoGrupo(g);
        if (navGrupo != null) col.Children.Add(navGrupo);
        Grid.SetColumn(col, 1);
        grid.Children.Add(col);
        var cont = new TextBlock
        {
            Text = linhas.Count.ToString(),
            FontSize = 10.5,
            FontFamily = M_FONTE,
            Foreground = ArtemisTheme.TextoDicaBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(cont, 2);
        grid.Children.Add(cont);
        box.Child = grid;
        // A click toggles collapse and rebuilds the whole list, which recreates this header with
        // the new chevron angle. The event is marked handled so it goes no further.
        box.MouseLeftButtonDown += (s, e) =>
        {
            e.Handled = true;
            g.Recolhido = !g.Recolhido;
            _RefreshListaPlano();
        };
        return box;
    }
}
