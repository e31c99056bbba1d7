using System;
using System.Collections.Generic;
using Artemis.BackEnd.Detalhamento;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>RG001 — O plano de detalhamento do lote: para cada vista, seu
    /// <see cref="AjusteDaVista"/>. Sem parâmetros: por padrão nada muda (RF022). É isolado do
    /// Revit — confiável no console.</summary>
    public sealed class PlanoPorVista
    {
        /// <summary>Define o layout desta vista (<c>null</c> = volta a usar o global),
        /// limpando a vista se ela ficar sem ajuste nenhum.</summary>
        public void DefinirLayout(long id, LayoutDaVista layout)
        {
            // Every setter follows the same pattern: fetch or create the entry, change one field,
            // then drop it if nothing is left adjusted, so the dictionary never keeps empty
            // entries.
            AjusteDaVista ajuste = _Pegar(id);
            ajuste.Layout = layout;
            _Limpar(id, ajuste);
        }

        /// <summary>Define o nível desta vista (<c>null</c> = volta a usar o global).</summary>
        public void DefinirNivel(long id, int? nivel)
        {
            AjusteDaVista ajuste = _Pegar(id);
            // The level is clamped on the way in, so NivelEfetivo can return a stored level
            // without clamping it again; only the global fallback is clamped there.
            ajuste.Nivel = nivel.HasValue ? NivelProcessamento.Clamp(nivel.Value) : (int?)null;
            _Limpar(id, ajuste);
        }

        /// <summary>Define os tipos desta vista (<c>null</c> => volta a usar o global).</summary>
        public void DefinirTipos(long id, TiposDaVista tipos)
        {
            AjusteDaVista ajuste = _Pegar(id);
            // An empty adjustment is stored as null so that it counts as "inherit the global". The
            // value is copied, so later edits to the caller's object do not reach the plan.
            ajuste.Tipos = tipos == null || tipos.Vazio ? null : tipos.Copia();
            _Limpar(id, ajuste);
        }

        /// <summary>O ajuste desta vista (cópia; vazio se ela não tem nenhum).</summary>
        public AjusteDaVista De(long id)
        {
            AjusteDaVista ajuste;
            // A copy is returned so callers cannot change the stored entry without going through
            // the setters and their cleanup.
            return _porVista.TryGetValue(id, out ajuste) ? ajuste.Copia() : new AjusteDaVista();
        }

        /// <summary>
        /// True only for a stored entry that still has something adjusted; an unknown id is false.
        /// </summary>
        public bool Alterada(long id)
        {
            AjusteDaVista ajuste;
            return _porVista.TryGetValue(id, out ajuste) && ajuste.Alterada;
        }

        /// <summary>Os ids do universo do lote que o plano altera (para conferência/log).</summary>
        public HashSet<long> IdsAlterados(IEnumerable<long> universo)
        {
            HashSet<long> alterados = new HashSet<long>();
            // A null universe gives an empty set instead of an exception.
            if (universo == null) { return alterados; }
            foreach (long id in universo)
            {
                if (Alterada(id)) { alterados.Add(id); }
            }
            return alterados;
        }

        /// <summary>Quantas vistas o plano toca.</summary>
        public int Contagem
        {
            // Only entries that are still adjusted are counted, so the count stays right even for
            // an entry left untouched by the setters' cleanup.
            get
            {
                int n = 0;
                foreach (KeyValuePair<long, AjusteDaVista> par in _porVista)
                {
                    if (par.Value.Alterada) { n++; }
                }
                return n;
            }
        }

        /// <summary>Nível que vale para a vista: o próprio, ou o global (clamp).</summary>
        public int NivelEfetivo(long id, int global)
        {
            AjusteDaVista ajuste;
            return _porVista.TryGetValue(id, out ajuste) && ajuste.Nivel.HasValue
                ? ajuste.Nivel.Value
                : NivelProcessamento.Clamp(global);
        }

        /// <summary>Dica ⓘ da vista: o layout de detalhamento e/ou o nível próprios (resumos);
        /// vazia se nada.</summary>
        public string Dica(long id, int global)
        {
            AjusteDaVista ajuste;
            // No entry, or nothing adjusted, gives the empty string, which means "no ⓘ tip".
            if (!_porVista.TryGetValue(id, out ajuste) || !ajuste.Alterada) { return ""; }
            List<string> linhas = new List<string>();
            if (ajuste.Layout != null)
            {
                string trecho = "Layout de detalhamento: " + ajuste.Layout.Nome + " (" + ajuste.Layout.DescricaoChaves() + ")";
                if (!string.IsNullOrEmpty(ajuste.Layout.NotaNivel)) { trecho += " · " + ajuste.Layout.NotaNivel; }
                linhas.Add(trecho);
            }
            if (ajuste.Nivel.HasValue)
            {
                linhas.Add("Velocidade x qualidade desta vista: " + NivelProcessamento.Resumo(ajuste.Nivel.Value)
                           + " (global: " + NivelProcessamento.Pilula(global) + ")");
            }
            if (ajuste.Tipos != null && !ajuste.Tipos.Vazio)
            {
                linhas.Add("Tipos de tag desta vista: " + ajuste.Tipos.Descricao());
            }
            // Each adjustment goes on its own line; for example, a layout plus a level gives two
            // lines joined by a newline.
            return string.Join("\n", linhas.ToArray());
        }

        /// <summary>Cópia do plano só com as vistas selecionadas (RG005, Executar).</summary>
        public PlanoPorVista SoDe(IEnumerable<long> selecionadas)
        {
            PlanoPorVista copia = new PlanoPorVista();
            // A null selection gives an empty plan, so Executar then changes nothing.
            if (selecionadas == null) { return copia; }
            foreach (long id in selecionadas)
            {
                AjusteDaVista ajuste;
                if (_porVista.TryGetValue(id, out ajuste) && ajuste.Alterada)
                {
                    // Only adjusted views are copied, each as a deep copy, so editing the original
                    // plan afterwards does not affect the plan being run.
                    copia._porVista[id] = ajuste.Copia();
                }
            }
            return copia;
        }

        /// <summary>Os ids que o plano altera (para a conferência; Fase 3).</summary>
        public IList<long> Ids()
        {
            List<long> lista = new List<long>();
            foreach (KeyValuePair<long, AjusteDaVista> par in _porVista)
            {
                if (par.Value.Alterada) { lista.Add(par.Key); }
            }
            return lista;
        }

        /// <summary>Os layouts distintos pedidos (sem repetir a mesma camada).</summary>
        public IList<LayoutDaVista> LayoutsDistintos()
        {
            // Layouts are told apart by the layer id, ignoring case; the first view found wins and
            // fixes which object goes into the list.
            HashSet<string> vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<LayoutDaVista> lista = new List<LayoutDaVista>();
            foreach (KeyValuePair<long, AjusteDaVista> par in _porVista)
            {
                LayoutDaVista layout = par.Value.Layout;
                if (layout != null && vistos.Add(layout.IdDaCamada))
                {
                    lista.Add(layout);
                }
            }
            return lista;
        }

        /// <summary>As vistas do plano que usam o layout com este id de camada.</summary>
        public IList<long> VistasDoLayout(string idDaCamada)
        {
            List<long> lista = new List<long>();
            foreach (KeyValuePair<long, AjusteDaVista> par in _porVista)
            {
                // Uses the same case-insensitive comparison as LayoutsDistintos, so the two agree
                // on which views share a layout.
                if (par.Value.Layout != null && string.Equals(par.Value.Layout.IdDaCamada, idDaCamada, StringComparison.OrdinalIgnoreCase))
                {
                    lista.Add(par.Key);
                }
            }
            return lista;
        }

        /// <summary>RG001 — As vistas do plano cujo layout aponta para um arquivo AUSENTE (o
        /// <paramref name="existe"/> é injetado para manter isto testável).</summary>
        public IList<long> VistasComArquivoAusente(Func<string, bool> existe)
        {
            List<long> lista = new List<long>();
            foreach (KeyValuePair<long, AjusteDaVista> par in _porVista)
            {
                LayoutDaVista layout = par.Value.Layout;
                if (layout != null)
                {
                    bool acessivel = false;
                    // A null delegate, a false result or an exception all count as a missing file,
                    // so a check that fails flags the view rather than hiding it.
                    try { acessivel = existe != null && existe(layout.Arquivo); }
                    catch { acessivel = false; }
                    if (!acessivel) { lista.Add(par.Key); }
                }
            }
            return lista;
        }

        /// <summary>RG001 — Rótulo do layout padrão do lote: uso único, o nome do arquivo
        /// importado, ou as preferências salvas.</summary>
        public static string RotuloPadraoDoLote(bool umaVez, string arquivoImportado)
        {
            if (umaVez)
            {
                return "Utilizar uma vez (padrão)";
            }
            if (!string.IsNullOrEmpty(arquivoImportado))
            {
                string nome = arquivoImportado;
                // If the path cannot be parsed, the full text is shown as it is instead of
                // failing.
                try { nome = System.IO.Path.GetFileName(arquivoImportado); } catch { }
                return nome + " (padrão)";
            }
            return "Preferências salvas (padrão)";
        }

        /// <summary>O ajuste da vista; cria vazio se não existe (a limpeza de ajustes vazios
        /// fica ao encargo de <see cref="_Limpar"/>).</summary>
        private AjusteDaVista _Pegar(long id)
        {
            AjusteDaVista ajuste;
            if (!_porVista.TryGetValue(id, out ajuste))
            {
                ajuste = new AjusteDaVista();
                _porVista[id] = ajuste;
            }
            return ajuste;
        }

        private void _Limpar(long id, AjusteDaVista ajuste)
        {
            // Removes the entry once all its fields are back to inherit, so Alterada, Contagem and
            // Ids only ever see real adjustments.
            if (!ajuste.Alterada) { _porVista.Remove(id); }
        }

        private readonly Dictionary<long, AjusteDaVista> _porVista = new Dictionary<long, AjusteDaVista>();
    }
}
