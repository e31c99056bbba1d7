/*
 * Drives the plan's view matrix, the repetition rule in the inspector and the batch creation of
 * sheets in a Revit add-in window. _RefreshListaVistasPlano filters _allItems by the current
 * line's sheet, the name search and the discipline filter. It groups the result into collapsible
 * sections whose open state lives in _secaoVistaAberta. _RelerVistas and _ExecutarCriacaoPlano
 * both go through _NoContextoRevit: the first delegate reads or writes the document in Revit
 * context, and the second updates _allItems, the plan lines or the report back on screen.
 * _AdicionarRegraNoInspetor stores the chosen rule in the group's Regras, keyed by the view id as
 * a string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit;
using CriarPranchasEngine;
using Artemis.FrontEnd.Shared;
using global::Artemis.Core;


namespace Artemis.FrontEnd.CriarPranchasFE
{
public partial class MainWindowCP
{
    // ───── A matriz de vistas da etapa Agrupar (o PLANO) ─────

    // Redesenha "Vistas" conforme a disciplina ativa ("*" = todas) e o filtro de nome,
    // escondendo as vistas que já estão na prancha da linha sendo montada. Cada tipo
    // de vista vira uma seção recolhível; as vistas usadas em outro lugar indicam onde.
    private void _RefreshListaVistasPlano()
    {
        // The panel is cleared before each pass, so this method can be called again at any time
        // without stacking old cards.
        if (_listaVistasMontar == null) return;
        _listaVistasMontar.Children.Clear();
        if (_lblVistasDica != null) _lblVistasDica.Visibility = Visibility.Collapsed;
        // With no plan or no lines, the count label is blanked and the list stays empty, with no
        // sections and no empty-list message.
        if (_plano == null || _plano.Linhas.Count == 0) { if (_lblVistasContagem != null) _lblVistasContagem.Text = ""; return; }

        var grp = _GrupoMontarAtual();
        var tpl = _TemplateDoGrupo(grp);
        // Ids of the items already resolved on the current group's sheet; these are left out below
        // so the same sheet is never offered a view twice.
        var naPrancha = new HashSet<long>(_AtribuicoesResolvidas(grp, tpl).Values.Select(_IdDe));
        var linha = _LinhaSel();
        // Maps a view id to the label of the first other line holding it: the line's Numero, or
        // its Nome when Numero is empty. If two lines hold the same view, the one earlier in
        // _plano.Linhas wins.
        var vistasDeOutras = new Dictionary<long, string>();
        foreach (var l in _plano.Linhas)
        {
            if (l.Prancha == null || l == linha) continue;
            // Only marked lines or model lines claim their views; an unmarked, non-model line
            // leaves its views free in this list.
            if (!(l.Marcada || _EhLinhaModelo(l))) continue;
            // Linhas com prancha já existente no Revit não contam aqui.
            if (l.Existente != null) continue;
            foreach (var v in l.Prancha.Items) { long id = _IdDe(v); if (!vistasDeOutras.ContainsKey(id)) vistasDeOutras[id] = string.IsNullOrEmpty(l.Numero) ? l.Nome : l.Numero; }
        }

        // The search is a case-insensitive substring match on Name, and empty search text lets
        // every item through.
        string busca = (_txtBuscaMontar?.Text ?? "").Trim().ToLowerInvariant();
        // Legends, schedules and material lists pass any discipline filter. Other items need a
        // Sigla equal to the filter, ignoring case, so a filter of "a" keeps Sigla "A" but drops a
        // null Sigla.
        var filtradas = (_allItems ?? new List<PlaceableItem>()).Where(it => it != null
            && !naPrancha.Contains(_IdDe(it))
            && (busca.Length == 0 || (it.Name ?? "").ToLowerInvariant().Contains(busca))
            && (_filtroDiscVistas == "*"
                || it.Type == PlaceableType.Legenda
                || it.Type == PlaceableType.Tabela
                || it.Type == PlaceableType.ListaMateriais
                || string.Equals(it.Sigla ?? "", _filtroDiscVistas, StringComparison.OrdinalIgnoreCase))).ToList();

        int drawn = 0;
        // Sections follow the numeric order of PlaceableType, so the enum order sets the order on
        // screen.
        foreach (var g in filtradas.GroupBy(it => it.Type).OrderBy(gr => (int)gr.Key))
        {
            string label = g.First().TypeLabel ?? g.Key.ToString();
            // A section the user never toggled starts open only for FloorPlan, PlantaForro and
            // PlantaArea; every other type starts collapsed.
            if (!_secaoVistaAberta.TryGetValue(label, out bool open))
                open = g.Key == PlaceableType.FloorPlan || g.Key == PlaceableType.PlantaForro || g.Key == PlaceableType.PlantaArea;
            // The header is added even when the section is closed and carries the section's full
            // count, so a collapsed section still shows how many views it holds.
            _listaVistasMontar.Children.Add(_CabecalhoSecaoVistas(label, g.Count(), open));
            if (!open) continue;
            // Inside a section, views are sorted by NivelCota, then by name ignoring case.
            foreach (var it in g.OrderBy(x => x.NivelCota).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                string usadaEm = null;
                // Items that can be placed many times never get a usage note. For the others,
                // placement on a Revit sheet takes precedence over a claim by another plan line.
                if (!it.CanBePlacedMultiple)
                {
                    if (it.IsOnSheet) usadaEm = "No Revit: " + it.SheetNumber;
                    else if (vistasDeOutras.TryGetValue(_IdDe(it), out var donaLinha)) usadaEm = "Em " + donaLinha;
                }
                _listaVistasMontar.Children.Add(_CartaoVista(it, usadaEm, _LinhaPavimentoDaVista(it)));
                drawn++;
            }
        }
        // The count covers every filtered item, including those inside collapsed sections.
        if (_lblVistasContagem != null) _lblVistasContagem.Text = filtradas.Count.ToString();
        if (filtradas.Count == 0)
            _listaVistasMontar.Children.Add(new TextBlock { Text = "Nenhuma vista para esta disciplina.", FontSize = 11, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoDicaBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 8, 0, 0) });
    }
    private Border _CabecalhoSecaoVistas(string rotulo, int n, bool aberta)
    {
        // A transparent background, rather than none, keeps the whole header area hit-testable in
        // WPF, so a click anywhere on the row toggles it.
        var bd = new Border { Background = Brushes.Transparent, Cursor = Cursors.Hand, Padding = new Thickness(0, 4, 2, 4) };
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var chev = _IconePath(ICONE_CHEVRON, ArtemisTheme.TextoDicaBrush, 16, 1.6);
        chev.RenderTransformOrigin = new Point(0.5, 0.5);
        // The chevron points down when the section is open and is turned -90 degrees around its
        // center when closed.
        chev.RenderTransform = new RotateTransform(aberta ? 0 : -90);
        chev.Margin = new Thickness(0, 0, 4, 0); chev.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(chev, 0); g.Children.Add(chev);
        var t = new TextBlock { Text = rotulo, FontSize = 11, FontWeight = FontWeights.SemiBold, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoTituloBrush, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(t, 1); g.Children.Add(t);
        var q = new TextBlock { Text = n.ToString(), FontSize = 10.5, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(q, 2); g.Children.Add(q);
        bd.Child = g;
        // The click flips the state captured when the header was built and stores it under the
        // label, overriding the default open rule. It then marks the event handled and redraws.
        bd.MouseLeftButtonDown += (s, e) => { e.Handled = true; _secaoVistaAberta[rotulo] = !aberta; _RefreshListaVistasMontar(); };
        return bd;
    }

    // Relê vistas, níveis e pranchas do documento no contexto do Revit e, de volta
    // à tela, faz as linhas do plano olharem para os objetos novos.
    private void _RelerVistas()
    {
        // Without a collector or a Revit session, nothing is reread and the plan is left as it is.
        if (_viewCollector == null || !_TemRevit) return;
        List<PlaceableItem> novos = null;
        List<NivelDoPlano> niveis = null;
        _NoContextoRevit(() => {
            novos = _viewCollector.CollectAll(false);
            niveis = _viewCollector.ColetarNiveis();
            _RelerPranchasDoDocumento();
        }, () => {
            // If collection produced nothing, the previous items and all plan lines are kept
            // unchanged.
            if (novos == null) return;
            _allItems = novos;
            if (niveis != null) _niveisDoc = niveis;

            // As linhas do plano olham para os objetos novos. Uma vista que não está
            // mais no documento sai da prancha, e os vínculos que apontavam para ela saem junto.
            var porId = novos.GroupBy(_IdDe).ToDictionary(gr => gr.Key, gr => gr.First());
            foreach (var l in _plano.Linhas)
            {
                var sh = l.Prancha;
                if (sh == null) continue;
                var vivas = new List<PlaceableItem>();
                // Each sheet item is swapped for the freshly collected object with the same id,
                // keeping the order; items whose id is gone are dropped.
                foreach (var v in sh.Items)
                    if (porId.TryGetValue(_IdDe(v), out var nova)) vivas.Add(nova);
                sh.Items = vivas;
                var vivos = new HashSet<long>(vivas.Select(_IdDe));
                // The keys are copied with ToList before removal, because removing from the
                // dictionary while enumerating it would throw.
                foreach (var chave in sh.RegionAssignments.Where(kv => !vivos.Contains(kv.Value)).Select(kv => kv.Key).ToList())
                    sh.RegionAssignments.Remove(chave);
                // A linha que não tinha vista ao criar volta a ser marcada quando o
                // documento passa a ter uma planta do seu nível e da sua disciplina.
                if (l.SemVistaAoCriar && !l.Marcada && l.NivelId >= 0
                    && novos.Any(it => it.Type == PlaceableType.FloorPlan && it.NivelId == l.NivelId
                        && string.Equals(it.Sigla ?? "", l.GrupoChave ?? "", StringComparison.OrdinalIgnoreCase)))
                {
                    l.Marcada = true;
                    l.SemVistaAoCriar = false;
                }
                // After every reread, non-model lines lose Derivada and BaseDaZona; only model
                // lines keep them.
                if (!_EhLinhaModelo(l)) { l.Derivada = null; l.BaseDaZona = null; }
            }
            _RefreshPaginaPlano();
        }, "outro", false);
    }

    // Acrescenta ao inspetor a escolha da regra com que a vista se repete nas cópias.
    private void _AdicionarRegraNoInspetor(PlaceableItem it)
    {
        // Does nothing outside plan mode, without inspector content or without an item, and also
        // when no line is selected.
        if (!_modoPlano || _inspetorConteudo == null || it == null) return;
        var ln = _LinhaSel(); if (ln == null) return;
        PlanoGrupo g = _plano.Grupo(ln.GrupoChave);
        // Fora da linha modelo, o inspetor mostra as exceções da vista.
        if (!_EhLinhaModelo(ln)) { _AdicionarExcecoesNoInspetor(ln, it); return; }
        // The rule is looked up with the view id as a string, the same key format the chips write
        // into g.Regras.
        var atual = MotorPlano.RegraDe(g, _IdDe(it).ToString(), it, _plano);

        var inspetor = _inspetorConteudo;
        inspetor.Children.Add(new TextBlock { Text = "Regra nas cópias", FontSize = 10.5, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0, 8, 0, 4) });
        var lin1 = new WrapPanel();
        var opcoes = new[] { RegraZona.PorPavimento, RegraZona.Fixa, RegraZona.SoNesta };
        foreach (var r in opcoes)
        {
            // SoNesta is always allowed. PorPavimento is allowed when MotorPlano.PodePorPavimento
            // agrees, and Fixa only for items that can be placed many times.
            bool permitida = r == RegraZona.SoNesta
                || (r == RegraZona.PorPavimento && MotorPlano.PodePorPavimento(_plano, g, _IdDe(it).ToString(), it))
                || (r == RegraZona.Fixa && it.CanBePlacedMultiple);
            // The chip for the current rule is shown as selected. A click stores the rule for this
            // view and rebuilds the inspector, so the selection moves to the new chip.
            var b = _Chip(MotorPlano.NomeDaRegra(r), r == atual, () => {
                if (g == null) return;
                g.Regras[_IdDe(it).ToString()] = r;
                _AtualizarCTA(); _RefreshInspetor();
            });
            b.Margin = new Thickness(0, 0, 4, 4); b.Padding = new Thickness(9, 3, 9, 3);
            // Disallowed chips stay visible but are disabled, dimmed to 0.45 opacity and given a
            // tooltip that explains the restriction.
            if (!permitida) { b.IsEnabled = false; b.Opacity = 0.45; b.Cursor = Cursors.Arrow;
                b.ToolTip = r == RegraZona.PorPavimento ? "O nome da vista não tem o pavimento do modelo: edite a máscara abaixo ou atribua o pavimento à vista na coluna Vistas" : "Só legenda e tabela se repetem em várias pranchas"; }
            lin1.Children.Add(b);
        }
        inspetor.Children.Add(lin1);
        // The mask editor receives the rule read before any click; after a click, _RefreshInspetor
        // rebuilds it with the new rule.
        _AdicionarMascaraNoInspetor(ln, g, it, atual);
    }
    #region Plano: execução (generator + relatório)

    // O botão da tela de agrupar: tudo o que está agendado (ou com aviso) vira
    // desenho num só lote. Ao terminar, a seção vira para Agrupar e o relatório
    // descreve o que o comando fez com cada linha.
    private void _ExecutarCriacaoPlano()
    {
        if (_plano == null) return;
        _AtualizarCTA();
        var todas = _LinhasNaOrdem();   // a ordem da matriz
        // Only Agendada and Aviso lines are sent; with none, the method returns before touching
        // the screen.
        var alvo = todas.Where(l => l.Estado == EstadoLinha.Agendada || l.Estado == EstadoLinha.Aviso).ToList();
        if (alvo.Count == 0) return;
        _CancelarPedidoDePrevias();
        // Pranchas sem id, ou com id repetido no lote, ganham um id novo.
        var grupos = new List<SheetGroup>();
        var distLinhaPorGrupo = new Dictionary<int, PlanoLinha>();
        foreach (var l in alvo)
        {
            var sh = l.Prancha;
            // For example, with _nextGroupId at 12 and sheet ids 0, 5 and 5 in order, the first
            // sheet gets 12, the second keeps 5 and the third gets 13.
            if (sh.Id <= 0 || distLinhaPorGrupo.ContainsKey(sh.Id)) sh.Id = _nextGroupId++;
            sh.Name = l.Nome;
            sh.NumeroDesejado = l.Numero;   // o número que a linha pede
            // These Marca fields tag the sheet with the plan, line, discipline and floor it came
            // from.
            sh.MarcaPlanoId = _plano.Id; sh.MarcaLinhaId = l.Id;      // a prancha sabe de qual linha nasceu
            sh.MarcaDisciplina = l.GrupoChave; sh.MarcaPavimento = l.Pavimento;
            sh.ValorNavegador = _ValorNavegadorDe(_plano.Grupo(l.GrupoChave));
            // -1 stands for no sheet organization parameter.
            sh.NavegadorParamId = _orgPranchas != null ? _orgPranchas.ParamId : -1L;
            grupos.Add(sh);
            distLinhaPorGrupo[sh.Id] = l;
        }
        var dica = new TextBlock { Text = "Criando " + alvo.Count + (alvo.Count == 1 ? " prancha..." : " pranchas..."), FontSize = 11.5, Foreground = ArtemisTheme.TextoDicaBrush, FontFamily = M_FONTE, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) };
        var lblProgresso = dica;
        // The main content is replaced by a progress screen until the report takes over.
        _conteudoPrincipal.Children.Clear();
        _conteudoPrincipal.Children.Add(new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = "Criando pranchas", FontSize = 18, FontWeight = FontWeights.Bold, FontFamily = M_FONTE,
                    Foreground = ArtemisTheme.TextoTituloBrush, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) },
                new ProgressBar { Width = 300, Height = 6, IsIndeterminate = true, Foreground = ArtemisTheme.BotaoPrimarioBrush },
                lblProgresso
            }
        });

        GenerationResult result = null;
        var uidCriada = new Dictionary<int, string>();
        string nomeDesfazer = "RaltaTix - Criar " + alvo.Count + (alvo.Count == 1 ? " prancha" : " pranchas"); // o Ctrl+Z ganha um rótulo real
        _NoContextoRevit(() => {
            result = _sheetGenerator.GenerateSheetsEmLote(grupos, _layoutManager, nomeDesfazer, (cur, tot, nome) => {
                // The progress callback posts the label update to the dispatcher with BeginInvoke,
                // so it does not wait for the screen while the sheets are generated.
                _Dispatcher.BeginInvoke(new Action(() => { lblProgresso.Text = "Prancha " + cur + " de " + tot + " · " + nome; }));
            });
            // Guarda o UniqueId de cada prancha criada, para a linha apontar para ela.
            if (result != null)
                foreach (var gr in result.PorGrupo)
                    if (gr.Value.Criada && gr.Value.SheetId != null)
                    {
                        // A failure to read the UniqueId is swallowed; that line simply gets no
                        // UniqueIdCriada.
                        try { uidCriada[gr.Key] = _doc.GetElement(gr.Value.SheetId)?.UniqueId; } catch { }
                    }
            // Rereading inside the Revit context lets the new sheets come back as existing sheets.
            _RelerPranchasDoDocumento();   // o que foi criado volta como prancha existente
        }, () => {
            // O relatório da execução: uma linha por linha do plano, na mesma página.
            var rels = new List<LinhaRelatorio>();
            // The report walks all lines in matrix order, not just the ones sent, so skipped lines
            // appear too.
            foreach (var l in todas)
            {
                var fl = new LinhaRelatorio { Numero = l.Numero, Nome = l.Nome };
                ResultadoDoGrupo res = null;
                bool ehMinha = alvo.Contains(l);
                // The result is found by the sheet Id assigned in the loop above.
                if (ehMinha && result != null && l.Prancha != null) result.PorGrupo.TryGetValue(l.Prancha.Id, out res);

                // A skipped line reports its first reason and points to Existente, or else to
                // ExistenteAlheia.
                if (!ehMinha) { fl.Situacao = "Pulada"; fl.Motivo = l.Motivos.FirstOrDefault() ?? ""; if (l.Existente != null) fl.SheetId = l.Existente.Id; else if (l.ExistenteAlheia != null) fl.SheetId = l.ExistenteAlheia.Id; }
                else if (res != null && res.Criada) {
                    fl.Situacao = "Criada";
                    fl.Numero = res.Numero ?? l.Numero;
                    // -1 is used when there is no SheetId or when the id conversion throws.
                    try { fl.SheetId = res.SheetId != null ? Autodesk.Revit.DB.ElementIdCompat.ValorId(res.SheetId) : -1L; } catch { fl.SheetId = -1L; }
                    if (uidCriada.TryGetValue(l.Prancha.Id, out var u) && !string.IsNullOrEmpty(u))
                        l.UniqueIdCriada = u;
                    // For example, 3 views with warnings "x" and "y" give "3 vistas · x · y", and
                    // 1 view with no warnings gives "1 vista".
                    fl.Motivo = res.Vistas + (res.Vistas == 1 ? " vista" : " vistas") + (res.Avisos.Count > 0 ? " · " + string.Join(" · ", res.Avisos) : "");
                }
                else { fl.Situacao = "Erro"; fl.Motivo = res?.Erro ?? (result == null ? "o Revit não executou o pedido" : "não criada"); }
                rels.Add(fl);
            }
            // ExecutouGeracao is set only when at least one sheet was created.
            if (result != null && result.SheetsCreated > 0) ExecutouGeracao = true;
            // When the batch could not be grouped into one undo, an extra warning row tells that
            // each sheet has its own undo.
            if (result != null && result.SheetsCreated > 0 && !result.UmDesfazer)
                rels.Add(new LinhaRelatorio { Situacao = "Aviso", Numero = "", Nome = "", Motivo = "o Revit não aceitou agrupar o lote: cada prancha tem o seu Desfazer" });
            // Diagnóstico.
            try { global::CriarVistas.DiagVistas.Log("Criar Pranchas (plano " + _plano.Id + "): pedidas " + alvo.Count + ", criadas " + (result?.SheetsCreated ?? 0) + ", um desfazer = " + (result?.UmDesfazer ?? false)); } catch { }
            // The report is set and its filter cleared before switching to Agrupar and showing it;
            // the draft is saved last.
            _relatorio = rels; _filtroRelatorio = ""; _TrocarSecao("Agrupar"); _MostrarRelatorio(true);
            _SalvarRascunhoAgora();
        }, "outro", false);
    }
    #endregion

}
}
