/*
 * Builds a downward offset in a horizontal pipe around the clicked point. It cuts the pipe twice,
 * drops the middle segment, adds a vertical pipe at each cut and joins each vertical pipe with two
 * elbows. Aplicar validates the pipe and the position first and returns a ResultadoDesvio with a
 * message instead of throwing. CriarPrumada copies system, type, level and diameter from a
 * neighbouring pipe, and PegarConectorEm picks the connector to join at each point. All work runs
 * inside the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace ProdutividadeArtemis.DesviarVigas
{
    /// <summary>
    /// Outcome of Aplicar. Sucesso starts false and is set only after the cuts and joins ran;
    /// NovosElementos lists the created risers and elbows plus the two new pipe segments.
    /// </summary>
    public class ResultadoDesvio
    {
        public bool Sucesso;
        public string Mensagem;
        public List<ElementId> NovosElementos = new List<ElementId>();
    }

    /// <summary>Desvio de tubo: quebra um tubo horizontal em 2 pontos, a uma distância
    /// (igual ao rebaixamento) de cada lado da posição clicada, rebaixa o trecho do meio
    /// (Z = Z_tubo - rebaixamento) e liga os trechos com 2 elbows.
    /// A transação fica a cargo de quem chama.</summary>
    public static class DesviarVigasAction
    {
        /// <summary>
        /// 304.8 mm per foot; Revit's internal length unit is feet.
        /// </summary>
        const double MM_TO_FT = 1.0 / 304.8;
        const double TOL = 0.0001;

        public static ResultadoDesvio Aplicar(
            Document doc,
            ElementId tuboId,
            XYZ pontoCentroDesvio,
            double rebaixamentoMm)
        {
            var r = new ResultadoDesvio { Sucesso = false };
            var pipe = doc.GetElement(tuboId) as Pipe;
            if (pipe == null) { r.Mensagem = "Elemento selecionado nao e um tubo."; return r; }

            var lc = pipe.Location as LocationCurve;
            if (lc == null) { r.Mensagem = "Tubo sem LocationCurve."; return r; }

            var pontoIni = lc.Curve.GetEndPoint(0);
            var pontoFim = lc.Curve.GetEndPoint(1);
            // The two ends may differ in Z by at most 0.05 ft, about 15 mm.
            if (Math.Abs(pontoIni.Z - pontoFim.Z) > 0.05) { r.Mensagem = "Tubo nao e horizontal — aplique em um tubo horizontal."; return r; }

            // Flattened to the XY plane so the cut points below keep the Z of the start point.
            var dir = (pontoFim - pontoIni).Normalize();
            // Garante direção XY pura (sem componente Z)
            dir = new XYZ(dir.X, dir.Y, 0).Normalize();

            double comprimentoTubo = lc.Curve.Length;
            // The same value serves as the horizontal distance on each side of the click and as
            // the drop, so the offset has equal legs. For example, 300 mm gives about 0.984 ft
            // each way.
            double desvioFt = rebaixamentoMm * MM_TO_FT;
            if (desvioFt <= 0) { r.Mensagem = "Rebaixamento deve ser maior que zero."; return r; }

            // Projeta o ponto na curva para achar a distância ao longo do tubo
            double distProj;
            try
            {
                var projecao = lc.Curve.Project(pontoCentroDesvio);
                if (projecao == null) { r.Mensagem = "Nao foi possivel projetar o ponto sobre o tubo."; return r; }
                // Turns the curve parameter of the projected point into a distance from the start,
                // e.g. a normalized 0.5 on a 10 ft pipe gives 5 ft.
                distProj = lc.Curve.Length * lc.Curve.ComputeNormalizedParameter(projecao.Parameter);
            }
            catch { r.Mensagem = "Erro projetando o ponto sobre o tubo."; return r; }

            // Verifica folga mínima nas extremidades
            if (distProj < desvioFt + 0.05 || distProj > comprimentoTubo - desvioFt - 0.05)
            {
                // Both cuts plus a 0.05 ft margin must fit inside the pipe. With 0.984 ft on a 10
                // ft pipe, the click must lie between about 1.03 ft and 8.97 ft from the start.
                r.Mensagem = "Ponto de desvio muito proximo das extremidades do tubo. Posicione no meio.";
                return r;
            }

            // With the click at 5 ft and a 0.984 ft offset, the cuts fall at about 4.016 ft and
            // 5.984 ft along the pipe.
            var pontoCorte1 = pontoIni + dir * (distProj - desvioFt);
            var pontoCorte2 = pontoIni + dir * (distProj + desvioFt);

            // Pontos do trecho desceso (mesmo XY, Z rebaixado)
            var pontoCorteBaixo1 = pontoCorte1 - new XYZ(0, 0, desvioFt);
            var pontoCorteBaixo2 = pontoCorte2 - new XYZ(0, 0, desvioFt);

            try
            {
                // 1) Quebra o tubo original em 3: corta no 1º ponto e depois
                // corta a parte nova no 2º ponto.
                ElementId parte1Id = PlumbingUtils.BreakCurve(doc, pipe.Id, pontoCorte1);
                if (parte1Id == ElementId.InvalidElementId)
                { r.Mensagem = "Falha ao cortar o tubo no primeiro ponto."; return r; }

                // The second cut is made on the piece returned by the first. From here on, the
                // code treats the original pipe as the part before the first cut, parte1Id as the
                // middle part and parte2Id as the part after the second cut.
                ElementId parte2Id = PlumbingUtils.BreakCurve(doc, parte1Id, pontoCorte2);
                if (parte2Id == ElementId.InvalidElementId)
                { r.Mensagem = "Falha ao cortar o tubo no segundo ponto."; return r; }

                // 2) Rebaixa o trecho do meio
                var trechoDesceso = doc.GetElement(parte1Id) as Pipe;
                if (trechoDesceso != null)
                {
                    var lcTrecho = trechoDesceso.Location as LocationCurve;
                    // Replacing the curve moves the middle part straight down by the drop while
                    // keeping the XY of its ends.
                    if (lcTrecho != null)
                        lcTrecho.Curve = Line.CreateBound(pontoCorteBaixo1, pontoCorteBaixo2);
                }

                // 3) Liga os trechos com 2 elbows, pelos conectores mais proximos de cada ponto
                var pipeSuperior = doc.GetElement(pipe.Id) as Pipe;
                var pipeSuperiorDir = doc.GetElement(parte2Id) as Pipe;

                // On each side the connectors are chosen by nearness to the cut point: the upper
                // pipe at the raised cut and the middle part at its lowered end. If either is not
                // found, that side gets no riser or elbows, and the result still reports success.
                if (pipeSuperior != null && trechoDesceso != null)
                {
                    var conn1Sup = PegarConectorEm(pipeSuperior, pontoCorte1);
                    var conn1Inf = PegarConectorEm(trechoDesceso, pontoCorteBaixo1);
                    if (conn1Sup != null && conn1Inf != null)
                    {
                        // The riser runs from the raised cut down to the lowered one. One elbow
                        // joins it to the upper pipe and another joins it to the middle part.
                        var prumada1 = CriarPrumada(doc, pipeSuperior, pontoCorte1, pontoCorteBaixo1);
                        r.NovosElementos.Add(prumada1.Id);
                        var elbow1 = doc.Create.NewElbowFitting(conn1Sup, PegarConectorEm(prumada1, pontoCorte1));
                        if (elbow1 != null) r.NovosElementos.Add(elbow1.Id);
                        var elbow1b = doc.Create.NewElbowFitting(PegarConectorEm(prumada1, pontoCorteBaixo1), conn1Inf);
                        if (elbow1b != null) r.NovosElementos.Add(elbow1b.Id);
                    }
                }

                if (trechoDesceso != null && pipeSuperiorDir != null)
                {
                    var conn2Sup = PegarConectorEm(trechoDesceso, pontoCorteBaixo2);
                    var conn2Inf = PegarConectorEm(pipeSuperiorDir, pontoCorte2);
                    if (conn2Sup != null && conn2Inf != null)
                    {
                        // On the second side the riser runs upward, from the lowered end of the
                        // middle part to the second cut, and takes its properties from the pipe
                        // after that cut.
                        var prumada2 = CriarPrumada(doc, pipeSuperiorDir, pontoCorteBaixo2, pontoCorte2);
                        r.NovosElementos.Add(prumada2.Id);
                        var elbow2 = doc.Create.NewElbowFitting(conn2Sup, PegarConectorEm(prumada2, pontoCorteBaixo2));
                        if (elbow2 != null) r.NovosElementos.Add(elbow2.Id);
                        var elbow2b = doc.Create.NewElbowFitting(PegarConectorEm(prumada2, pontoCorte2), conn2Inf);
                        if (elbow2b != null) r.NovosElementos.Add(elbow2b.Id);
                    }
                }

                // The split segments are listed last, after the risers and elbows.
                r.NovosElementos.Add(parte1Id);
                r.NovosElementos.Add(parte2Id);
                r.Sucesso = true;
                r.Mensagem = "Desvio criado.";
            }
            catch (Exception ex)
            {
                r.Mensagem = "Erro ao criar desvio: " + ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Creates a vertical pipe between the two points with the same system type, pipe type,
        /// reference level and diameter as modelo.
        /// </summary>
        static Pipe CriarPrumada(Document doc, Pipe modelo, XYZ inicio, XYZ fim)
        {
            var sistemaId = modelo.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId();
            var prumada = Pipe.Create(doc, sistemaId, modelo.GetTypeId(), modelo.ReferenceLevel.Id, inicio, fim);
            prumada.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(modelo.Diameter);
            return prumada;
        }

        /// <summary>
        /// Returns the connector whose origin is closest to ponto, with no distance limit. Returns
        /// null if the pipe has no connector manager or the query throws.
        /// </summary>
        static Connector PegarConectorEm(Pipe p, XYZ ponto)
        {
            try
            {
                var cm = p.ConnectorManager;
                if (cm == null) return null;
                return cm.Connectors.Cast<Connector>()
                    .OrderBy(c => c.Origin.DistanceTo(ponto))
                    .FirstOrDefault();
            }
            catch { return null; }
        }
    }
}
