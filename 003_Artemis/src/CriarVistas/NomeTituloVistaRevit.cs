using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;

namespace CriarVistas;

/// <summary>
/// Ponte Revit do editor de nome e título. Lê o estado da vista e grava o plano calculado por
/// <see cref="NomeTituloVistaRegra"/>. Este arquivo toca o Revit e concentra as exceções; as decisões de
/// conteúdo ficam na regra.
/// <para>O nome é a propriedade nativa <c>Name</c>; o título é o parâmetro de texto cujo nome depende da
/// disciplina (<c>DisciplinasVista.TituloDe</c>).</para>
/// </summary>
public static class NomeTituloVistaRevit
{
    // etapas da gravação, reportadas na mensagem de falha
    private const string ETAPA_NOME = "nome";
    private const string ETAPA_TITULO = "titulo";
    private const string ETAPA_MARCADOR = "marcador";

    /// <summary>Estado da vista para o editor: nome, título com o texto cru do parâmetro, marcador (via
    /// <see cref="MarcadorVistaRaltaTix.Ler"/>), navegador e vista principal. Tolerante a API: sem estado
    /// confiável, os campos ficam vazios.</summary>
    public static EstadoNomeTitulo Ler(Document doc, View v, string siglaHierarquia)
    {
        var estado = new EstadoNomeTitulo();
        if (v == null) return estado;
        // IsValidObject itself may throw on a deleted element; either way the empty state is
        // returned.
        try { if (!v.IsValidObject) return estado; }
        catch { return estado; }

        try { estado.Id = ElementIdCompat.ValorId(v.Id); } catch { /* indisponível */ }
        try { estado.Nome = v.Name ?? ""; } catch { }

        Artemis.Shared.MarcaVistaRaltaTix marca = null;
        try { marca = Artemis.Shared.MarcadorVistaRaltaTix.Ler(v); } catch { }
        estado.TemMarca = marca != null;
        estado.Extra = marca != null ? (marca.Extra ?? "") : "";

        // disciplina do título: a da marca quando houver; senão a da hierarquia; sem nenhuma, busca entre
        // os parâmetros de título de todas as siglas
        string disc = marca != null && !string.IsNullOrEmpty(marca.Disciplina) ? marca.Disciplina : siglaHierarquia;
        try
        {
            List<string> parametros = new List<string>();
            // With a known discipline only its own title parameter is tried; otherwise every sigla
            // is tried, skipping duplicate names and siglas whose lookup throws.
            if (!string.IsNullOrEmpty(disc)) parametros.Add(DisciplinasVista.TituloDe(disc, "titulo"));
            else foreach (string s in DisciplinasVista.Siglas())
            {
                string t = null; try { t = DisciplinasVista.TituloDe(s, "titulo"); } catch { }
                if (!string.IsNullOrEmpty(t) && !parametros.Contains(t)) parametros.Add(t);
            }
            foreach (string nome in parametros)
            {
                if (string.IsNullOrEmpty(nome)) continue;
                // The first candidate is kept as the parameter name even when the view lacks it,
                // so the editor can still name what is missing.
                if (estado.ParamTitulo.Length == 0) estado.ParamTitulo = nome;
                Parameter p = v.LookupParameter(nome);
                // Only a text parameter qualifies; the first match wins and ends the search.
                if (p != null && p.StorageType == StorageType.String)
                {
                    estado.ParamTitulo = nome; estado.TemParamTitulo = true;
                    estado.TituloSomenteLeitura = p.IsReadOnly;
                    estado.Titulo = p.AsString() ?? "";
                    break;
                }
            }
        }
        catch { /* tolerante a API */ }

        // navegador: organização vigente; dentro dos filtros, lista as pastas da vista; fora deles, apenas marca
        try
        {
            BrowserOrganization org = BrowserOrganization.GetCurrentBrowserOrganizationForViews(doc);
            if (org != null)
            {
                estado.Organizacao = org.Name ?? "";
                // Defaults to true, so a failing filter check lists folders rather than flagging
                // the view as hidden.
                bool naArvore = true;
                try { naArvore = org.AreFiltersSatisfied(v.Id); } catch { }
                if (!naArvore)
                {
                    estado.ForaDoNavegador = true;
                }
                else
                {
                    IList<FolderItemInfo> pastas = null;
                    try { pastas = org.GetFolderItems(v.Id); } catch { pastas = null; }
                    if (pastas != null)
                        foreach (FolderItemInfo f in pastas) if (f != null) estado.Pastas.Add(f.Name ?? "");
                }
                // Set even when folder listing failed, so an empty Pastas can mean either no
                // folders or an unreadable list.
                estado.NavegadorLido = true;
            }
        }
        catch { /* API do navegador indisponível — fica como leitura falha, sem exceção */ }

        // vista principal de uma vista dependente
        try
        {
            ElementId primId = v.GetPrimaryViewId();
            // Views that are not dependent return InvalidElementId and leave Mae unset.
            if (primId != null && primId != ElementId.InvalidElementId)
            {
                View prim = doc.GetElement(primId) as View;
                if (prim != null) estado.Mae = prim.Name;
            }
        }
        catch { /* não-crítico */ }

        return estado;
    }

    /// <summary>Grava o plano numa transação única. Antes, confere se o nome já está em uso; em falha,
    /// <see cref="NomeTituloVistaRegra.MensagemFalha"/> compõe a mensagem a partir da etapa em curso.</summary>
    public static ResultadoNomeTitulo Gravar(Document doc, View v, PlanoNomeTitulo p)
    {
        ResultadoNomeTitulo r = new ResultadoNomeTitulo();
        if (p == null)
        {
            r.Erro = "Nada a gravar.";
            return r;
        }
        if (p.Erro != null)
        {
            r.Erro = p.Erro;
            return r;
        }
        // Nothing is returned with no error and no transaction opened.
        if (p.NadaMudou) return r;
        try
        {
            if (doc == null || v == null || !v.IsValidObject)
            {
                r.Erro = "Esta vista não existe mais.";
                return r;
            }
        }
        catch
        {
            r.Erro = "Esta vista não existe mais.";
            return r;
        }

        // colisão de nome: recusa antecipada, sem templates e com comparação exata
        if (p.NomeNovo != null && _NomeEmUso(doc, v, p.NomeNovo, false))
        {
            r.Erro = "Já existe outra vista deste tipo com este nome.";
            return r;
        }

        string etapa = null;
        using (Transaction t = new Transaction(doc, p.Transacao ?? "RaltaTix - Nome da vista"))
        {
            try
            {
                t.Start();
                if (p.NomeNovo != null)
                {
                    etapa = ETAPA_NOME;
                    v.Name = p.NomeNovo;
                }
                if (p.TituloNovo != null)
                {
                    etapa = ETAPA_TITULO;
                    Parameter par = string.IsNullOrEmpty(p.ParamTitulo) ? null : v.LookupParameter(p.ParamTitulo);
                    // Rechecked inside the transaction because the parameter may have vanished or
                    // turned read-only since Ler; throwing routes the failure through the catch
                    // with etapa set to titulo.
                    if (par == null || par.IsReadOnly || par.StorageType != StorageType.String)
                        throw new InvalidOperationException("parametro \"" + p.ParamTitulo + "\" ausente ou somente leitura");
                    par.Set(p.TituloNovo);
                }
                if (p.ExtraNovo != null)
                {
                    etapa = ETAPA_MARCADOR;
                    MarcaVistaRaltaTix marca = Artemis.Shared.MarcadorVistaRaltaTix.Ler(v);
                    // Without a marker nothing is written, so the extra text is silently dropped
                    // rather than creating a new marker.
                    if (marca != null)
                    {
                        // The copy is changed and passed to Marcar, never the instance returned by
                        // Ler.
                        MarcaVistaRaltaTix vista = marca.Copia();
                        vista.Extra = p.ExtraNovo;
                        Artemis.Shared.MarcadorVistaRaltaTix.Marcar(v, vista);
                    }
                }
                // Cleared before Commit so a failed commit is not blamed on the last step.
                etapa = null;
                if (t.Commit() != TransactionStatus.Committed)
                    r.Erro = NomeTituloVistaRegra.MensagemFalha(null, p.NomeNovo != null, false);
            }
            catch (Exception ex)
            {
                // RollBack only when the transaction started and has not ended; a throw from Start
                // or Commit may leave it in either state, and the nested try keeps the original
                // error as the reported one.
                try { if (t.HasStarted() && !t.HasEnded()) t.RollBack(); } catch { }
                // Case-insensitive search including templates runs only after a failure while
                // renaming, so a collision the early strict check missed can still explain the
                // error.
                bool colidiu = etapa == ETAPA_NOME && _NomeEmUso(doc, v, p.NomeNovo, true);
                r.Erro = NomeTituloVistaRegra.MensagemFalha(etapa, p.NomeNovo != null, colidiu);
                r.Detalhe = "etapa " + (etapa ?? "?") + " | " + ex.GetType().Name + ": " + ex.Message;
            }
        }
        return r;
    }

    /// <summary>Busca por nome entre as outras vistas do documento com o mesmo <see cref="ViewType"/>;
    /// <paramref name="largo"/> inclui templates e ignora maiúsculas/minúsculas — fora dele, templates ficam de
    /// fora e a comparação é exata.</summary>
    private static bool _NomeEmUso(Document doc, View v, string nome, bool largo)
    {
        // An empty name never counts as in use.
        if (string.IsNullOrEmpty(nome)) return false;
        try
        {
            long eu = ElementIdCompat.ValorId(v.Id);
            ViewType tipo = v.ViewType;
            StringComparison comp = largo ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(View)))
            {
                // The view being renamed is skipped, so keeping its own name never counts as a
                // collision.
                if (!(e is View other) || ElementIdCompat.ValorId(other.Id) == eu || other.ViewType != tipo) continue;
                if (!largo && other.IsTemplate) continue;
                if (string.Equals(other.Name, nome, comp)) return true;
            }
        }
        catch { /* busca indisponível — o Commit decide */ }
        return false;
    }
}
