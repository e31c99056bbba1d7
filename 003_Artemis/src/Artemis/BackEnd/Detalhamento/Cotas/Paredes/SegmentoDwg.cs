/*
 * A DWG drawing segment, either a straight line or an arc, with its layer and an id. Each factory
 * sets one kind and maps a null layer to "0".
 */
namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes
{
    /// <summary>
    /// Segmento do DWG: linha (x0,y0,x1,y1) ou arco (cx,cy,r,a0,a1), com a camada.
    /// </summary>
    public sealed class SegmentoDwg
    {
        public double X0, Y0, X1, Y1;
        /// <summary>
        /// SegsDoRecorte overwrites this with the segment's position in the cropped list.
        /// </summary>
        public string Id;
        public double Largura;     // LWPOLYLINE com espessura
        public bool EhArco;
        public double Cx, Cy, Raio, AnguloIni, AnguloFim;   // arco: graus

        public static SegmentoDwg Linha(double x0, double y0, double x1, double y1, string camada, string id = null,
                                        double largura = 0) =>
            new SegmentoDwg { X0 = x0, Y0 = y0, X1 = x1, Y1 = y1, Camada = camada ?? "0", Id = id, Largura = largura };

        /// <summary>
        /// Only the arc fields are set; X0 to Y1 stay zero, so EhArco decides which fields are
        /// meaningful.
        /// </summary>
        public static SegmentoDwg Arco(double cx, double cy, double r, double a0Graus, double a1Graus,
                                       string camada, string id = null) =>
            new SegmentoDwg { EhArco = true, Cx = cx, Cy = cy, Raio = r, AnguloIni = a0Graus, AnguloFim = a1Graus,
                              Camada = camada ?? "0", Id = id };

        public string Camada = "0";
    }
}
