using System.Collections.Generic;
using System.Linq;

namespace CriarPranchasEngine
{
    // Uma opção de um parâmetro de escolha (um tipo, um elemento)
    public sealed class OpcaoDeParametro
    {
        /// <summary>
        /// -1 means no id.
        /// </summary>
        public long Id = -1;
        public string Nome = "";
    }

    // Um parâmetro de um elemento da folha, como aparece pra editar
    public sealed class ParametroDeElemento
    {
        public TipoDeParametro Tipo;
        public bool SomenteLeitura;
        public string Chave = "";
        public string Nome = "";
        public string Valor = "";
        /// <summary>
        /// Filled only when SomenteLeitura is set.
        /// </summary>
        public string Motivo = ""; // por que não é editável
        public List<OpcaoDeParametro> Opcoes = new List<OpcaoDeParametro>();
    }

    // Um elemento da folha, com a categoria em que aparece na listagem
    public sealed class ElementoNaFolha
    {
        public const string PRANCHA = "Prancha";
        public const string CARIMBOS = "Carimbos";
        public const string VISTAS = "Vistas";
        public const string TABELAS = "Tabelas";
        public const string IMAGENS = "Imagens";
        public const string ANOTACOES = "Anotações";
        public const string GRUPOS = "Grupos";
        public const string OUTROS = "Outros";

        /// <summary>
        /// The order in which categories are shown in the listing. Categoria must be one of these
        /// values.
        /// </summary>
        public static readonly string[] OrdemDasCategorias =
        {
            PRANCHA, CARIMBOS, VISTAS, TABELAS, IMAGENS, ANOTACOES, GRUPOS, OUTROS
        };

        public long Id = -1;
        public string Categoria = OUTROS;
        public string CategoriaRevit = "";
        public string Nome = "";
        public long VistaId = -1;
        public long GrupoId = -1;
        public string NomeGrupo = "";
        public bool TemCaixa;
        public double XMm;
        public double YMm;
        public double WMm;
        public double HMm;
        public bool Travado;
        public List<ParametroDeElemento> Parametros =
            new List<ParametroDeElemento>();

        public ParametroDeElemento Parametro(string chave)
        {
            return Parametros.FirstOrDefault(p => p.Chave == chave);
        }
    }

    // Os elementos de uma folha
    public sealed class ElementosDaFolha
    {
        public string ChaveFolha = "";
        public List<ElementoNaFolha> Elementos = new List<ElementoNaFolha>();
        /// <summary>
        /// Counts of elements that were left out of the listing, or that have no editable
        /// parameter.
        /// </summary>
        public int Omitidos;
        public int SemEditaveis;
        public string Aviso;

        public ElementoNaFolha Elemento(long id)
        {
            return Elementos.FirstOrDefault(e => e.Id == id);
        }
    }

    // Um valor de parâmetro mudado num elemento da folha
    public sealed class CampoDeElemento
    {
        public TipoDeParametro Tipo;
        public string ChaveFolha = "";
        public long ElementoId = -1;
        public string ChaveParametro = "";
        public string Valor = "";
        /// <summary>
        /// The value before the change. Comparing it with Valor tells whether the field changed.
        /// </summary>
        public string Original = "";
        public string RotuloElemento = "";
        public string NomeParametro = "";
        public string ValorExibido = "";
    }

    // A trava de um elemento da folha, mudada ou não
    public sealed class PinoDeElemento
    {
        public string ChaveFolha = "";
        public long ElementoId = -1;
        public string Rotulo = "";
        public bool Valor;
        /// <summary>
        /// Together with Valor, this says whether the pin actually changed.
        /// </summary>
        public bool Original;
    }
}
