using Autodesk.Revit.DB;

namespace ProdutividadeArtemis.RenumerarConexoes
{
    /// <summary>Renumera as conexões pelo número gravado pelo RaltaTix (a mesma peça tem o mesmo número no
    /// projeto inteiro). A transação fica a cargo de quem chama.</summary>
    public static class RenumerarConexoesAction
    {
        // TagParametroRaltaTix.NOME_CONEXAO
        static readonly string[] PARAMETROS = { "RaltaTix - Conexão - Tag" };

        public static int Renumerar(Document doc, OrdemRenumeracao ordem)
        {
            var conexoes = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PipeFitting).WhereElementIsNotElementType();
            return RenumerarColunas.RenumerarColunasAction.Renumerar(conexoes, PARAMETROS, (int)ordem);
        }
    }
}
