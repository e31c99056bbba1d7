using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Sub-areas de uma vista para a densidade de tags: a vista-mae divide-se nas suas vistas
    /// dependentes (cada recorte e uma sub-area); uma vista dependente e inteira uma sub-area. O
    /// ajuste das sub-areas vem do Detalhar Vistas (chave dv_subareas, "tipo=ligado:densidade:
    /// ligadoNaVista", so os tipos em que a sub-area difere da vista). Null quando a vista nao tem
    /// sub-areas ou o tipo nao difere: tudo segue as preferencias.
    /// </summary>
    public sealed class DensidadePorRegiao
    {
        private readonly List<BoundingBoxXYZ> _recortes = new List<BoundingBoxXYZ>();
        private readonly bool _vistaInteira, _ligada;
        private readonly int _densidade;
        private readonly string _tipo;

        private DensidadePorRegiao(string tipo, bool ligada, int densidade, bool vistaInteira)
        {
            _tipo = tipo; _ligada = ligada; _densidade = densidade; _vistaInteira = vistaInteira;
        }

        /// <summary>etapa: "05.4 conexoes" etc. (o tipo e a ultima palavra); sessao: a sessao de tubo, que e o tipo.</summary>
        public static DensidadePorRegiao DaVista(View view, string etapa, string sessao)
        {
            if (view == null) return null;
            string tipo = !string.IsNullOrEmpty(sessao) ? sessao : (etapa ?? "").Substring((etapa ?? "").LastIndexOf(' ') + 1);
            foreach (string parte in (CfgLeitura.LerStrCfg("dv_subareas", "") ?? "").Split(','))
            {
                int eq = parte.IndexOf('=');
                if (eq <= 0 || !string.Equals(parte.Substring(0, eq).Trim(), tipo, StringComparison.OrdinalIgnoreCase)) continue;
                string[] v = parte.Substring(eq + 1).Split(':');
                int dens;
                if (v.Length < 2 || !int.TryParse(v[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out dens)) dens = -1;
                ElementId prim = view.GetPrimaryViewId();
                var r = new DensidadePorRegiao(tipo, v[0] == "1", dens, prim != null && prim != ElementId.InvalidElementId);
                if (!r._vistaInteira && view.Document != null)
                    foreach (ElementId id in view.GetDependentViewIds())
                    {
                        View dep = view.Document.GetElement(id) as View;
                        if (dep != null && dep.CropBoxActive && dep.CropBox != null) r._recortes.Add(dep.CropBox);
                    }
                return r._vistaInteira || r._recortes.Count > 0 ? r : null;
            }
            return null;
        }

        /// <summary>A sub-area do elemento (pelo centro da caixa), ou -1 fora de todas.</summary>
        public int Indice(Element el)
        {
            if (_vistaInteira) return 0;
            BoundingBoxXYZ bb = el == null ? null : el.get_BoundingBox(null);
            if (bb == null) return -1;
            XYZ c = (bb.Min + bb.Max) * 0.5;
            for (int i = 0; i < _recortes.Count; i++)
            {
                BoundingBoxXYZ rc = _recortes[i];
                XYZ p = rc.Transform == null ? c : rc.Transform.Inverse.OfPoint(c);
                if (p.X >= rc.Min.X && p.X <= rc.Max.X && p.Y >= rc.Min.Y && p.Y <= rc.Max.Y) return i;
            }
            return -1;
        }

        public bool Desligado(int indice) => indice >= 0 && !_ligada;

        /// <summary>A densidade (%) da sub-area; fora dela, ou sem densidade propria, a padrao.</summary>
        public int Densidade(int indice, int padrao) => indice >= 0 && _densidade >= 0 ? _densidade : padrao;

        public static string Sufixo(int indice) => indice < 0 ? "" : " | sub-area " + indice.ToString(CultureInfo.InvariantCulture);

        public string Resumo()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}: {1}, {2}, densidade {3}", _tipo,
                _vistaInteira ? "a vista inteira" : _recortes.Count + " recortes", _ligada ? "ligada" : "desligada",
                _densidade >= 0 ? _densidade + "%" : "da vista");
        }
    }
}
