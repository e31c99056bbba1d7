using System;

namespace Artemis.BackEnd.Detalhamento
{
    public static partial class EtapasEmVoo
    {
        /// <summary>Marcada pelo calculo em voo na linha em que ele roda.</summary>
        [ThreadStatic] internal static bool _foraDoRevit;

        /// <summary>Esta linha roda um calculo em voo (fora da linha do Revit): nada de gravar no documento.</summary>
        public static bool ForaDoRevit => _foraDoRevit;
    }
}
