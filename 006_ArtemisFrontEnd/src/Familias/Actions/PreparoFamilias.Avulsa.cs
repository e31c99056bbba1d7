using Autodesk.Revit.DB;

namespace Artemis.Shared
{
    public static partial class PreparoFamilias
    {
        /// <summary>
        /// Motivo para não carregar avulsa a família pedida por um motor: o preparo deste
        /// documento manteve o erro e ela está entre as falhas (PreparoFamiliasRegra.SeguraCargaAvulsa);
        /// null quando a carga avulsa pode seguir.
        /// </summary>
        public static string MotivoParaNaoCarregarAvulsa(Document doc, string nomeFamilia)
        {
            string chave = Identidade(doc);
            return PreparoFamiliasRegra.SeguraCargaAvulsa(_memo.Decidir(chave), nomeFamilia, _memo.Falhas(chave))
                ? "o preparo das famílias deste projeto falhou nela; a carga avulsa espera o preparo ser refeito"
                : null;
        }
    }
}
