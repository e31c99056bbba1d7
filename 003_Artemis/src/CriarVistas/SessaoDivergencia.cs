/*
 * Keeps per-session state as two ordinal string sets: dismissed divergence keys, taken from
 * DivergenciaPreferencias.Chave, and edit marks keyed as "id|grupo". Remapear moves the edit marks
 * when a view's id changes. Dismissed keys are not touched by that move.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CriarVistas
{
    /// <summary>Estado da sessao de divergencias: itens dispensados e
    /// grupos editados por vista.</summary>
    public sealed class SessaoDivergencia
    {
        public HashSet<string> Dispensadas = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> Editadas = new HashSet<string>(StringComparer.Ordinal);
        public void MarcarEditada(long id, string grupo)
        {
            if (id <= 0 || string.IsNullOrEmpty(grupo)) return;
            // For id 42 and group "Escala" the key is "42|Escala"; a non-positive id or empty
            // group is never stored.
            Editadas.Add(id + "|" + grupo);
        }
        public bool Editada(long id, string grupo) => Editadas.Contains(id + "|" + grupo);
        public void Dispensar(ResultadoDivergencia r)
        {
            if (r == null) return;
            foreach (var it in r.Itens)
                Dispensadas.Add(DivergenciaPreferencias.Chave(it));
        }
        public void Remapear(long velho, long novo)
        {
            // Transfere as marcas de edicao do id velho para o novo.
            if (velho <= 0 || novo <= 0 || velho == novo) return;
            string pv = velho + "|";
            // ToList snapshots the matches, because the set is changed inside the loop. The
            // trailing "|" in the prefix keeps id 7 from matching "70|...", so "7|Faixa" becomes
            // "9|Faixa" for novo 9.
            foreach (string s in Editadas.Where(x => x.StartsWith(pv, StringComparison.Ordinal)).ToList())
            {
                Editadas.Remove(s);
                Editadas.Add(novo + "|" + s.Substring(pv.Length));
            }
        }
    }
}
