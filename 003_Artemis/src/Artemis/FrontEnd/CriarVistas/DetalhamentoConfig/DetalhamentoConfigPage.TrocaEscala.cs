using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;
using global::CriarVistas;
using Grid = System.Windows.Controls.Grid;
using Orientation = System.Windows.Controls.Orientation;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

#nullable disable
namespace Artemis.FrontEnd.CriarVistas.DetalhamentoConfig
{
public partial class DetalhamentoConfigPage
{
    #region novapagina_cs

    // ── C▸ VISTAS EXISTENTES (port da col C do RaltaTix.cs) ───────────────────────────────────

    internal static Grid _MontarLinha(FrameworkElement seloTipo, TextBlock nome, FrameworkElement seloDisc,
        FrameworkElement celulaEscala, CheckBox status, int recuo, double largStatus, long id)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(largStatus) });              // status (do pai)
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });    // nome + selo de tipo, indentado
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LARG_TIPO) });               // selo de disciplina
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LARG_ESCALA) });             // escala do workspace
        if (status != null) { status.Margin = new Thickness(0); status.HorizontalAlignment = HorizontalAlignment.Center; Grid.SetColumn(status, 0); grid.Children.Add(status); }
        // Each indent level shifts the name 16 px. A negative level is clamped to zero.
        var nomeBox = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(Math.Max(0, recuo) * 16, 0, 0, 0) };
        if (seloTipo != null) nomeBox.Children.Add(seloTipo);
        if (nome != null) nomeBox.Children.Add(nome);
        Grid.SetColumn(nomeBox, 1); grid.Children.Add(nomeBox);
        if (seloDisc != null) { seloDisc.Margin = new Thickness(0); seloDisc.HorizontalAlignment = HorizontalAlignment.Center; Grid.SetColumn(seloDisc, 2); grid.Children.Add(seloDisc); }
        if (celulaEscala != null) { Grid.SetColumn(celulaEscala, 3); grid.Children.Add(celulaEscala); }
        // The row's parts and the name's original brush are kept in Tag, so _AplicarRiscado can
        // strike the row through and restore it later.
        grid.Tag = new PartesLinha { Id = id, Status = status, Nome = nome, CorNome = nome?.Foreground,
                                     SeloTipo = seloTipo, SeloDisc = seloDisc, Escala = celulaEscala as ComboBox };
        return grid;
    }

    /// <summary>D-051: risca a linha da vista riscada — o nome taxado, tipo e disciplina
    /// pálidos, a escala desabilitada, e a caixinha de status desmarcada; desfazer volta como estava.</summary>
    internal static void _AplicarRiscado(Grid linha, bool riscada)
    {
        // Only grids built by _MontarLinha carry a PartesLinha; for anything else, this does
        // nothing.
        if (!(linha?.Tag is PartesLinha pl)) return;
        if (pl.Status != null) pl.Status.IsChecked = !riscada; // ligada = preenchida = a vista existe
        if (pl.Nome != null)
        {
            pl.Nome.TextDecorations = riscada ? TextDecorations.Strikethrough : null;
            pl.Nome.Foreground = riscada ? ArtemisTheme.TextoDicaBrush : pl.CorNome;
        }
        double op = riscada ? 0.45 : 1.0; // selos pálidos (tipo, disciplina)
        if (pl.SeloTipo != null) pl.SeloTipo.Opacity = op;
        if (pl.SeloDisc != null) pl.SeloDisc.Opacity = op;
        if (pl.Escala != null) { pl.Escala.IsEnabled = !riscada; pl.Escala.Opacity = riscada ? 0.6 : 1.0; }
    }

    /// <summary>Liga a caixinha da linha: desmarcar = descartar (riscada) /
    /// marcar = manter a vista como é.</summary>
    internal static void _LigarStatus(CheckBox cb, long id, System.Action<long, bool> aoMarcar)
    {
        if (cb == null) return;
        // Unchecked, or an indeterminate null, counts as discarded.
        cb.Click += (s, e) => { bool riscada = !(cb.IsChecked ?? false); aoMarcar?.Invoke(id, riscada); };
    }

    internal static Grid _MontarCabecalhoColunas(double largStatus, System.Windows.Media.Brush cor)
    {
        // The left margin of 16 + 4 and the right margin of 10 + 12 line the header up with the
        // row columns. The column widths must match _MontarLinha.
        var cab = new Grid { Margin = new Thickness(16 + 4, 0, 10 + 12, 6) };
        cab.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(largStatus) });
        cab.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cab.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LARG_TIPO) });
        cab.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LARG_ESCALA) });
        Action<string, int, HorizontalAlignment> mk = (txt, c, al) =>
        {
            var t = new TextBlock { Text = txt, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = cor, HorizontalAlignment = al };
            Grid.SetColumn(t, c); cab.Children.Add(t);
        };
        // When the status column width is zero, it gets no header text.
        if (largStatus > 0) mk("Status", 0, HorizontalAlignment.Center);
        mk("Nome da Vista", 1, HorizontalAlignment.Left);
        mk("Tipo", 2, HorizontalAlignment.Center);
        mk("Escala", 3, HorizontalAlignment.Right);
        return cab;
    }

    /// <summary><c>corrigindo</c> = chamada da correção: sem aviso, sem passar pela troca
    /// na vista-mãe e sem marcar a linha como editada; só devolve o erro.</summary>
    private string _TrocarEscalaDaVista(View v, int nova, bool corrigindo = false)
    {
        if (v == null || nova <= 0) return "escala inválida";
        long idV = -1;
        try { idV = ElementIdCompat.ValorId(v.Id); } catch { }
        bool eraAPrevia = false;
        try { eraAPrevia = idV > 0 && _vistaPreview != null && ElementIdCompat.ValorId(_vistaPreview.Id) == idV; } catch { }
        // A dependent is first handled through its parent, without being recreated. The core
        // recreation runs only if the user agrees to it. Calls made with corrigindo skip this step
        // and always go straight to the core.
        if (!corrigindo && _EhDependente(v))
        {
            string resLinha = _EscalaDaLinhaSemRecriar(v, nova, eraAPrevia, out bool recriar);
            if (!recriar) return resLinha;
        }

        ResultadoTrocaEscala r = TrocarEscalaNucleo(v, nova, _doc, _hierarquia, false);
        string erro = r.Erro;
        View criada = r.Criada;
        if (erro != null)
        {
            if (!corrigindo) DialogHelper.Aviso("RaltaTix", "Nao foi possivel mudar a escala para 1:" + nova + ".\n\n" + erro, true);
        }
        else if (criada != null && r.IdVelho > 0 && r.IdNovo > 0 && OnVistaRecriada != null)
        {
            try { OnVistaRecriada(new RecriacaoVista { IdVelho = r.IdVelho, IdNovo = r.IdNovo, IdMaeNova = r.IdMaeNova, Nome = r.Nome }); }
            catch (Exception exAviso) { DiagVistas.Erro("OnVistaRecriada", exAviso); }
        }

        // This flag suppresses the combo box events while the list is rebuilt. The finally block
        // clears it even if populating the list throws.
        _trocandoEscala = true;
        try
        {
            // descarta as vistas apagadas pela troca
            _vistasDisponiveis = _vistasDisponiveis.Where(x => { try { _ = x.Name; return true; } catch { return false; } }).ToList();
            if (criada != null) _vistasDisponiveis.Add(criada);
            else if (erro != null && r.IdVelho > 0 && !_vistasDisponiveis.Any(x => { try { return ElementIdCompat.ValorId(x.Id) == r.IdVelho; } catch { return false; } }))
            {
                View velha = null;
                try { velha = _doc.GetElement(ElementIdCompat.DeId(r.IdVelho)) as View; } catch { }
                if (velha != null) _vistasDisponiveis.Add(velha);
            }
            _PopularListaVistas();
        }
        finally { _trocandoEscala = false; }

        if (eraAPrevia)
        {
            try
            {
                View alvo = criada;
                bool previaMorta = true;
                // If validity cannot be read, the preview is treated as dead, and the view is
                // looked up again by its old id.
                try { previaMorta = _vistaPreview == null || !_vistaPreview.IsValidObject; } catch { }
                if (alvo == null && previaMorta)
                    try { alvo = _doc.GetElement(ElementIdCompat.DeId(idV)) as View; } catch { }
                if (alvo != null) _MostrarPreviewVista(alvo);
            }
            catch (Exception exPr) { DiagVistas.Erro("_TrocarEscalaDaVista.previa", exPr); }
        }
        // Correction runs return here, without marking the row as edited and without revalidating
        // the differences.
        if (corrigindo) return erro;
        // A recreated view has a new id, so the edit mark goes on IdNovo when there is one, and on
        // the original id otherwise.
        if (erro == null) _MarcarEditada(r.IdNovo > 0 ? r.IdNovo : idV, "escala");
        _RevalidarDivergencia();
        return erro;
    }

    /// <summary>Troca a escala de uma dependente pela vista-mãe, sem recriar a linha; quando o
    /// plano só resolve recriando, pergunta antes e devolve <c>recriar</c> = true.</summary>
    private string _EscalaDaLinhaSemRecriar(View v, int nova, bool eraAPrevia, out bool recriar)
    {
        recriar = false;
        long id = -1;
        try { id = ElementIdCompat.ValorId(v.Id); } catch { }
        string nomeAntigo = "";
        try { nomeAntigo = v.Name; } catch { }
        var div = new DivergenciaVista { Id = id, Vista = nomeAntigo, Item = "Escala", NaVista = "", NasPreferencias = "1:" + nova };
        // The plan is keyed by view id. If the id cannot be read, it stays at -1 and the lookup
        // below fails.
        PlanoCorrecaoEscala plano = _PlanejarCorrecaoEscala(new List<DivergenciaVista> { div }, false, "Revisar/escala (combo)");
        string erroT;
        if (!plano.PorVista.TryGetValue(id, out PlanoEscalaMaeCV p))
            erroT = "não consegui ler a vista-mãe desta sub-área";
        else if (p.Modo == ModoEscalaMaeCV.Recriar)
        {
            var esc = DialogHelper.Perguntar3("Trocar escala", CorrecaoEscalaCV.MensagemRecriar(1, plano.RecriarEmPrancha > 0),
                "Recriar", "Não recriar", null, true, false, System.Windows.Window.GetWindow(_lstVistas));
            DiagVistas.Log("Revisar/escala (combo): \"" + nomeAntigo + "\" -> 1:" + nova + " so recriando (" + p.Motivo + ") - escolha " + esc);
            // Returning null with recriar set tells the caller to run the full recreation.
            if (esc == DialogHelper.Escolha3.Sim) { recriar = true; return null; }
            _RedesenharListaEscala();
            return "cancelado: nada recriado";
        }
        else if (p.Modo == ModoEscalaMaeCV.Erro) erroT = p.Motivo; // enumeração/leitura falhou: fail-safe
        else
        {
            var avisos = new List<string>();
            erroT = _TrocarEscalaDaMae(p, avisos);
            foreach (string ax in avisos) DiagVistas.Log("  [escala combo] aviso: " + ax);
            if (erroT == null)
            {
                // A non-short-circuit OR makes sure the previews are invalidated even when
                // eraAPrevia is already true.
                bool mudouPasta = _InvalidarPreviasDaMesmaMae(v) | eraAPrevia;
                _RedesenharListaEscala();
                if (mudouPasta)
                    try { if (_vistaPreviewAtual != null && _vistaPreviewAtual.IsValidObject) _MostrarPreviewVista(_vistaPreviewAtual); }
                    catch (Exception exPr) { DiagVistas.Erro("_EscalaDaLinhaSemRecriar.previa", exPr); }
                _MarcarEditada(id, "escala"); // combo de seleção
                _RevalidarDivergencia();
                return null;
            }
        }
        DialogHelper.Aviso("RaltaTix", "Não foi possível mudar a escala para 1:" + nova + ".\n\n" + erroT, true);
        _RedesenharListaEscala();
        return erroT;
    }

    // redesenha a lista toda (marca _trocandoEscala p/ não recursar pelos eventos dos combos)
    void _RedesenharListaEscala()
    {
        // Populating the list raises combo selection events. The flag stops those events from
        // starting another scale change.
        _trocandoEscala = true;
        try { _PopularListaVistas(); }
        catch (Exception ex) { DiagVistas.Erro("_RedesenharListaEscala", ex); }
        finally { _trocandoEscala = false; }
    }

    /// <summary>Troca a escala de UMA vista - o núcleo único da página. Dependente: pega a
    /// vista-mãe da escala nova, apaga a dependente e a recria a partir dela com o mesmo nome,
    /// recorte, modelo e marcador. SEM UI e SEM epílogo de prévia, para poder rodar fora da
    /// thread da UI (D-075).</summary>
    internal static ResultadoTrocaEscala TrocarEscalaNucleo(View v, int nova, Document _doc,
        Dictionary<long, HierarquiaVista> _hierarquia, bool conferirEscala = false)
    {
        var res = new ResultadoTrocaEscala();
        if (v == null || nova <= 0) { res.Erro = "vista ou escala invalida"; return res; }

        // dependente = tem vista primária
        bool dep = false; ElementId depMaeApz = ElementId.InvalidElementId;
        try { depMaeApz = v.GetPrimaryViewId(); dep = depMaeApz != ElementId.InvalidElementId; } catch { }
        res.EraDependente = dep;

        string erro = null;
        long idVelho = -1;
        try { idVelho = ElementIdCompat.ValorId(v.Id); } catch { }

        if (dep)
        {
            long idAtiva = -1;
            try { idAtiva = ElementIdCompat.ValorId(_doc.ActiveView.Id); } catch { }
            // An open dependent cannot be deleted and recreated. The method refuses only when the
            // ids are valid and equal; if either id could not be read, it carries on.
            if (idAtiva > 0 && idAtiva == idVelho)
            { res.IdVelho = idVelho; res.Erro = "está aberta no Revit - abra outra vista e troque a escala de novo."; return res; }
        }

        // The old parent's hierarchy entry is read before the transaction. After a commit it goes
        // to the new parent; after a rollback it is restored.
        HierarquiaVista h0 = null; // D-048: casas da mãe velha carregam pra mãe nova
        if (dep && _hierarquia != null)
            try { if (depMaeApz != ElementId.InvalidElementId) _hierarquia.TryGetValue(ElementIdCompat.ValorId(depMaeApz), out h0); } catch { }

        ViewPlan maeAntiga = null; View novaCriada = null; long idMaeNova = -1;
        using (Transaction tr = new Transaction(_doc, "RaltaTix — Escala da vista"))
        {
            tr.Start();
            try
            {
                if (!dep)
                {
                    v.Scale = nova;
                    if (conferirEscala && v.Scale != nova)
                        erro = "continua em 1:" + v.Scale + " - o modelo de vista controla a escala.";
                }
                else
                {
                    var maeVelha = _doc.GetElement(depMaeApz) as ViewPlan;
                    if (maeVelha == null) erro = "A vista-mae desta dependente nao foi encontrada.";
                    else
                    {
                        bool jaExistia;
                        var maeNova = _MaeDaEscala(maeVelha, nova, out jaExistia, _doc);
                        if (jaExistia && maeNova != null) { try { idMaeNova = ElementIdCompat.ValorId(maeNova.Id); } catch { } }
                        // The new parent is only recorded in the hierarchy after a successful
                        // commit. Recording it here would leave an entry behind if the transaction
                        // rolls back.
                        maeAntiga = maeNova; // catalogada depois do commit (_RegistrarMae)
                        if (maeNova == null)
                            erro = "Nao consegui preparar a vista-mae de 1:" + nova + ".";
                        else if (conferirEscala && maeNova.Scale != nova)
                            erro = "a vista-mae ficou em 1:" + maeNova.Scale + " - o modelo de vista controla a escala.";
                        else
                        {
                            string nomeDep = v.Name;
                            // A recriação é uma transferência física de identidade:
                            // 1. guarda a geometria e os overrides da dependente antiga;
                            // 2. apaga a antiga, que libera o nome para reutilizar no mesmo commit;
                            // 3. duplica a mãe nova e reaplica lá dentro; 4. copia o marcador
                            // (id/kind/slot/extra). O Revit não permite duas vistas com o mesmo
                            // nome nem manter duas com o mesmo tipo e slot.
                            BoundingBoxXYZ cbVelho = null;
                            try { cbVelho = v.CropBox; } catch { }
                            MarcaVistaRaltaTix marcaVelha = MarcadorVistaRaltaTix.Ler(v);
                            double rotVelha = 0; bool rotOk = false;
                            try { rotVelha = RotacaoVista.Angulo(v); rotOk = true; } catch { }
                            ElementId tplVelho = ElementId.InvalidElementId, tplMae = ElementId.InvalidElementId;
                            try { tplVelho = v.ViewTemplateId; } catch { }
                            try { tplMae = maeVelha.ViewTemplateId; } catch { }
                            // Títulos da disciplina - o Duplicate carrega os params da mãe e
                            // atropela o valor por-vista; os textos são copiados à mão.
                            string discVelha = marcaVelha?.Disciplina;
                            HierarquiaVista hv;
                            // The discipline comes from the marker first and from the hierarchy
                            // second. If neither gives one, the titles of every discipline code
                            // are copied.
                            if (string.IsNullOrEmpty(discVelha) && _hierarquia != null && _hierarquia.TryGetValue(idVelho, out hv) && hv != null) discVelha = hv.Disciplina;
                            var params2 = new Dictionary<string, string>();
                            try
                            {
                                foreach (string s in string.IsNullOrEmpty(discVelha) ? Artemis.FrontEnd.Shared.DisciplinasVista.Siglas() : new[] { discVelha })
                                {
                                    string n = null; try { n = Artemis.FrontEnd.Shared.DisciplinasVista.TituloDe(s, "titulo"); } catch { }
                                    // A title name already collected is skipped, so each parameter
                                    // is read only once.
                                    if (string.IsNullOrEmpty(n) || params2.ContainsKey(n)) continue;
                                    Parameter pv = v.LookupParameter(n);
                                    if (pv != null && pv.StorageType == StorageType.String) params2[n] = pv.AsString();
                                }
                            }
                            catch { }
                            // Deleting the old dependent before duplicating frees its name, so the
                            // new one can take the same name in the same transaction. Its crop
                            // box, rotation, template, marker and title texts must all be read
                            // above this line, because the old element is gone after it.
                            _doc.Delete(v.Id);
                            // AsDependent duplicates the new-scale parent as a dependent, so the
                            // result takes the parent's scale. The parent's per-view parameters
                            // come with it and overwrite the old values, which is why params2 is
                            // reapplied below.
                            ElementId novaId = maeNova.Duplicate(ViewDuplicateOption.AsDependent);
                            var novaDep = _doc.GetElement(novaId) as View;
                            if (novaDep == null) erro = "O Revit nao criou a dependente nova.";
                            else
                            {
                                // Setting the name works only because the old view was deleted
                                // above. If this line came first, the name would still be taken.
                                novaDep.Name = nomeDep;
                                // The rotation is applied before the crop box. The stored crop is
                                // then converted into the rotated view's own frame by ParaVista.
                                if (rotOk && cbVelho != null)
                                    try
                                    {
                                        // Preserva o ângulo da dependente antiga: gira o recorte novo
                                        // em torno do centro do recorte antigo.
                                        double delta = RotacaoVista.NormalizarAngulo(rotVelha - RotacaoVista.Angulo(novaDep));
                                        // An angle difference below 1e-6 radians is treated as no
                                        // rotation, which avoids rotating the crop for
                                        // floating-point noise.
                                        if (Math.Abs(delta) > 1e-6)
                                            ViewCreator.GirarRecorte(_doc, novaDep, delta, RotacaoVista.CentroMundo(cbVelho), maeNova);
                                    }
                                    catch (Exception exRot) { DiagVistas.Erro("Troca de escala: giro local", exRot); }
                                if (cbVelho != null)
                                {
                                    BoundingBoxXYZ cbLocal = null;
                                    try { cbLocal = RotacaoVista.ParaVista(novaDep, cbVelho); } catch { }
                                    // If the conversion to view coordinates fails, the old box is
                                    // used as it was, in the old view's coordinates.
                                    novaDep.CropBox = cbLocal ?? cbVelho;
                                    novaDep.CropBoxActive = true;
                                    novaDep.CropBoxVisible = false;
                                }
                                // The old template is reapplied only when it differs from the old
                                // parent's. A template that was just inherited from the parent is
                                // left to come from the duplicate.
                                if (tplVelho != ElementId.InvalidElementId && tplVelho != tplMae)
                                    try { novaDep.ViewTemplateId = tplVelho; }
                                    catch (Exception exTpl) { DiagVistas.Erro("Troca de escala: modelo da dependente", exTpl); }
                                if (conferirEscala && maeNova.Scale != nova)
                                    erro = "o modelo de vista da dependente controla a escala (ficou 1:" + maeNova.Scale + ").";
                                foreach (var kv in params2)
                                    if (kv.Value != null)
                                        try { Parameter pn = novaDep.LookupParameter(kv.Key); if (pn != null && !pn.IsReadOnly && pn.StorageType == StorageType.String) pn.Set(kv.Value); }
                                        catch { }
                                novaCriada = novaDep;
                                _HerdarMarcador(novaDep, marcaVelha, null);
                                // This runs inside the same transaction, after the new dependent
                                // exists. A rollback therefore also brings back the old parent.
                                _ApagarMaeSeVazia(maeVelha, _doc, _hierarquia);
                            }
                        }
                    }
                }
                // Any error rolls the whole transaction back, including the delete of the old
                // dependent. A half-done swap is never committed.
                if (erro == null)
                {
                    if (tr.Commit() != TransactionStatus.Committed) erro = "o Revit desfez a troca de escala.";
                }
                else tr.RollBack();
            }
            catch (Exception exEsc)
            {
                erro = exEsc.Message;
                // Rollback is attempted only while the transaction is still Started. An exception
                // thrown after Commit must not trigger a second rollback.
                try { if (tr.GetStatus() == TransactionStatus.Started) tr.RollBack(); } catch { }
            }
        }

        // só cataloga a mãe nova se o commit valeu
        if (erro == null) _RegistrarMae(maeAntiga, h0, _hierarquia);
        else if (h0 != null && _hierarquia != null && depMaeApz != ElementId.InvalidElementId)
        { // o rollback devolveu a mãe velha: recadastra as casas dela (mesma chave)
            bool maeViva; try { maeViva = _doc.GetElement(depMaeApz) != null; } catch { maeViva = false; }
            try { if (maeViva && !_hierarquia.ContainsKey(ElementIdCompat.ValorId(depMaeApz))) _hierarquia[ElementIdCompat.ValorId(depMaeApz)] = h0; } catch { }
        }

        res.Erro = erro; res.IdVelho = idVelho; res.IdMaeNova = idMaeNova;
        // Fields of the result that describe the new view are filled only on success. A
        // non-dependent view changed in place leaves IdNovo unset.
        if (erro == null && novaCriada != null && idVelho > 0)
        {
            long idNovo = -1; try { idNovo = ElementIdCompat.ValorId(novaCriada.Id); } catch { }
            // The new dependent takes over the old id's hierarchy entry. The old key is kept.
            if (idNovo > 0 && _hierarquia != null && _hierarquia.ContainsKey(idVelho)) _hierarquia[idNovo] = _hierarquia[idVelho]; // D-048
            res.IdNovo = idNovo;
            try { res.Nome = novaCriada.Name; } catch { }
            res.Criada = novaCriada;
        }
        return res;
    }

    /// <summary>Troca a escala da vista-mãe numa só transação, renomeia-a para <c>novoNome</c>
    /// e atualiza o marcador; qualquer falha desfaz tudo.</summary>
    internal static string TrocarEscalaDaMaeNucleo(ViewPlan mae, int nova, string novoNome,
        Document _doc, List<string> avisos)
    {
        if (mae == null || nova <= 0 || _doc == null) return "vista-mãe ou escala inválida";
        string erro = null;
        using (Transaction tr = new Transaction(_doc, "RaltaTix — Escala da vista"))
        {
            tr.Start();
            try
            {
                mae.Scale = nova;
                // A view template can lock the scale. If the set value does not stick, the change
                // is rolled back.
                if (mae.Scale != nova)
                    erro = "continua em 1:" + mae.Scale + " - o modelo de vista controla a escala.";
                else
                {
                    // The name is compared ordinally, so a new name that differs only in letter
                    // case still causes a rename.
                    if (!string.IsNullOrEmpty(novoNome) &&
                        !string.Equals(mae.Name, novoNome, StringComparison.Ordinal))
                    {
                        try { mae.Name = novoNome; }
                        catch (Exception exNome) { erro = "a vista-mãe não pôde se chamar “" + novoNome + "” (" + exNome.Message + ") - nada mudou"; }
                    }
                    if (erro == null)
                    {
                        MarcaVistaRaltaTix m = MarcadorVistaRaltaTix.Ler(mae);
                        if (m != null)
                        {
                            // The marker is changed on a copy and then written back. The scale is
                            // recorded in Extra by both helpers, in this order.
                            var c = m.Copia();
                            c.Extra = IdentidadeVistaCV.ExtraComEscala(c.Extra, nova);
                            c.Extra = PadraoNomeVistaCV.ExtraNaEscala(c.Extra, nova);
                            MarcadorVistaRaltaTix.Marcar(mae, c);
                        }
                    }
                }
                if (erro == null)
                {
                    if (tr.Commit() != TransactionStatus.Committed) erro = "o Revit desfez a troca de escala.";
                }
                else tr.RollBack();
            }
            catch (Exception exEscMae)
            {
                erro = exEscMae.Message;
                try { if (tr.GetStatus() == TransactionStatus.Started) tr.RollBack(); } catch { }
            }
        }
        return erro;
    }

    // PL-008: a vista-mãe antiga sai de cena — só se não for mais a primária de ninguém (ADR-001).
    internal static void _ApagarMaeSeVazia(ViewPlan mae, Document _doc, Dictionary<long, HierarquiaVista> _hierarquia)
    {
        if (mae == null) return;
        try
        {
            // Regenerating first makes the just-created duplicates count as dependents. Without
            // it, the parent could look empty and be deleted.
            _doc.Regenerate(); // os Duplicates recém-criados precisam contar como dependentes
            long idMae = ElementIdCompat.ValorId(mae.Id);
            string nomeMae = mae.Name;
            if (!_MaeVaziaDescartavel(mae, out string motivo, out VereditoMaeVazia vereditoVazio, _doc, _hierarquia))
            {
                if (MaesVaziasCV.PoupadaPeloMarcador(vereditoVazio)) DiagVistas.Log("Escala: mae vazia mantida (D-048) - " + motivo + " - " + idMae + " \"" + nomeMae + "\"");
                return;
            }
            _doc.Delete(mae.Id);
            // The hierarchy entry is removed only after the delete succeeds.
            if (_hierarquia != null) _hierarquia.Remove(idMae);
            DiagVistas.Log("Escala: mae vazia removida — " + nomeMae);
        }
        catch (Exception ex) { DiagVistas.Erro("_ApagarMaeSeVazia", ex); }
    }
    #endregion
}
}
