/*
 * Checks the view marker against an in-memory document: marking needs an open transaction and a
 * non-template view. Reading back returns only views whose stored owner is their own UniqueId, so
 * a copied entity is ignored.
 */
using System;
using Artemis.Shared;
using Autodesk.Revit.DB;
using Xunit;

namespace Artemis.Tests.Shared
{
    // O marcador das vistas criadas pelo plugin, gravado e lido no documento em memória.
    public class MarcadorVistaTests
    {
        [Fact]
        public void Marca_so_dentro_de_transacao_e_le_so_a_vista_dona_do_marcador()
        {
            var doc = new Document();
            var vista = doc.Adicionar(new ViewPlan { Name = "Térreo" });
            var copia = doc.Adicionar(new ViewPlan { Name = "Térreo - cópia" });
            var modelo = doc.Adicionar(new ViewPlan { Name = "Modelo", IsTemplate = true });

            // No transaction is open yet, so marking must throw before anything is written.
            Assert.Throws<InvalidOperationException>(() => MarcadorVistaRaltaTix.Marcar(vista, "Criar Vistas"));
            using (var t = new Transaction(doc, "marcar"))
            {
                t.Start();
                MarcadorVistaRaltaTix.Marcar(vista, new MarcaVistaRaltaTix { Origem = "Criar Vistas", Area = "A1" });
                // Templates are refused even inside an open transaction.
                Assert.Throws<InvalidOperationException>(() => MarcadorVistaRaltaTix.Marcar(modelo, "x"));
                // Uma vista duplicada leva a entidade junto, com o dono da original.
                copia.SetEntity(vista.GetEntity(Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(MarcadorVistaRaltaTix.SCHEMA)));
                t.Commit();
            }

            // The copy holds an entity whose owner is the original's UniqueId, so only the
            // original comes back, keyed by its Id value.
            var todas = MarcadorVistaRaltaTix.LerTodas(doc);
            Assert.Single(todas);
            Assert.Equal("A1", todas[vista.Id.Value].Area);
            Assert.Equal(vista.UniqueId, todas[vista.Id.Value].Dono);
            // A fresh view with no entity reads as unmarked.
            Assert.False(MarcadorVistaRaltaTix.EhRaltaTix(doc.Adicionar(new ViewPlan())));
        }
    }
}
