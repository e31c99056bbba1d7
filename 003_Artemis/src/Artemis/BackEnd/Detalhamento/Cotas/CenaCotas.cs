#nullable enable
using System;
using System.Collections.Generic;

namespace Artemis.BackEnd.Detalhamento.Cotas;

/// <summary>
/// Recebe a cena do detalhe em JSON. A escala é informada por quem chama; sem ela, vale a da cena
/// ou 1:50.
/// </summary>
public class CenaCotas
{
    public Dictionary<string, object?> Dados;
    public int Escala;
    public bool? IncluirRepetidas;
    public Dictionary<string, object?>? SobreporCategorias;
    public List<string> LogConversor = new();

    public CenaCotas(Dictionary<string, object?> dados, int escala = 0)
    {
        Dados = dados ?? throw new ArgumentNullException(nameof(dados));
        // An explicit nonzero scale wins. Otherwise the scene's "escala" is used, truncated to an
        // int, and 50 when that is absent.
        Escala = escala != 0 ? escala : (dados.ContainsKey("escala") ? (int)J.Num(dados["escala"]) : 50);
    }

    public static CenaCotas DeJson(string json, int escala = 0)
        => new(J.Obj(JsonSimples.Parse(json)) ?? throw new FormatException("cena: o JSON nao e um objeto"), escala);

    public string ParaJson(bool indentar = false) => JsonSimples.Escrever(Dados, indentar);

    public string Nome => J.Str(Dados, "nome", "");

    /// <summary>'corte' ou 'planta'.</summary>
    public string TipoVista => J.Str(Dados, "tipo_vista", "");

    // ---------------------------------------------------------------- chamada

    /// <summary>Aponta o modo de construção da chamada no <c>tipo_cota</c> da cena
    /// ("gap" ou "fixa"), com a reserva fixa em milímetros.</summary>
    public void DefinirChamada(string modo, double fixaMm)
    {
        var tc = J.Obj(J.Get(Dados, "tipo_cota", null));
        // A missing "tipo_cota" is created and stored in Dados, so the change reaches the JSON
        // written by ParaJson.
        if (tc is null) { tc = new Dictionary<string, object?>(StringComparer.Ordinal); Dados["tipo_cota"] = tc; }
        tc["chamada"] = modo;
        tc["fixa_mm"] = fixaMm;
    }
}
