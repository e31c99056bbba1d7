using System.Collections.Generic;
using Artemis.BackEnd.Detalhamento.Cotas.Paredes;
using Xunit;

namespace Artemis.Tests.Backend
{
    public class ParedesTests
    {
        // Planta de 8 x 6 m em metros: a face externa e as faces de quatro comodos, com paredes de espessura e.
        private static List<SegmentoDwg> Planta(double e)
        {
            var s = new List<SegmentoDwg>();
            void Ret(double x0, double y0, double x1, double y1)
            {
                s.Add(SegmentoDwg.Linha(x0, y0, x1, y0, "PAREDE"));
                s.Add(SegmentoDwg.Linha(x1, y0, x1, y1, "PAREDE"));
                s.Add(SegmentoDwg.Linha(x1, y1, x0, y1, "PAREDE"));
                s.Add(SegmentoDwg.Linha(x0, y1, x0, y0, "PAREDE"));
            }
            Ret(-e, -e, 8 + e, 6 + e);
            Ret(0, 0, 4 - e / 2, 3 - e / 2); Ret(4 + e / 2, 0, 8, 3 - e / 2);
            Ret(0, 3 + e / 2, 4 - e / 2, 6); Ret(4 + e / 2, 3 + e / 2, 8, 6);
            return s;
        }

        [Fact]
        public void Linhas_paralelas_na_distancia_de_parede_viram_paredes_com_a_espessura()
        {
            List<ParedeDetectada> paredes = DetectorParedes.Detectar(Planta(0.15), new OpcoesV21b());
            Assert.Equal(8, paredes.Count);
            Assert.All(paredes, p => Assert.Equal(0.15, p.Espessura, 3));
            // Faces a 90 cm uma da outra passam da espessura maxima de parede.
            Assert.Empty(DetectorParedes.Detectar(Planta(0.9), new OpcoesV21b()));
            // Menos de 20 linhas: o detector nao tenta.
            Assert.Empty(DetectorParedes.Detectar(Planta(0.15).GetRange(0, 8), new OpcoesV21b()));
        }

        [Fact]
        public void Planta_com_uma_porta_passa_pelos_cantos_e_devolve_as_paredes()
        {
            // Uma porta (arco de 80 cm e folha) na parede entre os dois comodos de baixo: as paredes viram
            // "parede" e passam pelo completar dos cantos.
            List<SegmentoDwg> s = Planta(0.15);
            s.Add(SegmentoDwg.Arco(4.075, 1, 0.8, 0, 90, "PORTA"));
            s.Add(SegmentoDwg.Linha(4.075, 1, 4.875, 1, "PORTA"));
            List<ParedeDetectada> paredes = DetectorParedes.Detectar(s, new OpcoesV21b());
            Assert.Equal(7, paredes.Count);
            Assert.All(paredes, p => Assert.Equal("parede", p.Tipo));
        }
    }
}
