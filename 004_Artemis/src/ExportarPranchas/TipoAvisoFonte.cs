namespace ExportarPranchas
{
    /// <summary>Tipo do aviso do pré-voo de fontes: fonte ausente na máquina ou Bahnschrift em negrito no PDF.</summary>
    public enum TipoAvisoFonte { FonteAusente, BahnschriftNegrito }
}
