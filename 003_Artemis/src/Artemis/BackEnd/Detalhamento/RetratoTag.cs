/*
 * Holds a plain record of public, mutable fields with no behavior or validation, so each value is
 * whatever the filling code assigns.
 */
namespace Artemis.BackEnd.Detalhamento;

public sealed class RetratoTag
{
    public long IdOriginal;
    public long Simbolo;
    public string Etapa;
    public int Receita;
    public string RefEstavel;
    public long Hospedeiro;
    public int Orientacao;
    public bool Leader;
    public int Condicao;
    /// <summary>
    /// Array fields start null and have no enforced length.
    /// </summary>
    public double[] Cabeca;
    public double[] Ponta;
    public double[] Cotovelo;
    public double[] CaixaMin;
    public double[] CaixaMax;
    public string Texto;
    public double Rotacao;
}
