using System;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>O usuario cancelou o lote: sobe pelos motores (que a relancam) ate o laco do lote.</summary>
    public class CancelamentoDoLote : OperationCanceledException
    {
    }
}
