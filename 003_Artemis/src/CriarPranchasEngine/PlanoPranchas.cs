using System;
using System.Collections.Generic;
using System.Linq;

namespace CriarPranchasEngine
{
    public class PlanoPranchas
    {
        /// <summary>
        /// Null key matches groups whose Chave is empty; lookup ignores case, and the first match
        /// wins on duplicates.
        /// </summary>
        public PlanoGrupo Grupo(string chave)
            => Grupos.FirstOrDefault(g => string.Equals(g.Chave, chave ?? "", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Exact, case-sensitive match; null when no row has this Id.
        /// </summary>
        public PlanoLinha Linha(string id) => Linhas.FirstOrDefault(l => l.Id == id);

        /// <summary>
        /// Linhas do grupo: com OrdemManual, na ordem da lista (Ordem); senão por Cota e,
        /// no empate, por Ordem.
        /// </summary>
        public System.Collections.Generic.List<PlanoLinha> LinhasDo(string chave)
        {
            var g = Grupo(chave);
            var linhas = Linhas.Where(l => string.Equals(l.GrupoChave, chave ?? "", StringComparison.OrdinalIgnoreCase));
            if (g != null && g.OrdemManual)
                return linhas.OrderBy(l => l.Ordem).ToList();
            // OrderBy is stable, so rows equal in both Cota and Ordem keep their list order.
            return linhas.OrderBy(l => l.Cota).ThenBy(l => l.Ordem).ToList();
        }

        /// <summary>A linha-modelo do grupo. Resolve pelo ID do grupo; cai na primeira do
        /// grupo só se o ID não resolver — e, caído, REGRAVA o ID.</summary>
        public PlanoLinha ModeloDo(PlanoGrupo g)
        {
            if (g == null) return null;
            var m = string.IsNullOrEmpty(g.ModeloLinhaId) ? null : Linha(g.ModeloLinhaId);
            // The resolved row must belong to this group, otherwise the fallback below applies.
            if (m != null && string.Equals(m.GrupoChave, g.Chave, StringComparison.OrdinalIgnoreCase)) return m;
            // Fallback: a primeira da lista — e grava o ID dela no grupo.
            var primeira = LinhasDo(g.Chave).FirstOrDefault();
            // A missing, dangling or foreign-group ModeloLinhaId is overwritten here, so reading
            // the template row mutates the plan; an empty group sets the ID to null.
            g.ModeloLinhaId = primeira?.Id;
            return primeira;
        }
        /// <summary>
        /// Calls ModeloDo, so even this check may rewrite the group's ModeloLinhaId.
        /// </summary>
        public bool EhModelo(PlanoLinha l) { if (l == null) return false; var g = Grupo(l.GrupoChave); var m = ModeloDo(g); return m != null && m.Id == l.Id; }

        public string Id = "";
        public List<PlanoGrupo> Grupos = new();
        public List<PlanoLinha> Linhas = new();
        public string CarimboEscolhido;
        public string MascaraNumero = "{disc}-{n}";
        public string MascaraNome = "PLANTA {disc} - {pav}";
        public int Inicio = 1;
        public string OrganizacaoVistas;
        public System.Collections.Generic.Dictionary<string, string> PavimentoManual = new();
        public System.Collections.Generic.List<string> LinhasEdicao = new();
        /// <summary>
        /// Keys compare ignoring case, unlike PavimentoManual, which uses the default comparer.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> PadroesDoProjeto = new(System.StringComparer.OrdinalIgnoreCase);
        public List<NivelDoPlano> Niveis = new();
    }
}
