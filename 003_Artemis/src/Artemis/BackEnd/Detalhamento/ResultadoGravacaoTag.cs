/*
 * Collects counters, fixed-size count arrays, lists of text lines, and a final transaction status,
 * error text and elapsed time, all as public mutable fields. It has no methods or checks of its
 * own, so the code that fills it decides what each field and array slot means.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Artemis.Shared;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    public sealed class ResultadoGravacaoTag
    {
        public CategoriaTagRaltaTix Categoria;
        public ResultadoGarantirParametrosTag Garantir;
        /// <summary>
        /// Starts as an empty string rather than null, so it can be read or concatenated before
        /// anything is assigned.
        /// </summary>
        public string Motor = "";
        /// <summary>
        /// The five slots are fixed, so an index outside 0 to 4 throws IndexOutOfRangeException
        /// instead of growing the array.
        /// </summary>
        public int[] FonteNivel = new int[5];
        public int AbaixoDoMaisBaixo;
        public int AninhadasPelaRaiz;
        /// <summary>
        /// Keys are compared ordinally, so names that differ only in letter case become separate
        /// entries.
        /// </summary>
        public Dictionary<string, int> Tipos = new(StringComparer.Ordinal);
        public int Universo, Medidas, MedicaoFalhou, SiglaFalhou, SiglaDaRegra, SiglaDaExcecao;
        /// <summary>
        /// Each of these arrays has exactly three slots, and writers and readers must use the same
        /// index for the same category; index 3 throws.
        /// </summary>
        public int[] Gravados = new int[3], VazioParaTexto = new int[3], TextoParaTexto = new int[3],
            TextoParaVazio = new int[3], Iguais = new int[3], NaoGravavel = new int[3], SemParametro = new int[3],
            DonoOutro = new int[3], Desatualizada = new int[3], Falhou = new int[3], NaoCalculavel = new int[3],
            ParametroNaoPronto = new int[3], ValorVelhoMantido = new int[3];
        public int Ligacoes, Diretas, ViaSaltos, SemTuboDesconectado, SemTuboAlemDoTeto, JuntasInternas,
            NaoTubulacao, EmpatesDeTubo, SemConector, Passagens, PontasDuplicadas;
        public int ControleAplicavel, ControleAcimaDe1mm;
        public int NiveisElevacaoDifere, NiveisVistos;
        public int TokensPol, TokensMm;
        public int SemLinhaNaTabela, ConvencaoNaoComercial, SemDiametroExterno,
            RegrasIlegiveis, Deltas, CamposRegraAplicados;
        /// <summary>
        /// CaixaTipo and CaixaModo have nine slots and CamposRegra has eight, so their index ranges
        /// are not interchangeable.
        /// </summary>
        public int[] CaixaTipo = new int[9], CaixaModo = new int[9], CamposRegra = new int[8];
        public int CaixaLidas, CaixaFalhou, LinhasCaixaOmitidas;
        /// <summary>
        /// These lists start empty rather than null, so callers can Add or enumerate without a null
        /// check.
        /// </summary>
        public List<string> LinhasCaixa = new();
        public List<string> LinhasDescoberta = new();
        public List<string> LinhasConexaoVirtual = new();
        public int ConexoesVirtuais, PecasConexaoVirtual, LinhasConexaoVirtualOmitidas, BuscasConexaoVirtual;
        public double MsConexaoVirtual;
        public int PeloConector, DescRodou, DescAplicou, DescDiamConector, DescDiamParametro, DescDiamNome,
            DescAltConector, DescAltParametro, DescComMotivo, DescFalhou, LinhasDescobertaOmitidas;
        public int[] RegraNivelConta = new int[4];
        public int[] FonteZConta = new int[3];
        public string PisosTexto = "";
        public List<string> MigracoesSigla = new();
        public List<string> Linhas = new();
        public System.Collections.Generic.List<string> LinhasNivelH = new();
        public int EscolhidoDifereAssociado, EscolhidoAcima, EscolhidoAbaixo, AlturaMudou,
            NivelHOmitidas, PisosLidos, PisosPavimento;
        /// <summary>
        /// Until assigned, Status holds the enum's zero value and Erro stays null.
        /// </summary>
        public TransactionStatus Status;
        public string? Erro;
        public long Ms;
    }
}
