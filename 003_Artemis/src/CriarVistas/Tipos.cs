/*
 * Declares the enums and two interfaces used when creating and editing views. IMotorEditor is the
 * contract an editor engine exposes: its name, id, the modes it supports, a snapshot method, an
 * apply method and the list of affected view ids. Several enums alias one member to another, so
 * those names share a single value.
 */
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace CriarVistas
{
    public enum AcaoNomePadraoCV
    {
        Igual,
        Renomear,
        MantidoAMao,
        Legado,
        NomeOcupado,
        NomeInvalido,
        /// <summary>
        /// Sem has the same number as Igual, so code that compares against either name matches
        /// both.
        /// </summary>
        Sem = Igual,
    }

    public enum AcaoTituloPadraoCV
    {
        SemTitulo,
        Igual,
        Retitular,
        MantidoAMao,
        Legado,
    }

    public enum ComoCasouCV
    {
        NaoExiste,
        PeloMarcador,
        PeloNomeLegado,
        NomeOcupado,
        /// <summary>
        /// Nenhum equals NaoExiste, and a default ComoCasouCV is that value.
        /// </summary>
        Nenhum = NaoExiste,
    }

    public enum Exibicao
    {
        Absoluto,
        DeltaParaFora,
        /// <summary>
        /// Altura and Planta are second names for the two existing values, not new states.
        /// </summary>
        Altura = Absoluto,
        Planta = DeltaParaFora,
    }

    public interface IMotorEditor
    {
        string NomeVista { get; }

        long VistaId { get; }

        IList<ModoEditor> Modos { get; }

        /// <summary>
        /// The result comes back as the return value, and a text reason comes back through the out
        /// parameter.
        /// </summary>
        FotoEditor Fotografar(ModoEditor modo, int versao, out string motivo);

        /// <summary>
        /// The return value is a string; the second result comes back through relidos as a
        /// name-to-double dictionary.
        /// </summary>
        string Aplicar(ModoEditor modo, IDictionary<string, double> valores, string nomeTransacao, out IDictionary<string, double> relidos);

        IList<long> VistasAfetadas { get; }

        BitmapSource ImagemReserva { get; }
    }

    public interface IMotorEditorCache
    {
        void Invalidar();
    }

    public enum LadoLimite
    {
        Nenhum,
        Topo,
        Base,
        Esquerda,
        Direita,
        Face3D,
        /// <summary>
        /// Profundidade shares value 0 with Nenhum, so a default LadoLimite reads as both.
        /// </summary>
        Profundidade = Nenhum,
    }

    public enum ModoEditor
    {
        Corte,
        PlantaRecorte,
        Caixa3D,
    }

    public enum ModoEscalaMaeCV
    {
        NaMae,
        Recriar,
        Erro,
    }

    public enum MotivoNomeCV
    {
        NomeJaUsado,
        SemNome,
        MesmoNome,
        Caractere,
        NaoCriada,
    }

    public enum TipoDetalhe
    {
        Corte,
        Tridimensional,
        Elevacao,
    }

    public enum TipoVistaEditor
    {
        Outra,
        Corte,
        Planta,
        Vista3D,
        /// <summary>
        /// Outro equals Outra, which is also the default value of the enum.
        /// </summary>
        Outro = Outra,
    }

    public enum VereditoMaeVazia
    {
        NaoEMae,
        Apagar,
        ComDependente,
        EmPrancha,
        VistaAtiva,
        PoupadaSemMarcador,
        PoupadaOutroPapel,
        PoupadaRenomeada,
    }
}
