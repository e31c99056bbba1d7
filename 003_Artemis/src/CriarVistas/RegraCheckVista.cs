using System.Collections.Generic;
using Artemis.FrontEnd.Shared;

namespace CriarVistas
{
    /// <summary>
    /// Regras das marcações (checks) da Criação: as chaves de área, ambiente e detalhe nos mapas
    /// por disciplina (sigla -> chave -> marcado) e o valor de quem nunca foi mexido.
    /// </summary>
    public static class RegraCheckVista
    {
        public static string ChaveArea(AreaPrincipal a) => a?.Nome ?? "";

        public static string ChaveSub(AreaPrincipal a, SubArea s) => ChaveArea(a) + "|" + (s?.Nome ?? "");

        public static string ChaveDet(AreaPrincipal a, SubArea s, DetalheItem d) => ChaveSub(a, s) + "|" + (d?.Nome ?? "");

        /// <summary>Disciplina nunca alterada: marcada quando está ativa nas Preferências.</summary>
        public static bool PadraoDaDisciplina(string sigla)
        {
            DisciplinaVistaDef d = DisciplinasVista.Por(sigla);
            return d != null && d.Ativa;
        }

        /// <summary>O valor salvo da chave na disciplina; sem ele, o padrão da disciplina.</summary>
        public static bool Marcada(Dictionary<string, Dictionary<string, bool>> mapa, string sigla, string chave)
        {
            Dictionary<string, bool> d;
            bool v;
            if (mapa != null && sigla != null && mapa.TryGetValue(sigla, out d) && d != null && chave != null && d.TryGetValue(chave, out v)) return v;
            return PadraoDaDisciplina(sigla);
        }
    }
}
