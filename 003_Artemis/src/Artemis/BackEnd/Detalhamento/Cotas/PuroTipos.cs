/*
 * Two plain data holders with public fields and no logic: InfoResolver gathers counts, timings and
 * lists of records, and ResultadoInterno bundles result lists, a log and one InfoResolver.
 */
using System.Collections.Generic;

namespace Artemis.BackEnd.Detalhamento.Cotas;

public class InfoResolver
{
    public int NCandidatas, NLeque;
    public double TempoS, TempoGeracaoS;
    public int Pontos, Lancadas, Apagadas;
    public int NaoProvadas;
    /// <summary>
    /// Keys compare ordinally, so matching is case-sensitive and culture-independent.
    /// </summary>
    public OrdDict<string, List<TabComb>> Combinacoes = new(System.StringComparer.Ordinal);
    public List<(string id, Vet p, Vet d, string txt, bool dupla)> Unioes = new();
    public string Modo = "";
    public List<(Cota cdo, int n, List<string> cad)> Repetidas = new();
    public List<string> RepetidasCadeia = new();
    public List<string> Paredes = new();
    public List<TagReg> TagsNovas = new();
    public List<(string ident, double seg)> Fases = new();
    /// <summary>
    /// Internal, so unlike the other fields it is visible only inside this assembly.
    /// </summary>
    internal List<(Escolha c, int rk)> ApagadasProvadas = new();
    public List<(string host, List<string> cad, List<string> desist)> Resgates = new();
}


public class ResultadoInterno
{
    /// <summary>
    /// These fields have no initializer, so unlike InfoResolver's lists they stay null until
    /// assigned.
    /// </summary>
    public List<Escolha> Escolhidas;
    public List<GeoCota> Fixas;
    public List<(string id, string txt)> Relatorio;
    public InfoResolver Info;
    public int CacheN;
    public List<string> Log;
}
