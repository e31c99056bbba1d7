/*
 * Drives the dimension pipeline on the in-memory document. CotasDoLote.Cena reads a view into a
 * scene, ConversorCenaRevit.Converter turns that scene into CenaCotas data, which is read through
 * J, and LancadorCotas.Lancar places native Dimension elements for CotaAlvo targets. There are
 * three scenes: a plan with two pipes, a wall and a fixture connector; a plan whose walls come
 * only from DWG lines; and a section with levels and a pipe crossing it. Target positions and
 * asserted values are in centimetres.
 */
using System.Collections.Generic;
using System.Linq;
using Artemis.BackEnd.Detalhamento.Cotas;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Xunit;

namespace Artemis.Tests.Backend
{
    public class LancadorCotasTests
    {
        /// <summary>
        /// Centimetres per foot (0.3048 m). Multiplying feet by it gives the centimetre values the
        /// targets and assertions use.
        /// </summary>
        private const double CM = 30.48;

        [Fact]
        public void Planta_com_dois_tubos_e_uma_parede_le_a_cena_e_lanca_a_cota_nativa()
        {
            var doc = new Document();
            var v = doc.Adicionar(new ViewPlan { Name = "Terreo", ViewType = ViewType.FloorPlan, Scale = 50 });
            Pipe Tubo(double x) => doc.Adicionar(new Pipe { Diameter = 0.1, Location = new LocationCurve { Curve = Line.CreateBound(new XYZ(x, 0, 1), new XYZ(x, 10, 1)) } });
            var t1 = Tubo(0); var t2 = Tubo(2);
            // A 0.5 ft wide wall on x = 5, so its faces lie at x = 4.75 and x = 5.25. The target
            // below uses the 4.75 face.
            var parede = doc.Adicionar(new Wall { Width = 0.5, Location = new LocationCurve { Curve = Line.CreateBound(new XYZ(5, -2, 0), new XYZ(5, 12, 0)) } });
            // Lavatorio com a boca meio pe ao lado do ponto de insercao: a cota vai na boca.
            var lav = doc.Adicionar(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_PlumbingFixtures), Location = new LocationPoint { Point = new XYZ(8, 5, 0) } });
            lav.MEPModel.ConnectorManager.Adicionar(new XYZ(8.5, 5, 0), -XYZ.BasisY);

            // A cena lida do Revit chega ao conversor: os tubos viram alvos, a parede, duas faces.
            CenaDaVistaRevit cr = CotasDoLote.Cena(doc, v, out string como);
            Assert.Equal("planta", cr.TipoVista);
            // The scene indexes walls by element id value.
            Assert.Same(parede, cr.Paredes[parede.Id.Value].Parede);
            CenaCotas cena = ConversorCenaRevit.Converter(cr.Arvore);
            var tubos = J.Lista(cena.Dados, "elementos").Select(J.Obj).Where(e => (string)e["categoria"] == "tubos").ToList();
            Assert.Equal(2, tubos.Count);
            Assert.Equal(2, J.Lista(cena.Dados, "faces_parede").Count);

            // Cota em x: eixo de cada tubo, a face da parede e a boca do lavatorio; o ponto a 30 cm do eixo do tubo fica sem referencia.
            var alvo = new CotaAlvo { Eixo = 'x', LinhaCm = 400, Origem = "teste" };
            alvo.Pontos.Add(new PontoAlvo { Tipo = TipoPontoAlvo.Tubo, ElemId = t1.Id.Value, ACm = 0, Rotulo = "t1" });
            alvo.Pontos.Add(new PontoAlvo { Tipo = TipoPontoAlvo.Tubo, ElemId = t2.Id.Value, ACm = 2 * CM, Rotulo = "t2" });
            alvo.Pontos.Add(new PontoAlvo { Tipo = TipoPontoAlvo.ParedeFace, ElemId = parede.Id.Value, ACm = 4.75 * CM, Rotulo = "parede" });
            alvo.Pontos.Add(new PontoAlvo { Tipo = TipoPontoAlvo.Peca, ElemId = lav.Id.Value, ACm = 8.5 * CM, Conectores = new List<int> { 0 }, Rotulo = "lavatorio" });
            // At 30 cm from t1's axis this point is about 1 ft from every element, so it gets no
            // reference and is counted in PontosSemReferencia.
            alvo.Pontos.Add(new PontoAlvo { Tipo = TipoPontoAlvo.Tubo, ElemId = t1.Id.Value, ACm = 30, Rotulo = "longe" });
            ResultadoLancamento res;
            using (var t = new Transaction(doc, "RaltaTix - Cotas"))
            {
                t.Start();
                // Com mais de uma cota, o lancamento vai em lote (um Regenerate so).
                var entreTubos = new CotaAlvo { Eixo = 'x', LinhaCm = 500, Origem = "teste" };
                entreTubos.Pontos.Add(new PontoAlvo { Tipo = TipoPontoAlvo.Tubo, ElemId = t1.Id.Value, ACm = 0, Rotulo = "t1" });
                entreTubos.Pontos.Add(new PontoAlvo { Tipo = TipoPontoAlvo.Tubo, ElemId = t2.Id.Value, ACm = 2 * CM, Rotulo = "t2" });
                res = LancadorCotas.Lancar(doc, v, cr, new List<CotaAlvo> { alvo, entreTubos }, LancadorCotas.TipoPadrao(doc));
                t.Commit();
            }

            // Both targets were placed through the batch path.
            Assert.Equal(2, res.NoLote);
            Assert.Equal(1, res.PontosSemReferencia);
            // The second target, between the two pipe axes, measures 2 ft, which is 60.96 cm.
            Assert.Equal(2 * CM, ((Dimension)doc.GetElement(res.Ids[1])).Value.Value * CM, 2);
            var cota = (Dimension)doc.GetElement(res.Ids[0]);
            Assert.Equal(v.Id, cota.OwnerViewId);
            // The segments run 0 to 2 ft (60.96 cm), 2 to 4.75 ft (83.82 cm) and 4.75 to 8.5 ft
            // (114.3 cm). The "longe" point adds no segment.
            Assert.Equal(new[] { 2 * CM, 2.75 * CM, 3.75 * CM }, cota.Segments.Cast<DimensionSegment>().Select(s => s.Value.Value * CM), new ToleranciaCm());
        }

        [Fact]
        public void Planta_com_DWG_leva_as_paredes_detectadas_na_vaga_para_a_conversao()
        {
            var doc = new Document();
            var v = doc.Adicionar(new ViewPlan { Name = "Terreo", ViewType = ViewType.FloorPlan, Scale = 50 });
            // A planta do DWG em metros (face externa e quatro comodos, paredes de 15 cm), posta em pes.
            var dwg = new ImportInstance();
            void Ret(double x0, double y0, double x1, double y1)
            {
                // Corners given in metres are divided by 0.3048 to get feet, and each rectangle
                // adds four closed lines.
                var p = new[] { new XYZ(x0, y0, 0), new XYZ(x1, y0, 0), new XYZ(x1, y1, 0), new XYZ(x0, y1, 0) };
                for (int i = 0; i < 4; i++) dwg.Desenho.Add(Line.CreateBound(p[i] / 0.3048, p[(i + 1) % 4] / 0.3048));
            }
            // e is the 15 cm wall thickness. Inner rooms stop e/2 short of the midlines x = 4 and
            // y = 3.
            double e = 0.15;
            Ret(-e, -e, 8 + e, 6 + e);
            Ret(0, 0, 4 - e / 2, 3 - e / 2); Ret(4 + e / 2, 0, 8, 3 - e / 2);
            Ret(0, 3 + e / 2, 4 - e / 2, 6); Ret(4 + e / 2, 3 + e / 2, 8, 6);
            doc.Adicionar(dwg);

            CenaDaVistaRevit cr = CotasDoLote.Cena(doc, v, out string como);
            // Five rectangles of four lines each give 20 DWG lines.
            Assert.Equal(20, cr.LinhasDwg.Count);
            // O mesmo caminho do detalhador: o recorte vai a vaga das paredes e as faces voltam a cena.
            CenaCotas cena = ConversorCenaRevit.Converter(cr.Arvore, rec => CotasDoLote.ParedesPara(CotasDoLote.SegsDoRecorte(v, cr, rec)).Valor.Faces);
            var faces = J.Lista(cena.Dados, "faces_parede").Select(J.Obj).ToList();
            Assert.Equal(16, faces.Count);
            Assert.All(faces, f => Assert.Equal("dwg", f["origem"]));
        }

        [Fact]
        public void Corte_le_os_niveis_na_altura_da_vista_e_o_tubo_que_atravessa_vira_ponto()
        {
            var doc = new Document();
            // This maps the crop box's local Y to world up, so the box's Y range of -2 to 15 is
            // read as heights.
            var recorte = Transform.Identity; recorte.BasisY = XYZ.BasisZ; recorte.BasisZ = -XYZ.BasisY;
            var v = doc.Adicionar(new ViewSection { Name = "Corte A", ViewType = ViewType.Section, RightDirection = XYZ.BasisX, UpDirection = XYZ.BasisZ, ViewDirection = -XYZ.BasisY,
                CropBoxActive = true, CropBox = new BoundingBoxXYZ { Min = new XYZ(-5, -2, 0), Max = new XYZ(20, 15, 5), Transform = recorte } });
            doc.Adicionar(new Level { Name = "Terreo", Elevation = 0 });
            doc.Adicionar(new Level { Name = "Superior", Elevation = 10 });
            // At 40 ft, Cobertura lies above the 15 ft top of the crop and is dropped.
            doc.Adicionar(new Level { Name = "Cobertura", Elevation = 40 });
            // The pipe runs along Y through the section plane at x = 3 and a height of 1 ft, so in
            // the section it appears as a point.
            doc.Adicionar(new Pipe { Diameter = 0.1, Location = new LocationCurve { Curve = Line.CreateBound(new XYZ(3, -3, 1), new XYZ(3, 3, 1)) } });

            CenaCotas cena = ConversorCenaRevit.Converter(CotasDoLote.Cena(doc, v, out string como).Arvore);
            // So os niveis dentro do recorte (ate 15 pes de altura) ficam, na altura em cm.
            Assert.Equal(new[] { 0.0, 10 * CM }, J.Lista(cena.Dados, "niveis").Select(n => J.Num(J.Obj(n)["y"])));
            var tubo = J.Obj(J.Lista(cena.Dados, "elementos").Single());
            Assert.Equal("tubo_atravessa", J.Obj(J.Lista(tubo["origens"])[0])["tipo"]);
            // x = 3 ft and a height of 1 ft are 91.44 cm and 30.48 cm, compared within 0.1 cm.
            Assert.Equal(new[] { 3 * CM, 1 * CM }, J.Vet(J.Lista(tubo["pontos"])[0]), new ToleranciaCm(0.1));
        }

        /// <summary>
        /// Compares doubles within a tolerance. GetHashCode is a constant, so every pair of values
        /// is left to Equals.
        /// </summary>
        private sealed class ToleranciaCm : IEqualityComparer<double>
        {
            private readonly double _tol;
            public ToleranciaCm(double tol = 0.01) { _tol = tol; }
            public bool Equals(double a, double b) => System.Math.Abs(a - b) < _tol;
            public int GetHashCode(double x) => 0;
        }
    }
}
