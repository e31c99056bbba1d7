using System;
using System.IO;
using Artemis.BackEnd.Detalhamento;
using Xunit;

namespace Artemis.Tests.DetalharVistas
{
    // A barra do lote calibrada pelos tempos que o log do lote guardou.
    [Collection("Sessao")]
    public class TempoDoLoteTests
    {
        [Fact]
        public void Calibragem_usa_o_historico_com_tres_medidas_e_o_tipo_base_para_o_nivel_sem_medidas()
        {
            string pasta = Path.Combine(Path.GetTempPath(), "dv_hist_" + Guid.NewGuid().ToString("N"));
            string antes = BatchLog.Pasta;
            try
            {
                // O que o log grava o histórico lê.
                BatchLog.Pasta = pasta;
                BatchLog.Log("[FASE-VISTA] 1/2 tipo=Corte total=1000ms ok=sim nivel=50");
                BatchLog.Flush();
                Assert.Equal(1, HistoricoTempoVistas.Ler(BatchLog.Caminho).LinhasFaseVista);

                // Fatias entre inícios: plantas de 10, 12 e 20 s e um corte de 30 s, no nível 50.
                File.WriteAllLines(BatchLog.Caminho, new[]
                {
                    "[10:00:10.000] [FASE-VISTA] 1/5 tipo=PlantaBaixa total=10000ms ok=sim nivel=50",
                    "[10:00:22.000] [FASE-VISTA] 2/5 tipo=PlantaBaixa total=12000ms ok=sim nivel=50",
                    "[10:00:42.000] [FASE-VISTA] 3/5 tipo=PlantaBaixa total=20000ms ok=sim nivel=50",
                    "[10:01:12.000] [FASE-VISTA] 4/5 tipo=Corte total=30000ms ok=sim nivel=50",
                    "[10:01:20.000] [FASE-VISTA] 5/5 tipo=Corte total=8000ms ok=sim",
                    "[10:01:20.100] [BATCH-TOTAL] fim",
                });
                var cal = global::DetalharVistas.ProgressoDoLote.CalibragemInicial(BatchLog.Caminho, new[] { "PlantaBaixa@50", "Corte@50", "Telhado@0" });

                Assert.Equal((14.0, 12.0), (cal.Media["PlantaBaixa"], cal.Tipico["PlantaBaixa"]));
                Assert.Equal((14.0, 12.0), (cal.Media["PlantaBaixa@50"], cal.Tipico["PlantaBaixa@50"]));
                // Uma medida só: fica a calibração fixa, e o nível herda a do tipo base.
                Assert.Equal((21.8, 15.0), (cal.Media["Corte"], cal.Tipico["Corte"]));
                Assert.Equal((21.8, 15.0), (cal.Media["Corte@50"], cal.Tipico["Corte@50"]));
                Assert.Equal(1.0, cal.Media["Telhado@0"]);
                Assert.Contains("Corte=V0.2 (historico so 1)", cal.Resumo);
            }
            finally
            {
                BatchLog.Pasta = antes;
                try { Directory.Delete(pasta, true); } catch { }
            }
        }
    }
}
