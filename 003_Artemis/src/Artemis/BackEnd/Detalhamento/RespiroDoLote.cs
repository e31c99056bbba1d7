namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>Respiro entre as etapas de uma vista no lote, em ms: a interface do Revit atende a fila.</summary>
    public static class RespiroDoLote
    {
        public const int MsBase = 30;
    }
}
