using System;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento;

// Uma tag do lote para o D-210: a tag, o alvo, a regua "dentro do corpo" (UV) e as caixas medidas.
internal sealed class ItemPontaD210
{
    public IndependentTag Tag;
    public Reference Ref;
    public long IdAlvo;
    public Func<double, double, bool> Dentro;     // null = sem regua (NAO SEI)
    public string Regua;                          // "mascara" ou "envoltoria"
    public double ResolucaoMm;                    // celula da regua, em mm de papel
    public bool TemCaixaCorpo;
    public double CorpoU0, CorpoV0, CorpoU1, CorpoV1;
    public bool TemCaixaTexto;
    public double TxOffU, TxOffV, TxMeiaU, TxMeiaV; // caixa de texto relativa a cabeca
}
