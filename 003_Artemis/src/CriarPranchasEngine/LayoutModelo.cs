using System;
using System.Collections.Generic;
using System.Linq;

namespace CriarPranchasEngine
{
    // Um parâmetro de instância de imagem, como está no pacote (e no XML dos campos visíveis).
    public sealed class ParametroDoLayout
    {
        public string Nome = "";
        public string Valor = "";               // como vai para o decoder: "sim", "2,6 mm", "br"...
        /// <summary>
        /// False keeps the value already in the model instead of writing Valor.
        /// </summary>
        public bool Levar = true;               // false = guarda como está no modelo (coluna "Levar")
    }

    // Um item do snapshot. Coordenadas em milímetros, como no XML dos campos visíveis.
    public sealed class ItemDoLayout
    {
        public TipoDeItemDoLayout Tipo;
        public double XMm, YMm, WMm, HMm;

        public DestinoDoItem Destino;

        // Título relativo ao painel.
        public double TituloRelXMm, TituloRelYMm;
        public bool TituloFixo;

        public string Chave = "";
        public string Nome = "";
        public string Imagem = "";
        public long IdNoPacote = -1;

        // Imagem
        public string Familia = "";             // nome da família da imagem (o "Imagem" do decoder)
        public string TipoFamilia = "";         // nome do tipo (o "TipoFamilia" do decoder)
        public string Texto = "";
        public List<ParametroDoLayout> Parametros = new List<ParametroDoLayout>();
        public string TipoDeArea = "";
        public string TipoDeTitulo = "";

        public List<string> ImagensDentro = new List<string>();
        public int MostrarTitulo = 1;
    }

    // Coluna da tabela, para o decoder recriar como estava.
    public sealed class ColunaDaTabela
    {
        public string Campo = "";               // nome do campo (Name)
        public string Cabecalho = "";           // HeadingText ("Comp.", "PESO", "Comprimento")
        /// <summary>
        /// Zero means automatic width, not zero width.
        /// </summary>
        public double LarguraMm;                // 0 = automática
        public bool Oculta;
        public string ParametroId = "";
    }

    // Parâmetro de contagem na instância da tabela, para o decoder recriar antes de gravar.
    public sealed class ParametroDaTabela
    {
        public string Nome = "";
        /// <summary>
        /// Empty means shared without a GUID in the file.
        /// </summary>
        public string Guid = "";                // vazio = compartilhado sem GUID no arquivo
        public string TipoDeDado = "";
        public string Grupo = "";
        public bool PorInstancia = true;
        public List<string> Categorias = new List<string>();
    }

    // Definição de uma tabela de quantitativos (ViewSchedule).
    public sealed class DefinicaoDeTabela
    {
        public string Item = "";
        public string Nome = "";
        public string Categoria = "";
        public bool Itemizada = true;
        public List<ColunaDaTabela> Colunas = new List<ColunaDaTabela>();
        public List<string> Filtros = new List<string>();
        public List<string> Ordens = new List<string>();
        public List<ParametroDaTabela> Parametros = new List<ParametroDaTabela>();

        /// <summary>
        /// Two tables with the same category and the same visible fields, in order and
        /// case-insensitive, match even when named or headed differently. Hidden columns do not
        /// count.
        /// </summary>
        public string Assinatura()
        {
            // Forma da tabela: categoria e campos visíveis. Nome e texto de cabeçalho nao entram.
            return (Categoria ?? "").ToUpperInvariant() + "#" +
                   string.Join("|", Colunas.Where(c => !c.Oculta).Select(c => (c.Campo ?? "").Trim().ToUpperInvariant()));
        }
    }

    // Carimbo de revisão preservado.
    public sealed class CarimboDeArea
    {
        public double XMm, YMm, WMm, HMm;
        public string Item = "";
        public string Texto = "REVISAR";
        public double Graus = 35;
    }

    // Associação de posição entre dois itens do layout.
    public sealed class AssociacaoDoLayout
    {
        public int PontoFilho;
        public int PontoAlvo;
        public double EspacoX;                  // mm
        public double EspacoY;                  // mm
        public string Filho = "";
        public string Alvo = "";
        /// <summary>
        /// Restricts which axes the offset ties the child to its target: "X", "Y" or both.
        /// </summary>
        public string Eixos = "XY";             // "X", "Y" or "XY"
    }
}
