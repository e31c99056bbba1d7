using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;

namespace CriarVistas
{
    /// <summary>
    /// Padrao de nome e titulo das vistas criadas pelo Criar Vistas (PADRAONOME).
    /// O nome e o titulo gerados ficam gravados como marcadores na extra da vista (cv_gen e cv_tgen,
    /// com cv_tgnome guardando o nome a que o titulo gerado pertence). A reconciliacao compara o valor
    /// atual com o gerado gravado: vista renomeada ou retitulada a mao e mantida; vista sem registro
    /// (legado) tambem e mantida.
    /// Decisoes puras (sem Revit): testaveis sem abrir o Revit.
    /// </summary>
    public sealed class EntradaPadraoNomeCV
    {
        /// <summary>O nome atual da vista.</summary>
        public string NomeAtual = "";
        /// <summary>O que o padrao de hoje gera para o nome da vista.</summary>
        public string NomeGerado = "";
        /// <summary>True quando outra vista ja usa exatamente o NomeGerado.</summary>
        public bool NomeNovoOcupado;
        /// <summary>O titulo atual da vista (TITLE_ON_SHEET); string vazia quando nao ha titulo.</summary>
        public string TituloAtual = "";
        /// <summary>O titulo da vista e editavel.</summary>
        public bool TituloEditavel;
        /// <summary>O que o padrao de titulo gera para o titulo da vista, SE a vista mantiver o nome atual.</summary>
        public string TituloSeMantem;
        /// <summary>O que o padrao de titulo gera para o titulo da vista se o nome novo valer.</summary>
        public string TituloSeRenomeia;
        /// <summary>A extra existente; string vazia quando a vista nao tem extras.</summary>
        public string Extra = "";
    }

    /// <summary>O que fazer com a vista: renomeia ou nao, retitula ou nao, e o novo valor da extra.</summary>
    public sealed class PlanoPadraoNomeCV
    {
        public AcaoNomePadraoCV Nome;
        public AcaoTituloPadraoCV Titulo;
        /// <summary>O nome novo (so com Nome == Renomear).</summary>
        public string NomeNovo;
        /// <summary>O titulo novo (so com Titulo == Retitular).</summary>
        public string TituloNovo;
        /// <summary>A extra nova; null quando a extra nao muda.</summary>
        public string ExtraNovo;
        /// <summary>O nome atual ja era o gerado, sem registro: o registro do nome foi gravado agora.</summary>
        public bool NomeAdotado;
        /// <summary>O titulo atual ja era o gerado, sem registro: o registro do titulo foi gravado agora.</summary>
        public bool TituloAdotado;
        /// <summary>O nome atual e o gerado, mas o registro gravado era outro: o registro foi realinhado.</summary>
        public bool NomeRealinhado;
        /// <summary>O titulo atual e o gerado, mas o registro gravado (titulo ou nome do titulo) era outro: o registro foi realinhado.</summary>
        public bool TituloRealinhado;
        /// <summary>O nome que RESTA na vista depois do plano (o novo so com Nome == Renomear).</summary>
        public string NomeFinal;
    }

    public static class PadraoNomeVistaCV
    {
        /// <summary>A extra com o nome que o padrao de nome do Criar Vistas gerou.</summary>
        public const string CHAVE_NOME_GERADO = "cv_gen";
        /// <summary>A extra com o titulo que o Criar Vistas gerou.</summary>
        public const string CHAVE_TITULO_GERADO = "cv_tgen";
        /// <summary>O nome da vista quando cv_tgen foi gravado.</summary>
        public const string CHAVE_TITULO_NOME = "cv_tgnome";

        /// <summary>O padrao de titulo de cada papel da vista. Retorno null = vista fora do padrao de titulo.</summary>
        public static string QualTitulo(string papel)
        {
            // Null or blank roles become "" and return null, so the view is outside the title
            // pattern.
            string p = (papel ?? "").Trim().ToLowerInvariant();
            if (p == "area" || p == "mae" || p == "sub") return "detalhe";
            if (p == "corte") return "corte";
            if (p == "elevacao") return "elevacao";
            if (p == "3d") return "3d";
            return null;
        }

        /// <summary>
        /// A extra na CRIACAO da vista: grava o nome gerado e, quando houver titulo gerado, o titulo
        /// gerado com o nome a que ele pertence.
        /// </summary>
        public static string ExtraNaCriacao(string extra, string nomeGerado, string tituloGerado)
        {
            string comNome = NomeTituloVistaRegra.ComExtra(extra ?? "", CHAVE_NOME_GERADO, nomeGerado);
            // Without a generated title, cv_tgen and cv_tgnome are left as they were instead of
            // being removed.
            return tituloGerado != null ? ExtraComTituloGerado(comNome, tituloGerado, nomeGerado) : comNome;
        }

        /// <summary>Grava o titulo gerado (cv_tgen) e o nome a que ele pertence (cv_tgnome); com titulo null, os dois sao removidos.</summary>
        public static string ExtraComTituloGerado(string extra, string titulo, string nomeDoTitulo)
        {
            string s = NomeTituloVistaRegra.ComExtra(extra ?? "", CHAVE_TITULO_GERADO, titulo);
            // cv_tgnome is written only alongside cv_tgen, so the two are removed together when
            // the title is null.
            return NomeTituloVistaRegra.ComExtra(s, CHAVE_TITULO_NOME, titulo != null ? (nomeDoTitulo ?? "") : null);
        }

        /// <summary>
        /// Acompanha na extra a troca de escala: o nome gerado (cv_gen) e o cv_nome0 passam para a
        /// escala nova, e o cv_tit0 segue o nome quando deriva dele. Antes da troca, o nome atual do
        /// titulo gerado e gravado em cv_tgnome quando ainda faltava.
        /// </summary>
        public static string ExtraNaEscala(string extra, int escala)
        {
            string s = extra ?? "";
            // A scale of zero or below leaves the extra unchanged.
            if (escala <= 0) return s;
            string nGen = NomeTituloVistaRegra.LerExtra(s, CHAVE_NOME_GERADO);
            string nPai = NomeTituloVistaRegra.LerExtra(s, "cv_nome0");
            string t = NomeTituloVistaRegra.LerExtra(s, "cv_tit0");
            string nGenNovo = nGen != null ? NomeNaEscala(nGen, escala) : null;
            string nPaiNovo = nPai != null ? NomeNaEscala(nPai, escala) : null;
            // cv_tgnome is filled with the old cv_gen before cv_gen changes scale, so the
            // generated title stays tied to the name it was made from.
            if (nGen != null
                && NomeTituloVistaRegra.LerExtra(s, CHAVE_TITULO_GERADO) != null
                && NomeTituloVistaRegra.LerExtra(s, CHAVE_TITULO_NOME) == null)
                s = NomeTituloVistaRegra.ComExtra(s, CHAVE_TITULO_NOME, nGen);
            if (nGen != null) s = NomeTituloVistaRegra.ComExtra(s, CHAVE_NOME_GERADO, nGenNovo);
            if (nPai != null) s = NomeTituloVistaRegra.ComExtra(s, "cv_nome0", nPaiNovo);
            // cv_nome0 takes precedence over cv_gen as the name cv_tit0 follows.
            string nomeOficial = nPai ?? nGen;
            string nomeOficialNovo = nPai != null ? nPaiNovo : nGenNovo;
            if (t != null && nomeOficial != null)
            {
                string tNovo = NomeTituloVistaRegra.TituloSegueNome(t, nomeOficial, nomeOficialNovo);
                if (tNovo != null) s = NomeTituloVistaRegra.ComExtra(s, "cv_tit0", tNovo);
            }
            return s;
        }

        /// <summary>Troca a escala do nome: o que vem a partir de " - Escala 1." e substituido; nome sem esse trecho ganha o sufixo.</summary>
        public static string NomeNaEscala(string nome, int escala)
        {
            string r = nome ?? "";
            // Example: "Planta - Escala 1.50" with scale 100 gives "Planta - Escala 1.100";
            // "Planta" gives "Planta - Escala 1.100". A match at index 0 is not cut, so the suffix
            // is appended again.
            int i = r.IndexOf(" - Escala 1.", StringComparison.Ordinal);
            if (i > 0) r = r.Substring(0, i);
            return r + " - Escala 1." + escala.ToString(CultureInfo.InvariantCulture);
        }

        private static bool _Igual(string a, string b)
        {
            return string.Equals(a ?? "", b ?? "", StringComparison.Ordinal);
        }

        /// <summary>
        /// O plano da vista. Dois eixos: o NOME (comparado com cv_gen) e o TITULO (comparado com cv_tgen).
        /// Valor atual igual ao gerado de hoje = nada a mudar (o registro e gravado ou realinhado);
        /// igual ao gerado gravado = pronto para seguir o padrao novo; sem registro = legado;
        /// qualquer outro valor = editado a mao.
        /// Pura: testavel sem Revit.
        /// </summary>
        public static PlanoPadraoNomeCV Planejar(EntradaPadraoNomeCV e)
        {
            var p = new PlanoPadraoNomeCV();
            if (e == null) return p;
            string extra0 = e.Extra ?? "";
            string extra = extra0;
            string nomeAtual = e.NomeAtual ?? "";
            string nomeGerado = e.NomeGerado ?? "";
            string gen = NomeTituloVistaRegra.LerExtra(extra0, CHAVE_NOME_GERADO);
            string tituloGerado = NomeTituloVistaRegra.LerExtra(extra0, CHAVE_TITULO_GERADO);
            // O nome a que o titulo gerado pertence; sem registro, o nome gerado ou o atual.
            string genTituloDoNome = NomeTituloVistaRegra.LerExtra(extra0, CHAVE_TITULO_NOME) ?? gen ?? nomeAtual;

            // Plano do NOME.
            bool renomearNome = false;
            // The name axis is checked in this order: already the generated name, then no record
            // (legacy), then edited by hand, then an invalid or occupied new name; only a name
            // equal to the stored cv_gen reaches the rename branch.
            if (_Igual(nomeAtual, nomeGerado))
            {
                p.Nome = AcaoNomePadraoCV.Igual;
                // An empty current name is never adopted as a record, even when it equals an empty
                // generated name.
                if (gen == null && nomeAtual.Length > 0)
                {
                    extra = NomeTituloVistaRegra.ComExtra(extra, CHAVE_NOME_GERADO, nomeAtual);
                    p.NomeAdotado = true;
                }
                else if (gen != null && nomeAtual.Length > 0 && !_Igual(gen, nomeAtual))
                {
                    // O registro nao bate com o nome atual, que ja e o gerado: realinha o registro.
                    extra = NomeTituloVistaRegra.ComExtra(extra, CHAVE_NOME_GERADO, nomeAtual);
                    p.NomeRealinhado = true;
                }
            }
            else if (gen == null) p.Nome = AcaoNomePadraoCV.Legado;
            else if (!_Igual(nomeAtual, gen)) p.Nome = AcaoNomePadraoCV.MantidoAMao;
            else if (NomeTituloVistaRegra.ValidarNome(nomeGerado) != null ||
                     !string.Equals(nomeGerado, nomeGerado.Trim(), StringComparison.Ordinal))
                p.Nome = AcaoNomePadraoCV.NomeInvalido;
            else if (e.NomeNovoOcupado) p.Nome = AcaoNomePadraoCV.NomeOcupado;
            else
            {
                p.Nome = AcaoNomePadraoCV.Renomear;
                p.NomeNovo = nomeGerado;
                renomearNome = true;
                // O cv_tit0 segue o nome novo quando deriva do nome antigo.
                string n0 = NomeTituloVistaRegra.LerExtra(extra, "cv_nome0");
                string tit0 = NomeTituloVistaRegra.LerExtra(extra, "cv_tit0");
                // cv_tit0 is rewritten from the old name (cv_nome0 if present, else the current
                // one) to the new name; if TituloSegueNome returns null, the old value is kept.
                if (tit0 != null)
                    extra = NomeTituloVistaRegra.ComExtra(extra, "cv_tit0", NomeTituloVistaRegra.TituloSegueNome(tit0, n0 ?? nomeAtual, nomeGerado) ?? tit0);
                // cv_nome0 is removed on rename, so later runs compare only against cv_gen.
                extra = NomeTituloVistaRegra.ComExtra(extra, "cv_nome0", null);
                extra = NomeTituloVistaRegra.ComExtra(extra, CHAVE_NOME_GERADO, nomeGerado);
            }
            p.NomeFinal = renomearNome ? nomeGerado : nomeAtual;

            // Plano do TITULO: o mesmo modelo, sobre o nome que fica na vista.
            string tituloFinal = renomearNome ? e.TituloSeRenomeia : e.TituloSeMantem;
            string tituloAtual = e.TituloAtual ?? "";
            // A title that is not editable, or a role outside the title pattern (null), is left
            // untouched and gets no title record.
            if (!e.TituloEditavel || tituloFinal == null)
            {
                p.Titulo = AcaoTituloPadraoCV.SemTitulo;
            }
            else if (_Igual(tituloAtual, tituloFinal))
            {
                p.Titulo = AcaoTituloPadraoCV.Igual;
                if (tituloGerado == null)
                {
                    extra = ExtraComTituloGerado(extra, tituloFinal, p.NomeFinal);
                    p.TituloAdotado = true;
                }
                else if (!_Igual(tituloGerado, tituloFinal) || !_Igual(genTituloDoNome, p.NomeFinal))
                {
                    extra = ExtraComTituloGerado(extra, tituloFinal, p.NomeFinal);
                    p.TituloRealinhado = true;
                }
            }
            else if (tituloGerado == null) p.Titulo = AcaoTituloPadraoCV.Legado;
            else
            {
                // O titulo gerado gravado, ajustado ao nome atual.
                string tSegue = NomeTituloVistaRegra.TituloSegueNome(tituloGerado, genTituloDoNome, nomeAtual) ?? tituloGerado;
                // A current title that matches either the stored generated title or its adapted
                // form is retitled; any other value counts as a manual edit and is kept.
                if (_Igual(tituloAtual, tituloGerado) || _Igual(tituloAtual, tSegue))
                {
                    p.Titulo = AcaoTituloPadraoCV.Retitular;
                    p.TituloNovo = tituloFinal;
                    // Retitling removes cv_tit0 and rewrites cv_tgen/cv_tgnome with the title and
                    // final name.
                    extra = NomeTituloVistaRegra.ComExtra(extra, "cv_tit0", null);
                    extra = ExtraComTituloGerado(extra, tituloFinal, p.NomeFinal);
                }
                else p.Titulo = AcaoTituloPadraoCV.MantidoAMao;
            }

            // O nome gerado mudou, o titulo gerado ficou e falta o cv_tgnome: guarda o nome a que o titulo pertence.
            if (tituloGerado != null && gen != null && !_Igual(gen, NomeTituloVistaRegra.LerExtra(extra, CHAVE_NOME_GERADO))
                && NomeTituloVistaRegra.LerExtra(extra, CHAVE_TITULO_NOME) == null
                && _Igual(NomeTituloVistaRegra.LerExtra(extra, CHAVE_TITULO_GERADO), tituloGerado))
                extra = NomeTituloVistaRegra.ComExtra(extra, CHAVE_TITULO_NOME, genTituloDoNome);

            // ExtraNovo stays null when the extra is equivalent to the input, so callers can skip
            // the write entirely.
            if (!NomeTituloVistaRegra.ExtraIgual(extra, extra0)) p.ExtraNovo = extra;
            return p;
        }

        /// <summary>A linha do plano para o relatorio; string vazia quando nada a descrever.</summary>
        public static string Descrever(PlanoPadraoNomeCV p, string nomeAtual, string nomeGerado)
        {
            if (p == null) return "";
            var sb = new StringBuilder();
            switch (p.Nome)
            {
                case AcaoNomePadraoCV.Renomear:
                    sb.Append("renomeada pelo padrao novo: \"").Append(nomeAtual)
                      .Append("\" -> \"").Append(p.NomeNovo).Append('"');
                    break;
                case AcaoNomePadraoCV.MantidoAMao:
                    sb.Append("nome editado a mao, mantido: \"").Append(nomeAtual)
                      .Append("\" (o padrao de hoje gera \"").Append(nomeGerado).Append("\")");
                    break;
                case AcaoNomePadraoCV.Legado:
                    sb.Append("legado sem o nome gerado gravado, mantida: \"").Append(nomeAtual)
                      .Append("\" (o padrao de hoje gera \"").Append(nomeGerado).Append("\")");
                    break;
                case AcaoNomePadraoCV.NomeOcupado:
                    // This text also covers a rename that Revit refused, not only a name known to
                    // be taken.
                    sb.Append("NAO renomeada: \"").Append(nomeGerado).Append("\" ja e o nome de outra vista (ou o Revit recusou) - fica \"")
                      .Append(nomeAtual).Append('"');
                    break;
                case AcaoNomePadraoCV.NomeInvalido:
                    sb.Append("NAO renomeada: o padrao de hoje gera \"").Append(nomeGerado)
                      .Append("\", que o Revit nao aceita - fica \"").Append(nomeAtual).Append('"');
                    break;
            }
            string trecho = null;
            switch (p.Titulo)
            {
                case AcaoTituloPadraoCV.Retitular:
                    trecho = "titulo segue o padrao: \"" + p.TituloNovo + "\"";
                    break;
                case AcaoTituloPadraoCV.MantidoAMao:
                    trecho = "titulo editado a mao, mantido";
                    break;
                case AcaoTituloPadraoCV.Legado:
                    trecho = "titulo legado sem o gerado gravado, mantido";
                    break;
            }
            if (trecho != null)
            {
                if (sb.Length > 0) sb.Append("; ");
                sb.Append(trecho);
            }
            // A single plan can mark name, title or both; the parenthesis lists them joined by
            // "+".
            if (p.NomeAdotado || p.TituloAdotado)
            {
                if (sb.Length > 0) sb.Append("; ");
                sb.Append("registro do gerado gravado agora (")
                  .Append(p.NomeAdotado ? "nome" : "").Append(p.NomeAdotado && p.TituloAdotado ? "+" : "")
                  .Append(p.TituloAdotado ? "titulo" : "").Append(')');
            }
            if (p.NomeRealinhado || p.TituloRealinhado)
            {
                if (sb.Length > 0) sb.Append("; ");
                sb.Append("registro do gerado realinhado (")
                  .Append(p.NomeRealinhado ? "nome" : "").Append(p.NomeRealinhado && p.TituloRealinhado ? "+" : "")
                  .Append(p.TituloRealinhado ? "titulo" : "").Append(')');
            }
            return sb.ToString();
        }

        /// <summary>O aviso para nome novo ocupado ou invalido; string vazia para os outros casos.</summary>
        public static string Aviso(PlanoPadraoNomeCV p, string nomeAtual, string nomeGerado)
        {
            if (p == null) return "";
            if (p.Nome == AcaoNomePadraoCV.NomeOcupado)
                return "A vista \"" + nomeAtual + "\" não foi renomeada para o padrão de nome novo: \"" +
                       nomeGerado + "\" já é o nome de outra vista. Renomeie uma das duas e rode o Criar Vistas de novo.";
            if (p.Nome == AcaoNomePadraoCV.NomeInvalido)
                return "A vista \"" + nomeAtual + "\" não foi renomeada para o padrão de nome novo: o Revit não aceita o nome \"" +
                       nomeGerado + "\". Confira o padrão de nomenclatura nas Preferências.";
            return "";
        }
    }

    /// <summary>Antes/depois de uma vista: nome, titulo e extras.</summary>
    public sealed class AntesPadraoNomeCV
    {
        public long Id;
        /// <summary>Nome antes/depois (null quando o Criar Vistas nao mexeu no nome).</summary>
        public string NomeAntes, NomeDepois;
        /// <summary>Nome do parametro de titulo e titulo antes/depois (null quando o Criar Vistas nao mexeu no titulo).</summary>
        public string ParamTitulo, TituloAntes, TituloDepois;
        /// <summary>Extras antes/depois.</summary>
        public string ExtraAntes, ExtraDepois;
    }

    /// <summary>
    /// O lote do Desfazer do Criar Vistas: por vista, o antes e o depois por campo (nome, titulo,
    /// extras), na ordem de desfazer (reversa do ultimo toque).
    /// </summary>
    public sealed class DesfazerPadraoNomeCV
    {
        /// <summary>Quantas vistas o lote tem.</summary>
        public int Count
        {
            get { return _ordem.Count; }
        }

        /// <summary>Registra o antes/depois de UMA escrita. O antes ja registrado fica quando a escrita nova parte do depois registrado.</summary>
        public void Registrar(AntesPadraoNomeCV a)
        {
            if (a == null) return;
            // A write that changed no field is ignored, so views that were not touched never enter
            // the batch.
            if (a.NomeDepois == null && a.TituloDepois == null && a.ExtraDepois == null) return;
            AntesPadraoNomeCV e;
            if (!_porId.TryGetValue(a.Id, out e))
            {
                e = new AntesPadraoNomeCV { Id = a.Id };
                _porId[a.Id] = e;
                _ordem.Add(e);
            }
            else
            {
                // A repeated view is moved to the end, so the order reflects the last touch and
                // undo processes it first.
                _ordem.Remove(e);
                _ordem.Add(e);
            }
            if (a.NomeDepois != null)
            {
                // Consecutive writes are chained: if the new write starts from the recorded
                // after-value, the first before-value is kept, so undo returns to the state before
                // the whole chain. Otherwise the new before-value replaces it.
                if (e.NomeDepois == null || !string.Equals(e.NomeDepois, a.NomeAntes, StringComparison.Ordinal))
                    e.NomeAntes = a.NomeAntes;
                e.NomeDepois = a.NomeDepois;
            }
            if (a.TituloDepois != null)
            {
                if (e.TituloDepois == null || !string.Equals(e.TituloDepois, a.TituloAntes, StringComparison.Ordinal))
                    e.TituloAntes = a.TituloAntes;
                e.TituloDepois = a.TituloDepois;
                // The title parameter name follows the latest title write.
                e.ParamTitulo = a.ParamTitulo;
            }
            if (a.ExtraDepois != null)
            {
                if (e.ExtraDepois == null || !NomeTituloVistaRegra.ExtraIgual(e.ExtraDepois, a.ExtraAntes))
                    e.ExtraAntes = a.ExtraAntes;
                e.ExtraDepois = a.ExtraDepois;
            }
        }

        /// <summary>Incorpora outro lote, registrando as vistas dele na ordem em que foram tocadas.</summary>
        public void Juntar(DesfazerPadraoNomeCV lote)
        {
            if (lote == null) return;
            // Each view is replayed through Registrar, so chaining and reordering apply across
            // batches too.
            foreach (var a in lote._ordem) Registrar(a);
        }

        /// <summary>As vistas do lote na ordem de desfazer: da tocada por ultimo a mais antiga.</summary>
        public List<AntesPadraoNomeCV> ParaDesfazer()
        {
            var l = new List<AntesPadraoNomeCV>(_ordem);
            l.Reverse();
            return l;
        }

        /// <summary>
        /// A acao do desfazer para UM campo: o antes do lote; ou null (nao encostar) quando falta o
        /// antes ou o depois, quando o valor de agora nao e o depois do lote, ou quando ja e o antes.
        /// </summary>
        public static string DesfazerCampo(string antes, string depois, string agora, bool extra = false)
        {
            if (depois == null || antes == null) return null;
            // Undo touches a field only when its current value still equals the batch's
            // after-value; a later manual change is kept. Extras are compared with ExtraIgual
            // instead of by ordinal equality.
            if (!(extra ? NomeTituloVistaRegra.ExtraIgual(agora ?? "", depois)
                        : string.Equals(agora ?? "", depois, StringComparison.Ordinal))) return null;
            // Null is returned when the current value already equals the before-value, so no
            // redundant write happens.
            return extra ? (NomeTituloVistaRegra.ExtraIgual(agora ?? "", antes) ? null : antes)
                         : (string.Equals(agora ?? "", antes, StringComparison.Ordinal) ? null : antes);
        }

        private readonly List<AntesPadraoNomeCV> _ordem = new List<AntesPadraoNomeCV>();
        private readonly Dictionary<long, AntesPadraoNomeCV> _porId = new Dictionary<long, AntesPadraoNomeCV>();
    }

    /// <summary>
    /// A contagem do padrao de nome e de titulo de um lote de planos, para a linha do relatorio.
    /// </summary>
    public sealed class ContagemPadraoNomeCV
    {
        public int Renomeadas, MantidasAMao, Legado, Ocupadas, Invalidas;
        public int Retituladas, TitulosAMao, TitulosLegado;
        public int Adotadas;
        /// <summary>
        /// FalhasMarcador is not changed by Somar; it is shown in Linha, so it has to be
        /// incremented separately.
        /// </summary>
        public int FalhasMarcador;
        public int Realinhadas;

        public void Somar(PlanoPadraoNomeCV p)
        {
            if (p == null) return;
            switch (p.Nome)
            {
                case AcaoNomePadraoCV.Renomear: Renomeadas++; break;
                case AcaoNomePadraoCV.MantidoAMao: MantidasAMao++; break;
                case AcaoNomePadraoCV.Legado: Legado++; break;
                case AcaoNomePadraoCV.NomeOcupado: Ocupadas++; break;
                case AcaoNomePadraoCV.NomeInvalido: Invalidas++; break;
            }
            switch (p.Titulo)
            {
                case AcaoTituloPadraoCV.Retitular: Retituladas++; break;
                case AcaoTituloPadraoCV.MantidoAMao: TitulosAMao++; break;
                case AcaoTituloPadraoCV.Legado: TitulosLegado++; break;
            }
            // Adotadas and Realinhadas count views, not fields: a view with both name and title
            // adopted adds one.
            if (p.NomeAdotado || p.TituloAdotado) Adotadas++;
            if (p.NomeRealinhado || p.TituloRealinhado) Realinhadas++;
        }

        /// <summary>A linha da contagem.</summary>
        public string Linha()
        {
            return "padrao de nome (D-234): " + Renomeadas + " renomeada(s) pelo padrao novo, " +
                   MantidasAMao + " mantida(s) por edicao a mao, " + Legado + " legado sem registro (mantidas), " +
                   Ocupadas + " com o nome novo em uso (mantidas), " + Invalidas + " com nome novo invalido; titulo: " +
                   Retituladas + " regravado(s), " + TitulosAMao + " mantido(s) por edicao a mao, " +
                   TitulosLegado + " legado; " + Adotadas + " registro(s) gravado(s) em legado igual ao gerado, " +
                   Realinhadas + " registro(s) realinhado(s), " + FalhasMarcador + " falha(s) ao gravar o registro";
        }
    }
}
