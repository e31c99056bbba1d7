using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Artemis.Acesso;

namespace ListaMateriaisCore
{
    /// <summary>
    /// NÚCLEO COMPARTILHADO da Lista de Materiais: a mesma lógica sem janela para o
    /// comando integrado (/exportar) e para o BIMINGS (executor, headless).
    /// Saída = mesmos DADOS do XLSX da UI; o formato final fica por conta da UI/BIMINGS.
    /// </summary>
    public static partial class ListaMateriaisBackend
    {
        /// <summary>Monta 1 item da Lista de Materiais: nomenclatura (regex+dict), formatação por
        /// tipo (CPVC/tubo/eletroduto/bitola/angulo/caixa/base/coletor), modelo/fab, kit, pendência.
        /// Antes era o bloco interno do clássico ITEM:; extraído para rodar em paralelo.
        /// Retorna null se o item for excluído no dicionário (Incluir=false).</summary>
        private static _ResultadoItem _MontarItem(_LeitorItem L, string nodeNome, string chave, string nomeMotor,
                                                  Dictionary<string, ComprasDoMeuJeito.EntradaNomenclatura> dicionarioApp,
                                                  Dictionary<string, string> chavesDeRegra,
                                                  Dictionary<long, Dictionary<string, int>> kitPorPai,
                                                  Dictionary<long, Dictionary<string, double>> kitVolPorPai,
                                                  ContextoProjeto ctxProjeto,
                                                  _TempoItens tempo)
        {
            // === dicionário: excluir / conferir? / nome limpo (decisão ANTES de gastar regex) ===
            ComprasDoMeuJeito.EntradaNomenclatura mapAlt;
            // A dictionary entry with Incluir=false drops the item before any timing or regex
            // work; the caller gets null and must skip it.
            if (dicionarioApp.TryGetValue(chave, out mapAlt) && !mapAlt.Incluir) return null;
            // estado de cache por item (paralelo): pendência/pre/chave/marcado/elId
            _ResultadoItem res = new _ResultadoItem();
            long _t0 = Stopwatch.GetTimestamp();
            L.Iniciar();
            // Source order for the base name: a rule key wins over the app dictionary name, which
            // wins over the engine name.
            string descricao = chavesDeRegra.ContainsKey(chave) ? chavesDeRegra[chave] : (dicionarioApp.ContainsKey(chave) ? dicionarioApp[chave].Nome : nomeMotor);
            descricao = _Memo("unicode", descricao, NomenclaturaInteligente.NormalizarUnicodeComercial);
            tempo.Bloco[0] += Stopwatch.GetTimestamp() - _t0;
            _t0 = Stopwatch.GetTimestamp();

            // === Nomenclatura (o seu regex!) ===
            // ESPECIFICAÇÃO DE COMPRA (é a "cara" da nomenclatura: bitola nominal, rosca,
            // tipo de conexão, material, mm) vem do config. Anexa à descrição só se ela NÃO já
            // tem essa info (idempotente, não duplica).
            try {
                // ESPEC de COMPRA (bitola nominal/rosca/conexão/material/mm) do config por categoria.
                string espec = _Memo("espec", L.TipoNome(), NomenclaturaInteligente.EspecificacaoDeCompra);
                // The type name is tried first; the description text is read only when the type
                // gives no purchase spec, and its read time is counted apart in tempo.Texto.
                if (string.IsNullOrEmpty(espec)) {
                    long _te = Stopwatch.GetTimestamp();
                    string _txCat = L.TextoDescricao();
                    tempo.Texto += Stopwatch.GetTimestamp() - _te;
                    espec = _Memo("espec", _txCat, NomenclaturaInteligente.EspecificacaoDeCompra);
                }
                // Caixa/reservatório/cisterna de concreto: regra +medidas nomeadas (Largura/Comprimento/Altura),
                // não o gabarito DN (que vem "100" no Fabricacao da Inform e sobrescreveria 800x500x800).
                if (string.IsNullOrEmpty(espec) && Regex.IsMatch(descricao, @"(?i)^\s*(caixa|reservat[óo]rio|cisterna|po[çc]o)\b")) {
                    // Boxes, reservoirs, cisterns and wells take their named width/length/height
                    // instead of a DN template, so a value like "100" cannot replace
                    // "800x500x800".
                    espec = L.Dimensoes();   // "800x500x800" (formatada do nominal em mm)
                }
                // Medida conflitante (nome tem DxL ou cm E espec tb, diferentes ex. Ø22mm p/ Ø50cm)
                // → pula espec p/ não sujar/conflitar.
                bool _temMedNo = Regex.IsMatch(espec ?? "", @"(?i)\d\s*x\s*\d|\d\s*cm\b");
                bool _temMedNm = Regex.IsMatch(descricao, @"\d\s*[x×]\s*\d") || Regex.IsMatch(descricao, @"(?i)\d\s*cm\b");
                // The spec is skipped when both the name and the spec carry a size (DxL or cm), so
                // two conflicting sizes never end up in one line. NomeJaTemEspec keeps the append
                // idempotent.
                if (!string.IsNullOrEmpty(espec) && !(_temMedNo && _temMedNm) && !NomenclaturaInteligente.NomeJaTemEspec(descricao, espec))
                    descricao = descricao + " - " + espec;   // " - " padrão do XLSX (sem meio-traço)
            } catch { }
            // Any failure in the spec step leaves the description as it was; timing still goes to
            // block 1.
            tempo.Bloco[1] += Stopwatch.GetTimestamp() - _t0;
            _t0 = Stopwatch.GetTimestamp();
            // Finaliza a descrição. Cada passo SÓ muda o texto quando dispara (o core devolve a
            // própria string em inputs não-match) → memoizar o encadeamento é 1× por descrição
            // distinta, bit-idêntico ao sequencial.
            descricao = _Memo("limpeza", descricao, s => {
                s = NomenclaturaInteligente.EmbelezarDiametroNoNome(s);
                s = NomenclaturaInteligente.TirarRepeticaoFamiliaTipo(s);
                s = NomenclaturaInteligente.TirarBitolaAbsurda(s);
                s = NomenclaturaInteligente.TirarSiglaEmSegmentos(s, ctxProjeto);
                s = NomenclaturaInteligente.TirarSistemaAgua(s);
                return NomenclaturaInteligente.TirarEcoDeSufixo(s);
            });
            // Calha SEM medida no nome → acrescenta LxA (+ desenvolvimento/corte) lida do elemento.
            bool _ehCalha = Regex.IsMatch(descricao, @"(?i)\b(calha|canaleta)\b");
            // Gutters get a size only when the name has no "NxN" yet; a width and a height give
            // "LxA", and either one alone is labelled L or A.
            if (_ehCalha && !Regex.IsMatch(descricao, @"\d+\s*[x×]\s*\d+")) {
                double _L = L.MedidaMmT("Largura", "Width", "Largura da Calha", "Largura Nominal", "B3", "B2", "B");
                double _H = L.MedidaMmT("Altura", "Height", "Altura da Calha", "Profundidade", "Altura Nominal", "H Total", "H");
                double _dev = L.MedidaMmT("Corte", "Desenvolvimento", "Corte da Chapa");
                if (_L > 0 && _H > 0) descricao += string.Format(" - {0:0.##}x{1:0.##} mm (LxA)", _L, _H);
                else if (_L > 0) descricao += string.Format(" - L {0:0.##} mm", _L);
                else if (_H > 0) descricao += string.Format(" - A {0:0.##} mm", _H);
                // The cut width is added on its own, so it can follow a size or stand alone.
                if (_dev > 0) descricao += string.Format(" (corte {0:0} mm)", _dev);
            }
            // Caixa SEM dimensões no nome → acrescenta cm de painel (150x60x150 cm) lido do elemento
            // (hidráulica: genérico sem dado no nome + param do item na fase de desenho). Não mexe em
            // reservatório de água/fortplus (capacidade L já basta).
            if (Regex.IsMatch(descricao, @"(?i)\bcaixa\b")
                && !Regex.IsMatch(descricao, @"\d+\s*[xX×]\s*\d+")
                && !Regex.IsMatch(descricao, @"(?i)d.?[aá]gua|\d+\s*l\b")) {
                double _cl = L.MedidaMmT("Largura", "Width", "Largura Interna", "Largura Nominal");
                double _cc = L.MedidaMmT("Comprimento", "Length", "Profundidade", "Depth", "Comprimento Interno");
                double _ch = L.MedidaMmT("Altura", "Height", "Altura Interna", "Altura Nominal");
                var _cds = new List<double>();
                if (_cl > 0) _cds.Add(_cl);
                if (_cc > 0) _cds.Add(_cc);
                if (_ch > 0) _cds.Add(_ch);
                // At least two positive sides are needed. Millimetres are rounded to whole
                // centimetres, e.g. 1500, 600, 1500 mm gives " - 150x60x150 cm". Names that
                // already show water or litres are left alone.
                if (_cds.Count >= 2)
                    descricao = descricao + " - " + string.Join("x", _cds.Select(v => Math.Round(v / 10.0).ToString("0", CultureInfo.InvariantCulture))) + " cm";
            }
            // Bitola SEM número no nome → acrescenta DN de segmento (CPVC água warmflow em inch ou
            // RAIN GUTTER rain-prll-back 70 mm). Só quando o nome ficou SEM bitola nominal: se já tem
            // (no dicionário/segmento), preserva o que há.
            if (!NomenclaturaInteligente.NomeTemBitolaNominal(descricao)
                && !NomenclaturaInteligente.BitolaDeConectorNaoDefine(descricao, L.TipoFamilia()))
            {
                // The nominal diameter is accepted only between 15 and 600 mm; outside that range,
                // and at 0 when nothing is found, no gauge is added.
                int _bit = (int)Math.Round(L.MedidaMmT("Diâmetro Nominal", "Diametro Nominal", "DN",
                    "Nominal Diameter", "Diâmetro", "Diametro", "Bitola"));
                if (_bit >= 15 && _bit <= 600) descricao += string.Format(" - {0} mm", _bit);
            }

            // Reservatório/caixa d'água/cisterna SEM capacidade no nome →
            // acrescenta o volume, vindo do parâmetro L da própria família.
            if (Regex.IsMatch(descricao, @"(?i)\b(caixa\s+d.?[áa]gua|reservat[óo]rio|tanque\s+fortplus|cisterna)\b")
                && !Regex.IsMatch(descricao, @"(?i)\d+\s*(l\b|litros?)")) {
                double cap = L.Capacidade();   // litros (FAMÍLIA='L')
                // Volumes under 100 L are ignored. Otherwise the value is rounded to the nearest
                // 50 L and put right after the matched word, e.g. 1013 → " 1000 L". Every match
                // gets it.
                if (cap >= 100) {
                    descricao = Regex.Replace(descricao,
                        @"(?i)(caixa\s+d.?[áa]gua|reservat[óo]rio|tanque\s+fortplus|cisterna)", m =>
                        m.Value + string.Format(BR, " {0:0} L", Math.Round(cap / 50.0) * 50.0),
                        RegexOptions.IgnoreCase);
                }
            }
            // Base/estrado SEM dimensão no nome → acrescenta, lidas do
            // elemento (hidro: "Base para caixa d'água" sem medida identifica de menos).
            if (Regex.IsMatch(descricao, @"(?i)\b(base|estrado|suporte)\b.*(caixa|reservat|d.?[aá]gua)")
                && !Regex.IsMatch(descricao, @"\d+\s*[xX×]\s*\d+")) {
                double lb = L.MedidaMmT("Largura da Base", "Largura", "Width");
                double cb = L.MedidaMmT("Comprimento da Base", "Comprimento", "Length");
                double hb = L.MedidaMmT("Altura da Base", "Altura", "Height");
                if (lb > 0 && cb > 0) {
                    // The larger side is written first so the order stays the same whatever way
                    // the family is drawn, e.g. 600x800 mm → "80x60 cm". Height is added only when
                    // both sides exist.
                    descricao += string.Format(BR, " - {0:0}x{1:0} cm", Math.Round(Math.Max(lb,cb)/10.0), Math.Round(Math.Min(lb,cb)/10.0));
                    if (hb > 0) descricao += string.Format(BR, " (h {0:0} cm)", Math.Round(hb/10.0));
                }
            }

            // Coletor SEM área/medida no nome (Coletor Solar DCn 1.5) → acrescenta medidas do elemento (hidro).
            descricao = NomenclaturaInteligente.TirarEcoDeSufixo(descricao);   // 2º passe (ECO no meio → sufixo)
            // The second pass runs before the collector check so that the check and the later
            // model/maker steps see the final suffix.
            if (Regex.IsMatch(descricao, @"(?i)coletor\s+(solar|aquecedor)|aquecedor\s+solar|placa\s+solar")
                && !Regex.IsMatch(descricao, @"\d+[.,]\d+\s*[xX×]\s*\d+[.,]\d+\s*m\b")) {
                double lw = L.MedidaMmT("Largura", "Width"), hw = L.MedidaMmT("Altura", "Height", "Comprimento", "Length");
                // Both sides must be over 100 mm. They are shown in metres with the larger first,
                // e.g. 2000x1000 → "2.00x1.00 m".
                if (lw > 100 && hw > 100) {
                    double A1 = Math.Max(lw, hw) / 1000.0, A2 = Math.Min(lw, hw) / 1000.0;
                    descricao += string.Format(BR, " - {0:0.00}x{1:0.00} m", A1, A2);
                }
            }
            tempo.Bloco[2] += Stopwatch.GetTimestamp() - _t0;
            _t0 = Stopwatch.GetTimestamp();

            // Acrescenta --- MODELO do próprio elemento ---
            // (ex.: 'Hydro 6000 ... | FORTLEV'; cai no fabricante do Material
            // — DECA/Simentor — por failover).
            try
            {
                string modelo = L.Modelo();
                if (modelo != null)
                {
                    // Se o nome já tem a MARCA do modelo (ex.: "BITOLÂNDIA - CPVC DECA ... AQB78"),
                    // NÃO repete o modelo técnico (" - AQB7898"), que virava noise/duplicata na busca.
                    string marca = modelo.Split(' ')[0];
                    // The model is skipped when the name already has the full model or its first
                    // word (two or more characters, taken as the brand).
                    if (!(descricao.IndexOf(modelo, StringComparison.OrdinalIgnoreCase) >= 0
                          || (marca.Length >= 2 && descricao.IndexOf(marca, StringComparison.OrdinalIgnoreCase) >= 0)))
                        descricao += " - " + modelo;
                }
            }
            catch { }
            try
            {
                string fab = L.Fab();
                // Marca protegida: item sem fabricante registrado mas nome com marca protegida ⇒ não chuta.
                bool temMarcaProt = false;
                try {
                    foreach (string rp in ctxProjeto.MarcasProtegidas) {
                        // A protected brand found in the name, other than the item's own maker,
                        // blocks adding the maker unless the name ends in a model code.
                        if (rp.Length >= 3 && descricao.IndexOf(rp, StringComparison.OrdinalIgnoreCase) >= 0
                            && !string.Equals(rp, fab, StringComparison.OrdinalIgnoreCase)) { temMarcaProt = true; break; }
                    }
                } catch { }

                // Nome já tem código-modelo técnico (alfanumérico longo sem espaços no fim, ex.:
                // "AQB78987399D", "AQL7123999D", "356.03.028"): se Fab == fabricante padrão e não
                // é catálogo protegido, NÃO acrescenta "- DECA" redundante.
                bool _temModId = System.Text.RegularExpressions.Regex.IsMatch(descricao, @"[-–]\s*[A-Z0-9][A-Z0-9\-/\.]{5,}\s*$");

                if (fab != null && (!temMarcaProt || _temModId)) {
                    // fab já consta por inteiro? deixa quieto
                    if (descricao.IndexOf(fab, StringComparison.OrdinalIgnoreCase) < 0) {
                        descricao += " - " + fab;
                    } else {
                        // Fab está no nome mas NÃO é o sufixo (ex.: "Ex: Docol Colorado –" no meio
                        // com modelo no fim "AM5-180") ⇒ move p/ só ficar no fim.
                        bool fabJaNoFim = System.Text.RegularExpressions.Regex.IsMatch(
                            descricao,
                            @"[-–]\s*" + System.Text.RegularExpressions.Regex.Escape(fab) + @"\s*$",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        // When the maker is in the name but not at the end, every occurrence is
                        // removed and the maker is put back as the suffix. This is done only if at
                        // least 5 characters are left, so a name that is just the maker is kept.
                        if (!fabJaNoFim) {
                            // Remove ocorrência(s) do meio + ponteiro "Ex:"/marcador deixado. Idempotente.
                            string semEx = System.Text.RegularExpressions.Regex.Replace(
                                descricao, @"[,\s]*\b" + System.Text.RegularExpressions.Regex.Escape(fab) + @"\b", "",
                                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            semEx = System.Text.RegularExpressions.Regex.Replace(semEx, @"\s{2,}", " ")
                                                    .Replace(" ,", ",").Replace(" -  -", " -").Trim(new char[]{' ', ',', '-'});
                            if (semEx.Length >= 5)
                                descricao = semEx + " - " + fab;
                        }
                    }
                }
            }
            catch { }

            double compCurva = 0;
            // -2008044 is OST_PipeCurves; pipes are measured by their curve length.
            bool isCurva = L.CatId() == -2008044; // OST_PipeCurves
            if (isCurva) compCurva = L.CompCurva();
            else if (_ehCalha || (descricao.TrimStart().StartsWith("tubo", StringComparison.OrdinalIgnoreCase) || descricao.TrimStart().StartsWith("pipe", StringComparison.OrdinalIgnoreCase))
                && L.CatId() != -2008055 && L.CatId() != -2001160 && !Regex.IsMatch(descricao, @"(?i)^\s*tubo\s+de\s+(descida|liga[cç][aã]o)\b")) {
                // Eletroduto/Conduíte (categoria -2008055/-2001160) é venda por barra
                // (3 m), não por comprimento do trecho cadastrado.
                double _pl = L.CompParam();
                if (_pl > 0) compCurva = _pl;
                // With no length parameter, the box diagonal is used. The ×0.3048 converts Revit
                // feet to metres. Half of the smallest side is taken off for the socket, and
                // results of 5 cm or less are dropped.
                if (compCurva <= 0) { // sem lenComp(): estima pelo BBox (segura p/ inclinada)
                    try {
                        var bb = L.Bbox();
                        if (bb != null) {
                            // p_Len: min/max absolutos; total = sqrt(dx²+dy²+dz²).
                            double cxM = (bb[3]-bb[0])*0.3048, cyM = (bb[4]-bb[1])*0.3048, czM = (bb[5]-bb[2])*0.3048;
                            double cLen = Math.Sqrt(cxM*cxM + cyM*cyM + czM*czM);
                            // Desconta o encaixe (uma extremidade = diâmetro) da conexão = d/2, se d válido.
                            double menor = Math.Min(cxM, Math.Min(cyM, czM)); // menor dimensão = o tubo
                            if (menor > 0.0 && cLen > menor) cLen -= menor * 0.5;
                            if (cLen > 0.05) compCurva = cLen;
                        }
                    } catch { }
                }
                // Any positive length makes the line metre-based (isCurva); without one it stays
                // per piece and is flagged "[sem comprimento]".
                if (compCurva > 0) isCurva = true; else
                    descricao += " [sem comprimento]";
            } else if (descricao.TrimStart().StartsWith("tubo", StringComparison.OrdinalIgnoreCase)
                && (L.CatId() == -2008055 || L.CatId() == -2001160))
            {
                // Eletroduto/Conduíte: SEMPRE esconde L comercial e traz o Comp(m)
                // de campo (lenComp1/2/3::mm); sem param usa o BBox. Evita “barra
                // 3 m” fantasma em trechos curtos.
                double compTrec = 0;
                double cp = L.CompParam();
                if (cp > 0) compTrec = cp;
                if (compTrec <= 0) {
                    try { var bb = L.Bbox(); if (bb != null) {
                        double xm=(bb[3]-bb[0])*0.3048, ym=(bb[4]-bb[1])*0.3048, zm=(bb[5]-bb[2])*0.3048;
                        double cLen = Math.Sqrt(xm*xm + ym*ym + zm*zm);
                        double menor = Math.Min(xm, Math.Min(ym, zm));
                        if (menor > 0.0 && cLen > menor) cLen -= menor * 0.5;
                        if (cLen > 0.05) compTrec = Math.Round(cLen, 1);
                    }} catch { }
                }
                // A conduit length is added only when over 5 cm and when the name has no "(N,N m)"
                // yet, so the step does not repeat.
                if (compTrec > 0.05 && !System.Text.RegularExpressions.Regex.IsMatch(descricao, @"\(\d+[.,]\d+\s*m\)")) {
                    descricao += string.Format(" ({0:0.0#} m)", compTrec);
                }
            }
            if (isCurva) {
                // parse diâmetro do último segmento da chave
                string[] segs = chave.Split(new string[] { "||" }, StringSplitOptions.None);
                // The diameter is read from the last "||" segment of the key. A key with no
                // separator yields "", so nothing is added.
                string dchave = segs.Length > 1 ? segs[segs.Length - 1].Trim() : "";
                // combina FAMÍLIA/bitola SÓ se keya de FATO a diâmetro (mm/ø/"/''), com
                // plausibilidade NORMATIVA estrita (_DiamPlausivel): senão 7,29 m vira DN729
                // (igual ao floor centimetrado) e o comprimento é sobrescrito.
                bool _keyaDiam = System.Text.RegularExpressions.Regex.IsMatch(dchave, @"(?i)mm|ø|⌀|""|''|\bpol") && _DiamPlausivel(dchave);
                System.Text.RegularExpressions.Match ddm = System.Text.RegularExpressions.Regex.Match(dchave, RX_NUM);
                double? dv = (_keyaDiam && ddm.Success) ? _ParseNumBr(ddm.Groups[1].Value) : (double?)null;
                if (dv.HasValue && !NomenclaturaInteligente.NomeJaTemBitola(descricao, dv.Value)) {
                    // BSP "1.1/2"" -> 1.1/2", antes virava 112mm.
                    descricao += " - " + _DiamBonito(dchave);
                }
            }

            // === Tipo da quantidade (único vs. variável com barras múltiplas) ===
            bool variavelBarras = false;
            double vol = 0;
            // não visível escapa c/ ¾ de volume/estrutura: caixa/tampa (representação/caixa d'água,
            // referencia só cotas/tubulação — volume vira área [55k m² fantasma na Lavanderia]).
            bool _ehCaixa = System.Text.RegularExpressions.Regex.IsMatch(descricao, @"(?i)^\s*caixa\b|\btampa\s+de\s+concreto\b");
            // Masonry and concrete words switch the line to m³ only for non-metre items with more
            // than 0.0005 m³.
            if (!isCurva && System.Text.RegularExpressions.Regex.IsMatch(descricao, @"(?i)\b(alvenaria|argamassa|concreto|tijolo|reboco|contrapiso|graute|cimentado|chumbamento)\b"))
            {
                // Whitelist LOCAL da disciplina: promove "Vol." (alvenaria/reboco/contrapiso paginados) e
                // zera pavimentos técnicos (Platibanda/Reservatório/Caixa d'água).
                vol = L.Volume();
                // Boxes and concrete lids do not turn into m³ lines; their volume goes to
                // VolConcreto, and the line stays at one piece.
                if (_ehCaixa) {
                    if (vol > 0.0005) { res.TemVolConcreto = true; res.VolConcreto = vol; } // cota da etapa do concreto (campo 'Reg. Concreto')
                    variavelBarras = false; vol = 0;
                } else if (vol > 0.0005) variavelBarras = true;
            }
            // pega ângulo OST_PipeFitting
            string angInfo = "";
            try
            {
                if (L.PedeAngulo())
                {
                    double? ang = L.Angulo();
                    if (ang.HasValue)
                    {
                        double A = ang.Value;
                        // 45° e 90° pra LIG/ENC CPVC; cotovelo padrão. Demais → INEXISTENTE.
                        if ((A >= 43 && A <= 47) || (A >= 133 && A <= 137)) angInfo = "45";
                        else if (A >= 88 && A <= 92) angInfo = "90";
                        else angInfo = $"[INEXISTENTE: {Math.Round(A, 1)}]";
                        // Fallback leve pelo nome quando o parâmetro não dá o ângulo.
                        if (angInfo != null && angInfo.StartsWith("[INEXISTENTE"))
                        {
                            var mA = System.Text.RegularExpressions.Regex.Match(descricao, @"\b(45|90)\s*[°º]");
                            if (mA.Success) angInfo = mA.Groups[1].Value;
                        }
                    }
                }
            }
            catch { }
            // === Pendência kit variável (caixa d'água mãe + acessórios) ===
            // Antes virava "PAI + CAIXA DE AGUA FORTPLUS" duplicado. Resolve com
            // o PAI como singleton; o par com tubulação já foi removido na pendência
            // kit (descarta PAI, mantém acessório — caso 1 acessório só).
            try {
                Dictionary<string, int> kitInfo;
                // The kit text is added only once: names that already contain "inclui:" are left
                // alone.
                if (kitPorPai.TryGetValue(L.Id(), out kitInfo) && kitInfo.Count > 0
                    && descricao.IndexOf("inclui:", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    List<string> inclui = new List<string>();
                    Dictionary<string, double> kitVolInfo;
                    kitVolPorPai.TryGetValue(L.Id(), out kitVolInfo);
                    foreach (var kv in kitInfo) {
                        string nome = kv.Key;
                        // remove sufixo de marca duplicada ("Caixa D'água Fortplus" - Fortplus)
                        var mff = System.Text.RegularExpressions.Regex.Match(nome, @"\s*[-–]\s*([^-–]+)$");
                        if (mff.Success && descricao.IndexOf(mff.Groups[1].Value.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                            nome = nome.Substring(0, mff.Index).Trim();
                        // concreto vira LINHA própria (depois) — não some no inclui
                        double kvol; if (kitVolInfo != null && kitVolInfo.TryGetValue(kv.Key, out kvol) && kvol > 0.0005) continue;
                        // Quantities above one are shown as "Nx name".
                        inclui.Add(kv.Value > 1 ? $"{kv.Value}x {nome}" : nome);
                    }
                    if (inclui.Count > 0)
                        descricao += " (inclui: " + string.Join(" + ", inclui) + ")";
                }
            }
            catch { }

            bool marcado = L.Marcado();

            // ei.nome pode ser rescrito pelo dicionário App (step 1.5) — rastreamos a
            // partir do campo Descricao do _Item criado aqui.
            ComprasDoMeuJeito._Item ito = new ComprasDoMeuJeito._Item
            {
                Pavimento = nodeNome,
                Descricao = descricao,
                Unidade = isCurva ? "m" : variavelBarras ? "m³" : "un",
                Quantidade = isCurva ? compCurva : (variavelBarras ? vol : 1.0),
                Categoria = L.CatNome(),
                Angulo = angInfo
            };
            res.Item = ito;
            res.Pend = new _Pendente {
                Item = ito, Pre = descricao, ChaveNP = chave, Marcado = marcado,
                ElId = L.Id(), DocTitulo = L.DocTitulo(), NomeMotor = nomeMotor
            };
            tempo.Bloco[3] += Stopwatch.GetTimestamp() - _t0;
            return res;
        }
        /// <summary>Agrupa índices por chave string (1 passagem): mesma ordem e mesmo conteúdo de
        /// "agrupar peças por tipo" em ordem de inserção, sem rehash do script.</summary>
        private static List<int>[] _Buckets(int n, Func<int, string> chave)
        {
            // Every index points to the shared list of its key, so all members of a group see the
            // same list in first-seen order. A null key counts the same as "".
            Dictionary<string, List<int>> grupos = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            List<int>[] byIdx = new List<int>[n];
            for (int i = 0; i < n; i++) {
                string k = chave(i) ?? "";
                List<int> lst; if (!grupos.TryGetValue(k, out lst)) grupos[k] = lst = new List<int>();
                lst.Add(i); byIdx[i] = lst;
            }
            return byIdx;
        }

        /// <summary>Core puro de bytes do normalizador (amplo: parênteses, "/", "*", "20 mm"). Extraído
        /// verbatim do bloco inlined; delegado pelo wrapper memoizado.</summary>
        private static string _NormalizaDescricaoBruta(string d) {
            if (string.IsNullOrWhiteSpace(d)) return "";
            d = NomenclaturaInteligente.NormalizarBitolasParaChave(d);   // '-15'/'-35' = 1/2"/1" (mesma bitola que '15mm')
            // Gauge aliases are unified before spaces are collapsed and the text is uppercased, so
            // "-15" and "15mm" give the same key.
            return System.Text.RegularExpressions.Regex.Replace(d, @"\s+", " ").Trim().ToUpperInvariant();
        }
        private static string _NormalizaDescricao(string d)      // forma AMPLA (23k+ chamadas: ~27% do tempo do core)
        {
            if (string.IsNullOrWhiteSpace(d)) return "";
            // Mesma função ⇒ mesma saída para toda string que chega: memoizar é
            // bit-idêntico (expressões regulares NÃO-compiladas — a cada chamada
            // o mesmo texto compilava 5 regex novas via NormalizarBitolas*).
            return _NormDescMemo.GetOrAdd(d, _NormalizaDescricaoBruta);
        }

        private static string _SemAcento(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            string n = s.Normalize(NormalizationForm.FormD); var sb = new System.Text.StringBuilder(n.Length);
            foreach (char ch in n) if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(ch);
            // Splitting to FormD and dropping the combining marks removes accents, e.g. "Água" →
            // "Agua"; the text is then recomposed.
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }
        /// <summary>Tokens canônicos (maiúsc., sem acento, ordenados) p/ fusão por assinatura.
        /// Marcas/fab viram campo à parte; bitola é mantida (faz parte do identity).</summary>
        private static string _TokensCanonicos(string d, out string marca)
        {
            marca = "";
            string u = _SemAcento(_NormalizaDescricao(d));
            var toks = new SortedSet<string>(StringComparer.Ordinal);
            foreach (string t in System.Text.RegularExpressions.Regex.Split(u, @"[^A-Z0-9/\.""']+"))
            {
                if (t.Length == 0) continue;
                // Only the first brand token is kept as the brand; later brands are dropped from
                // both outputs.
                if (_MARCAS.Contains(t)) { if (marca.Length == 0) marca = t; continue; }
                if (t == "PVC" || t == "DE" || t == "DA" || t == "DO" || t == "DOS" || t == "DAS" || t == "E" || t == "COM" || t == "EM" || t == "A" || t == "O") continue;
                toks.Add(t);
            }
            return string.Join("|", toks);
        }

        /// <summary>Tira o CONTEÚDO dos parênteses (notas/refs ignoradas) p/ a assinatura de
        /// matching — fecha o "Caixa Óvalo" vs "(Caixas Ovais p/ Concreto)". Núcleo de identidade
        /// (cor/tamanho/idade entre parênteses é mantido).</summary>
        private static string _LimparParenteses(string s)
        {
            return System.Text.RegularExpressions.Regex.Replace(s ?? "", @"\([^)]*\)", m => {
                // "(18mm, cor natural)" tem unidade → sinaliza núcleo.
                // "(Caixas Ovais p/ Concreto)" sem unidade → nota, esvazia.
                int words = System.Text.RegularExpressions.Regex.Matches(m.Value, @"\p{L}{3,}").Count;
                // Parentheses with three or more words of 3+ letters lose their words (words
                // attached to digits stay). Shorter groups, such as those holding units, stay
                // unchanged.
                return words >= 3 ? System.Text.RegularExpressions.Regex.Replace(m.Value, @"(?<![\d,\.])\p{L}{2,}", " ") : m.Value;
            });
        }
        /// <summary>Bitola principal do nome em mm (polegada→mm, ex.: 3/4"→20). 0 se nenhum.</summary>
        private static double _BitolaPrincipal(string d)
        {
            string u = _SemAcento(d ?? "");
            u = _LimparParenteses(u); // ignora bitolas/CAs/notas dentro de (...) — não falsear núcleo
            var ms = System.Text.RegularExpressions.Regex.Matches(u, @"(\d+(?:[\. ]\d+/\d+)?|\d+/\d+)\s*(?:''|""|”)|(\d+(?:[.,]\d+)?)\s*mm\b|(\d+(?:[.,]\d+)?)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            foreach (System.Text.RegularExpressions.Match m in ms)
            {
                // ignora números colados a sinal de grau (45°, 90º) — são ângulo, não bitola
                int _afterI = m.Index + m.Length;
                // A number next to a degree sign on either side is an angle and is skipped.
                if ((_afterI < u.Length && (u[_afterI] == '\u00B0' || u[_afterI] == '\u00BA')) || (m.Index > 0 && (u[m.Index - 1] == '\u00B0' || u[m.Index - 1] == '\u00BA')))
                    continue;
                double mm;
                if (m.Groups[1].Success) mm = NomenclaturaInteligente.PolegadaParaMm(m.Groups[1].Value);
                else mm = _ParseNum(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
                // The first value between 8 and 400 mm wins; inch forms are converted first, e.g.
                // 3/4" → about 20.
                if (mm >= 8 && mm <= 400) return mm;   // bitola de material (8–400mm): exclui espessura (0,5mm) e deca1057 'Cx.25mm'
            }
            return 0;
        }
        private static double _ParseNum(string s)
        {
            // A comma is turned into a point before parsing; text that cannot be parsed gives 0.
            double v; return double.TryParse((s ?? "").Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>Assinatura densificada p/ fusão: minúsc.-agnóstica, ordenada, sem parênteses,
        /// inclui marcas e converte polegada da bitola em mm. Nomes equivalentes do dicionário
        /// ("Fornecimento e instalação de valvulas de descarte para calha 3"" DECA" ~ dict
        /// "Valvula Descarte Calha 3/4"") colapsam num único item.</summary>
        private static SortedSet<string> _TokensSig(string d, out string marca)
        {
            marca = "";
            string u = _NormalizaDescricao(d);
            u = _SemAcento(u);
            // parênteses: só removidos se virem nota/ref longa (2+ CAPS adjacente ou ténca descritiva);
            // spec técnica curta tipo (350P) preserve-se (identidade p/ kindred mirror).
            u = System.Text.RegularExpressions.Regex.Replace(u, @"\([^)]*\)", m => {
                bool notaLonga = System.Text.RegularExpressions.Regex.IsMatch(m.Value, @"[A-Z]{2,}");
                return notaLonga ? System.Text.RegularExpressions.Regex.Replace(m.Value, @"[A-Z]{2,}", " ") : m.Value;
            });
            // remove "N 0" / "N° 0" / "N 1" etc. (SKU Deca como fração técnica, não parte do nome)
            u = System.Text.RegularExpressions.Regex.Replace(u, @"\bN\s*[°ºO]?\s*\d+\b", " ");
            var toks = new SortedSet<string>(StringComparer.Ordinal);
            foreach (string t in System.Text.RegularExpressions.Regex.Split(u, @"[^A-Z0-9/\.""']+"))
            {
                if (t.Length == 0) continue;
                if (_MARCAS.Contains(t)) { if (marca.Length == 0) marca = t; continue; }
                if (t == "PVC" || t == "DE" || t == "DA" || t == "DO" || t == "DOS" || t == "DAS" || t == "E" || t == "COM" || t == "EM" || t == "A" || t == "O" || t == "PARA" || t == "P" || t == "BSP") continue;   // conectivos/artigos/abreviações vazias
                if (System.Text.RegularExpressions.Regex.IsMatch(t, @"^\d+$"))
                {
                    // Plain integers from 8 to 400 become "NMM" tokens, so "20" and "20mm" match.
                    int n; if (int.TryParse(t, out n) && n >= 8 && n <= 400)
                        { toks.Add(n.ToString() + "MM"); continue; }  // toca polegada ↔ mm do mesmo diametro
                }
                toks.Add(t);
            }
            return toks;
        }
        /// <summary>
        /// Fusão 3ª camada: agrega linhas cuja chave carrega o mesmo FABRICANTE (do LM_CACHE).
        /// Chave = Unidade+Categoria+Angulo+tokens do fabricante+tokens numéricos da descrição.
        /// Merge quando os conjuntos de tokens batem (ou um é subconjunto com bitolas idênticas —
        /// cobre o BSP "-15" inferido). Conservador: itens sem fabricante conhecido NÃO entram.
        /// </summary>
        private static List<ResumoLM> _FundirPorFabricante(List<ResumoLM> lista)
        {
            // With fewer than two lines, or no known makers, the list is returned unchanged.
            if (lista == null || lista.Count < 2 || _IdFabPorNome.Count == 0) return lista;
            var info = lista.Select(r => {
                string fab;
                _IdFabPorNome.TryGetValue(r.Descricao ?? "", out fab);
                SortedSet<string> t = _TokensFab(fab);
                return new { R = r, T = t, Bit = new HashSet<string>(t.Where(x => System.Text.RegularExpressions.Regex.IsMatch(x, @"\d"))) };
            }).ToList();
            bool[] merged = new bool[info.Count];
            var byIdx = _Buckets(info.Count, k => info[k].R.Unidade + "\x01" + info[k].R.Categoria + "\x01" + info[k].R.Angulo);
            for (int i = 0; i < info.Count; i++) {
                // Lines with fewer than three maker tokens never merge, as target or as source.
                if (merged[i] || info[i].T.Count < 3) continue;
                var bk = byIdx[i];   // bucket p/ o i atual (mesma ordem sequencial)
                foreach (int j in bk) {
                    if (i == j) continue;
                    if (merged[i] || merged[j]) continue;
                    if (info[j].T.Count < 3) continue;
                    var A = info[i]; var B = info[j];
                    if (A.R.Unidade != B.R.Unidade || (A.R.Categoria ?? "") != (B.R.Categoria ?? "") || (A.R.Angulo ?? "") != (B.R.Angulo ?? "")) continue;
                    bool iguais = A.T.SetEquals(B.T);
                    // A subset counts only when the numeric tokens match exactly, so different
                    // gauges never merge.
                    bool sub = !iguais && A.T.IsSubsetOf(B.T) && A.Bit.SetEquals(B.Bit);
                    if (!(iguais || sub)) continue;
                    // preserva o nome mais completo (ex.: 'Fortfit' absorve 'MOLINEX MPS 113 3"').
                    if ((B.R.Descricao ?? "").Length < (A.R.Descricao ?? "").Length) continue;
                    if (iguais && (B.R.Descricao ?? "").Length == (A.R.Descricao ?? "").Length && j < i) continue;
                    // Metres and m³ are summed and rounded to 2 decimals; pieces are rounded up to
                    // whole units.
                    B.R.Quantidade = (B.R.Unidade == "m" || B.R.Unidade == "m³") ? Math.Round(B.R.Quantidade + A.R.Quantidade, 2, MidpointRounding.AwayFromZero) : Math.Ceiling(B.R.Quantidade + A.R.Quantidade);
                    // A line merges into at most one target and is then left out of the output.
                    merged[i] = true;
                }
            }
            List<ResumoLM> outl = new List<ResumoLM>();
            for (int i = 0; i < info.Count; i++) if (!merged[i]) outl.Add(info[i].R);
            if (_DiagParams) { try { System.IO.File.AppendAllText(@"C:\Temp\artx3\diag_fab.txt", string.Format("linhas={0} | com identidade={1} | fundidas por fabricante={2}\r\n", info.Count, info.Count(x => x.T.Count >= 3), merged.Count(x => x)), System.Text.Encoding.UTF8); } catch {} }
            return outl;
        }
    }
}
