/*
 * Data contracts for the advanced-conditions configuration, plus plain types used while evaluating
 * it. A ConfiguracaoAvancada holds Categorias and Condicoes. Each Condicao points to a category by
 * CategoriaId and owns a tree of No nodes, each either a rule or a group of child nodes.
 * CondicaoContext carries an element's values into evaluation, and ResultadoAvaliacao with
 * CondicaoDisparada records what came out; these three carry no DataContract attributes.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace ListaMateriaisCore.CondicoesAvancadas
{
    /// <summary>
    /// EmitDefaultValue = false is set on every member, so nulls, zeros and false are left out of
    /// the serialized data. For example, a rule with Negado false and no ValorNum1 writes neither
    /// member.
    /// </summary>
    [DataContract]
    public class No
    {
        [DataMember(EmitDefaultValue = false)]
        public string Id { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Tipo { get; set; } // "Regra" | "Grupo"

        // --- campos da regra (Tipo == "Regra") ---

        [DataMember(EmitDefaultValue = false)]
        public CampoRegra? Campo { get; set; }

        // Quando Campo == ParametroCustom, o nome do parâmetro.
        [DataMember(EmitDefaultValue = false)]
        public string NomeParametroCustom { get; set; }

        /// <summary>
        /// Nullable, like Campo, so "not chosen yet" can be told apart from the enum's first value.
        /// The validator checks both through HasValue.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public OperadorRegra? Operador { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ValorTexto { get; set; }

        /// <summary>
        /// ValorNum1 serves Maior, Menor, IgualNum and Entre. ValorNum2 is the second bound and is
        /// required only by Entre.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public double? ValorNum1 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public double? ValorNum2 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool IgnorarCase { get; set; }

        // --- campos do grupo (Tipo == "Grupo") ---

        [DataMember(EmitDefaultValue = false)]
        public TipoComposicao? Composicao { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public List<No> Filhos { get; set; }

        // --- comum ---

        [DataMember(EmitDefaultValue = false)]
        public bool Negado { get; set; }

        /// <summary>
        /// DataContract serialization does not run constructors. These defaults (IgnorarCase true,
        /// an empty Filhos list) therefore hold for nodes created in code, while a node read from
        /// data lacking those members gets false and null.
        /// </summary>
        public No()
        {
            IgnorarCase = true;
            Filhos = new List<No>();
        }
    }

    [DataContract]
    public class Condicao
    {
        [DataMember(EmitDefaultValue = false)]
        public string Id { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Nome { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool Ativa { get; set; }

        /// <summary>
        /// Equal priorities across conditions are allowed, but the validator warns about them.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int Prioridade { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public No Raiz { get; set; }

        /// <summary>
        /// Must match the Id of an entry in ConfiguracaoAvancada.Categorias for the validator to
        /// accept the condition.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string CategoriaId { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ValorAtribuido { get; set; }

        public Condicao()
        {
            Ativa = true;
        }
    }

    [DataContract]
    public class Categoria
    {
        /// <summary>
        /// Must be unique across the configuration's categories. The factory fills it with a full
        /// 32-character GUID string.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Id { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Nome { get; set; }

        // Posição relativa na composição da Descrição (1, 2, 3...).
        [DataMember(EmitDefaultValue = false)]
        public int OrdemDescricao { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Separador { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ValorPadrao { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool Obrigatoria { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool RecebeFallbackDicionario { get; set; }

        // Opcional: nome do parâmetro cujo valor é validado contra esta categoria.
        [DataMember(EmitDefaultValue = false)]
        public string ParametroValidado { get; set; }

        public Categoria()
        {
            Separador = " ";
        }
    }

    [DataContract]
    public class ConfiguracaoAvancada
    {
        [DataMember(EmitDefaultValue = false)]
        public int SchemaVersion { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public List<Categoria> Categorias { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public List<Condicao> Condicoes { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool UsarFallbackDicionario { get; set; }

        public ConfiguracaoAvancada()
        {
            // Constructor defaults: schema 1, empty lists, and dictionary fallback on. As with the
            // other contracts, deserialization bypasses them.
            SchemaVersion = 1;
            Categorias = new List<Categoria>();
            Condicoes = new List<Condicao>();
            UsarFallbackDicionario = true;
        }
    }

    /// <summary>Todos os campos do elemento que uma regra pode usar como origem do valor.</summary>
    public class CondicaoContext
    {
        public string NomeMaterial { get; set; }
        public string NomeFamilia { get; set; }
        public string NomeTipo { get; set; }
        public string NomeSistema { get; set; }
        public string Descricao { get; set; }
        public string NomeParametro { get; set; }
        public string Diametro { get; set; }
        public double DiametroNum { get; set; }
        public string Angulo { get; set; }
        public double AnguloNum { get; set; }
        public double Comprimento { get; set; }
        public string ClasseRevit { get; set; }
        public string Categoria { get; set; }

        // Elemento de origem, para ler parâmetros de instância/tipo.
        internal object ElementoRaw { get; set; }
    }

    /// <summary>Uma condição que disparou na avaliação de um item.</summary>
    public class CondicaoDisparada
    {
        public string CondicaoId { get; set; }
        public string CondicaoNome { get; set; }
        public string CategoriaAlvo { get; set; }
        public string CategoriaNome { get; set; }
        public string ValorAtribuido { get; set; }
        public string TrilhaAvaliacao { get; set; }
    }

    /// <summary>Resultado da avaliação de UM item: a descrição composta + as decisões tomadas.</summary>
    public class ResultadoAvaliacao
    {
        public string DescricaoComposta { get; set; }
        public Dictionary<string, string> AtribuicoesPorCategoriaId { get; set; }
        public List<CondicaoDisparada> CondicoesQueDispararam { get; set; }
        public List<string> TrilhaCondicoesNaoDisparadas { get; set; }

        public bool AlgumaCondicaoDisparou
        {
            // Returns false both when the list is null and when it is empty.
            get { return CondicoesQueDispararam != null && CondicoesQueDispararam.Count > 0; }
        }

        public ResultadoAvaliacao()
        {
            // Collections start empty, so callers can add to them without null checks.
            AtribuicoesPorCategoriaId = new Dictionary<string, string>();
            CondicoesQueDispararam = new List<CondicaoDisparada>();
            TrilhaCondicoesNaoDisparadas = new List<string>();
        }
    }

}
