/*
 * Drives the interactive editing of areas, ambientes (sub-areas) and their details (cuts,
 * elevations, 3D views) on the configuration page. Each add handler hides the window, can show a
 * tutorial, asks the user to pick a box or element in the Revit view, asks for a name or direction
 * in a modal dialog, then appends the item to the selected `_area`, `_sub` or `_det` and refreshes
 * the lists and preview. New detail names are checked against the sub-area's existing details and
 * the project's view names under every Disciplina pattern. Renames carry the per-sigla check
 * dictionaries over to the new key so the check state follows the item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Artemis.FrontEnd.Shared;
using CriarVistas;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using DialogHelper = Artemis.FrontEnd.Shared.DialogHelper;


namespace Artemis.FrontEnd.CriarVistas.Configuracao;

public partial class ConfiguracaoPage
{
    /// <summary>
    /// Implicit areas have no drawn box of their own, so their box is rebuilt as the union of their
    /// ambientes' boxes, and they get a check entry for every sigla.
    /// </summary>
    private void _AtualizarBBImplicitas()
    { foreach (var ar in _areas) { if (!ar.Implicita) continue; string rot = RegraCheckVista.ChaveArea(ar);
        // Only adds the key when it is missing, so a check the user already set is kept and never
        // reset to false.
        foreach (string s in _Siglas()) { var dict = _Dic(_checksArea, s); if (!dict.ContainsKey(rot)) dict[rot] = false; }
        var realSubs = ar.Subs.Where(x => x != null && x.BB != null).ToList();
        // With no ambiente carrying a box, the implicit area's box is cleared rather than left
        // stale from an earlier union.
        if (realSubs.Count == 0) { ar.BB = null; continue; }
        // Per-axis extremes give the union, e.g. X ranges [0,2] and [1,5] give [0,5]. Min/Max are
        // taken as stored in each box.
        double minX = realSubs.Min(x => x.BB.Min.X), maxX = realSubs.Max(x => x.BB.Max.X), minY = realSubs.Min(x => x.BB.Min.Y), maxY = realSubs.Max(x => x.BB.Max.Y), minZ = realSubs.Min(x => x.BB.Min.Z), maxZ = realSubs.Max(x => x.BB.Max.Z);
        // The union reuses the first non-null Transform among the sub boxes; when every Transform
        // is null the new box keeps its default.
        var bb = new BoundingBoxXYZ(); var t = realSubs.Select(x => x.BB.Transform).FirstOrDefault(x => x != null); if (t != null) bb.Transform = t;
        bb.Min = new XYZ(minX, minY, minZ); bb.Max = new XYZ(maxX, maxY, maxZ); ar.BB = bb; } }

    private void _OnAddSub(object s, RoutedEventArgs e)
    { if (_CriacaoBloqueada()) return;
      // With no selected area, an open floor level is required; it then creates an implicit
      // container so an ambiente can exist without a user-drawn area.
      if (_area == null) { if (_nivel == null) { DialogoAviso.Alerta(Window.GetWindow(_root), "Abra uma planta baixa antes de definir areas.", "Nenhuma planta ativa"); return; } _area = _CriarConteinerImplicito(); }
      OnHideWindow?.Invoke();
      // The window is hidden before the tutorial, so it must be shown again when the tutorial
      // returns false.
      if (!_Tutorial("tutorial_subarea_oculto", "Como criar um Ambiente", "O ambiente é o recorte que vira uma prancha de detalhamento.", "2 - Sub-area.gif")) { OnShowWindow?.Invoke(); return; }
      _CriarSubComPick(); }

    /// <summary>
    /// Creates an ambiente from a box picked in the model. While picking, the hint balloon's
    /// "Editar Modelo" action can leave a pending resume request that suspends the flow instead of
    /// finishing it.
    /// </summary>
    private void _CriarSubComPick()
    { PedidoRetomada pedido = new PedidoRetomada(); pedido.Tipo = "sub"; pedido.AreaNome = _area != null ? _area.Nome : null;
      BalaoDica b = BalaoDica.Mostrar("Defina o Ambiente", "Clique em dois cantos opostos delimitando o trecho a detalhar — um banheiro, uma área de serviço.", "Editar Modelo", () => { _PedirEdicaoDoModelo(pedido); });
      PickedBox pb = null;
      try
      {
        // Cancelling the pick (Esc) is turned into a null box, so the flow still refreshes and
        // shows the window again.
        try { pb = _uidoc.Selection.PickBox(PickBoxStyle.Directional, _area.Implicita ? "Defina o Ambiente" : "Defina o Ambiente em: " + _area.Nome); }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { pb = null; }
        // When a resume is pending, the balloon is handed to BalaoSuspenso and nulled so the
        // finally block won't dispose it. The early return skips the refresh and leaves the window
        // hidden.
        if (RetomadaPendente != null) { BalaoSuspenso = b; b = null; try { OnSuspender?.Invoke(); } catch (Exception ex) { DiagVistas.Erro("OnSuspender", ex); } return; }
        if (b != null) { b.Dispose(); b = null; }
        if (pb != null)
        {
            BoundingBoxXYZ bb = _BboxDePickBox(pb);
            // Ângulo da caixa: o diálogo o mostra como referência.
            double subAnguloRad = RotacaoVista.AnguloDaCaixa(bb); double subAnguloDeg = subAnguloRad * 180.0 / Math.PI;
            // The dialog has neither a WPF owner nor a Win32 owner, so it is tied to the process
            // main window. Any failure there is ignored and the dialog still opens.
            var dlg = new NovaSubAreaWindow(subAnguloDeg); try { System.Windows.Interop.WindowInteropHelper h = new System.Windows.Interop.WindowInteropHelper(dlg); if (dlg.Owner == null && h.Owner == IntPtr.Zero) h.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; } catch { }
            dlg.ShowDialog();
            // A null Nome means the dialog was cancelled, and no ambiente is added.
            if (dlg.Nome != null) {
                 // Orientação que fica GRAVADA: o default é SEGUIR O MODELO (herdada).
                 string origSemente = "herdada";
                 // O ângulo da caixa não vira AnguloLocalRad.
                 double? anguloLocal = (double?)null;
                 // The new ambiente keeps the picked box; its scale is seeded from the "subareas"
                 // entry.
                 SubArea nova = new SubArea { Nome = dlg.Nome.Trim(), Escala = DisciplinasVista.EscalaSemente("subareas"), BB = bb, AnguloLocalRad = anguloLocal, Orientacao = origSemente };
                 // The 0.3048 factor turns Revit's internal feet into metres for the log only.
                 // Logging failures are swallowed so they cannot block the add.
                 try { XYZ cm = RotacaoVista.CentroMundo(bb); DiagVistas.Log(string.Format("Sub-area '{0}': planta a {1:0.###} deg | orientacao {2}{3} | caixa centro ({4:0.00}, {5:0.00}) m, {6:0.00} x {7:0.00} m, angulo {8:0.###} deg", nova.Nome, subAnguloDeg, origSemente, anguloLocal.HasValue ? string.Format(" -> local a {0:0.###} deg", anguloLocal.Value*180.0/Math.PI) : "", cm.X*0.3048, cm.Y*0.3048, (bb.Max.X-bb.Min.X)*0.3048, (bb.Max.Y-bb.Min.Y)*0.3048, RotacaoVista.AnguloDaCaixa(bb)*180.0/Math.PI)); } catch { }
                 // The new ambiente becomes the selection, so the detail buttons act on it right
                 // away.
                 _area.Subs.Add(nova); _sub = nova;
            }
        }
      }
      catch (Exception ex) { DiagVistas.Erro("_CriarSubComPick", ex); }
      finally { try { b?.Dispose(); } catch { } }
      // Runs after both success and failure, so the lists always reflect the current data and the
      // window comes back.
      _RefreshTudo(); OnShowWindow?.Invoke(); }

    // Alinha o ambiente a uma LINHA DE REFERÊNCIA do modelo: parede, linha ou tubo.
    private double? _PedirAnguloDeLinha()
    { try
      { Reference r;
        using (BalaoDica.Mostrar("Alinhar o ambiente", "Clique numa parede, linha ou tubo: a planta do ambiente fica alinhada a ela.", null, null))
            r = _uidoc.Selection.PickObject(ObjectType.Element, new _FiltroComCurva(), "Clique na linha de referência do ambiente");
        if (r == null) return null; Element el = _doc.GetElement(r); Curve c = null;
        // Walls and pipes expose their curve through LocationCurve; model and detail lines are
        // CurveElement and use GeometryCurve.
        LocationCurve lc = el != null ? el.Location as LocationCurve : null;
        if (lc != null) c = lc.Curve;
        else { var ce = el as CurveElement; if (ce != null) c = ce.GeometryCurve; }
        if (c == null) return null;
        // A near-zero direction vector has no usable angle, so the method returns null.
        XYZ d = c.GetEndPoint(1) - c.GetEndPoint(0); if (d.GetLength() < 1e-9) return null;
        double a = Math.Atan2(d.Y, d.X);
        while (a > Math.PI / 2) a -= Math.PI; while (a <= -Math.PI / 2) a += Math.PI;   // normaliza para (-90°, 90°]
        DiagVistas.Log(string.Format("Alinhar a uma linha: elemento {0} ({1}) -> {2:0.###} deg", el.Id, el.Category != null ? el.Category.Name : el.GetType().Name, a * 180.0 / Math.PI));
        return a;
      }
      catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return null; }
      catch (Exception ex) { DiagVistas.Erro("_PedirAnguloDeLinha", ex); return null; } }

    // ============================================================
    //  VISTAS (cortes / elevações / 3D)
    // ============================================================
    private void _OnDelSub(object s, RoutedEventArgs e) { if (_area == null || _sub == null) return; _area.Subs.Remove(_sub); _sub = null; _det = null; _RefreshSubs(); _RefreshDets(); _RefreshPrevia(); }
    private void _OnAddCorte(object s, RoutedEventArgs e) { _AddCorteOuElevacao(TipoDetalhe.Corte); }
    private void _OnAddElevacao(object s, RoutedEventArgs e) { _AddCorteOuElevacao(TipoDetalhe.Elevacao); }
    /// <summary>
    /// Cuts and elevations share one flow and differ only in texts, tutorial key, scale seed and
    /// TipoDetalhe. They need a selected ambiente.
    /// </summary>
    private void _AddCorteOuElevacao(TipoDetalhe tipo)
    { if (_CriacaoBloqueada()) return; bool elev = (tipo == TipoDetalhe.Elevacao); if (_sub == null) return;
      OnHideWindow?.Invoke();
      if (!_Tutorial(elev ? "tutorial_elevacao_oculto" : "tutorial_corte_oculto", elev ? "Como criar uma Elevação" : "Como criar um Corte", elev ? "A elevação nasce dentro do ambiente selecionado." : "O corte nasce dentro do ambiente selecionado.", "3 - Corte.gif")) { OnShowWindow?.Invoke(); return; }
      try
      {
        // The balloon is disposed as soon as the pick ends. A cancelled pick throws and is
        // swallowed by the outer catch below.
        PickedBox pb; using (BalaoDica.Mostrar(elev ? "Defina a região da Elevação" : "Defina a região do Corte", elev ? "Clique em dois cantos opostos marcando o trecho que a elevação deve enxergar." : "Clique em dois cantos opostos marcando o trecho que o corte deve enxergar.", null, null)) pb = _uidoc.Selection.PickBox(PickBoxStyle.Directional, (elev ? "Defina a area da Elevacao em: " : "Defina a area do Corte em: ") + _sub.Nome);
        if (pb != null) {
          BoundingBoxXYZ bb = _BboxDePickBox(pb);
          // The direction dialog returns null Resultado when cancelled, and nothing is added.
          var wAng = new DirecaoWindow(null, tipo); wAng.ShowDialog();
          // n counts only details of the same type, e.g. two existing cuts give n = 3 for the next
          // cut. The detail keeps the box picked for it, not the ambiente's box.
          if (wAng.Resultado != null) { int n = _sub.Detalhes.Count(d => d.Tipo == tipo) + 1; _sub.Detalhes.Add(new DetalheItem { Tipo = tipo, Nome = _NomeDetalheNovo(tipo, n), Escala = DisciplinasVista.EscalaSemente(elev ? "elevacao" : "corte"), Direcao = wAng.Resultado, BB = bb }); }
        }
      } catch { }
      _RefreshDets(); _RefreshPrevia(); OnShowWindow?.Invoke(); }

    // tipo e n caminham juntos porque o padrão do nome é por tipo (Cortes/Elevações/Vistas 3D).
    private string _NomeDetalheNovo(TipoDetalhe tipo, int n) { string t = tipo == TipoDetalhe.Tridimensional ? "3D" : tipo == TipoDetalhe.Elevacao ? "Elevação" : "Corte";
      // The project's view names are read once here and reused by the occupancy test that
      // DetalheLivre calls back for each candidate.
      var vistas = _NomesDeVistaDoProjeto(); return Artemis.Shared.NomeVistaPadrao.DetalheLivre(t, n, nome => _DetalheOcupado(tipo, nome, vistas)); }
    /// <summary>
    /// Picks the naming pattern for the detail type. Any type other than elevation or 3D uses the
    /// cut pattern.
    /// </summary>
    private static string _PadraoDoTipo(DisciplinaVistaDef d, TipoDetalhe tipo)
    { switch (tipo) { case TipoDetalhe.Elevacao: return d.NomeElevacao; case TipoDetalhe.Tridimensional: return d.Nome3D; default: return d.NomeCorte; } }
    // Um nome está ocupado se já há um detalhe com ele nesta sub-área, ou se, por qualquer Disciplina,
    // ele vira o nome de uma vista do projeto ou o mesmo nome de vista de outro detalhe.
    private bool _DetalheOcupado(TipoDetalhe tipo, string nome, HashSet<string> vistas)
    { // 1) Colisão seca: um detalhe desta sub-área já tem esse nome.
      // Case-insensitive, so "corte 1" collides with "Corte 1".
      if (_sub.Detalhes.Any(d => string.Equals(d.Nome, nome, StringComparison.OrdinalIgnoreCase))) return true;
      // 2) Colisão indireta, por Disciplina: o nome proposto vira uma vista existente
      //    ou o nome de vista de outro detalhe (de qualquer tipo).
      string ar = _area != null ? _area.Nome : "";
      // Every Disciplina is checked because each one may create its own view from the same detail
      // with a different pattern.
      foreach (var disc in DisciplinasVista.Todas())
      { string vistaProposta = Artemis.Shared.NomeVistaPadrao.Aplicar(_PadraoDoTipo(disc, tipo), ar, _sub.Nome, nome);
        if (vistas.Contains(vistaProposta)) return true;
        // Other details are checked under their own type's pattern, so a new cut can collide with
        // an existing elevation whose view name comes out the same.
        foreach (var d in _sub.Detalhes)
        { string jaVira = Artemis.Shared.NomeVistaPadrao.Aplicar(_PadraoDoTipo(disc, d.Tipo), ar, _sub.Nome, d.Nome);
          if (string.Equals(vistaProposta, jaVira, StringComparison.OrdinalIgnoreCase)) return true; } }
      return false;
    }

    // Os nomes de VISTA que já existem no modelo, lidos de uma vez e comparados em memória.
    // Ignora ViewTemplate.
    private HashSet<string> _NomesDeVistaDoProjeto()
    { var nomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // A failed read is only logged and an empty set is returned, so only the ambiente's details
      // count as collisions then.
      try
      { var col = new FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.View));
        // Templates are left out, so a template sharing a name does not block a detail name.
        foreach (Autodesk.Revit.DB.View v in col) { if (!v.IsTemplate) nomes.Add(v.Name); }
      }
      catch (Exception ex) { DiagVistas.Log("Nome do detalhe: nao li as vistas do projeto (" + ex.Message + ")"); }
      return nomes; }
    // ---- Vista 3D (sub-área + sugestões de direção) ----
    private void _OnAdd3D(object s, RoutedEventArgs e)
    { if (_CriacaoBloqueada()) return; DiagVistas.Sessao("Clique em [Vista 3D]"); try { _OnAdd3DCore(); } catch (Exception ex) { DiagVistas.Erro("_OnAdd3D", ex); Artemis.FrontEnd.Shared.DialogHelper.Aviso("RaltaTix", "Nao consegui abrir a escolha da Vista 3D.\n\n" + ex.GetType().Name + ": " + ex.Message + "\n\nO detalhe completo (com pilha) esta em:\n" + DiagVistas.Caminho, true); } }
    private void _OnAdd3DCore()
    { if (_sub == null) { DiagVistas.Log("_sub == null (nenhuma sub-area selecionada) — saindo"); return; }
      DiagVistas.Log("sub-area: '" + _sub.Nome + "'  BB " + DiagVistas.BB(_sub.BB));
      // Direções já usadas pelas 3D desta sub-área e a próxima sugerida.
      var _jaDet = _sub.Detalhes.Where(d => d.Tipo == TipoDetalhe.Tridimensional).ToList();
      // n is taken before the dialog and used for the new 3D detail's name.
      int n = _jaDet.Count + 1;
      // Directions already used are passed to the corner window so it can tell them apart; empty
      // directions are skipped.
      var usadas = _jaDet.Where(d => !string.IsNullOrEmpty(d.Direcao)).Select(d => d.Direcao).ToList();
      DiagVistas.Passo("_AutoEscolherCanto3D");
      string sugerido = _AutoEscolherCanto3D(_sub.BB);
      DiagVistas.Fim("_AutoEscolherCanto3D", "sugerido = " + sugerido + " | ja usados: " + (usadas.Count == 0 ? "(nenhum)" : string.Join(",", usadas)));
      // The cache is keyed by the ambiente object. An empty image set is stored too, but it does
      // not count as a hit, so the next click renders again.
      Dictionary<string, string> imagens; bool cacheHit = _cachePreview3D.TryGetValue(_sub, out imagens) && imagens != null && imagens.Count > 0;
      DiagVistas.Log("cache de preview: " + (cacheHit ? "ACERTO (" + imagens.Count + " imagens, nao re-renderiza)" : "vazio — vai renderizar"));
      if (!cacheHit)
      { var erros = new List<string>();
        // Passo a passo do preview no diagnóstico, cronometrado.
        DiagVistas.Passo("PreviewCantos3D.Gerar");
        var cron = System.Diagnostics.Stopwatch.StartNew();
        // The previous cursor is saved so the finally block can restore it even when rendering
        // throws.
        var cursorAntes = System.Windows.Input.Mouse.OverrideCursor;
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        // Overlay "Trabalhando" sobre a janela dona durante o render do preview 3D.
        Window janelaOwner = null;
        try { janelaOwner = Window.GetWindow(_root); } catch { }
        global::CriarVistas.PreviewCantos3D.GarantirModeloDoPreview(_doc, erros);
        OverlayCarregando overlay = OverlayCarregando.AbrirComOpcoes(janelaOwner, new OpcoesVeu { ToleraAvisoConversao = true, Motivo = "Criar Vistas > preview 3D" });
        DiagVistas.Log("overlay: " + (overlay != null ? "no ar" : "nao subiu") + " | janela '" + (janelaOwner != null ? janelaOwner.Title : "(nula)") + "' | area " + (overlay != null ? (overlay.Area.IsEmpty ? "(vazia -> monitor)" : overlay.Area.ToString()) : "-"));
        // Em qual nível o corte do preview vai parar.
        DiagVistas.Log("nivel de topo: " + global::CriarVistas.ViewCreator.DescreverTopo(_doc, _nivel != null ? (ElementId)_nivel.Id : null, NivelTopoAtual()));
        // A rendering exception becomes an empty image set plus an error entry, so the corner
        // window still opens with names only.
        try { imagens = global::CriarVistas.PreviewCantos3D.Gerar(_doc, _sub.BB, erros, _nivel != null ? (ElementId)_nivel.Id : null, NivelTopoAtual()); }
        catch (Exception ex) { imagens = new Dictionary<string, string>(); erros.Add("Preview 3D: " + ex.Message); DiagVistas.Erro("PreviewCantos3D.Gerar", ex); }
        finally { if (overlay != null) overlay.Dispose(); System.Windows.Input.Mouse.OverrideCursor = cursorAntes; }
        cron.Stop(); DiagVistas.Fim("PreviewCantos3D.Gerar", imagens.Count + " de 4 imagens em " + cron.ElapsedMilliseconds + " ms");
        foreach (var kv in imagens) DiagVistas.Log("     " + kv.Key + ": " + DiagVistas.Arquivo(kv.Value));
        foreach (string er in erros) DiagVistas.Log("     aviso: " + er);
        _cachePreview3D[_sub] = imagens;   // reabre a escolha de canto na hora, sem re-renderizar
        // The warning appears only when no image came out and errors were recorded.
        if (imagens.Count == 0 && erros.Count > 0) DialogHelper.Aviso("RaltaTix", "Nao consegui gerar as miniaturas:\n\n  " + string.Join("\n  ", erros.Take(4)) + "\n\nVoce ainda pode escolher o canto pelos nomes.", false);
      }
      DiagVistas.Passo("CantoVista3DWindow.ShowDialog");
      // Centring failures are ignored; the dialog still opens.
      var wc = new CantoVista3DWindow(imagens, usadas, sugerido); try { RevitWindowCentering.CentralizarNoRevit(wc); } catch { }
      // Modal sem dono: vincula à janela principal do processo.
      try { System.Windows.Interop.WindowInteropHelper hmw = new System.Windows.Interop.WindowInteropHelper(wc); if (wc.Owner == null && hmw.Owner == IntPtr.Zero) hmw.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; } catch { }
      wc.ShowDialog();
      DiagVistas.Fim("CantoVista3DWindow.ShowDialog", string.IsNullOrEmpty(wc.Resultado) ? "CANCELADO pelo usuario" : "escolhido = " + wc.Resultado);
      // A null or empty result means the user cancelled, and nothing is added.
      if (string.IsNullOrEmpty(wc.Resultado)) return;
      string dir = wc.Resultado;
      // Unlike cuts and elevations, the 3D detail reuses the whole ambiente's box; only the chosen
      // corner comes from the dialog.
      _sub.Detalhes.Add(new DetalheItem { Tipo = TipoDetalhe.Tridimensional, Nome = _NomeDetalheNovo(TipoDetalhe.Tridimensional, n), Escala = DisciplinasVista.EscalaSemente("3d"), BB = _sub.BB, Direcao = dir });
      _RefreshDets(); _RefreshPrevia(); }

    // Canto sugerido pelo lado com maior contagem: N→SW, S→NE, L→SW, O→NE.
    private string _AutoEscolherCanto3D(BoundingBoxXYZ bb)
    { try { if (bb == null || _doc == null || _viewAtiva == null) return "SE";
            // The box is converted to world coordinates before counting per side in the active
            // view.
            Dictionary<string, int> cont = global::CriarVistas.ViewCreator.ContarPorLado(_doc, _viewAtiva, RotacaoVista.ParaMundo(bb));
            if (cont == null || cont.Count == 0) return "SE";
            // The side with the highest count wins; the switch maps it to a corner.
            var lados = cont.OrderByDescending(kv => kv.Value).First();
            switch (lados.Key) { case "N": return "SW"; case "S": return "NE"; case "L": return "SW"; case "O": return "NE"; default: return "SE"; }
      } catch { return "SE"; } }
    /// <summary>
    /// The selected detail is cleared after removal so no handler acts on the removed detail.
    /// </summary>
    private void _OnDelDet(object s, RoutedEventArgs e) { if (_sub == null || _det == null) return; _sub.Detalhes.Remove(_det); _det = null; _RefreshDets(); _RefreshPrevia(); }

    // ============================================================
    //  RENOMEAR — migra `_checksX` do nome antigo para o novo (sem isso, o Dictionary
    //             acumula chaves órfãs).
    //  A chave é um string composto com `_` separando (rot, sub, det). Migramos
    //  TODAS as siglas ao mesmo tempo: a mesma entrada existe em cada
    //  _checksX[sigla] e precisa seguir o rename igual.
    //  Match por prefixo `velha_` + exact igual, para pegar tanto `Andar1` quanto
    //  `Andar1_2` (prefixo) e ainda `Andar1_2_3` se sub mudar.
    // ============================================================

    private void _MigrarChecksRenome(string chaveVelha, string chaveNova)
    { if (string.IsNullOrEmpty(chaveVelha) || chaveVelha == chaveNova) return;
      // Area, ambiente and detail check blocks are all scanned, since a renamed key can appear as
      // a prefix in any of them.
      Dictionary<string, Dictionary<string, bool>>[] blocos = new Dictionary<string, Dictionary<string, bool>>[] { _checksArea, _checksSub, _checksDet };
      foreach (var blocoPorSigla in blocos) { if (blocoPorSigla == null) continue;
        foreach (var dict in blocoPorSigla.Values) { if (dict == null) continue;
          // Coleta primeiro as chaves velhas e depois re-aplica o valor (evita
          // InvalidOperationException por modificar o Dictionary no foreach).
          List<string> velhas = new List<string>(); foreach (string k in dict.Keys) { if (k == chaveVelha || k.StartsWith(chaveVelha + "_", StringComparison.Ordinal)) velhas.Add(k); }
          // The matched prefix is swapped and the suffix kept, e.g. old "A" and new "B" turn
          // "A_Sub1" into "B_Sub1". "AB" is not matched because it lacks the "A_" prefix.
          foreach (string ov in velhas) { bool v = dict[ov]; dict.Remove(ov); dict[chaveNova + ov.Substring(chaveVelha.Length)] = v; } } } }

    /// <summary>
    /// The old key is taken before the name changes because the key is derived from the name. Blank
    /// input cancels and the new name is trimmed.
    /// </summary>
    private void _OnRenArea(object s, RoutedEventArgs e) { if (_area == null) return; string n = _InputDialog("Renomear Area", _NomeTela(_area)); if (!string.IsNullOrWhiteSpace(n)) { string antiga = RegraCheckVista.ChaveArea(_area); _area.Nome = n.Trim(); _MigrarChecksRenome(antiga, RegraCheckVista.ChaveArea(_area)); _RefreshTudo(); } }
    /// <summary>
    /// The ambiente key also depends on the area, so both are passed when building the old and new
    /// keys.
    /// </summary>
    private void _OnRenSub(object s, RoutedEventArgs e) { if (_sub == null) return; string n = _InputDialog("Renomear Ambiente", _sub.Nome); if (!string.IsNullOrWhiteSpace(n)) { string antiga = RegraCheckVista.ChaveSub(_area, _sub); _sub.Nome = n.Trim(); _MigrarChecksRenome(antiga, RegraCheckVista.ChaveSub(_area, _sub)); _RefreshSubs(); _RefreshDets(); _RefreshPrevia(); } }
    /// <summary>
    /// The detail key is built from area, ambiente and detail, so it is captured before the rename
    /// and rebuilt afterwards with the new name.
    /// </summary>
    private void _OnRenDet(object s, RoutedEventArgs e) { if (_det == null) return; string n = _InputDialog("Renomear Detalhe", _det.Nome); if (!string.IsNullOrWhiteSpace(n)) { string antiga = RegraCheckVista.ChaveDet(_area, _sub, _det); _det.Nome = n.Trim(); _MigrarChecksRenome(antiga, RegraCheckVista.ChaveDet(_area, _sub, _det)); _RefreshDets(); _RefreshPrevia(); } }
}
