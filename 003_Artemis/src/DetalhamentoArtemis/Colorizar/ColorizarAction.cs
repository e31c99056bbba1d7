using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace DetalhamentoArtemis.Colorizar
{
    /// <summary>
    /// Colorização por sistema: um filtro de vista por sistema de tubulação (tubos, conexões e
    /// acessórios cujo "Tipo de sistema" é aquele sistema) aplicado, com a cor do sistema, às
    /// vistas e templates escolhidos.
    /// </summary>
    public static class ColorizarAction
    {
        public const string PREFIXO_FILTRO = "RaltaTix - Sistema - ";

        private static readonly BuiltInCategory[] CATEGORIAS =
            { BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory };

        // cores iniciais dos sistemas, na ordem em que aparecem; o usuário troca na tela.
        private static readonly byte[][] PALETA =
        {
            new byte[] { 0, 112, 192 }, new byte[] { 192, 0, 0 }, new byte[] { 0, 153, 76 }, new byte[] { 255, 140, 0 },
            new byte[] { 112, 48, 160 }, new byte[] { 0, 176, 176 }, new byte[] { 153, 102, 51 }, new byte[] { 255, 0, 144 },
        };

        /// <summary>Os templates de vista e as vistas (sem folhas), templates primeiro, por nome.</summary>
        public static List<TemplateItem> ListarTemplates(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !(v is ViewSheet))
                .Select(v => new TemplateItem { Id = v.Id, Nome = v.Name, EhTemplate = v.IsTemplate })
                .OrderByDescending(t => t.EhTemplate).ThenBy(t => t.Nome).ToList();
        }

        /// <summary>Os sistemas de tubulação do projeto, cada um com a cor inicial da paleta.</summary>
        public static List<SistemaCor> ListarSistemas(Document doc)
        {
            var lista = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).Cast<Element>()
                .OrderBy(s => s.Name).ToList();
            return lista.Select((s, i) => new SistemaCor
            {
                SistemaId = s.Id, Nome = s.Name,
                R = PALETA[i % PALETA.Length][0], G = PALETA[i % PALETA.Length][1], B = PALETA[i % PALETA.Length][2]
            }).ToList();
        }

        /// <summary>Cria (ou reaproveita) o filtro de cada sistema e o aplica, com a cor, a cada alvo.</summary>
        public static ResumoColorizacao Aplicar(Document doc, IList<TemplateItem> alvos, IList<SistemaCor> sistemas)
        {
            var resumo = new ResumoColorizacao();
            var vistas = new List<View>();
            foreach (var a in alvos)
            {
                if (doc.GetElement(a.Id) is View v) vistas.Add(v);
                else resumo.Avisos.Add("Vista ou template não encontrado: " + a.Nome);
            }
            if (vistas.Count == 0 || sistemas.Count == 0) return resumo;

            var categorias = CATEGORIAS.Select(c => new ElementId(c)).ToList();
            var parametro = new ElementId(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
            using (var t = new Transaction(doc, "Colorizar por sistema"))
            {
                t.Start();
                foreach (var s in sistemas)
                {
                    var regra = new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(parametro, s.SistemaId));
                    string nome = PREFIXO_FILTRO + s.Nome;
                    var filtro = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement))
                        .Cast<ParameterFilterElement>().FirstOrDefault(f => f.Name == nome);
                    if (filtro == null)
                    {
                        filtro = ParameterFilterElement.Create(doc, nome, categorias, regra);
                        resumo.FiltrosCriados++;
                    }
                    else filtro.SetElementFilter(regra);

                    var cor = new OverrideGraphicSettings().SetProjectionLineColor(s.ToRvtColor());
                    foreach (var v in vistas)
                    {
                        if (!v.GetFilters().Contains(filtro.Id)) v.AddFilter(filtro.Id);
                        v.SetFilterOverrides(filtro.Id, cor);
                    }
                    resumo.SistemasAplicados++;
                }
                t.Commit();
            }
            resumo.TemplatesAfetados = vistas.Count;
            return resumo;
        }
    }
}
