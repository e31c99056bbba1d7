/*
 * Checks the rules behind tag text and placement. These cover box tag texts read from a family
 * instance's dimensions, which tags fit a list for multi-category tags, moving a pipe tag's box
 * off the pipe axis, and one code per part in numbering. Most tests call static helpers with
 * literal inputs and compare against worked results. Only the box reading test builds elements,
 * with lengths stored in feet and volume in cubic feet.
 */
using System.Collections.Generic;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;
using Autodesk.Revit.DB;
using Xunit;

namespace Artemis.Tests.Shared
{
    // Regras da caixa da tag, da tag multicategoria, da caixa da tag do tubo e da numeracao por peca.
    public class CaixaNumeracaoTests
    {
        /// <summary>
        /// Creates a double parameter typed as a length and stores feet. Callers convert
        /// centimetres by dividing by 30.48.
        /// </summary>
        private static Parameter _Comp(Element el, string nome, double pes)
        {
            var p = el.DefinirParametro(nome, StorageType.Double);
            p.Definition.TipoDeDado = SpecTypeId.Length;
            p.Set(pes);
            return p;
        }

        [Fact]
        public void Caixa_de_gordura_le_as_medidas_da_peca_e_troca_os_textos_normais()
        {
            var doc = new Document();
            var sym = doc.Adicionar(new FamilySymbol { Name = "60x60", Family = new Family { Name = "Caixa de Gordura" } });
            var fi = doc.Adicionar(new FamilyInstance { Symbol = sym, TipoId = sym.Id });
            // Stores 60, 40 and 80 cm as feet. They are expected back as "60x40cm" and "P=80cm".
            _Comp(fi, "Comprimento", 60 / 30.48);
            _Comp(fi, "Largura", 40 / 30.48);
            _Comp(fi, "Profundidade", 80 / 30.48);
            // The test expects this parameter among the discarded ones, not used for the text.
            _Comp(fi, "RaltaTix - Comprimento", 1.0);
            var vol = fi.DefinirParametro("Volume útil", StorageType.Double);
            vol.Definition.TipoDeDado = SpecTypeId.Volume;
            // 120 litres in cubic feet, since one cubic foot is 28.316846592 litres. It comes back
            // as "V=120L".
            vol.Set(120 / 28.316846592);
            var ligacoes = new List<LigacaoMedida> { new LigacaoMedida { TemTubo = true, NominalMm = 100 }, new LigacaoMedida { TemTubo = false } };

            ResultadoCaixaTag r = LeituraCaixaTag.Aplicar(doc, fi, "CG", "Caixa de gordura", "ø100", "h=-40", ligacoes, out bool leu);

            Assert.True(leu);
            Assert.True(r.Aplicou);
            Assert.Equal(TipoCaixa.Gordura, r.Tipo);
            Assert.Equal(ModoTextoCaixa.GorduraComVolume, r.Modo);
            Assert.Equal("60x40cm", r.Diametro);
            Assert.Equal("P=80cm | V=120L", r.Altura);
            Assert.Contains("RaltaTix - Comprimento", r.Medida.Descartes);

            // Peca que nao e caixa, caixa aninhada e caixa sem medida ficam com os textos normais.
            fi.SuperComponent = doc.Adicionar(new FamilyInstance());
            r = LeituraCaixaTag.Aplicar(doc, fi, "CG", "Caixa de gordura", "ø100", "h=-40", ligacoes, out leu);
            Assert.False(leu);
            Assert.Equal(ModoTextoCaixa.Aninhado, r.Modo);
            Assert.Equal("ø100", r.Diametro);
            // A fitting family with no box in its name gets NaoCaixa.
            r = CaixaTag.Textos(new EntradaCaixa { Familia = "Joelho 90" }, "ø50", "h=30");
            Assert.Equal(ModoTextoCaixa.NaoCaixa, r.Modo);
            // An inspection box with no dimensions gives SemMedida and no applied text.
            r = CaixaTag.Textos(new EntradaCaixa { Familia = "Caixa de inspeção" }, "ø100", "");
            Assert.Equal(ModoTextoCaixa.SemMedida, r.Modo);
            Assert.False(r.Aplicou);
        }

        [Fact]
        public void Tipo_da_caixa_respeita_antiespuma_e_a_caixa_envolvente_supre_a_planta()
        {
            Assert.Equal(TipoCaixa.Espuma, CaixaTag.TipoDe(new EntradaCaixa { Familia = "Caixa de espuma" }));
            // A name containing "anti-espuma" does not count as a foam box.
            Assert.Equal(TipoCaixa.Outra, CaixaTag.TipoDe(new EntradaCaixa { Familia = "Caixa sifonada anti-espuma" }));
            // "caixa acoplada" inside a fixture's name does not make it a box.
            Assert.Equal(TipoCaixa.NaoCaixa, CaixaTag.TipoDe(new EntradaCaixa { Familia = "Bacia com caixa acoplada" }));
            Assert.Equal(CampoPorRegra.FossaSeptica, CaixaTag.RegraDe(new EntradaCaixa { RotuloRegra = "Fossa séptica" }));

            // The box's own size, with no parameters to read, fills the text, and Medida.Externa
            // records that.
            var e = new EntradaCaixa { Familia = "Caixa de passagem", CaixaDxCm = 30, CaixaDyCm = 50, CaixaDzCm = 45 };
            var r = CaixaTag.Textos(e, "ø100", "");
            // The text puts the 50 cm side before the 30 cm one.
            Assert.Equal("50x30cm", r.Diametro);
            Assert.Equal("P=45cm", r.Altura);
            Assert.True(r.Medida.Externa);

            // Caixa no meio da linha, com um so diametro: o texto normal basta.
            CaixaTag.PreencherLigacoes(e, new List<LigacaoMedida> { new LigacaoMedida { TemTubo = true, NominalMm = 100 }, new LigacaoMedida { TemTubo = true, NominalMm = 100 } });
            e.Familia = "Caixa";
            Assert.False(CaixaTag.PrecisaMedir(e, "ø100", ""));
            Assert.Equal(ModoTextoCaixa.ConexaoDeLinha, CaixaTag.Textos(e, "ø100", "").Modo);
        }

        [Fact]
        public void Tag_multicategoria_serve_por_filtro_entra_pelo_nome_e_vale_pela_categoria_anotada()
        {
            long multi = TagMulticategoria.CATEGORIA, fitTag = (long)BuiltInCategory.OST_PipeFittingTags;
            // A fitting tag fits the fitting-tag list, and a pipe tag does not.
            Assert.True(TagMulticategoria.ServeNaLista(fitTag, fitTag));
            Assert.False(TagMulticategoria.ServeNaLista((long)BuiltInCategory.OST_PipeTags, fitTag));
            // The multi-category tag fits with both flags off or both on, but not with only the
            // first one set.
            Assert.True(TagMulticategoria.ServeNaLista(multi, fitTag, false, false));
            Assert.False(TagMulticategoria.ServeNaLista(multi, fitTag, true, false));
            Assert.True(TagMulticategoria.ServeNaLista(multi, fitTag, true, true));
            Assert.Equal((long)BuiltInCategory.OST_PipeFitting, TagMulticategoria.ElementoDaAba(fitTag));

            var cats = new List<long> { fitTag };
            // The name check ignores letter case and surrounding spaces.
            Assert.True(TagMulticategoria.EntraNoMotor(multi, cats, "Tag Multi RaltaTix", new[] { " tag multi raltatix " }));
            Assert.False(TagMulticategoria.EntraNoMotor(multi, cats, "Outra", new[] { "Tag Multi RaltaTix" }));
            // On a pipe, the multi-category tag counts as a pipe tag, while a category tag keeps
            // its own category.
            Assert.Equal((long)BuiltInCategory.OST_PipeTags, TagMulticategoria.CategoriaEfetivaDaTag(multi, (long)BuiltInCategory.OST_PipeCurves));
            Assert.Equal(fitTag, TagMulticategoria.CategoriaEfetivaDaTag(fitTag, (long)BuiltInCategory.OST_PipeCurves));
        }

        [Fact]
        public void Caixa_da_tag_do_tubo_encosta_no_tubo_e_sai_do_eixo()
        {
            // The centres and overlaps are fixed worked results for these inputs. The "abaixo"
            // case gives a negative centre, -2.5.
            Assert.Equal(3.5, PosicaoTagTubo.CentroDaCaixa("acima", 1, 4, 0.5, 0));
            Assert.Equal(-2.5, PosicaoTagTubo.CentroDaCaixaComOffset("abaixo", 1, 2, 0, 0.5, 0));
            Assert.Equal(0, PosicaoTagTubo.Sobreposicao("acima", 1, 2, 2));
            Assert.Equal(1, PosicaoTagTubo.Sobreposicao("abaixo", 1, 2, -1));

            double uMin = 0, vMin = -1, uMax = 10, vMax = 3, exc = 0;
            // The box spans v from -1 to 3. With direction (1, 0) the call returns true, vMin
            // moves from -1 to 0.1 and vMax stays 3. exc is that shift: 0.1 - (-1) = 1.1.
            Assert.True(PosicaoTagTubo.CaixaSemOEixoTela(1, 0, 0, 0, 2, 0.1, ref uMin, ref vMin, ref uMax, ref vMax, ref exc));
            Assert.Equal(0.1, vMin, 6);
            Assert.Equal(3, vMax);
            Assert.Equal(1.1, exc, 6);
            // The already-moved box with direction (1, 1) gives false.
            Assert.False(PosicaoTagTubo.CaixaSemOEixoTela(1, 1, 0, 0, 2, 0.1, ref uMin, ref vMin, ref uMax, ref vMax, ref exc));

            // Tubo a 45°: a tag 4 x 2 afastada 0,5 do eixo vai para 1,1 e a caixa e o envelope girado.
            uMin = -1; vMin = -1; uMax = 1; vMax = 1;
            Assert.True(PosicaoTagTubo.CaixaSemOEixoTelaGirada(1, 1, 0, 0, 4, 2, 0.5, 0.1, ref uMin, ref vMin, ref uMax, ref vMax, ref exc));
            Assert.Equal(0.6, exc, 6);
            // The centre moves -1.1/√2 in u. The width is the 45° envelope of a 4 x 2 box, (4 +
            // 2)/√2 = 6/√2 ≈ 4.24, written here as 3/√2 × 2.
            Assert.Equal(-1.1 / System.Math.Sqrt(2), (uMin + uMax) / 2, 6);
            Assert.Equal(3 / System.Math.Sqrt(2) * 2, uMax - uMin, 6);
        }

        /// <summary>
        /// Every snapshot is writable and has no rule (index -1). v is the part's position used to
        /// order the view.
        /// </summary>
        private static PecaSnapshot _P(long id, string chave, string atual, double v = 0, bool naVista = true, string semente = null)
        {
            return new PecaSnapshot { Id = id, Chave = chave, ValorAtual = atual, ValorSemente = semente, Gravavel = true, NaVista = naVista, V = v, IndiceRegra = -1 };
        }

        [Fact]
        public void Numerar_da_um_codigo_por_peca_pela_maioria_e_numera_as_novas_na_ordem_da_vista()
        {
            var pecas = new List<PecaSnapshot>
            {
                _P(1, "joelho", "G01", 5), _P(2, "joelho", "G01", 5), _P(3, "joelho", "G03", 5),
                _P(4, "te", "G01", 9),                                  // colide com o joelho (menos votos)
                _P(5, "luva", "", 1, semente: "G07"),                    // semente do espelho
                _P(6, "curva", "texto do usuario", 20), _P(7, "reducao", null, 0, naVista: false),
            };
            // Prefix G uses two digits, giving G01 to G10.
            var digitos = new Dictionary<string, int> { { "G", 2 } };

            // Worked case: joelho has two votes for G01 against one for G03, so it keeps G01. te's
            // G01 collides and loses, so te becomes new. luva takes its seed G07. The new keys
            // curva (v 20), te (v 9) and reducao (not in the view) then follow G07 as G08, G09 and
            // G10.
            var r = NumeracaoPorPeca.Numerar(pecas, true, 0.1, digitos, new[] { "G" }, "G");

            Assert.True(r.Numerou);
            Assert.Equal(5, r.Chaves);
            Assert.Equal("G01", r.CodigoPorChave["joelho"]);
            Assert.Equal("G07", r.CodigoPorChave["luva"]);
            Assert.Equal("G08", r.CodigoPorChave["curva"]);   // mais alta na vista
            Assert.Equal("G09", r.CodigoPorChave["te"]);
            Assert.Equal("G10", r.CodigoPorChave["reducao"]); // fora da vista, por ultimo
            Assert.Equal(1, r.Colisoes);
            Assert.Equal(1, r.Semeadas);
            Assert.Equal(3, r.ChavesNovas);
            // The parts to write are those whose value changes: 3 (G03 to G01), 4, 5 (empty to
            // G07), 6 and 7.
            Assert.Equal(new long[] { 3, 4, 5, 6, 7 }, new List<long>(r.Escrever.Keys).ToArray());
            Assert.Equal(2, r.ConexoesTrocadas);
            Assert.Equal(2, r.PecasTrocadas);
            // The highest number used under G ends at 10.
            Assert.Equal(10, r.MaxPorPrefixo["G"]);
            // With the second argument false, nothing is numbered.
            Assert.False(NumeracaoPorPeca.Numerar(pecas, false, 0.1, digitos, new[] { "G" }, "G").Numerou);
        }

        [Fact]
        public void Regras_da_coleta_e_do_espelho_da_numeracao()
        {
            // The sizes are sorted ascending as 50x75, and 89.6° is rounded to 90°.
            Assert.Equal("Joelho · 90 · 50x75 · 90°", NumeracaoPorPeca.ChaveDaPeca("Joelho", "90", new List<int> { 75, 50 }, 89.6));
            // Null sizes and a null angle leave those parts out of the key.
            Assert.Equal("Luva · A", NumeracaoPorPeca.ChaveDaPeca("Luva", "A", null, null));
            // Matching ignores letter case and surrounding spaces, both against the tag name and
            // against the family list.
            Assert.True(NumeracaoPorPeca.FamiliaEntraNaColeta("Tag Conexao", new[] { "x" }, " tag conexao "));
            Assert.True(NumeracaoPorPeca.FamiliaEntraNaColeta("Cond", new[] { "cond" }, "Tag Conexao"));
            Assert.False(NumeracaoPorPeca.FamiliaLancaTag("Cond", "Tag Conexao"));
            Assert.True(NumeracaoPorPeca.DeveNumerar(false, false));
            // The blank rule name does not count. Only the active rule with a non-blank name makes
            // HaRegraAtiva true, and then DeveNumerar is false.
            Assert.False(NumeracaoPorPeca.DeveNumerar(true, NumeracaoPorPeca.HaRegraAtiva(new[] { true, false }, new[] { " ", "AF" })));
            // 1 gives true. 2 gives true only with the flag set. -1 gives false even with the
            // flag.
            Assert.True(NumeracaoPorPeca.EspelhoPorCima(1, false));
            Assert.False(NumeracaoPorPeca.EspelhoPorCima(2, false));
            Assert.True(NumeracaoPorPeca.EspelhoPorCima(2, true));
            Assert.False(NumeracaoPorPeca.EspelhoPorCima(-1, true));
        }
    }
}
