#nullable disable
#pragma warning disable CA1861
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Artemis;
using Artemis.Acesso;
using Artemis.BackEnd.Detalhamento;
using Artemis.Core;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;

namespace DetalharAcessorios {
    public partial class Detalhamento : IExternalCommand
    {
        // Profundidade da vista: cache (filtro coletado uma vez, lookup por alvo).
        private Artemis.BackEnd.Detalhamento.ProfundidadeDaVista.FiltroDoMotor ProfMotor {
            get {
                // The cached filter is rebuilt whenever the current view changes, so candidates
                // are never filtered with another view's depth range.
                if (_profMotor == null || !_profMotor.EhDaVista(_view)) {
                    _profMotor = new Artemis.BackEnd.Detalhamento.ProfundidadeDaVista.FiltroDoMotor(_view, "ACESSORIO");
                }
                return _profMotor;
            }
        }

        /// <summary>Descrição dos acessórios a partir dos parâmetros dos próprios modelos .rfa
        /// (Caixas Artemis = Gordura/Inspeção/Passagem/Infiltração; Canaleta/Calha; UnMEP = Adaptadores, Coletores
        /// e Transposições; Caixas Sifonadas, Bacias Sanitárias, STED e Tanques/Cisternas).
        /// Retorna (descrição, detalhes, medidas).</summary>
        private (string desc, string detalhes, string medidas) ExtrairDescricoes(Element fInst, ElementType ftype)
        {
            string famNome = "";
            try { famNome = (ftype as FamilySymbol)?.FamilyName ?? ""; } catch { }
            string typeNome = "";
            try { typeNome = ftype.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? ""; } catch { }
            string famL = famNome.ToLower(), tyL = typeNome.ToLower();
            string desc = "", det = "", med = "";

            // Caixas tipo Artemis (Caixas_Artemis.rfa)
            bool cGordura = famL.Contains("gordura");
            // Gordura is tested first and excluded from the other three flags, so a family name
            // holding both words is always labelled as a grease box.
            bool cInspecao = famL.Contains("inspe") && !cGordura; // "Inspeção" com acento
            bool cPassagem = famL.Contains("passagem") && !cGordura; // "Passagem Pluvial"
            bool cInfiltr = famL.Contains("infiltr") && !cGordura;
            if (cGordura || cInspecao || cPassagem || cInfiltr)
            {
                desc = cGordura ? "Caixa de Gordura (CGE)" : cInspecao ? "Caixa de Inspeção" : cPassagem ? "Cx. Passagem Pluvial" : "Caixa de Infiltração";
                // Dimensões da instância: Largura/Comprimento em pés → cm
                double? l = PDouble(fInst, "DarivaBIM: Largura"), c = PDouble(fInst, "DarivaBIM: Comprimento");
                // Revit stores lengths in internal feet, so 1 ft = 30.48 cm; a Largura of 2.0
                // gives 61 and Comprimento 3.0 gives 91, printed as "61 x 91 (cm)". Both
                // parameters must be present, otherwise the first two numbers found in Marca are
                // used as they stand, already in cm.
                if (l.HasValue && c.HasValue) med = $"{(int)Math.Round(l.Value * 30.48)} x {(int)Math.Round(c.Value * 30.48)} (cm)";
                else { var mn = ParseNumsMarca(PStr(fInst, "Marca")); if (mn.Count >= 2) med = $"{mn[0]} x {mn[1]} (cm)"; }
                // Profundidade: parâmetro "DarivaBIM: Profundidade" em pés → mm;
                // fallback: terceiro número do Marca (em cm → mm).
                double profMm = PDouble(fInst, "DarivaBIM: Profundidade") is double prDim ? prDim * 304.8 : 0;
                // A depth of exactly zero counts as missing and falls back to the third number in
                // Marca, taken as cm and multiplied by 10; e.g. Marca "60x60x80" gives 800 mm,
                // shown by FmtProf as "Prof.: 0,80m".
                if (profMm == 0) { var mn = ParseNumsMarca(PStr(fInst, "Marca")); if (mn.Count >= 3) profMm = mn[2] * 10.0; }
                if (profMm > 0)
                {
                    det = FmtProf(profMm);
                    // Volume útil is added only for grease boxes and only when a depth was found,
                    // since it is appended to det after the depth text.
                    if (cGordura) { var vUtil = PDouble(fInst, "DarivaBIM: Volume útil"); if (vUtil.HasValue) det += " | " + FmtVolUtil(vUtil.Value); }
                }
                return (desc, det, med);
            }
            if (famL.Contains("canaleta"))
            {
                desc = "Canaleta";
                if (tyL.Contains("cascalho") || tyL.Contains("pedra")) med = "Preenchida c/ Cascalho";
                else if (tyL.Contains("grelha") || tyL.Contains("linear")) med = "c/ Ralo Linear";
                else med = typeNome.Length > 25 ? typeNome.Substring(0, 25) : typeNome;
                return (desc, det, med);
            }
            if (famL.Contains("calha"))
            {
                desc = "Calha Ret. Aço Galvanizado";
                return (desc, det, med);
            }

            // UnMEP (Adaptadores, Coletores e Transposições) — Descrição do Material + Diâmetro em Polegadas
            var unmep = PStr(ftype, "UnMEP: Siglas");
            // Either a non-empty Siglas on the type or "unmep" in the family name selects this
            // branch; med holds "sigla - diâmetro" only when both exist, otherwise whichever one
            // is non-empty, or empty.
            if (!string.IsNullOrEmpty(unmep) || famL.Contains("unmep"))
            {
                desc = PStr(ftype, "UnMEP: Descrição do Material");
                if (string.IsNullOrEmpty(desc)) desc = PStr(ftype, "Descrição");
                if (string.IsNullOrEmpty(desc)) desc = famNome;
                var diam = PStr(ftype, "UnMEP: Diâmetro em Polegadas da Família");
                med = !string.IsNullOrEmpty(unmep) && !string.IsNullOrEmpty(diam)
                    ? unmep + " - " + diam
                    : (!string.IsNullOrEmpty(unmep) ? unmep : diam);
                return (desc, det, med);
            }

            // Caixas sifonadas
            if (famL.Contains("sifonada"))
            {
                string sd = PStr(ftype, "Tigre: Descrição");
                if (string.IsNullOrEmpty(sd)) sd = PStr(ftype, "Descrição");
                if (string.IsNullOrEmpty(sd)) sd = famNome;
                // Names still longer than 30 characters after stripping "Corpo " are replaced by a
                // fixed short label so the tag text stays bounded.
                sd = sd.Replace("Corpo ", "").Trim();
                desc = sd.Length <= 30 ? sd : "Caixa Sifonada Girafácil";
                med = typeNome.Replace("Corpo - ", "").Trim();
                return (desc, det, med);
            }

            // Bacias sanitárias: medida = marca ou Descrição do tipo.
            if (famL.Contains("bacia"))
            {
                desc = "Bacia Sanitária";
                med = PStr(fInst, "Marca");
                if (string.IsNullOrEmpty(med)) med = PStr(ftype, "Descrição");
                return (desc, det, med);
            }

            // STED: Sumidouro se a família indica; senão Tanque Séptico + Filtro.
            if (famL.Contains("sted") || (famL.Contains("tanque") && famL.Contains("éptico")))
            {
                // The sumidouro test runs inside the STED branch; any other STED or septic-tank
                // family always gets the fixed "Tanque Séptico + Filtro" text.
                if (famL.Contains("sumidouro")) { desc = "Sumidouro"; med = PStr(ftype, "Descrição").ToLower().Contains("prism") ? "Prismático Quadrado" : typeNome; }
                else { desc = "Tanque Séptico + Filtro"; med = "Anaeróbio Prismático"; }
                return (desc, det, med);
            }

            // Tanque/Cisterna: Descrição do tipo → prefixo até a 1ª vírgula; marca = medida
            if (famL.Contains("tanque") || famL.Contains("cisterna"))
            {
                string td = PStr(ftype, "Descrição");
                if (string.IsNullOrEmpty(td)) td = famNome;
                // A comma at index 0 gives cm == 0, so the whole description is kept rather than
                // an empty prefix.
                int cm = td.IndexOf(',');
                desc = cm > 0 ? td.Substring(0, cm).Trim() : td;
                // Prefixes longer than 28 characters are swapped for a fixed short name, chosen by
                // whether "cisterna" appears.
                if (desc.Length > 28) desc = desc.ToLower().Contains("cisterna") ? "Cisterna Fortlev" : "Tanque Fortplus";
                med = PStr(fInst, "Marca");
                if (string.IsNullOrEmpty(med)) med = typeNome;
                return (desc, det, med);
            }

            // Demais famílias: usa "Descrição" do tipo.
            // Fallback: "UnMEP: Descrição do Material" ou nome da família.
            string tipoDesc = PStr(ftype, "Descrição");
            if (string.IsNullOrEmpty(tipoDesc)) tipoDesc = PStr(ftype, "UnMEP: Descrição do Material");
            if (string.IsNullOrEmpty(tipoDesc)) tipoDesc = famNome;
            // Fabricantes encadeiam atributos na Descrição do tipo, ex.: "Caixa Sifonada Girafácil,
            // Esgoto - TIGRE" — o que poda é o trecho do fabricante, não o prefixo antes da 1ª vírgula.
            foreach (var seg in new[] { ", Esgoto - TIGRE", " - TIGRE", ", Esgoto" })
            {
                int ix = tipoDesc.IndexOf(seg, StringComparison.OrdinalIgnoreCase);
                if (ix >= 0) { tipoDesc = tipoDesc.Substring(0, ix).Trim(); break; }
            }
            desc = tipoDesc.Length > 30 ? tipoDesc.Substring(0, 30) : tipoDesc;
            // The type name is shown as the size only when it differs from the final description,
            // which avoids printing the same text twice.
            med  = !string.IsNullOrEmpty(typeNome) && typeNome != desc
                ? (typeNome.Length > 25 ? typeNome.Substring(0, 25) : typeNome) : "";

            return (desc, det, med);
        }

        // Helpers de leitura de parâmetros (texto e número em unidades internas).
        private string PStr(Element el, string pname)
        {
            // Only string-stored parameters are read; a missing, numeric or failing parameter
            // yields "" so callers can chain IsNullOrEmpty fallbacks.
            try { var p = el.LookupParameter(pname); if (p != null && p.StorageType == StorageType.String) return p.AsString()?.Trim() ?? ""; } catch { }
            return "";
        }
        private double? PDouble(Element el, string pname)
        {
            // Returns the raw internal-unit value (feet, cubic feet); null means absent or not a
            // double, which callers use to pick a fallback.
            try { var p = el.LookupParameter(pname); if (p != null && p.StorageType == StorageType.Double) return p.AsDouble(); } catch { }
            return null;
        }
        private static string FmtProf(double mmVal) => "Prof.: " + (mmVal / 1000.0).ToString("F2").Replace('.', ',') + "m";
        /// <summary>
        /// 1 ft³ ≈ 28.3168 L; 2.5 ft³ gives 71 L after rounding.
        /// </summary>
        private static string FmtVolUtil(double ft3Val) => "Vol. útil: " + ((int)Math.Round(ft3Val * 28.3168)) + "L";
        private static List<int> ParseNumsMarca(string marca)
            => Regex.Matches(marca ?? "", @"\d+").Cast<Match>().Select(m => int.Parse(m.Value)).ToList();

        private string GetFamilyName(Element el)
        {
            try { return (_doc.GetElement(el.GetTypeId()) as ElementType)?.FamilyName ?? ""; }
            catch { return ""; }
        }

        // Alguma exceção de skip casa este elemento?
        private bool AlvoDeveSkip(Element el) => _excecoes != null && _excecoes.Qual(_doc, el) != null;
        private int CatIdEl(Element el) { try { return (int)ElementIdCompat.ValorId(el.Category.Id); } catch { return -1; } }

        /// <summary>Coleta os alvos da vista: acessórios de tubulação legítimos cujo centro está dentro do recorte
        /// da vista, filtrados pela profundidade da vista.</summary>
        private List<Element> ColetarAlvos()
        {
            var acessorios = new FilteredElementCollector(_doc, _view.Id).OfCategory(BuiltInCategory.OST_PipeAccessory).WhereElementIsNotElementType().Cast<Element>().ToList();
            // The border flags are loaded before the legitimacy test, which reads them, and are
            // logged once the loop ends.
            CarregarFlagsDaFronteiraAcessorio();
            var listaParcial = new List<Element>(acessorios.Count);
            foreach (var el in acessorios)
            {
                if (!AlvoLegitimoDeAcessorio(el)) continue;
                // Tagueia só o que de fato está dentro do recorte da VISTA.
                if (!Artemis.BackEnd.Detalhamento.RecorteDaVista.CentroDentro(_view, el)) continue;
                listaParcial.Add(el);
            }
            LogarFronteiraAcessorio();
            // The depth filter runs last, on elements already limited to the view crop.
            return ProfMotor.Candidatos(listaParcial);
        }

        /// <summary>Coleta as tags da vista (inclusive escondidas) e separa o que já está tagueado.
        /// Retorna (paraTagear, tagsExistentes).</summary>
        private (List<Element> paraTagear, List<IndependentTag> tagsExistentes) FiltrarJaTagueados(List<Element> alvosVista)
        {
            var todasTags = OcultacaoAteOFim.TagsDaVistaComEscondidas(_doc, _view).ToList();

            var catTagsConhecidas = new HashSet<long>
            {
                (long)BuiltInCategory.OST_PipeAccessory,
            };

            var jaTageados_list = new List<List<long>>(todasTags.Count);
            int tagsLocais = 0;
            foreach (var tag in todasTags)
            {
                try
                {
                    var ids = new List<long>();
                    bool temCatTalvez = false;
                    foreach (ElementId id in tag.GetTaggedLocalElementIds())
                    {
                        ids.Add(ElementIdCompat.ValorId(id));
                        // The category lookup stops after the first accessory hit; all ids are
                        // still collected for the already-tagged set.
                        if (!temCatTalvez)
                        {
                            var local = _doc.GetElement(id);
                            if (local?.Category != null && catTagsConhecidas.Contains(ElementIdCompat.ValorId(local.Category.Id)))
                                temCatTalvez = true;
                        }
                    }
                    jaTageados_list.Add(ids);
                    if (temCatTalvez) tagsLocais++;
                }
                catch { } // skippa tag sem local válido
            }
            var idsJaTagueados = Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.IdsJaTagueados(jaTageados_list);

            // Logger: funil. Skip = já tagueado.
            try
            {
                var alvoIds = alvosVista.Select(a => ElementIdCompat.ValorId(a.Id));
                int tagueados = Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.ContarPulados(alvoIds, idsJaTagueados);
                Artemis.BackEnd.Detalhamento.BatchLog.Log(Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.LinhaD008("05.5 acessorios", todasTags.Count, tagsLocais, alvosVista.Count, tagueados));
            }
            catch { }

            // These caches feed FiltrarPorDensidade, so this method must run before it for the
            // same view.
            _idsJaTagueadosVista = idsJaTagueados;
            // The exception cache is cleared before AlvoDeveSkip is evaluated for this view's
            // targets.
            _excecoes?.ZerarCache();
            // Elegíveis da vista (sem skip e com símbolo válido)
            // são cacheados para o filtro de densidade.
            _elegiveisVista = alvosVista
                .Where(f => !AlvoDeveSkip(f) && GetSymForEl(f) != null)
                .ToList();
            var paraTagear = _elegiveisVista.Where(f => !idsJaTagueados.Contains(ElementIdCompat.ValorId(f.Id))).ToList();
            _excecoes?.LogarVista(_doc, alvosVista); // Pareamento por vista (uma linha por exceção)
            return (paraTagear, todasTags);
        }

        // Dimensões das tags: mede as tags existentes na vista (carga) e reserva o MAIOR tamanho do lote.
        private void CarregarDimensoesTags(List<Element> alvos)
        {
            _tagSizes.Clear();
            // The box reserved for every tag is the largest measured size; fallback mm sizes apply
            // only when nothing was measured.
            MedirTagSizes(Artemis.BackEnd.Detalhamento.GravacaoTagPecaAcessorio.OrdenarParaMedir(alvos, Artemis.Shared.CategoriaTagRaltaTix.Acessorio));
            _fbW = MmP(TAG_LARGURA_MM_FALLBACK);
            _fbH = MmP(TAG_ALTURA_MM_FALLBACK);
            _maxW = _tagSizes.Count > 0 ? _tagSizes.Values.Max(x => x.W) : _fbW;
            _maxH = _tagSizes.Count > 0 ? _tagSizes.Values.Max(x => x.H) : _fbH;
            _tagLargG = _maxW; _tagAlturaG = _maxH;
            _meiaUG = _tagLargG / 2.0; _meiaVG = _tagAlturaG / 2.0;
            // Vertical step is one tag height plus a 2 mm gap.
            _espacoG = MmP(2.0); _vStepG = _tagAlturaG + _espacoG;
        }

        /// <summary>Filtra elegíveis (ainda sem tag) por bucket + densidade de poluição.</summary>
        private List<Element> FiltrarPorDensidade(List<Element> paraTagear)
        {
            // GroupBy sobre o cache dos elegíveis da vista em vez do Doc inteiro.
            var elegiveisGlobal = _elegiveisVista ?? paraTagear;
            var jaTagueados = _idsJaTagueadosVista ?? new HashSet<long>();
            var semTag = new HashSet<long>(paraTagear.Select(el => ElementIdCompat.ValorId(el.Id)));
            // Sub-áreas: densidade/quota por região; região desligada renuncia.
            // Sufixo da região no grupo casa o batch com a região. null fora de sub-áreas.
            var regioes = Artemis.BackEnd.Detalhamento.DensidadePorRegiao.DaVista(_view, "05.5 acessorios", null);
            var regiaoDe = new Dictionary<long, int>();
            // Grouping is by family, type and region suffix, so each type's quota is counted
            // separately in each sub-area.
            var todosPorBucket = elegiveisGlobal.GroupBy(el =>
            {
                var tf = _doc.GetElement(el.GetTypeId()) as ElementType;
                if (tf == null) return "?";
                string famNome = "";
                try { famNome = tf.FamilyName ?? ""; } catch { }
                int r = regioes != null ? regioes.Indice(el) : -1;
                regiaoDe[ElementIdCompat.ValorId(el.Id)] = r;
                return famNome + " | " + tf.Name + Artemis.BackEnd.Detalhamento.DensidadePorRegiao.Sufixo(r);
            }).ToList();

            var paraTagear2 = new List<Element>();
            int logTotal = 0, logJa = 0, logCota = 0, logPosTag = 0;
            List<(long Id, double U, double V)> centrosPara = null;
            var centroDe = new Dictionary<long, (bool, double, double)>();
            foreach (var bucket in todosPorBucket)
            {
                var porBucket = bucket.ToList();
                // Every element of a bucket shares one region through the suffix, so the first
                // element's region stands for the whole bucket.
                int r0; regiaoDe.TryGetValue(ElementIdCompat.ValorId(porBucket[0].Id), out r0);
                int pct = regioes != null ? regioes.Densidade(r0, _densidadePoluicao) : _densidadePoluicao;
                if (regioes != null && regioes.Desligado(r0)) continue; // região que renunciou o detalhe
                int totalNoBucket = porBucket.Count;
                int jaTagueadosNoBucket = porBucket.Count(el => jaTagueados.Contains(ElementIdCompat.ValorId(el.Id)));
                var elsSemTag = porBucket.Where(el => semTag.Contains(ElementIdCompat.ValorId(el.Id))).ToList();
                // The quota counts tags already placed in the bucket, so earlier runs reduce how
                // many more are chosen.
                int faltam = Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.FaltamPorDensidade(totalNoBucket, jaTagueadosNoBucket, pct);
                logTotal += totalNoBucket;
                logJa += jaTagueadosNoBucket;
                logCota += Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.CotaPorDensidade(totalNoBucket, pct);
                logPosTag += elsSemTag.Count;
                if (faltam <= 0 || elsSemTag.Count == 0) continue;
                // When the quota covers every untagged element, no ranking is needed.
                if (faltam >= elsSemTag.Count) { paraTagear2.AddRange(elsSemTag); continue; } // tageia todos os que faltam
                // Centres are computed once, only when some bucket actually has to choose, and are
                // shared by all buckets.
                if (centrosPara == null) centrosPara = CentrosUvDe(paraTagear); // só carrega se de fato escolhe
                // Ordena por criticidade (menor = mais isolado) e pega os que faltam.
                var ranked = elsSemTag
                    .Select(el => new { El = el, Score = CalcularCriticidadeRapida(el, centrosPara, centroDe) })
                    .OrderBy(x => x.Score)
                    .ToList();
                // Lowest scores are taken first, so the most isolated elements are tagged before
                // crowded ones.
                paraTagear2.AddRange(ranked.Take(faltam).Select(x => x.El));
            }
            // Densidade 100% = tagueia todos os candidatos da vista, mesmo com sobreposição.
            if (_densidadePoluicao >= 100 && regioes == null) paraTagear2 = paraTagear;
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.LinhaDensidade("05.5 acessorios", _densidadePoluicao, todosPorBucket.Count, logTotal, logJa, logCota, logPosTag, paraTagear2.Count) + (regioes != null ? " | sub-areas: " + regioes.Resumo() : "")); }
            catch { }
            return paraTagear2;
        }

        // U/V (centro) de cada elegível — uma passada. Os scores do ranking só olham esta lista.
        private List<(long Id, double U, double V)> CentrosUvDe(List<Element> els)
        {
            var r = new List<(long Id, double U, double V)>(els != null ? els.Count : 0);
            if (els == null) return r;
            foreach (var el in els)
            {
                if (el == null) continue;
                XYZ c = null;
                try { c = ObterCentro(el); } catch { c = null; }
                if (c == null) continue;
                var (u, v) = UvDePt(c);
                // If reading the id fails, id stays 0, so that entry is not skipped when compared
                // against an element whose own id also fell back to 0.
                long id = 0; try { id = ElementIdCompat.ValorId(el.Id); } catch { }
                r.Add((id, u, v));
            }
            return r;
        }

        /// <summary>Score de criticidade em U/V, com o centro cacheado por elemento; quanto MENOR,
        /// mais isolado/limpo. A lista de outros já está em U/V.</summary>
        private double CalcularCriticidadeRapida(Element el, List<(long Id, double U, double V)> outros, Dictionary<long, (bool V, double U, double V2)> cache)
        {
            long id = 0;
            try { id = ElementIdCompat.ValorId(el.Id); } catch { }
            if (!cache.TryGetValue(id, out var uv))
            {
                XYZ c = null; try { c = ObterCentro(el); } catch { c = null; }
                // Elements without a centre are cached as invalid and score 0, which ranks them
                // among the most isolated.
                if (c == null) { uv = (false, 0, 0); }
                else
                {
                    var (u, v) = UvDePt(c);
                    uv = (true, u, v);
                }
                cache[id] = uv;
            }
            if (!uv.V) return 0;
            double u0 = uv.U, v0 = uv.V2, score = 0;
            double near = MmP(30);
            foreach (var o in outros)
            {
                if (o.Id == id) continue;
                double du = Math.Sqrt((u0 - o.U) * (u0 - o.U) + (v0 - o.V) * (v0 - o.V));
                // Linear falloff inside 30 mm: a neighbour at 15 mm adds (30−15)/30×10 = 5; one at
                // 0 mm adds 10.
                if (du < near) score += (near - du) / near * 10;
            }
            double dist = MmP(DIST_RUIM_MM);
            int ruins = 0;
            foreach (var o in outros)
            {
                if (o.Id == id) continue;
                if (Math.Sqrt((u0 - o.U) * (u0 - o.U) + (v0 - o.V) * (v0 - o.V)) < dist) ruins++;
            }
            score += ruins * 3;
            // Tag-position conflicts weigh most, 5 per hit, against 3 per close neighbour.
            score += ContarConflitos(u0, v0, _maxW * 0.5, _maxH * 0.5, null) * 5;
            return score;
        }

        // Calcula criticidade: proximidade dos vizinhos + vizinhos a menos de DIST_RUIM_MM + conflitos de posição
        private double CalcularCriticidade(Element el, List<Element> todosNaVista)
        {
            var pontoCentro = ObterCentro(el);
            if (pontoCentro == null) return 0;

            double score = 0;
            var (u, v) = UvDePt(pontoCentro);

            // 1. Proximidade dos outros elementos (menor distância = maior score)
            double minDist = MmP(30); // Raio de influência de 30mm
            foreach (var outro in todosNaVista)
            {
                if (outro.Id == el.Id) continue;
                var outroCentro = ObterCentro(outro);
                if (outroCentro == null) continue;

                var (u2, v2) = UvDePt(outroCentro);
                double dist = Math.Sqrt(Math.Pow(u - u2, 2) + Math.Pow(v - v2, 2));
                if (dist < minDist)
                    score += (minDist - dist) / minDist * 10; // Elementos próximos aumentam criticidade
            }

            // 2. Vizinhos a menos de DIST_RUIM_MM (sobreposição)
            double distRuim = MmP(DIST_RUIM_MM);
            int ruinsProximos = 0;
            foreach (var outro in todosNaVista)
            {
                if (outro.Id == el.Id) continue;
                var outroCentro = ObterCentro(outro);
                if (outroCentro == null) continue;

                var (u2, v2) = UvDePt(outroCentro);
                double dist = Math.Sqrt(Math.Pow(u - u2, 2) + Math.Pow(v - v2, 2));
                if (dist < distRuim) ruinsProximos++;
            }
            score += ruinsProximos * 3;

            // 3. Detecta elementos sobrepostos (conflitos de posição com outras tags)
            int elementosProximos = ContarConflitos(u, v, _maxW * 0.5, _maxH * 0.5, null);
            score += elementosProximos * 5; // Penalidade alta por conflito/sobreposição

            return score;
        }

        // Obtém o centro XYZ de um elemento (origem da transformação total ou centro da BBox)
        private XYZ ObterCentro(Element el)
        {
            var fi = el as FamilyInstance;
            if (fi != null)
            {
                try
                {
                    // The instance's total transform origin is preferred; the bounding-box centre
                    // in this view is used only for elements that are not FamilyInstance or when
                    // that call throws.
                    var transform = fi.GetTotalTransform();
                    return transform.Origin;
                }
                catch { }
            }

            var bbox = el.get_BoundingBox(_view);
            if (bbox != null)
                return (bbox.Min + bbox.Max) / 2.0;

            return null;
        }
    }
}
#pragma warning restore CA1861
