using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Artemis.Shared
{
    /// Marcador nas vistas que o proprio plugin cria (RaltaTix).
    /// Substitui o match exato de nome (tipo "B-209 | RaltaTix"), que nao sobrevive
    /// quando a vista e renomeada.
    ///
    /// Grava por Extensible Storage DENTRO da propria vista: o campo Dono guarda o
    /// UniqueId da vista, e so vale o marcador cujo Dono confere com a vista que o carrega.
    public static class MarcadorVistaRaltaTix
    {
        /// <summary>
        /// The GUID fixes the schema identity; views stamped under one GUID are invisible to
        /// lookups with another, so changing it orphans every existing marker.
        /// </summary>
        public static readonly Guid SCHEMA = new Guid("28529c1d-8250-437a-9139-638e9b89a368");
        public const string    NOME_SCHEMA    = "RaltaTixMarcadorVista";

        /// Versao do CONTEUDO gravado no marcador das vistas.
        public const int    VERSAO_CONTEUDO = 1;

        /// Origens aceitas.
        public const string ORIGEM_CRIAR_VISTAS = "CriarVistas";
        public const string ORIGEM_ESCALA = "CriarVistas/Escala";

        public const string PAPEL_AREA    = "area";
        public const string PAPEL_MAE     = "mae";      // vista principal, planta do pavimento
        public const string PAPEL_SUB     = "sub";
        public const string PAPEL_CORTE   = "corte";
        public const string PAPEL_3D      = "3d";
        public const string PAPEL_ELEVACAO = "elevacao"; // elevacao comum

        // Campos do esquema
        const string F_VERSAO      = "Versao";
        /// <summary>
        /// Holding the view's own UniqueId lets a copied view be told apart: a duplicate carries
        /// the entity but its UniqueId differs, so the marker is rejected.
        /// </summary>
        const string F_DONO        = "Dono";           // UniqueId da VISTA dona do marcador
        const string F_ORIGEM      = "Origem";
        const string F_PAPEL       = "Papel";
        const string F_PAVIMENTO   = "Pavimento";
        const string F_NIVEL       = "NivelUniqueId";
        const string F_AREA        = "Area";
        const string F_SUB         = "Sub";
        const string F_DETALHE     = "Detalhe";
        const string F_DISCIPLINA  = "Disciplina";
        const string F_CRIADO      = "CriadoEm";        // ISO-8601 UTC
        const string F_VPLUGIN     = "VersaoPlugin";
        const string F_EXTRA       = "Extra";           // texto livre do caller

        static string _versaoPlugin;

        /// Nome do assembly principal do plugin, de onde sai a VersaoPlugin.
        public const string ASSEMBLY_PRINCIPAL = "Hidráulico";

        // ---- dono ----

        /// True se o marcador pertence a vista de uniqueId. Compara como string ordinal;
        /// dono ou uniqueId vazio nunca confere.
        public static bool DonoConfere(string dono, string uniqueId)
        {
            // Empty on either side never matches, so a marker written with a blank owner cannot
            // pass for any view.
            if (string.IsNullOrEmpty(dono) || string.IsNullOrEmpty(uniqueId)) return false;
            return string.Equals(dono, uniqueId, StringComparison.Ordinal);
        }

        /// Filtro puro (testavel fora do Revit): dos candidatos, devolve os ids que nao sao
        /// modelo de vista e cujo marcador tem o dono conferindo, sem repetir id.
        public static List<long> SelecionarValidas(IEnumerable<CandidatoMarcadorVista> candidatos)
        {
            var r = new List<long>();
            if (candidatos == null) return r;
            var vistos = new HashSet<long>();
            foreach (var c in candidatos)
            {
                // Null entries and view templates are skipped before the owner check; a template
                // never counts even with a matching owner.
                if (c == null || c.EhModelo) continue;
                if (!DonoConfere(c.Dono, c.UniqueId)) continue;
                // HashSet.Add returns false on a repeated id, so the first candidate with a given
                // id wins and order of output follows input order.
                if (vistos.Add(c.Id)) r.Add(c.Id);
            }
            return r;
        }

        // ---- grava / le / enumera (exigem o Revit) ----

        /// Grava/atualiza o marcador na vista. Chamar dentro de transacao.
        public static void Marcar(View v, string origem)
        {
            Marcar(v, new MarcaVistaRaltaTix { Origem = origem });
        }

        /// Grava/atualiza o marcador na vista. Chamar dentro de transacao.
        public static void Marcar(View v, MarcaVistaRaltaTix dados)
        {
            if (v == null) throw new ArgumentNullException("v");
            // Templates are refused here to mirror the reader and filter, which both ignore
            // templates.
            if (v.IsTemplate)
                throw new InvalidOperationException("Modelo de vista nao recebe o marcador RaltaTix.");
            var doc = v.Document;
            // Entity writes need an open transaction; failing early gives a clear message instead
            // of a Revit API exception.
            if (doc == null || !doc.IsModifiable)
                throw new InvalidOperationException(
                    "MarcadorVistaRaltaTix.Marcar exige transacao aberta.");

            // A null record still writes a full marker with owner, time and plugin version filled
            // in.
            var d = dados ?? new MarcaVistaRaltaTix();

            // Passing true creates the schema on first use, which is why this must run inside the
            // transaction.
            var ent = new Entity(_Schema(true));
            ent.Set<int>(F_VERSAO, VERSAO_CONTEUDO);
            // Owner is always the view's current UniqueId, never taken from the caller's data.
            ent.Set<string>(F_DONO, _T(v.UniqueId));                  // dono = o proprio elemento
            ent.Set<string>(F_ORIGEM, _T(d.Origem));
            ent.Set<string>(F_PAPEL, _T(d.Papel));
            ent.Set<string>(F_PAVIMENTO, _T(d.Pavimento));
            ent.Set<string>(F_NIVEL, _T(d.NivelUniqueId));
            ent.Set<string>(F_AREA, _T(d.Area));
            ent.Set<string>(F_SUB, _T(d.Sub));
            ent.Set<string>(F_DETALHE, _T(d.Detalhe));
            ent.Set<string>(F_DISCIPLINA, _T(d.Disciplina));
            // Round-trip "o" format with invariant culture keeps the stored time ISO-8601 UTC
            // regardless of machine locale.
            ent.Set<string>(F_CRIADO, string.IsNullOrEmpty(d.CriadoEm)
                ? DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture)
                : d.CriadoEm);
            // Caller-supplied values for creation time and plugin version are kept as given, so
            // re-marking can preserve them.
            ent.Set<string>(F_VPLUGIN, string.IsNullOrEmpty(d.VersaoPlugin)
                ? VersaoPlugin() : d.VersaoPlugin);
            ent.Set<string>(F_EXTRA, _T(d.Extra));
            // SetEntity replaces any earlier entity of this schema on the view, so re-marking
            // updates rather than adds.
            v.SetEntity(ent);
        }

        /// Le o marcador da vista. Nulo se nao tem marcador, ou tem marcador
        /// de OUTRA vista.
        public static MarcaVistaRaltaTix Ler(View v)
        {
            if (v == null) return null;
            try
            {
                // A deleted or template view yields null rather than throwing.
                if (!v.IsValidObject || v.IsTemplate) return null;
                var sch = _Schema(true);
                if (sch == null) return null;
                var ent = v.GetEntity(sch);
                var m = _DaEntidade(ent);
                if (m == null) return null;
                // A marker whose owner differs from this view is treated as absent, so copies of a
                // stamped view read as unmarked.
                return DonoConfere(m.Dono, v.UniqueId) ? m : null;
            }
            catch { return null; }
        }

        /// True se essa vista foi criada pelo RaltaTix.
        public static bool EhRaltaTix(View v) { return Ler(v) != null; }

        /// Indice de id da vista para o marcador dela, so vistas com dono conferindo.
        /// Filtra no documento as vistas que tem o schema e le o marcador de cada uma.
        public static IDictionary<long, MarcaVistaRaltaTix> LerTodas(Document doc)
        {
            var r = new Dictionary<long, MarcaVistaRaltaTix>();
            if (doc == null) return r;
            var sch = _Schema(true);
            if (sch == null) return r;

            var candidatos = new List<CandidatoMarcadorVista>();
            var marcas = new Dictionary<long, MarcaVistaRaltaTix>();
            var coletor = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .WhereElementIsNotElementType()
                .WherePasses(new ExtensibleStorageFilter(SCHEMA));
            foreach (Element e in coletor)
            {
                var v = e as View;
                if (v == null) continue;
                try
                {
                    long id = ElementIdCompat.ValorId(v.Id);
                    var m = _DaEntidade(v.GetEntity(sch));
                    candidatos.Add(new CandidatoMarcadorVista
                    {
                        Id = id,
                        UniqueId = v.UniqueId,
                        EhModelo = v.IsTemplate,
                        Dono = m != null ? m.Dono : null
                    });
                    // Markers are kept by id so the selection pass can look them up; only ids that
                    // also have a marker can pass the owner check.
                    if (m != null) marcas[id] = m;
                }
                catch { }
            }

            foreach (var id in SelecionarValidas(candidatos))
                r[id] = marcas[id];
            return r;
        }

        /// Ids das vistas do documento marcadas pelo RaltaTix.
        public static IList<ElementId> VistasRaltaTix(Document doc)
        {
            var r = new List<ElementId>();
            foreach (var id in LerTodas(doc).Keys)
                r.Add(ElementIdCompat.DeId(id));
            return r;
        }

        // ---- schema / entidade ----

        static Schema _Schema(bool criar)
        {
            var sch = Schema.Lookup(SCHEMA);
            // With criar false a missing schema returns null; with true it is built once and later
            // lookups find it.
            if (sch != null || !criar) return sch;

            var b = new SchemaBuilder(SCHEMA);
            b.SetSchemaName(NOME_SCHEMA);
            b.SetDocumentation("RaltaTix: vista criada pelo Criar Vistas (T13, D-023). Dono = UniqueId da propria vista.");
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.AddSimpleField(F_VERSAO, typeof(int));
            b.AddSimpleField(F_DONO, typeof(string));
            b.AddSimpleField(F_ORIGEM, typeof(string));
            b.AddSimpleField(F_PAPEL, typeof(string));
            b.AddSimpleField(F_PAVIMENTO, typeof(string));
            b.AddSimpleField(F_NIVEL, typeof(string));
            b.AddSimpleField(F_AREA, typeof(string));
            b.AddSimpleField(F_SUB, typeof(string));
            b.AddSimpleField(F_DETALHE, typeof(string));
            b.AddSimpleField(F_DISCIPLINA, typeof(string));
            b.AddSimpleField(F_CRIADO, typeof(string));
            b.AddSimpleField(F_VPLUGIN, typeof(string));
            b.AddSimpleField(F_EXTRA, typeof(string));
            return b.Finish();
        }

        static MarcaVistaRaltaTix _DaEntidade(Entity ent)
        {
            // An entity from GetEntity on a view without this schema is not valid, so this returns
            // null for unmarked views.
            if (ent == null || !ent.IsValid()) return null;
            try
            {
                return new MarcaVistaRaltaTix
                {
                    Versao = ent.Get<int>(F_VERSAO),
                    Dono = ent.Get<string>(F_DONO),
                    Origem = ent.Get<string>(F_ORIGEM),
                    Papel = ent.Get<string>(F_PAPEL),
                    Pavimento = ent.Get<string>(F_PAVIMENTO),
                    NivelUniqueId = ent.Get<string>(F_NIVEL),
                    Area = ent.Get<string>(F_AREA),
                    Sub = ent.Get<string>(F_SUB),
                    Detalhe = ent.Get<string>(F_DETALHE),
                    Disciplina = ent.Get<string>(F_DISCIPLINA),
                    CriadoEm = ent.Get<string>(F_CRIADO),
                    VersaoPlugin = ent.Get<string>(F_VPLUGIN),
                    Extra = ent.Get<string>(F_EXTRA)
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Entity string fields are written as empty strings rather than null.
        /// </summary>
        static string _T(string s) { return s ?? ""; }

        // ---- versao do plugin ----

        /// True se o nome e o do assembly principal (comparado em forma C, sem caixa).
        public static bool EhAssemblyPrincipal(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return false;
            string a = nome;
            string b = ASSEMBLY_PRINCIPAL;
            try
            {
                // Form C normalisation makes a composed and a decomposed accented name compare
                // equal; on failure the raw strings are compared.
                a = nome.Normalize(NormalizationForm.FormC);
                b = ASSEMBLY_PRINCIPAL.Normalize(NormalizationForm.FormC);
            }
            catch { }
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// Versao do assembly principal carregado; vazia se nao achou (e nao guarda em cache).
        public static string VersaoPlugin()
        {
            // Only a non-empty version is cached, so a lookup made before the main assembly loads
            // is retried next call.
            if (!string.IsNullOrEmpty(_versaoPlugin)) return _versaoPlugin;
            string ver = "";
            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    AssemblyName nome;
                    try { nome = asm.GetName(); }
                    catch { continue; }
                    if (EhAssemblyPrincipal(nome.Name))
                    {
                        // An assembly with no version gives an empty string, which is not cached.
                        ver = nome.Version != null ? nome.Version.ToString() : "";
                        break;
                    }
                }
            }
            catch { ver = ""; }
            if (ver.Length > 0) _versaoPlugin = ver;
            return ver;
        }
    }
}
