/*
 * Creates Revit views in a batch while keeping view names unique and matched to views that already
 * exist. CriarComNome cleans a requested name and matches the target against the view index
 * (_indiceVistas). It skips targets that already have a view, enforces the creation quota, picks a
 * free name and then runs a caller-supplied action that does the actual creation. That action is
 * expected to pass each new view to RegistrarCriada, which records it in the session, writes the
 * sub-discipline and marker, and re-indexes it. Views found by marker go instead through
 * AplicarPadraoNome, which plans and applies name, title and Extra changes and records undo data.
 * EstadoArea and Estado3D drive creation of parent plans and 3D views through this path, sharing
 * nomesExistentes, _nomesDoLote, erros and the counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;
using View = Autodesk.Revit.DB.View;

namespace CriarVistas_FrontEnd
{
    public partial class CriarVistas_FrontEnd : IExternalCommand
    {
        private sealed partial class Criacao
        {
            // Padrao de nome (D-234) aplicado a uma vista ja existente, achada pelo marcador.
            internal CriarVistas.PlanoPadraoNomeCV AplicarPadraoNome(CriarVistas.CasamentoVistaCV cas, CriarVistas.AlvoVistaCV alvo)
            {
                // A null return means no plan was applied. A presumed-scale match, a missing view
                // or a missing marker all end here or just below, and CriarComNome then describes
                // the match with a null plan.
                if (cas == null || alvo == null || cas.EscalaPresumida) return null;
                try
                {
                    View vista = doc.GetElement(ElementIdCompat.DeId(cas.Id)) as View;
                    if (vista == null) return null;
                    // Without a marker there is no stored Extra to compare or update, so nothing
                    // is planned.
                    MarcaVistaRaltaTix marca = MarcadorVistaRaltaTix.Ler(vista);
                    if (marca == null) return null;
                    string qualTitulo = CriarVistas.PadraoNomeVistaCV.QualTitulo(alvo.Papel);
                    // The title parameter is looked up only when the role has a title pattern.
                    // Otherwise TituloEditavel is false and both title predictions stay null.
                    Parameter pTitulo = qualTitulo != null ? ParametroTitulo(vista, alvo.Disciplina) : null;
                    string nomeAtual = vista.Name ?? "";
                    // Two title candidates are prepared: the title as it would be if the current
                    // name is kept, and as it would be after the rename. Planejar can then pick
                    // one consistent with its naming decision.
                    CriarVistas.EntradaPadraoNomeCV entrada = new CriarVistas.EntradaPadraoNomeCV
                    {
                        NomeAtual = nomeAtual,
                        NomeGerado = alvo.Nome ?? "",
                        Extra = marca.Extra ?? "",
                        NomeNovoOcupado = _indiceVistas.NomeEmUsoPorOutra(alvo.Nome, cas.Id),
                        TituloEditavel = pTitulo != null,
                        TituloAtual = pTitulo == null ? "" : (pTitulo.AsString() ?? ""),
                        TituloSeMantem = pTitulo != null ? TituloDaVista(qualTitulo, alvo.Disciplina, nomeAtual, alvo.Area, alvo.Sub, alvo.Detalhe) : null,
                        TituloSeRenomeia = pTitulo != null ? TituloDaVista(qualTitulo, alvo.Disciplina, alvo.Nome, alvo.Area, alvo.Sub, alvo.Detalhe) : null
                    };
                    // In the returned plan, a null NomeNovo, TituloNovo or ExtraNovo means that
                    // item is left unchanged.
                    CriarVistas.PlanoPadraoNomeCV plano = CriarVistas.PadraoNomeVistaCV.Planejar(entrada);
                    bool renomeou = false;
                    bool tituloGravado = false;
                    bool extraGravado = false;
                    if (plano.NomeNovo != null)
                    {
                        try
                        {
                            vista.Name = plano.NomeNovo;
                            renomeou = true;
                        }
                        catch (Exception ex)
                        {
                            Diag("PADRAO DE NOME (D-234): o Revit recusou renomear \"" + nomeAtual + "\" para \"" + plano.NomeNovo + "\": " + ex.GetType().Name + ": " + ex.Message);
                            // If Revit refuses the rename, the input is marked as name-occupied
                            // and replanned. The title and Extra steps below then follow a plan in
                            // which the name stays as it was.
                            entrada.NomeNovoOcupado = true;
                            plano = CriarVistas.PadraoNomeVistaCV.Planejar(entrada);
                        }
                    }
                    if (plano.TituloNovo != null)
                    {
                        bool ok;
                        // Set returning false and Set throwing are both treated as a refusal. The
                        // plan is then rebuilt with the title marked not editable.
                        try { ok = pTitulo.Set(plano.TituloNovo); }
                        catch { ok = false; }
                        if (!ok)
                        {
                            Diag("PADRAO DE NOME (D-234): o Revit recusou o titulo \"" + plano.TituloNovo + "\" em \"" + vista.Name + "\"");
                            entrada.TituloEditavel = false;
                            plano = CriarVistas.PadraoNomeVistaCV.Planejar(entrada);
                        }
                        else
                        {
                            tituloGravado = true;
                        }
                    }
                    if (plano.ExtraNovo != null)
                    {
                        try
                        {
                            // The marker is copied before Extra is changed, so marca keeps the old
                            // Extra that the undo record below stores as ExtraAntes.
                            MarcaVistaRaltaTix nova = marca.Copia();
                            nova.Extra = plano.ExtraNovo;
                            MarcadorVistaRaltaTix.Marcar(vista, nova);
                            extraGravado = true;
                        }
                        catch (Exception ex)
                        {
                            // A marker write failure is counted and logged but does not trigger a
                            // replan.
                            _contaPadrao.FalhasMarcador++;
                            Diag("PADRAO DE NOME (D-234): registro (cv_gen/cv_tgen) NAO gravado em \"" + vista.Name + "\": " + ex.GetType().Name + ": " + ex.Message);
                        }
                    }
                    // Adding the new name keeps later NomeEmUso checks in this batch aware of it.
                    // After a refused rename, this reads the replanned plan, not the first one.
                    if (plano.NomeNovo != null) nomesExistentes.Add(plano.NomeNovo);
                    if (plano.NomeNovo != null || plano.ExtraNovo != null)
                    {
                        // The marker is read again so the index reflects the view's current name
                        // and Extra. Indexing failures are ignored.
                        try { _indiceVistas.Registrar(CriarVistas.IdentidadeVistaRevitCV.DaVista(vista, MarcadorVistaRaltaTix.Ler(vista))); }
                        catch { }
                    }
                    if (renomeou || tituloGravado || extraGravado)
                    {
                        // Only the items actually written get before and after values; the rest
                        // stay null. NomeDepois and TituloDepois are read back from Revit rather
                        // than taken from the plan.
                        _desfazerLote.Registrar(new CriarVistas.AntesPadraoNomeCV
                        {
                            Id = cas.Id,
                            NomeAntes = renomeou ? nomeAtual : null,
                            NomeDepois = renomeou ? (vista.Name ?? "") : null,
                            ParamTitulo = tituloGravado ? pTitulo.Definition.Name : null,
                            TituloAntes = tituloGravado ? (entrada.TituloAtual ?? "") : null,
                            TituloDepois = tituloGravado ? (pTitulo.AsString() ?? "") : null,
                            ExtraAntes = extraGravado ? (marca.Extra ?? "") : null,
                            ExtraDepois = extraGravado ? plano.ExtraNovo : null
                        });
                    }
                    // Counters, the log line and the warning all come from the final plan, which
                    // may be the replanned one.
                    _contaPadrao.Somar(plano);
                    string descricao = CriarVistas.PadraoNomeVistaCV.Descrever(plano, nomeAtual, alvo.Nome);
                    if (descricao.Length > 0) Diag("PADRAO DE NOME (D-234): id " + cas.Id.ToString() + " " + descricao);
                    string aviso = CriarVistas.PadraoNomeVistaCV.Aviso(plano, nomeAtual, alvo.Nome);
                    if (aviso.Length > 0) _avisosPadrao.Add(aviso);
                    return plano;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and treated like no plan. cas is known to be
                    // non-null here because of the first check.
                    Diag("PADRAO DE NOME (D-234): id " + cas.Id.ToString() + " nao avaliado: " + ex.GetType().Name + ": " + ex.Message);
                    return null;
                }
            }

            // Nome ja usado no lote ou por qualquer vista do modelo.
            internal bool NomeEmUso(string n)
            {
                // Names from this batch are checked first. Model view names are loaded once, on
                // the first call, into a case-insensitive set. That set is not refreshed later, so
                // views created afterwards are caught only through nomesExistentes.
                if (nomesExistentes.Contains(n)) return true;
                if (_nomesModelos == null)
                {
                    // A view whose name cannot be read is skipped. If the collector itself fails,
                    // the set stays empty but non-null, so it is never reloaded.
                    _nomesModelos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
                        {
                            try { _nomesModelos.Add(v.Name); }
                            catch { }
                        }
                    }
                    catch { }
                }
                return _nomesModelos.Contains(n);
            }

            internal void CriarComNome(string nome, CriarVistas.AlvoVistaCV alvo, Action<string> acao)
            {
                // pedido keeps the raw requested name so the adjustment log can show what was
                // asked for.
                string pedido = nome ?? "";
                CriarVistas.MotivoNomeCV? motivo = null;
                if (!string.IsNullOrWhiteSpace(nome))
                {
                    StringBuilder limpo = new StringBuilder();
                    foreach (char ch in nome)
                    {
                        // Each listed character is dropped, so "Corte A:B" becomes "Corte AB".
                        if ("{}[]|;<>?`~:\\".IndexOf(ch) < 0) limpo.Append(ch);
                    }
                    // Runs of whitespace left after removal collapse to one space, so "Planta  [X]
                    // Nivel" becomes "Planta X Nivel". Comparing against the trimmed original
                    // means a name that only needed trimming is not reported as changed.
                    string semProibidos = Regex.Replace(limpo.ToString(), @"\s{2,}", " ").Trim();
                    if (semProibidos != nome.Trim())
                    {
                        Diag("NOME COM CARACTERE PROIBIDO: \"" + nome + "\" -> \"" + semProibidos + "\"");
                        motivo = CriarVistas.MotivoNomeCV.Caractere;
                        nome = semProibidos;
                        // alvo.Nome is updated too, so matching below uses the cleaned name.
                        alvo.Nome = semProibidos;
                    }
                }
                // This also catches a name that is empty after cleaning, so every view gets a
                // fallback name from NomeSugerido.
                if (string.IsNullOrWhiteSpace(nome))
                {
                    string reserva = NomeSugerido(alvo);
                    Diag("NOME VAZIO: o padrao de nome das Preferencias deu \"\" (papel " + alvo.Papel + ", " + alvo.Disciplina + ") - usando \"" + reserva + "\"");
                    motivo = CriarVistas.MotivoNomeCV.SemNome;
                    nome = reserva;
                    alvo.Nome = reserva;
                }
                // NomeOcupado means no view exists for this target, but its name belongs to
                // another view. Creation still goes ahead, under an adjusted name.
                CriarVistas.CasamentoVistaCV cas = _indiceVistas.Casar(alvo);
                bool nomeOcupado = cas.Como == CriarVistas.ComoCasouCV.NomeOcupado;
                if (nomeOcupado)
                    Diag("IDENTIDADE: \"" + nome + "\" nao existe, mas o nome e de outra vista do RaltaTix (id " + cas.Id.ToString() + ") - criada com o nome ajustado");
                // Any other match means the view already exists, so nothing is created and acao is
                // never run. Only marker matches get the name pattern applied.
                if (cas.Como != CriarVistas.ComoCasouCV.Nenhum && !nomeOcupado)
                {
                    _puladas++;
                    CriarVistas.PlanoPadraoNomeCV plano = null;
                    if (cas.Como == CriarVistas.ComoCasouCV.PeloMarcador) plano = AplicarPadraoNome(cas, alvo);
                    erros.Add(CriarVistas.IdentidadeVistaCV.Descrever(cas, nome, plano));
                    if (cas.Como == CriarVistas.ComoCasouCV.PeloMarcador)
                    {
                        _achadasPeloMarcador++;
                        if (cas.NomeDifere)
                        {
                            _nomeDifereAchadas++;
                            Diag("IDENTIDADE: \"" + nome + "\" ja existe como \"" + cas.NomeAtual + "\" (id " + cas.Id.ToString() + ", nome diferente do gerado: " + (plano == null ? "sem plano do padrao de nome" : plano.Nome.ToString()) + ") - achada pelo marcador, nada criado");
                        }
                        if (cas.EscalaPresumida)
                        {
                            _escalaPresumida++;
                            Diag("IDENTIDADE: mae \"" + nome + "\" = \"" + cas.NomeAtual + "\" (id " + cas.Id.ToString() + "): sem escala gravada e com a escala imposta pelo modelo de vista - a unica mae desta area/disciplina, presumida a da escala pedida");
                        }
                    }
                    return;
                }
                // Cota (minutagem): pedidas fora do teto sao contadas e nao criadas.
                if (cota != null && cota.Restante.HasValue && cota.Criadas >= cota.Restante.Value)
                {
                    cota.DeFora++;
                    Diag("COTA (minutagem): \"" + nome + "\" nao criada - teto de " + cota.Restante.Value.ToString() + " vista(s) do tempo zerado atingido");
                    return;
                }
                if (nomeOcupado || NomeEmUso(nome))
                {
                    // An earlier reason, Caractere or SemNome, is kept. Otherwise the reason is
                    // MesmoNome if this batch already produced the name, or NomeJaUsado if not.
                    if (!motivo.HasValue)
                        motivo = _nomesDoLote.Contains(nome) ? CriarVistas.MotivoNomeCV.MesmoNome : CriarVistas.MotivoNomeCV.NomeJaUsado;
                    string original = nome;
                    int sufixo = 2;
                    string papel = (alvo.Papel ?? "").ToLowerInvariant();
                    // For section, elevation and 3D roles, the regex finds the last run of digits
                    // in the name. Other roles, or names without digits, get a suffix in
                    // parentheses instead.
                    Match numero = papel.Contains("corte") || papel.Contains("elev") || papel.Contains("3d")
                        ? Regex.Match(original, @"(\d+)(?!.*\d)") : null;
                    if (numero != null && numero.Success)
                    {
                        // Cortes, elevacoes e 3D: avanca o ultimo numero do nome.
                        int valor = int.Parse(numero.Groups[1].Value);
                        int largura = numero.Groups[1].Value.Length;
                        do
                        {
                            valor++;
                            // Leading zeros are kept by padding to the original width. "Corte 09"
                            // becomes "Corte 10" and "Corte 009" becomes "Corte 010". The loop
                            // stops at the first free name, or once valor reaches 9999.
                            nome = original.Substring(0, numero.Index) + valor.ToString().PadLeft(largura, '0') + original.Substring(numero.Index + numero.Length);
                            if (!NomeEmUso(nome) && !_nomesDoLote.Contains(nome)) break;
                        } while (valor < 9999);
                    }
                    else
                    {
                        // The nome == original test forces at least one suffix. This matters when
                        // the index reported the name as occupied but NomeEmUso does not know it.
                        // "Planta" becomes "Planta (2)", then "Planta (3)" if that is taken.
                        while (NomeEmUso(nome) || nome == original)
                        {
                            nome = original + " (" + sufixo.ToString() + ")";
                            sufixo++;
                        }
                    }
                    Diag("NOME OCUPADO: \"" + original + "\" ja e de outra vista - criada como \"" + nome + "\"");
                    erros.Add("Vista \"" + original + "\": o nome ja era de outra vista do projeto; criada como \"" + nome + "\".");
                }
                try
                {
                    long inicio = _cronoCriar.ElapsedMilliseconds;
                    // acao does the real creation. If it throws, the name is not recorded and the
                    // counters and quota stay unchanged. If it returns without creating a view,
                    // the name is still recorded below.
                    acao(nome);
                    nomesExistentes.Add(nome);
                    _nomesDoLote.Add(nome);
                    _novas++;
                    if (cota != null) cota.Criadas++;
                    if (motivo.HasValue)
                    {
                        long vistaId = -1L;
                        try
                        {
                            // Only adjusted names are logged. The new view is looked up by its
                            // final name to store its id, and vistaId stays -1 if the lookup
                            // fails.
                            View criada = CriarVistas.ViewCreator.VistaComNome(doc, nome);
                            if (criada != null) vistaId = ElementIdCompat.ValorId(criada.Id);
                        }
                        catch { }
                        CriarVistas.NomeAjustadoCV.Registrar(new CriarVistas.AjusteNomeCV
                        {
                            Motivo = motivo.Value,
                            Pedido = pedido,
                            Final = nome,
                            VistaId = vistaId,
                            ChaveDet = string.IsNullOrEmpty(alvo.Detalhe) ? "" : CriarVistas.NomeAjustadoCV.ChaveDetalhe(alvo.Area, alvo.Sub, alvo.Detalhe)
                        });
                    }
                    long duracao = _cronoCriar.ElapsedMilliseconds - inicio;
                    // Creations taking 400 ms or more by _cronoCriar are written to the batch log
                    // as slow.
                    if (duracao >= 400L)
                    {
                        try { BatchLog.Log("  [criar-vistas] LENTA " + duracao.ToString() + " ms: " + nome); }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    string erro = (ex.Message ?? "").Trim();
                    // An exception with an empty message is reported by its type name, for example
                    // "InvalidOperationException (sem mensagem)".
                    if (erro.Length == 0) erro = ex.GetType().Name + " (sem mensagem)";
                    erros.Add(nome + ": " + erro);
                    // A failed creation is logged as NaoCriada when the name had been adjusted or
                    // when the error text starts with ARTX_NOME. The raw request is used when
                    // there was one.
                    if (motivo.HasValue || erro.StartsWith("ARTX_NOME", StringComparison.Ordinal))
                    {
                        CriarVistas.NomeAjustadoCV.Registrar(new CriarVistas.AjusteNomeCV
                        {
                            Motivo = CriarVistas.MotivoNomeCV.NaoCriada,
                            Pedido = pedido.Length > 0 ? pedido : nome,
                            ChaveDet = string.IsNullOrEmpty(alvo.Detalhe) ? "" : CriarVistas.NomeAjustadoCV.ChaveDetalhe(alvo.Area, alvo.Sub, alvo.Detalhe)
                        });
                    }
                }
            }

            // Registra a vista recem-criada na sessao, grava sub-disciplina e marcador.
            internal bool RegistrarCriada(View v, string papel, string ar, string sb, string dt, string disc, int escalaMae = 0)
            {
                // Returns true only when the view is new to this session. A view whose id was in
                // idsAntes already existed before the run, so it gets no session entry,
                // sub-discipline or marker.
                if (v == null) return false;
                long id = ElementIdCompat.ValorId(v.Id);
                if (idsAntes.Contains(id))
                {
                    _preExistentes++;
                    Diag("vista PRE-EXISTENTE devolvida pelo criador: \"" + v.Name + "\" (id " + id.ToString() + ") - fica fora da sessao e do marcador");
                    return false;
                }
                criadasIds.Add(v.Id);
                // The last argument flags parent plans, meaning role "mae".
                Reg(v.Id, ar, sb, dt, disc, papel == "mae");
                try
                {
                    // The sub-discipline parameter is ensured only once per Criacao, on the first
                    // registered view. A returned text starting with "erro:" is logged as given.
                    if (!_subDiscGarantida)
                    {
                        _subDiscGarantida = true;
                        string criado = CriarVistas.ViewCreator.GarantirSubDisciplina(doc, erros);
                        if (!string.IsNullOrEmpty(criado))
                            Diag("sub-disciplina: " + (criado.StartsWith("erro:") ? criado : "o projeto nao tinha o parametro; criado \"" + criado + "\" nas Vistas"));
                    }
                    // A non-empty result counts the view as having its sub-discipline written. An
                    // empty one counts it as lacking the parameter.
                    if (!string.IsNullOrEmpty(CriarVistas.ViewCreator.AplicarSubDisciplina(v, _grupoNavegador, erros)))
                        _subDiscGravadas++;
                    else
                        _subDiscSemParametro++;
                }
                catch { }
                try
                {
                    string tituloGerado;
                    // If no generated title was stored for this id, tituloGerado stays null.
                    _titGerado.TryGetValue(id, out tituloGerado);
                    string extra = CriarVistas.PadraoNomeVistaCV.ExtraNaCriacao(
                        escalaMae > 0 ? CriarVistas.IdentidadeVistaCV.ExtraComEscala("", escalaMae) : "", v.Name ?? "", tituloGerado);
                    MarcadorVistaRaltaTix.Marcar(v, new MarcaVistaRaltaTix
                    {
                        Origem = "CriarVistas",
                        Papel = papel,
                        Pavimento = nivel != null ? nivel.Name : null,
                        NivelUniqueId = nivel != null ? nivel.UniqueId : null,
                        Area = ar,
                        Sub = sb,
                        Detalhe = dt,
                        Disciplina = disc,
                        Extra = extra
                    });
                    _marcadas++;
                    _marcadasNoLote.Add(id);
                }
                catch (Exception ex)
                {
                    _falhasMarca++;
                    Diag("marcador RaltaTix NAO gravado em \"" + v.Name + "\": " + ex.GetType().Name + ": " + ex.Message);
                }
                // The view is indexed with its fresh marker so later Casar calls in the batch can
                // match it.
                try { _indiceVistas.Registrar(CriarVistas.IdentidadeVistaRevitCV.DaVista(v, MarcadorVistaRaltaTix.Ler(v))); }
                catch { }
                return true;
            }

            // Preenche o parametro de titulo da disciplina na vista.
            internal void AplicarTitulo(View v, string qual, string siglaDisc, string a = null, string sb = null, string dt = null)
            {
                if (v == null) return;
                // The parameter name comes from the discipline's "titulo" entry, and the pattern
                // from the entry for the given role. Without a parameter name, nothing is done at
                // all.
                string nomeParametro = DisciplinasVista.TituloDe(siglaDisc, "titulo");
                if (string.IsNullOrEmpty(nomeParametro)) return;
                // If the role has no title pattern, no title is written, but GravarTituloGerado still runs.
                if ((DisciplinasVista.TituloDe(siglaDisc, qual) ?? "").Trim().Length == 0)
                {
                    GravarTituloGerado(v, siglaDisc);
                    return;
                }
                Parameter p = v.LookupParameter(nomeParametro);
                // A missing, read-only or non-string parameter also ends the method without
                // GravarTituloGerado. Every other path below calls it.
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) return;
                string titulo = TituloDaVista(qual, siglaDisc, v.Name, a, sb, dt);
                if (titulo == null)
                {
                    GravarTituloGerado(v, siglaDisc);
                    return;
                }
                // A failed Set is ignored, and GravarTituloGerado still runs.
                try { p.Set(titulo); }
                catch { }
                GravarTituloGerado(v, siglaDisc);
            }

            internal bool TemCortesParaOcultar(DisciplinaVistaDef d)
            {
                // True when this discipline has sections or elevation markers and at least one
                // other discipline has views to hide them in. Every sigla involved must be a key
                // in all three dictionaries, or the lookup throws.
                return (cortesPorDisc[d.Sigla].Any() || marcElevPorDisc[d.Sigla].Any())
                    && discs.Any(outra => outra.Sigla != d.Sigla && vistasPorDisc[outra.Sigla].Any());
            }

            internal void OcultarCortes(List<View> vistas, List<ElementId> ids, string rotulo)
            {
                if (ids == null || ids.Count == 0) return;
                foreach (View vista in vistas)
                {
                    if (vista == null) continue;
                    List<ElementId> ocultaveis = new List<ElementId>();
                    foreach (ElementId id in ids)
                    {
                        // Ids whose element no longer exists are skipped without a message.
                        Element el = doc.GetElement(id);
                        if (el == null) continue;
                        try
                        {
                            // Elements that cannot be hidden in this view are reported in erros.
                            // Errors from the check itself are ignored.
                            if (el.CanBeHidden(vista))
                                ocultaveis.Add(id);
                            else
                                erros.Add((el is ElevationMarker ? "Marcador de elevação \"" : "Corte \"") + el.Name + "\" nao pode ser ocultado em \"" + vista.Name + "\" (" + rotulo + ").");
                        }
                        catch { }
                    }
                    if (ocultaveis.Count == 0) continue;
                    // Hideable elements are hidden in one call per view. A failure is reported and
                    // the remaining views are still processed.
                    try { vista.HideElements(ocultaveis); }
                    catch (Exception ex)
                    {
                        erros.Add("Cortes de " + rotulo + " nao ocultados em \"" + vista.Name + "\": " + ex.Message);
                    }
                }
            }

            internal string ResumoMarcadores(DisciplinaVistaDef d)
            {
                // Gives the sigla, a space and the number of elevation markers for that
                // discipline.
                return d.Sigla + " " + marcElevPorDisc[d.Sigla].Count.ToString();
            }

            internal string ResumoCortes(DisciplinaVistaDef d)
            {
                // Gives the sigla, a space and the number of sections for that discipline.
                return d.Sigla + " " + cortesPorDisc[d.Sigla].Count.ToString();
            }
        }

        /// <summary>
        /// Holds creation state for one area. Parent plans are kept per discipline and scale, with
        /// labels and dependent plans, and Criacao is reached through criacao.
        /// </summary>
        private sealed class EstadoArea
        {
            public CriarVistas.AreaPrincipal area;
            public Dictionary<string, ViewPlan> plantaArea;
            public string _areaNome;
            /// <summary>
            /// Maps sigla to scale to parent plan. A null value records a failed attempt, and that
            /// scale is not tried again.
            /// </summary>
            public Dictionary<string, Dictionary<int, ViewPlan>> maesPorDisc;
            public Dictionary<string, string> rotPorDisc;
            public Dictionary<string, List<ViewPlan>> depsPorDisc;
            public Dictionary<string, Dictionary<int, List<ViewPlan>>> depsPorEscPorDisc;
            public Criacao criacao;

            // Rotulo do grupo das sub-areas avulsas no navegador.
            internal string RotuloGrupo(bool areaPedida, string padraoPlanta)
            {
                // A requested area uses its own name. Otherwise a label is needed only if some
                // sub-area's plan name, built with an empty area, already exists.
                if (areaPedida) return _areaNome;
                bool temSub = false;
                foreach (CriarVistas.SubArea s in area.Subs)
                {
                    if (s != null && criacao.nomesExistentes.Contains(AplicarPadrao(padraoPlanta, "", s.Nome, "")))
                    {
                        temSub = true;
                        break;
                    }
                }
                if (!temSub) return "";
                // The configured label, or "Subareas" by default, gets the level name appended,
                // for example "Subareas N1". If a "- Detalhes" name for that label already exists,
                // the area name is appended as well.
                string rotulo = ArtemisConfig.RotuloSubAvulsa;
                if (string.IsNullOrWhiteSpace(rotulo)) rotulo = "Subareas";
                if (criacao.nivel != null && !string.IsNullOrWhiteSpace(criacao.nivel.Name))
                    rotulo = rotulo + " " + criacao.nivel.Name.Trim();
                if (!criacao.nomesExistentes.Contains(AplicarPadrao(padraoPlanta, rotulo, "", "") + " - Detalhes"))
                    return rotulo;
                return rotulo + " " + _areaNome;
            }

            // Planta-mae da disciplina na escala: reaproveita a ja criada ou cria uma nova.
            internal ViewPlan MaeDaEscala(int escala, string sigla, BoundingBoxXYZ caixaSub)
            {
                DisciplinaVistaDef dd = DisciplinasVista.Por(sigla);
                // An unknown discipline gets no parent plan.
                if (dd == null) return null;
                Dictionary<int, ViewPlan> maes = maesPorDisc[sigla];
                ViewPlan existente;
                if (maes.TryGetValue(escala, out existente))
                {
                    // A cached null returns null without retrying creation.
                    if (existente == null) return null;
                    double anguloMae = CriarVistas.RotacaoVista.Angulo(existente);
                    double anguloSub = CriarVistas.RotacaoVista.AnguloDaCaixa(caixaSub);
                    // Angles are in radians and compared after normalization with a 1e-6
                    // tolerance. A mismatch is only logged; the dependent follows the parent's
                    // rotation.
                    if (Math.Abs(CriarVistas.RotacaoVista.NormalizarAngulo(anguloMae - anguloSub)) > 1e-06)
                        criacao.Diag(string.Format("MAE \"{0}\" a {1:0.###} deg recebe sub-area a {2:0.###} deg: a dependente herda a mae",
                            existente.Name, anguloMae * 180.0 / Math.PI, anguloSub * 180.0 / Math.PI));
                    return existente;
                }
                string nomeMae = NomeVistaPadrao.Mae(dd.NomePlanta, rotPorDisc[sigla], escala);
                ViewPlan criada = null;
                CriarVistas.AlvoVistaCV alvo = criacao.Alvo(nomeMae, "mae", _areaNome, null, null, sigla, escala);
                // The lambda stores its result in criada. The order inside is marker, session
                // lists, title and then view range, each timed through EtapaCV.
                criacao.CriarComNome(nomeMae, alvo, nome =>
                {
                    criada = CriarVistas.ViewCreator.CriarPlanta(criacao.doc, nome, area.BB, escala, criacao.tid[sigla + "|prancha"], criacao.nivel.Id, criacao.erros, criacao.viewAtiva, sigla, caixaSub, criacao._copiaPlantas, criacao._cfgCopia.PlantaRegen, "planta");
                    if (criada != null)
                    {
                        long tMarcador = CriarVistas.EtapaCV.Agora();
                        criacao.RegistrarCriada(criada, "mae", _areaNome, null, null, sigla, escala);
                        CriarVistas.EtapaCV.Linha("criar.planta.marcador", CriarVistas.EtapaCV.Ms(tMarcador), 1, criada, "papel=mae");
                        criacao.vistasPorDisc[sigla].Add(criada);
                        criacao.vistasArea.Add(criada);
                        long tTitulo = CriarVistas.EtapaCV.Agora();
                        // Parent plans use the "detalhe" title role and, below, the "depend" view
                        // range settings of the discipline.
                        criacao.AplicarTitulo(criada, "detalhe", sigla, _areaNome, null, null);
                        CriarVistas.EtapaCV.Linha("criar.planta.titulo", CriarVistas.EtapaCV.Ms(tTitulo), 1, criada, null);
                        long tFaixa = CriarVistas.EtapaCV.Agora();
                        CriarVistas.ViewCreator.AplicarFaixaVista(criada, dd.FaixaTopoDe("depend"), dd.FaixaBaseDe("depend"), dd.FaixaCorteDe("depend"), criacao.erros, criacao.nivelTopoId, dd.FaixaTopoRefDe("depend"), dd.FaixaBaseRefDe("depend"));
                        CriarVistas.EtapaCV.Linha("criar.planta.faixa", CriarVistas.EtapaCV.Ms(tFaixa), 1, criada, null);
                    }
                    // The name goes to criadasLog even when CriarPlanta returned null.
                    criacao.criadasLog.Add(nome);
                });
                // If nothing was created, because of a match, the quota or an error, VistaExistente is used
                // to try to find an existing view for the target.
                if (criada == null) criada = criacao.VistaExistente(alvo) as ViewPlan;
                // The result is cached even when null, so later calls for this sigla and scale
                // return it directly.
                maes[escala] = criada;
                return criada;
            }
        }

        /// <summary>
        /// Holds what one 3D view needs: its box, the discipline and the detail context. The area
        /// and Criacao are reached through contexto.estadoDetalhe.estadoSub.estadoArea.
        /// </summary>
        private sealed class Estado3D
        {
            public BoundingBoxXYZ bb3;
            public DisciplinaVistaDef dd;
            public Contexto3D contexto;

            internal void Criar3D(string nome)
            {
                EstadoArea estadoArea = contexto.estadoDetalhe.estadoSub.estadoArea;
                Criacao criacao = estadoArea.criacao;
                (View3D vista, List<ElementId> ocultar) = CriarVistas.ViewCreator.Criar3D(criacao.doc, nome, bb3, contexto.estadoDetalhe.det.Escala, criacao.tid[dd.Sigla + "|3d"], contexto.cnt, criacao.erros, contexto.estadoDetalhe.det.Direcao, dd.Sigla, criacao._copia3d, criacao._cfgCopia.Caixa3DAntes);
                if (vista != null)
                {
                    long tMarcador = CriarVistas.EtapaCV.Agora();
                    criacao.RegistrarCriada(vista, "3d", estadoArea._areaNome, contexto.estadoDetalhe.estadoSub._subNome, contexto.estadoDetalhe.det.Nome, dd.Sigla, 0);
                    CriarVistas.EtapaCV.Linha("criar.3d.marcador", CriarVistas.EtapaCV.Ms(tMarcador), 1, vista, null);
                    // Hiding is not done here; the view and its ids are queued in sbOcultar.
                    criacao.sbOcultar.Add((vista, ocultar));
                    long tTitulo = CriarVistas.EtapaCV.Agora();
                    criacao.AplicarTitulo(vista, "3d", dd.Sigla, estadoArea._areaNome, contexto.estadoDetalhe.estadoSub._subNome, contexto.estadoDetalhe.det.Nome);
                    CriarVistas.EtapaCV.Linha("criar.3d.titulo", CriarVistas.EtapaCV.Ms(tTitulo), 1, vista, null);
                }
                // The log entry is added with a "3D:" prefix whether or not the view was created.
                criacao.criadasLog.Add("  3D: " + nome);
            }
        }
    }
}
