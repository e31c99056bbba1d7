using System;
using System.Windows.Threading;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    /// <summary>
    /// O que a janela pede ao Revit.
    /// </summary>
    public sealed class PonteRevit
    {
        /// <summary>
        /// Pede ao Revit que execute uma acao. Devolve se o pedido foi aceito.
        /// </summary>
        public Func<Action, bool, bool> Pedir;

        /// <summary>
        /// Thread do executor do Revit.
        /// </summary>
        public int ThreadDoRevit;
    }
}
