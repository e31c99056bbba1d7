/*
 * Writes two selfam/seltipo pairs that both name the family "Minha Tag": pair 77 asks for a type
 * "Grande" that the document does not have, and pair 78 asks for "Padrao", which it has. The test
 * checks the diagnostic that Garantir returns, and checks that the warning for the missing type is
 * registered only once. It then switches the check off with conferir_tipos_familia and expects the
 * diagnostic to end with the disabled marker.
 */
using System.Collections.Generic;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Xunit;

namespace Artemis.Tests.DetalharVistas
{
    // Preparo das famílias do lote: o tipo que o cfg pede e o projeto não tem vira aviso do relatório.
    [Collection("Sessao")]
    public class PreparoDoLoteTests
    {
        [Fact]
        public void Garantir_confere_os_tipos_pedidos_e_guarda_o_aviso_do_que_falta()
        {
            var doc = new Document { Title = "Lote" };
            var familia = doc.Adicionar(new Family { Name = "Minha Tag" });
            doc.Adicionar(new FamilySymbol { Name = "Padrao", Family = familia });
            ArtemisConfig.GravarChaves(new Dictionary<string, string> { ["selfam_77"] = "Minha Tag", ["seltipo_77"] = "Grande", ["selfam_78"] = "Minha Tag", ["seltipo_78"] = "Padrao" });
            try
            {
                string diag = global::DetalharVistas.PreparoFamiliasDoLote.Garantir(doc);
                Assert.Contains("GarantirPronto=", diag);
                Assert.Contains("[TIPOS]", diag);
                // Only pair 77 is short of a type, and it is counted as an own family, not a
                // factory one.
                Assert.Contains("1 com tipo faltando (0 de fabrica, 1 propria(s))", diag);
                // The first call returns the one pending warning and the second returns 0, so a
                // warning is registered once and then consumed.
                Assert.Equal(1, global::DetalharVistas.PreparoFamiliasDoLote.RegistrarAvisosTiposNoRelatorio());
                Assert.Equal(0, global::DetalharVistas.PreparoFamiliasDoLote.RegistrarAvisosTiposNoRelatorio());

                ArtemisConfig.GravarChaves(new Dictionary<string, string> { ["conferir_tipos_familia"] = "nao" });
                // A value of "nao" is reported as false in the disabled marker.
                Assert.EndsWith("[TIPOS] desligada (conferir_tipos_familia=false)", global::DetalharVistas.PreparoFamiliasDoLote.Garantir(doc));
            }
            finally
            {
                // Every key this test wrote, including the switch, is set to null.
                ArtemisConfig.GravarChaves(new Dictionary<string, string> { ["selfam_77"] = null, ["seltipo_77"] = null, ["selfam_78"] = null, ["seltipo_78"] = null, ["conferir_tipos_familia"] = null });
            }
        }
    }
}
