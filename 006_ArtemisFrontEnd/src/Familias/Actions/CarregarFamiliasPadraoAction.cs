using System.Collections.Generic;
using Autodesk.Revit.DB;
using Artemis.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>
    /// Carregar Familias Padrao: toda a mecanica mora em PreparoFamilias (Artemis.Shared); aqui so invalida o que ja estava
    /// preparado para o documento e garante as familias-base no projeto.
    /// </summary>
    public static class CarregarFamiliasPadraoAction
    {
        /// <summary>
        /// Invalidating first means a family set already prepared for this document is rebuilt
        /// rather than reused, so the command always reloads the standard families.
        /// </summary>
        public static void Execute(Document doc)
        {
            if (doc == null) return;
            PreparoFamilias.Invalidar(doc);
            PreparoFamilias.GarantirPronto(doc);
        }

        /// <summary>Repassa PreparoFamilias.UltimasPuladas.</summary>
        public static List<string> UltimasPuladas => PreparoFamilias.UltimasPuladas;

        /// <summary>Ultima mensagem do preparo das familias — para o diagnostico da faixa de progresso.</summary>
        public static string UltimaLinhaDiagnostico => PreparoFamilias.UltimaLinhaDiagnostico;
    }
}
