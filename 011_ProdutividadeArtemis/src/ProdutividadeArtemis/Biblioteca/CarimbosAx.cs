/*
 * Keeps a JSON list of stamps, one per remote library family placed in the project, in an
 * Extensible Storage string field on the ProjectInformation element. Ler returns that list, or an
 * empty one when any piece is missing or an error occurs. Registrar merges placed items into the
 * list and writes it back only when something changed. Like any model change in Revit, that write
 * needs an open transaction from the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace ProdutividadeArtemis.Biblioteca
{
    /// <summary>
    /// Carimbos RaltaTix no projeto: o rastro do que a biblioteca remota colocou
    /// no .rvt. Gravado em Extensible Storage na ProjectInformation (mora no arquivo
    /// do projeto). Cada carimbo: id da familia + a VERSAO instalada (hash).
    /// Projeto sem o schema ≠ erro (lista vazia).
    /// </summary>
    public static class CarimbosAx
    {
        /// <summary>
        /// Fixed schema identity: stamps written in earlier sessions are found again only while
        /// this GUID and the field name stay the same.
        /// </summary>
        static readonly Guid SCHEMA_GUID = new Guid("7e1b9c44-5a2d-4f7b-9c31-08a4d9b2f6e1");
        const string CAMPO = "Json";

        /// <summary>
        /// Returns the schema already loaded in the session, or builds it with a single public
        /// string field.
        /// </summary>
        static Schema _Schema()
        {
            var s = Schema.Lookup(SCHEMA_GUID);
            if (s != null) return s;
            var sb = new SchemaBuilder(SCHEMA_GUID);
            sb.SetSchemaName("RaltaTixCarimbosBiblioteca");
            sb.SetReadAccessLevel(AccessLevel.Public);
            sb.SetWriteAccessLevel(AccessLevel.Public);
            sb.AddSimpleField(CAMPO, typeof(string));
            return sb.Finish();
        }

        public static List<CarimboAx> Ler(Document doc)
        {
            try
            {
                var info = doc?.ProjectInformation;
                if (info == null) return new List<CarimboAx>();
                // GetEntity on an element without data for this schema gives an invalid entity,
                // which is handled below as an empty list.
                var ent = ((Element)info).GetEntity(_Schema());
                if (ent == null || !ent.IsValid()) return new List<CarimboAx>();
                var json = ent.Get<string>(CAMPO);
                if (string.IsNullOrEmpty(json)) return new List<CarimboAx>();
                return JsonSerializer.Deserialize<List<CarimboAx>>(json) ?? new List<CarimboAx>();
            }
            catch { return new List<CarimboAx>(); }
        }

        /// <summary>Registra/atualiza os carimbos a partir dos itens REMOTOS
        /// colocados (hash instalado + nome canonico da familia). No-op se nada mudou.</summary>
        public static void Registrar(Document doc, IEnumerable<ItemBiblioteca> itens)
        {
            try
            {
                if (doc == null || doc.ProjectInformation == null) return;
                var lista = Ler(doc);
                bool mudou = false;
                // Only remote family items that have an IdRemoto are recorded; all others are
                // skipped.
                foreach (var it in itens ?? System.Linq.Enumerable.Empty<ItemBiblioteca>())
                {
                    if (it == null || !it.EhRemoto || it.Tipo != TipoItem.Familia
                        || string.IsNullOrEmpty(it.IdRemoto)) continue;
                    string familia = BibliotecaAction.NomeCanonicoVersao(
                        System.IO.Path.GetFileNameWithoutExtension(it.CaminhoArquivo));
                    // Stamps are keyed by remote id, compared case-insensitively, so placing a
                    // family again updates its stamp instead of adding a duplicate.
                    var existente = lista.FirstOrDefault(c =>
                        it.IdRemoto.Equals(c.Id, StringComparison.OrdinalIgnoreCase));
                    if (existente == null)
                    {
                        lista.Add(new CarimboAx { Id = it.IdRemoto, Hash = it.HashRemoto ?? "",
                                                   Familia = familia });
                        mudou = true;
                    }
                    else if (!string.Equals(existente.Hash, it.HashRemoto, StringComparison.OrdinalIgnoreCase)
                          || !string.Equals(existente.Familia, familia, StringComparison.Ordinal))
                    {
                        // The hash is compared case-insensitively and the family name exactly; a
                        // difference in either rewrites both. A null hash is stored as "".
                        existente.Hash = it.HashRemoto ?? "";
                        existente.Familia = familia;
                        mudou = true;
                    }
                }
                if (!mudou) return;
                // The whole list is serialized into a new entity that replaces the previous one.
                var entity = new Entity(_Schema());
                entity.Set(CAMPO, JsonSerializer.Serialize(lista));
                ((Element)doc.ProjectInformation).SetEntity(entity);
            }
            catch { /* carimbo e cortesia — nunca falha o posicionamento */ }
        }
    }
}
