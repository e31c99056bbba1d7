using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>
    /// Uma vista ou tabela que pode ir para uma prancha, como o ViewCollector a lê.
    /// </summary>
    public class PlaceableItem
    {
        public ElementId Id { get; set; }
        public string Name { get; set; } = "";
        public PlaceableType Type { get; set; }
        public string TypeLabel { get; set; } = "";
        public string IconSymbol { get; set; } = "";
        public string Discipline { get; set; } = "";
        public string Scale { get; set; } = "";        // "1:50"
        public string TipoRevit { get; set; }
        public string TituloNaFolha { get; set; } = "";
        public string MarcaVersao { get; set; }

        // tamanho no papel (mm)
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public TamanhoEmPapel Papel { get; set; }
        public bool CanBePlacedMultiple { get; set; }

        // em prancha
        public bool IsOnSheet { get; set; }
        public string SheetNumber { get; set; }

        public GeoVista Geo { get; set; }

        // modelo de vista; -1 = sem modelo
        public string ModeloDeVistaNome { get; set; }
        public bool ModeloControlaEscala { get; set; }
        public bool ModeloControlaRecorte { get; set; }
        public long ModeloVistaId { get; set; } = -1;

        // nível; NivelId < 0 = sem nível
        public long NivelId { get; set; } = -1;
        public string NivelUniqueId { get; set; }
        public string NivelNome { get; set; }
        public double NivelCota { get; set; }

        // marca RaltaTix da vista; PaiApiId < 0 = sem vista-pai
        public string Sigla { get; set; } = "";
        public string MarcaPapel { get; set; }
        public string MarcaArea { get; set; }
        public string MarcaSub { get; set; }
        public string MarcaNivelUid { get; set; }
        public string Ambiente { get; set; }
        public bool EhMaeDeDependentes { get; set; }
        public long PaiApiId { get; set; } = -1;
        /// <summary>Ids das plantas onde a marca (corte, elevação, detalhe) desta vista aparece.</summary>
        public List<long> MarcadoEm { get; set; }

        // navegador e prévia
        public List<string> PastasNavegador { get; set; }
        public string PreviaCaminho { get; set; }
        public string PreviaMotivo { get; set; }
    }

    /// <summary>
    /// A geometria da vista no modelo (pés): origem e eixos, recorte, linha do corte e cantos.
    /// </summary>
    public class GeoVista
    {
        public double[] Origem, Direita, Cima;
        public double[] RecorteOrigem, RecorteX, RecorteY;
        public double[] LinhaA, LinhaB;
        public double[] Outline;                 // minU, minV, maxU, maxV
        public int Escala;
        public double[] RecorteMin, RecorteMax;
        public bool TemRecorte;
        public List<double[]> Cantos;
        public double ZMin = double.NaN, ZMax = double.NaN;
    }
}
