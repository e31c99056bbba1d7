using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.Shared;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    public static partial class GravacaoTagPecaAcessorio
    {
        /// <summary>O que a tag da categoria mostra do elemento: um texto por campo (tag, diametro,
        /// altura), lido do parametro RaltaTix do campo; campo ausente vale "".</summary>
        public static string[] TextosDaTag(Element el, CategoriaTagRaltaTix cat)
        {
            IList<CampoTagRaltaTix> campos = TagParametroRaltaTix.Campos(cat);
            var textos = new string[campos.Count];
            for (int i = 0; i < campos.Count; i++)
            {
                textos[i] = "";
                try
                {
                    Parameter p = el?.get_Parameter(TagParametroRaltaTix.Guid(cat, campos[i]));
                    if (p != null) textos[i] = (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? "";
                }
                catch { }
            }
            return textos;
        }

        /// <summary>So o primeiro indice de cada par chave + textos e medido: os outros tem a mesma medida.</summary>
        public static List<int> IndicesParaMedir(IList<string> chaves, IList<string[]> textos)
        {
            var vistos = new HashSet<string>(StringComparer.Ordinal);
            var indices = new List<int>();
            for (int i = 0; i < chaves.Count; i++)
            {
                string[] t = i < textos.Count ? textos[i] : null;
                if (vistos.Add(chaves[i] + "\u001E" + (t == null ? "" : string.Join("\u001F", t)))) indices.Add(i);
            }
            return indices;
        }

        /// <summary>Os alvos com o texto de tag mais longo primeiro (a maior caixa sai da primeira medida);
        /// empates ficam na ordem dada.</summary>
        public static List<Element> OrdenarParaMedir(IList<Element> alvos, CategoriaTagRaltaTix cat)
        {
            return alvos.Select((el, i) => new { el, i, n = TextosDaTag(el, cat).Sum(t => t.Length) })
                .OrderByDescending(x => x.n).ThenBy(x => x.i).Select(x => x.el).ToList();
        }

        /// <summary>
        /// Diagnostico (so log): as tags lancadas mostram texto? Por par tag x elemento: ok, tag vazia
        /// (o elemento tem valor e a tag nao mostra), elemento sem valor nos campos da categoria, ou sem par.
        /// </summary>
        public static void ConferirTagsDoUsuario(Document doc, IList<IndependentTag> tags, IList<Element> els,
                                                 CategoriaTagRaltaTix cat, string motor)
        {
            int ok = 0, vazias = 0, semValor = 0, semPar = 0;
            var exemplos = new List<string>();
            int n = Math.Max(tags?.Count ?? 0, els?.Count ?? 0);
            for (int i = 0; i < n; i++)
            {
                IndependentTag t = tags != null && i < tags.Count ? tags[i] : null;
                Element el = els != null && i < els.Count ? els[i] : null;
                if (t == null || el == null) { semPar++; continue; }
                bool temValor = TextosDaTag(el, cat).Any(x => !string.IsNullOrEmpty(x));
                string texto = "";
                try { texto = t.TagText ?? ""; } catch { }
                if (!temValor) semValor++;
                else if (texto.Trim().Length == 0)
                {
                    vazias++;
                    if (exemplos.Count < 8) exemplos.Add(ElementIdCompat.ValorId(el.Id).ToString());
                }
                else ok++;
            }
            BatchLog.Log("  [CONFERIR-TAGS] " + motor + ": " + n + " par(es) tag x elemento: ok " + ok + ", tag vazia " + vazias
                + (exemplos.Count > 0 ? " (" + string.Join(", ", exemplos) + ")" : "") + ", elemento sem valor " + semValor + ", sem par " + semPar);
        }
    }
}
