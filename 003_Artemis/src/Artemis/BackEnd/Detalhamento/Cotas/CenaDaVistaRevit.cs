using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Artemis.BackEnd.Detalhamento.Cotas.Paredes;

namespace Artemis.BackEnd.Detalhamento.Cotas
{
    /// <summary>
    /// A cena da vista lida do Revit: a arvore (o mesmo formato da cena do lote), e ao lado dela o
    /// que o lancador de cotas precisa para referenciar: as linhas dos DWGs e as paredes (locais,
    /// de vinculo ou de IFC) por id, mais os tempos de cada leitura.
    /// </summary>
    public sealed class CenaDaVistaRevit
    {
        public Dictionary<string, object> Arvore = new Dictionary<string, object>();
        public List<LinhaDwgRevit> LinhasDwg = new List<LinhaDwgRevit>();
        public Dictionary<long, ParedeRevit> Paredes = new Dictionary<long, ParedeRevit>();
        public string TipoVista;
        public Dictionary<string, double> Tempos = new Dictionary<string, double>();

        public string TemposTexto()
        {
            return string.Join(", ", Tempos.Select(t => t.Key + " " + t.Value.ToString("0.00", CultureInfo.InvariantCulture) + "s"));
        }
    }

    /// <summary>Uma parede da cena: o elemento, o vinculo de onde veio (null se local) e a origem ("local", "vinculo", "ifc").</summary>
    public sealed class ParedeRevit
    {
        public Element Parede;
        public RevitLinkInstance Link;
        public string Origem;
    }
}

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes
{
    /// <summary>
    /// Uma linha (ou arco) de DWG importado, no modelo: pontas A e B, camada, a representacao estavel
    /// que a referencia para cotar, e, em arco, centro/raio/angulos no plano da vista (metros, graus).
    /// </summary>
    public sealed class LinhaDwgRevit
    {
        public ImportInstance Import;
        public string EstavelSimbolo;
        public XYZ A, B;
        public string Camada;
        public int PoliId = -1, PoliSeg;
        public long EstiloId;
        public bool EhArco, Ignorar;
        public double ArcCu, ArcCv, ArcR, ArcA0, ArcA1;
    }
}
