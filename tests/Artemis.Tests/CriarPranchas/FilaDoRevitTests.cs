/*
 * Checks the run order of the Revit queue handler. ActionToExecute runs first, then the item
 * queued at the front, then the rest in order, skipping the removed entry and including one queued
 * while the queue runs.
 */
using System.Collections.Generic;
using Artemis.FrontEnd.CriarPranchasFE;
using Xunit;

namespace Artemis.Tests.CriarPranchas
{
    public class FilaDoRevitTests
    {
        [Fact]
        public void CPRequestHandler_ExecutaAFilaNaOrdemSemOsRemovidosEComOsQueChegamDurante()
        {
            var fila = new CPRequestHandler();
            var feitos = new List<string>();
            fila.ActionToExecute = _ => feitos.Add("unico");
            fila.Enfileirar(_ => { feitos.Add("a"); fila.Enfileirar(__ => feitos.Add("durante")); });
            var b = fila.Enfileirar(_ => feitos.Add("b"));
            fila.Enfileirar(_ => feitos.Add("frente"), naFrente: true);
            fila.Remover(b);
            fila.Remover(b);

            fila.Execute(null);
            // The second call must add nothing, so neither the single action nor the drained queue
            // is replayed.
            fila.Execute(null);

            Assert.Equal(new[] { "unico", "frente", "a", "durante" }, feitos);
        }
    }
}
