namespace Artemis.BackEnd.Detalhamento
{
    public static partial class GravacaoTagPecaAcessorio
    {
        /// <summary>
        /// Marca da execucao para os caches de familias de tag dos motores: o lote aberto por
        /// BatchLog.Iniciar (cada execucao e um lote); vazio antes de qualquer lote, quando nada se
        /// reaproveita.
        /// </summary>
        public static string CacheLoteTeste => BatchLog.Lote > 0 ? "lote" + BatchLog.Lote : "";
    }
}
