using System.Collections.Generic;

namespace Artemis.Shared
{
    /// <summary>Um <b>parâmetro</b> da família de caixa de luz — valor ordinal ou texto.</summary>
    public sealed class ParametroCaixa
    {
        /// <summary>Nome.</summary>
        public string Nome;

        /// <summary><c>true</c> → parâmetro de tipo; <c>false</c> → de instância.</summary>
        public bool DoTipo;

        /// <summary>Classe de dado do Revit.</summary>
        public DadoParametroCaixa Dado;

        /// <summary>Valor ordinal (válido quando <c>Dado == Inteiro</c>).</summary>
        public double Valor;

        /// <summary>Valor textual (válido quando <c>Dado == Texto</c>).</summary>
        public string Texto;
    }

    /// <summary>Uma entrada do <b>catálogo de caixas</b>: identifica uma subfamília e sua capacidade.</summary>
    public sealed class EntradaCaixa
    {
        /// <summary>Sigla da família na legenda da regra de classificação.</summary>
        public string Sigla;

        /// <summary>Rótulo pelo qual o produto é reconhecido como caixa de luz na regra.</summary>
        public string RotuloRegra;

        /// <summary>Nome da família no Revit.</summary>
        public string Familia;

        /// <summary>Nome do tipo no Revit.</summary>
        public string Tipo;

        /// <summary><c>true</c> para subfamílias aninhadas.</summary>
        public bool Aninhado;

        /// <summary>Dimensões da caixa do tipo em cm.</summary>
        public double CaixaDxCm, CaixaDyCm, CaixaDzCm;

        /// <summary>A capacidade: parâmetros com seus valores.</summary>
        public List<ParametroCaixa> Parametros = new List<ParametroCaixa>();

        /// <summary>Quantidade de ligações com tubo; <c>-1</c> = não aferida.</summary>
        public int LigacoesComTubo = -1;

        /// <summary>Diâmetros nominais (mm) das ligações com tubo.</summary>
        public List<double> DiametrosMm = new List<double>();
    }

    /// <summary>Classe de um parâmetro na regra de caixas.</summary>
    public sealed class ClasseParametroCaixa
    {
        /// <summary>Dimensão associada ao parâmetro.</summary>
        public DimensaoCaixa Dimensao;

        /// <summary>Força do parâmetro.</summary>
        public int Forca;

        /// <summary>Margem do tipo letra L.</summary>
        public bool LetraL;

        /// <summary>Face da dimensão.</summary>
        public int Face = 1;

        /// <summary>Motivo da classificação.</summary>
        public string Motivo = "";
    }

    /// <summary>Medida da caixa de um tipo (cm e L).</summary>
    public sealed class MedidaCaixa
    {
        /// <summary>
        /// Lengths are in centimetres and the volume is in litres, as the class summary states.
        /// </summary>
        public double ComprimentoCm;
        public double LarguraCm;
        public double ProfundidadeCm;
        public double VolumeL;

        public bool ProfundidadeDeAlturaSolta;

        public bool Externa;

        // Fonte de cada eixo e do volume.
        public string FonteC = "";
        /// <summary>
        /// Each axis and the volume have their own source text, and these default to "" rather than
        /// null.
        /// </summary>
        public string FonteL = "";
        public string FonteP = "";
        public string FonteV = "";
        public string Unidade = "";

        /// <summary>Diagnóstico dos candidatos descartados.</summary>
        public string Descartes = "";
    }

    /// <summary>O que o Tag decidiu fazer com uma caixa de luz.</summary>
    public sealed class ResultadoCaixaTag
    {
        /// <summary>
        /// This carries the diameter and height texts decided for one light box, along with its
        /// measurement and the rule applied.
        /// </summary>
        public TipoCaixa Tipo;
        public ModoTextoCaixa Modo;
        public bool Aplicou;
        public string Diametro;
        public string Altura;
        public MedidaCaixa Medida;
        public CampoPorRegra Regra;
    }
}

namespace Artemis.Shared
{
    /// <summary>Regras da caixa da tag.</summary>
    public static class CaixaTag
    {
        /// <summary>Parametro gravado pelo proprio plugin ("RaltaTix - ..."): nao e medida da peca.</summary>
        public static bool DoPlugin(string nome)
        {
            return !string.IsNullOrWhiteSpace(nome) && nome.Trim().StartsWith("RaltaTix", System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
