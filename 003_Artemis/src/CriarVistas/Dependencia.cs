using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace CriarVistas
{
    /// <summary>
    /// Uma vista recriada pelo Criar Vistas nesta execucao: o Id da vista original,
    /// o Id da copia e o nome da original. O <see cref="IdMaeNova"/> (default -1) e a
    /// Mae recriada, quando ha uma.
    /// </summary>
    public sealed class RecriacaoVista
    {
        /// <summary>Id da vista antes da recriacao neste passo.</summary>
        public long IdVelho { get; set; }
        /// <summary>Id da vista recriada neste passo.</summary>
        public long IdNovo { get; set; }
        /// <summary>
        /// Id da vista RECRIADA do pai, quando o pai tambem foi recriado e o filho
        /// depende dele. -1 quando nao ha pai recriado.
        /// </summary>
        public long IdMaeNova { get; set; } = -1L;
        /// <summary>Nome da vista original, para o log.</summary>
        public string Nome { get; set; }
    }

    /// <summary>
    /// Manutencao da lista de vistas da sessao do Criar Vistas: troca das vistas
    /// recriadas pelas copias e escolha das vistas que o Cancel apaga.
    /// </summary>
    public static class SessaoCV
    {
        /// <summary>
        /// Registra na sessao a recriacao de uma vista: tira o velho, poe o novo na mesma
        /// posicao e, quando houver, tambem poe a Mae recriada no fim.
        /// Ignora recriacao sem velho ou sem novo, ou cujo velho nao esteja na sessao.
        /// Devolve se substituiu algo, para o log dizer.
        /// </summary>
        public static bool AplicarRecriacao(List<long> sessao, long idVelho, long idNovo,
            long idMaeNova)
        {
            // Ids of zero or below are not valid views and are ignored.
            if (sessao == null || idVelho <= 0 || idNovo <= 0) return false;
            int pos = sessao.IndexOf(idVelho);
            if (pos < 0) return false;
            // Removes every copy of the old id, not only the first, so duplicates in the list go
            // too.
            sessao.RemoveAll(x => x == idVelho);
            // Min guards the insert when duplicates before pos shortened the list; a new id
            // already present is not added twice.
            if (!sessao.Contains(idNovo)) sessao.Insert(Math.Min(pos, sessao.Count), idNovo);
            // The recreated parent goes to the end and only once.
            if (idMaeNova > 0 && !sessao.Contains(idMaeNova)) sessao.Add(idMaeNova);
            return true;
        }

        /// <summary>
        /// Quais vistas DA SESSAO apagar no Cancel. Uma vista que tem algum dependente
        /// fora da sessao e poupada, para nao levar junto vistas que o plugin nao criou.
        /// </summary>
        /// <param name="vivosDaSessao">O recorte da sessao que veio vivo do passe.</param>
        /// <param name="dependentes">Pai vivo -> filhos vivos.</param>
        /// <param name="poupadas">Acumulador das vistas poupadas, para o log dizer quais
        /// ficaram. Pode ser null.</param>
        public static List<long> IdsParaCancelar(IEnumerable<long> vivosDaSessao,
            IDictionary<long, List<long>> dependentes, List<long> poupadas)
        {
            List<long> apagar = new List<long>();
            if (vivosDaSessao == null) return apagar;
            List<long> sessao = new List<long>();
            foreach (long id in vivosDaSessao)
                if (!sessao.Contains(id)) sessao.Add(id);

            HashSet<long> daSessao = new HashSet<long>(sessao);
            foreach (long id in sessao)
            {
                List<long> filhos;
                // Views with no entry, or with a null list, have no dependents and are deleted.
                if (dependentes != null && dependentes.TryGetValue(id, out filhos) && filhos != null)
                {
                    // Alguem de fora da sessao depende da vista: nao deleta.
                    if (filhos.Exists(f => !daSessao.Contains(f)))
                    {
                        if (poupadas != null) poupadas.Add(id);
                        continue;
                    }
                }
                apagar.Add(id);
            }
            return apagar;
        }

        /// <summary>
        /// Aplica as recriacoes na lista da sessao. Uma recriacao cujo velho nao esta
        /// na sessao fica como estava. Devolve quantas substituicoes aconteceram.
        /// </summary>
        public static int AplicarNaSessao(List<ElementId> sessao,
            IEnumerable<RecriacaoVista> recriacoes)
        {
            if (sessao == null || recriacoes == null) return 0;
            List<long> valores = new List<long>();
            // Works on long values so AplicarRecriacao can be shared; the ElementIds are rebuilt
            // only at the end.
            foreach (ElementId id in sessao) valores.Add(ElementIdCompat.ValorId(id));
            int trocadas = 0;
            foreach (RecriacaoVista r in recriacoes)
                if (r != null && AplicarRecriacao(valores, r.IdVelho, r.IdNovo,
                    r.IdMaeNova))
                    trocadas++;
            // So regrava a lista quando algo mudou.
            if (trocadas == 0) return 0;
            // The caller's list is rewritten in place, keeping the same object reference.
            sessao.Clear();
            foreach (long v in valores) sessao.Add(ElementIdCompat.DeId(v));
            return trocadas;
        }
    }
}
