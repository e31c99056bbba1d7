/*
 * Declares three serializable enums for rule conditions: the field a rule reads, the operator it
 * applies and a composition kind. Under DataContractSerializer each member is written by its name,
 * so renaming or removing one changes the serialized form.
 */
using System.Runtime.Serialization;

namespace ListaMateriaisCore.CondicoesAvancadas
{
    /// <summary>
    /// On an enum marked [DataContract], only members that carry [EnumMember] can be serialized, so
    /// any new member needs the attribute as well.
    /// </summary>
    [DataContract]
    public enum CampoRegra
    {
        [EnumMember]
        NomeMaterial,
        [EnumMember]
        NomeFamilia,
        [EnumMember]
        NomeTipo,
        [EnumMember]
        NomeSistema,
        [EnumMember]
        Descricao,
        [EnumMember]
        Diametro,
        [EnumMember]
        Angulo,
        [EnumMember]
        Comprimento,
        [EnumMember]
        ClasseRevit,
        [EnumMember]
        Categoria,
        [EnumMember]
        ParametroCustom,
        [EnumMember]
        NomeParametro,
    }

    [DataContract]
    public enum OperadorRegra
    {
        [EnumMember]
        Contem,
        [EnumMember]
        NaoContem,
        [EnumMember]
        Igual,
        [EnumMember]
        Diferente,
        [EnumMember]
        ComecaCom,
        [EnumMember]
        TerminaCom,
        [EnumMember]
        Regex,
        [EnumMember]
        Maior,
        [EnumMember]
        Menor,
        [EnumMember]
        IgualNum,
        [EnumMember]
        Entre,
        [EnumMember]
        Existe,
        [EnumMember]
        NaoExiste
    }

    [DataContract]
    public enum TipoComposicao
    {
        [EnumMember]
        E,
        [EnumMember]
        OU,
    }
}
