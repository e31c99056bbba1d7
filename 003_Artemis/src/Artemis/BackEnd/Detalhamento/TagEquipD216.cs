using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento;

sealed class TagEquipD216
{
    public IndependentTag Tag;
    public Reference Ref;
    public long IdAlvo;
    public CaixaTextoTag Cx;
    // Envoltoria do equipamento, em UV no plano da vista; TemEnvoltoria false = sem medida.
    public bool TemEnvoltoria;
    /// <summary>
    /// U0/V0 and U1/V1 are read only when TemEnvoltoria is true.
    /// </summary>
    public double EnvU0, EnvV0, EnvU1, EnvV1;
    public Element Alvo;
}
