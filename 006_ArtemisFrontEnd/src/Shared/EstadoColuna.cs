using System;
using System.Collections.Generic;

namespace Artemis.FrontEnd.Shared;

/// <summary>Veredito avaliado no Revit do sentido da coluna de uma folha.</summary>
public sealed class SentidoColunaResolvido
{
    /// <summary>
    /// Either of the two strings, or null when ModoA is set.
    /// </summary>
    public string Tipo;                   // "direto" | "invertido" | null quando ModoA
    public bool Varia;
    public bool ModoA;                    // folha sem nenhum tipo compatível na lista
    public bool TipoAusente;              // a seleção dos tipos preenchidos aponta um tipo que o modelo não tem
    public int Casados;                   // peças concretas (elbows + fabricados) localizadas no modelo
    public string Familia = "";           // família observada nas peças (vazia se genéricas)
    public int ComFamiliaDoItem;          // do casado, quantos usam a família observada
    public List<string> Detalhe = new();  // exposição: diâmetro e geometria da peça de cada tipo
    /// <summary>
    /// Both lists start empty, never null.
    /// </summary>
    public List<string> CamposForaDaTela = new();  // campos que casaram no Revit mas não estão na tela
}

/// <summary>
/// Estado da janela de mapeamento de uma coluna: os tipos e a família por
/// folha, o aval de invertido e o estado do filtro por família. Compartilhado
/// com a janela da família para os dois abrirem com o mesmo entendimento.
/// </summary>
public sealed class EstadoMapeamentoColuna
{
    /// <summary>
    /// Keyed by folha with the type name as the value. Both windows receive the same instance.
    /// </summary>
    public IDictionary<string, string> Tipos = new Dictionary<string, string>();
    public bool ModoFamilia;
    /// <summary>
    /// This is null when the folhas' families disagree.
    /// </summary>
    public string SelFam;  // null = famílias incoerentes
    // Devolve os tipos de uma família.
    public Func<string, IList<string>> TiposDaFamilia;
}
