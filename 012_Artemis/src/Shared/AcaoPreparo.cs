namespace Artemis.Shared
{
    /// <summary>
    /// Default value is Preparar, the first member.
    /// </summary>
    public enum AcaoPreparo
    {
        Preparar,
        Conferir,
        Aguardar,
        ManterErro,
    }

    /// <summary>
    /// Default value is NaoIniciado, so a fresh field starts unstarted.
    /// </summary>
    public enum EstadoPreparo
    {
        NaoIniciado,
        Carregando,
        Pronta,
        Erro,
        Preparando = Carregando,
        Preparado = Pronta,
        Falhou = Erro,
    }

    /// <summary>
    /// Default value is NaoCalculavel, the first member.
    /// </summary>
    public enum AcaoEscrita
    {
        NaoCalculavel,
        Igual,
        VazioParaTexto,
        TextoParaTexto,
        TextoParaVazio,
    }

    /// <summary>
    /// Default value is Escrever, the first member.
    /// </summary>
    public enum DecisaoEscrita
    {
        Escrever,
        Igual,
        Sobrescrever,
        Preservar,
        PreservarMixto = Preservar,
    }

    public enum AcaoSetaNoTipoDeTag
    {
        JaCerto,
        JaConforme = JaCerto,
        Ajustar,
        SemParametro,
        SomenteLeitura,
        SemTipoSeta,
    }

    public enum PortaoSetaDaFamilia
    {
        PadraoAtual,
        PeloNome = PadraoAtual,
        PadraoAntiga,
        NomeLegado = PadraoAntiga,
        SoGuid,
        Terceiros,
    }

    public enum AcaoParametroProprio
    {
        JaVinculado,
        CompletarCategorias,
        Criar,
        ConflitoTipo,
        ConflitoHomonimo,
        SemCategoriaAlvo,
        NaoConferido,
        Delegado,
    }

    /// <summary>
    /// Shares several member names with AcaoParametroProprio, but the two are separate types.
    /// </summary>
    public enum AcaoVinculoShared
    {

        JaVinculado,
        CompletarCategorias,
        Criar,
        ConflitoTipo,
        ParametroDaPeca,
        SemCategoriaAlvo,
        ConflitoTipoSemCategoria,
        JaNaFamiliaDaPeca,
    }

    /// <summary>
    /// Default value is Manter, so an unset choice keeps the file.
    /// </summary>
    public enum AcaoArquivoFamiliaAntiga
    {
        Manter,
        Remover,
        MoverParaBackup,
    }
}
