using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace DetalhamentoArtemis.Colorizar
{
    /// <summary>Um template de vista ou uma vista.</summary>
    public class TemplateItem { public ElementId Id; public string Nome; public bool EhTemplate; public string Rotulo => (EhTemplate ? "📐 " : "🪟 ") + Nome; }

/// <summary>Um sistema com a cor a aplicar.</summary>
    public class SistemaCor { public ElementId SistemaId; public string Nome; public byte R, G, B; public Color ToRvtColor() => new Color(R, G, B); public string HexFormatado() => $"#{R:X2}{G:X2}{B:X2}"; }

/// <summary>Resultado da execucao, para o relatorio final.</summary>
    public class ResumoColorizacao { public int TemplatesAfetados, SistemasAplicados, FiltrosCriados; public List<string> Avisos = new List<string>(); }
}
