using System.Collections.Generic;
using Artemis.Shared;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Piso (nivel) do modelo: elevacao em pes, se e pavimento, se a elevacao difere, id e nome.
    /// </summary>
    public sealed class PisoDoModelo
    {
        /// <summary>
        /// Elevation is in feet, the same unit as the head tolerance and the other *Ft fields.
        /// </summary>
        public double ElevFt;
        public bool Pavimento;
        public bool ElevacaoDifere;
        /// <summary>
        /// -1 means no id is set; ids are non-negative longs elsewhere in this code.
        /// </summary>
        public long Id = -1;
        public string Nome = "";
    }

    /// <summary>
    /// Escolha de um piso: se so pavimentos contam, se ficou abaixo do mais baixo e o indice escolhido (-1 = nenhum).
    /// </summary>
    public sealed class EscolhaPiso
    {
        public bool SoPavimentos;
        public bool AbaixoDoMaisBaixo;
        /// <summary>
        /// -1 means no floor was chosen; any other value is an index into the caller's floor list.
        /// </summary>
        public int Indice = -1;
    }

    /// <summary>
    /// Medicao de uma peca: nivel e nivel associado, origem Z, contagens das ligacoes de tubo encontradas e
    /// dados das conexoes virtuais.
    /// </summary>
    public sealed class MedicaoPeca
    {
        public bool EhPassagem;
        public bool TemNivel;
        public double ElevNivelFt;
        /// <summary>
        /// Stays -1 when no level was found; TemNivel is the flag to check, not the id.
        /// </summary>
        public long NivelId = -1;
        public string NivelNome = "";
        public FonteNivel Fonte;
        public bool NivelElevacaoDifere;
        public RegraNivel Regra;
        public bool AbaixoDoMaisBaixo;
        public bool TemNivelAssociado;
        public double ElevAssociadoFt;
        public bool AssociadoElevacaoDifere;
        public FonteZOrigem FonteZ;
        public int Diretas;
        public int ViaSaltos;
        public int SemTuboDesconectado;
        public int SemTuboAlemDoTeto;
        public int JuntasInternas;
        public int NaoTubulacao;
        public int NaoEnd;
        public int EmpatesDeTubo;
        public int ConectoresIlegiveis;
        public int PontasDuplicadas;
        public int ConexoesVirtuais;
        public int BuscasConexaoVirtual;
        public double MsConexaoVirtual;
        public bool ControleAplicavel;
        public double ControleBaseMm;
        /// <summary>
        /// Lists start out empty and non-null, so callers can add items or enumerate them without a
        /// null check.
        /// </summary>
        public List<LigacaoMedida> Ligacoes = new List<LigacaoMedida>();
        public long NivelAssociadoId = -1;
        public string NivelAssociadoNome = "";
        /// <summary>
        /// NaN marks that no Z origin was measured; comparisons against NaN are always false, so
        /// test it with double.IsNaN.
        /// </summary>
        public double ZOrigemFt = double.NaN;
        public long IdRaiz = -1;
        public List<string> LinhasConexaoVirtual = new List<string>();
        public List<string> TiposDeTubo = new List<string>();
    }
}
