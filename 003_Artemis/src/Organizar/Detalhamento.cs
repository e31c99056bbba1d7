using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Organizar
{
    /// <summary>
    /// Organiza as tags da vista ativa: remove as duplicatas lançadas pela
    /// rodada atual e conta as sobreposições entre tags; com o log ligado,
    /// mostra um resumo do que foi ajustado.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Detalhamento : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            Document doc = data.Application.ActiveUIDocument.Document;
            View view = Artemis.BackEnd.Detalhamento.VistaDoLote.Resolver(doc);
            if (view == null || view.IsTemplate)
            {
                DialogoAviso.Alerta(null, "Abra uma planta, corte, elevação ou vista 3D do projeto e tente de novo.", "Nenhuma vista ativa válida");
                return Result.Succeeded;
            }
            int dups = 0, overlaps = 0;
            List<string> resumo = new List<string>();

            bool orgDups = true;
            // If the setting cannot be read, the default stays on.
            try { orgDups = ArtemisConfig.OrgDuplicadas; } catch { }
            if (orgDups)
            {
                var tagsV = new List<IndependentTag>(
                    Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.TagsDaVistaComEscondidas(doc, view));
                bool rodadaAtiva = false;
                try { rodadaAtiva = Artemis.BackEnd.Detalhamento.FiltroPlantaBaixaLocal.RodadaAtiva(view); }
                catch { }
                // Decide as duplicatas por REGRA ANTES de apagar: entre tags
                // do mesmo tipo sobre o mesmo elemento, só a(s) que ESTA rodada
                // lançou saem — a do projeto é preservada.
                var tagsDup = new List<IndependentTag>();
                var chavesDup = new List<string>();
                var jaEstavaNaVista = new List<bool>();
                foreach (IndependentTag t in tagsV)
                {
                    ElementId refId = null;
                    try
                    {
                        // Only the first element tagged defines the key. A tag without a target is
                        // left out of the rule and is never deleted.
                        ISet<ElementId> ids = t.GetTaggedLocalElementIds();
                        if (ids != null && ids.Count > 0) refId = ids.First();
                    }
                    catch { continue; }       // tag que não sabe dizer o alvo não entra na decisão
                    if (refId == null) continue;
                    // A tag with no type gets type 0 in its key.
                    long typeId = t.GetTypeId()?.ValorId() ?? 0L;
                    bool lancadaNaRodada = false;
                    // If the check fails, the tag counts as already in the view and is therefore
                    // kept.
                    try { lancadaNaRodada = Artemis.BackEnd.Detalhamento.FiltroPlantaBaixaLocal.CriadaNestaRodada(t, view); }
                    catch { }
                    tagsDup.Add(t);
                    // The key is the tagged element plus the tag type. Example: element 123 with
                    // type 45 gives "123_45".
                    chavesDup.Add(refId.ValorId() + "_" + typeId);
                    jaEstavaNaVista.Add(!lancadaNaRodada);
                }
                string[] cDup = chavesDup.ToArray();
                bool[] fDup = jaEstavaNaVista.ToArray();
                var paraApagar = new List<ElementId>();
                foreach (int i in RegraDuplicatas.IndicesParaApagar(cDup, fDup))
                    paraApagar.Add(tagsDup[i].Id);
                if (paraApagar.Count > 0)
                {
                    // All deletions happen in one transaction. A single failed deletion is
                    // skipped, while a failure to commit undoes everything and resets the count to
                    // 0.
                    using (Transaction tx = new Transaction(doc, "RaltaTix — Remover duplicatas"))
                    {
                        tx.Start();
                        try
                        {
                            foreach (ElementId id in paraApagar)
                            {
                                try { doc.Delete(id); dups++; } catch { }
                            }
                            tx.Commit();
                        }
                        catch { tx.RollBack(); dups = 0; }
                    }
                    resumo.Add(dups + " tag(s) duplicada(s) removida(s).");
                }
                try
                {
                    // Logged even when nothing is deleted. A failure to log does not stop the
                    // command.
                    Artemis.BackEnd.Detalhamento.BatchLog.Log(RegraDuplicatas.LinhaLog(
                        view.Name, rodadaAtiva, cDup, fDup, dups));
                }
                catch { }
            }

            bool orgConflitos = true;
            try { orgConflitos = ArtemisConfig.OrgConflitos; } catch { }
            if (orgConflitos)
            {
                var tagsV = new List<IndependentTag>(
                    Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.TagsDaVistaComEscondidas(doc, view));
                // caixas das tags na vista, com o nome do elemento marcado.
                var caixas = new List<(BoundingBoxXYZ bb, string nome)>();
                // Tags with no box in this view are left out of the count.
                foreach (IndependentTag t in tagsV)
                {
                    BoundingBoxXYZ bb = t.get_BoundingBox(view);
                    if (bb == null) continue;
                    string nome = "";
                    try
                    {
                        ISet<ElementId> ids = t.GetTaggedLocalElementIds();
                        if (ids != null && ids.Count > 0)
                            nome = doc.GetElement(ids.First())?.Name ?? t.Id.ValorId().ToString();
                    }
                    catch { nome = t.Id.ValorId().ToString(); }
                    caixas.Add((bb, nome));
                }
                // Each pair is counted once, so three tags overlapping each other give 3. This is
                // quadratic in the number of tags and nothing is moved.
                for (int i = 0; i < caixas.Count; i++)
                {
                    for (int j = i + 1; j < caixas.Count; j++)
                    {
                        if (_BbOverlap(caixas[i].bb, caixas[j].bb))
                            overlaps++;
                    }
                }
                if (overlaps > 0)
                    resumo.Add(overlaps + " sobreposição(ões) detectada(s) entre tags.");
            }

            bool exibirLog = false;
            try { exibirLog = ArtemisConfig.ExibirLog; } catch { }
            // The summary is shown only when the log is on and something was removed or detected.
            if (exibirLog && resumo.Count > 0)
                DialogoAviso.Info(null, "Veja abaixo o que foi ajustado nesta vista.", "Organização concluída",
                    new OpcoesAviso { Itens = resumo, MaxItens = 30 });
            return Result.Succeeded;
        }

        /// <summary>
        /// Edges that only touch do not count as overlapping. Z is ignored.
        /// </summary>
        private bool _BbOverlap(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            // Sobreposição alinhada aos eixos, só em X e Y.
            return a.Min.X < b.Max.X && a.Max.X > b.Min.X
                && a.Min.Y < b.Max.Y && a.Max.Y > b.Min.Y;
        }
    }

    /// <summary>
    /// A REGRA de duplicatas do Detalhamento, em função pura: entre tags
    /// repetidas (mesma chave), as que JÁ ESTAVAM na vista (o projeto) são
    /// preservadas; das lançadas por esta rodada, fica a primeira só se o
    /// grupo não tem nenhuma do projeto, e as demais saem.
    /// <c>jaEstavaNaVista[i]</c> = a tag i NÃO foi lançada por esta rodada;
    /// <c>chaves[i]</c> = elemento marcado + tipo da tag. Devolve os índices a
    /// apagar, crescentes.
    /// </summary>
    public static class RegraDuplicatas
    {
        public static int[] IndicesParaApagar(string[] chaves, bool[] jaEstavaNaVista)
        {
            var apagar = new List<int>();
            // Empty, null or mismatched inputs delete nothing.
            if (chaves == null || jaEstavaNaVista == null || chaves.Length != jaEstavaNaVista.Length)
                return apagar.ToArray();
            foreach (List<int> grupo in _Grupos(chaves))
            {
                if (grupo.Count <= 1) continue;
                bool existeFixa = false;
                foreach (int i in grupo)
                    if (jaEstavaNaVista[i]) { existeFixa = true; break; }
                foreach (int i in grupo)
                {
                    if (jaEstavaNaVista[i]) continue;    // do projeto: nunca apaga
                    // A new tag is kept only when the group has no project tag. Example: project,
                    // new, new deletes both new tags; new, new, new deletes the last two.
                    if (!existeFixa) existeFixa = true;  // a 1ª fica
                    else apagar.Add(i);                  // as demais saem
                }
            }
            // Groups come in order of first appearance, so sorting is needed to return indices in
            // increasing order.
            apagar.Sort();
            return apagar.ToArray();
        }

        /// <summary>
        /// Linha do batch_log da etapa 06 (duplicatas): quantos grupos
        /// repetidos, quantas tags, quantas já estavam na vista e quantas
        /// foram apagadas. `jaEstavaNaVista[i]` = a tag i NÃO foi lançada por
        /// esta rodada.
        /// </summary>
        public static string LinhaLog(string vista, bool temRetrato, string[] chaves, bool[] jaEstavaNaVista, int apagadas)
        {
            // Only groups with two or more tags are counted. "mantidas" counts only the tags that
            // were already in the view.
            int grupos = 0, linhas = 0, mantidas = 0;
            if (chaves != null && jaEstavaNaVista != null && chaves.Length == jaEstavaNaVista.Length)
            {
                foreach (List<int> grupo in _Grupos(chaves))
                {
                    if (grupo.Count <= 1) continue;
                    grupos++;
                    linhas += grupo.Count;
                    foreach (int i in grupo)
                        if (jaEstavaNaVista[i]) mantidas++;
                }
            }
            return $"  [06 duplicatas] vista '{vista ?? "?"}': {grupos} grupo(s) com tag repetida"
                + $" ({linhas} tags; {mantidas} ja estavam na vista = mantidas) | {apagadas} apagada(s),"
                + $" so as lancadas por esta rodada" + (temRetrato
                ? "" : " | SEM retrato da rodada nesta vista: nada sai (D-008)");
        }

        // Grupos de chaves IGUAIS, na ordem em que cada chave aparece pela
        // primeira vez.
        private static List<List<int>> _Grupos(string[] chaves)
        {
            var porChave = new Dictionary<string, List<int>>();
            var grupos = new List<List<int>>();
            for (int i = 0; i < chaves.Length; i++)
            {
                // A null key is grouped with the empty key.
                string k = chaves[i] ?? "";
                if (!porChave.TryGetValue(k, out List<int> g))
                {
                    g = new List<int>();
                    porChave[k] = g;
                    grupos.Add(g);
                }
                g.Add(i);
            }
            return grupos;
        }
    }
}
