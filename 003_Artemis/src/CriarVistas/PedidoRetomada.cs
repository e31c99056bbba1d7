namespace CriarVistas
{
    /// <summary>
    /// Criação interrompida pelo "Editar Modelo" do balão: o que a Configuração refaz ao voltar
    /// (<c>Tipo</c> "area", "sub" ou "revisar"; <c>AreaNome</c> é a área da sub-área pedida).
    /// </summary>
    public sealed class PedidoRetomada
    {
        public string Tipo { get; set; }
        public string AreaNome { get; set; }

        public override string ToString() => "tipo=" + Tipo + (AreaNome != null ? " | area=" + AreaNome : "");
    }
}
