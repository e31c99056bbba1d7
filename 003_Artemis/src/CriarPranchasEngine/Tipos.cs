/*
 * Declares the shared enums and one struct used by the sheet-building engine. Several enums give a
 * second name to an existing value, so those pairs compare equal and cannot be told apart at run
 * time.
 */
namespace CriarPranchasEngine
{
    public enum AcaoNaImportacao
    {
        Pular,
        Reaproveitar,
        CriarDosDados,
        CriarTabela,
        CriarTabelaComOutroNome,
        CopiarDoPacote,
        ReservarLugar,
        SoAImagem,
        JaExiste,
    }

    public enum DestinoDoItem
    {
        Levar,
        LevarComRevisar,
        NaoLevar,
    }

    public enum EstadoLinha
    {
        Pronta,
        Aviso,
        Bloqueada,
        Desmarcada,
        JaExiste,
        Agendada,
        /// <summary>
        /// Erro and Ok reuse the numbers of Bloqueada and Pronta, so a switch cannot have separate
        /// cases for them, and ToString on that number may return either name.
        /// </summary>
        Erro = Bloqueada,
        Ok = Pronta,
    }

    public enum GravidadeDoAviso
    {
        Informa,
        Confirmar,
    }

    /// <summary>
    /// A default instance has Tipo Nenhuma, all coordinates zero and Motivo null.
    /// </summary>
    public struct MarcaNaImagem
    {
        public TipoMarca Tipo;
        public double X0;
        public double Y0;
        public double X1;
        public double Y1;
        public double OlharX;
        public double OlharY;
        public string Motivo;
    }

    public enum PlaceableType
    {
        PlantaBaixa,
        PlantaForro,
        PlantaArea,
        Elevacao,
        Corte,
        Vista3D,
        Detalhe,
        Legenda,
        Tabela,
        ListaMateriais,
        Outro,
        Desenho,
        Imagem,
        PlantaEngenharia,
        /// <summary>
        /// Material, Planta and FloorPlan only alias existing values; Enum.Parse accepts them, but
        /// ToString on those numbers may return either name of the pair.
        /// </summary>
        Material = ListaMateriais,
        Planta = PlantaBaixa,
        FloorPlan = PlantaBaixa,
    }

    public enum RegraZona
    {
        PorPavimento,
        Fixa,
        SoNesta,
    }

    /// <summary>
    /// Values follow declaration order, from 0 for CriarGrupo to 31 for LancarLayout, so inserting
    /// a member in the middle renumbers every member after it wherever the numbers are stored or
    /// compared.
    /// </summary>
    public enum TipoAlteracao
    {
        CriarGrupo,
        RenomearGrupo,
        EliminarGrupo,
        CriarPrancha,
        ApagarPrancha,
        MudarGrupo,
        MoverVista,
        ColocarVista,
        TirarVista,
        EditarVista,
        DesenharForma,
        ApagarForma,
        MoverForma,
        EditarParametro,
        RenumerarPrancha,
        RenomearPrancha,
        TrocarViewport,
        MoverTitulo,
        TravarTitulo,
        TravarVista,
        SiglaDaVista,
        TravarForma,
        TravarElemento,
        MoverImagem,
        TravarImagem,
        RecortarVista,
        LarguraDeColuna,
        Associacoes,
        EditarForma,
        EscalaDeDetalhe,
        AjusteInterno,
        LancarLayout,
    }

    /// <summary>
    /// Unlike PlaceableType, this enum has no aliases; each of its eleven members has its own
    /// number, starting from 0.
    /// </summary>
    public enum TipoDeItemDoLayout
    {
        VistaDeModelo,
        Legenda,
        VistaDeDesenho,
        Tabela,
        Imagem,
        Texto,
        Forma,
        GrupoDeDetalhe,
        FamiliaNaFolha,
        Carimbo,
        Area,
    }

    public enum TipoDeParametro
    {
        Texto,
        Inteiro,
        Numero,
        Medida,
        SimNao,
        Lista,
    }

    public enum TipoForma
    {
        Linha,
        Arco,
        Circulo,
        Retangulo,
        Poligono,
        Polilinha,
        Hachura,
        Texto,
    }

    public enum TipoMarca
    {
        Nenhuma,
        Retangulo,
        Linha,
    }
}
