using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;

namespace Artemis.DwgUnico {
    /// <summary>Relê o DWG publicado com o ACadSharp e verifica se os dados dos desenhos originais estão nele.</summary>
    public static class Releitura {
        private static void Inc(IDictionary<string, int> d, string k, int n = 1) {
            int a; d.TryGetValue(k, out a); d[k] = a + n;
        }

        /// <summary>
        /// A common block is one with no layout whose name does not start with *Model or *Paper, so
        /// model and sheet blocks are not counted twice.
        /// </summary>
        private static bool EhBlocoComum(BlockRecord b) {
            return b.Layout == null && !b.Name.StartsWith("*Model", StringComparison.OrdinalIgnoreCase)
                && !b.Name.StartsWith("*Paper", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Contagem de entidades por area e tipo DXF.</summary>
        public static SortedDictionary<string, int> Contar(CadDocument doc) {
            SortedDictionary<string, int> cont = new SortedDictionary<string, int>(StringComparer.Ordinal);
            // Keys look like "model|LINE"; they sort ordinally, so Diferencas lists them in a
            // stable order.
            foreach (Entity e in doc.ModelSpace.Entities) Inc(cont, "model|" + e.ObjectName);

            // Sheets without an associated block are skipped because they have no entities to
            // count.
            List<Layout> folhas = doc.Layouts.Where(l => l.Name != "Model" && l.AssociatedBlock != null).ToList();
            // The "layouts" key holds the sheet count, not entities; Total leaves it out.
            Inc(cont, "layouts", folhas.Count);
            foreach (Layout l in folhas)
                foreach (Entity e in l.AssociatedBlock.Entities) Inc(cont, "folha '" + l.Name + "'|" + e.ObjectName);

            foreach (BlockRecord b in doc.BlockRecords.Where(EhBlocoComum))
                foreach (Entity e in b.Entities) Inc(cont, "blocos|" + e.ObjectName);
            return cont;
        }

        /// <summary>Total do conteudo real (espaco modelo + folhas + blocos), sem a chave do resumo.</summary>
        public static int Total(IDictionary<string, int> d) {
            return d.Where(kv => kv.Key != "layouts").Sum(kv => kv.Value);
        }

        /// <summary>Diferencas de contagem, em linhas legiveis, por chave em ordem alfabetica.</summary>
        public static List<string> Diferencas(IDictionary<string, int> esperado, IDictionary<string, int> lido) {
            List<string> falta = new List<string>();
            // The union of keys makes a type present on only one side show up as 0 on the other,
            // for example "model LINE: 3 -> 0".
            foreach (string k in esperado.Keys.Union(lido.Keys).OrderBy(x => x, StringComparer.Ordinal)) {
                int e; esperado.TryGetValue(k, out e);
                int l; lido.TryGetValue(k, out l);
                if (e != l) falta.Add(k.Replace("|", " ") + ": " + e + " -> " + l);
            }
            return falta;
        }
    }
}
