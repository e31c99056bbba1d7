/*
 * Builds the fixed, ordered step lists for each guided tour and hands one out by its text id.
 * Buscar is the only public entry point: it maps an id to one private builder, and each builder
 * returns a newly built List of TourPasso in display order. Every list opens and closes with a
 * step that passes an empty third argument and PosicaoBalao.Centro plus its own button label. The
 * steps in between pass a "cmd…" identifier as the third argument. No state is kept between calls,
 * so the callers may freely change the lists they get.
 */
using System.Collections.Generic;

namespace Artemis.FrontEnd.Suporte.Tour
{
    /// <summary>
    /// Holds no fields. All tour content lives in literals inside the builder methods, so adding or
    /// changing a tour means editing this class and, for a new tour, adding a matching case to
    /// Buscar.
    /// </summary>
    public static class TourCatalogo
    {
        /// <summary>
        /// Returns the steps for the tour named by id, or an empty list when the id is not known.
        /// Callers get a list in every case and can test Count rather than checking for null.
        /// </summary>
        public static List<TourPasso> Buscar(string id)
        {
            // A C# string switch compares ordinally, so ids must match exactly, including case.
            // For example, "Dimensionar" falls to default. A null id also reaches default instead
            // of throwing.
            switch (id)
            {
                case "primeiro-contato":   return _PrimeiroContato();
                case "primeiro-projeto":   return _PrimeiroProjeto();
                case "dimensionar":        return _Dimensionar();
                case "ifc-apresentacao":   return _IFCApresentacao();
                // An unknown id yields an empty list rather than an error, so a caller that plays
                // the steps in order just has nothing to show.
                default:                   return new List<TourPasso>();
            }
        }

        /// <summary>
        /// Eight steps: an intro step, six steps each tied to one "cmd…" identifier, and a closing
        /// step. Because the list is built on every call, changes made by one caller never reach
        /// the next.
        /// </summary>
        private static List<TourPasso> _PrimeiroContato()
        {
            // The first and last entries use the five-argument form with PosicaoBalao.Centro and a
            // custom button label. The six middle entries use the three-argument form, so their
            // position and label come from what TourPasso does when those are left out.
            return new List<TourPasso>
            {
                new TourPasso("Bem-vindo ao RaltaTix",
                    "Vou te mostrar os botoes principais do plugin em 90 segundos. " +
                    "A qualquer momento voce pode pular este tour.",
                    "", PosicaoBalao.Centro,
                    "Comecar  →"),

                new TourPasso("1.  Criar Vistas",
                    "Tudo comeca aqui. Este botao gera todas as vistas tecnicas " +
                    "(plantas, cortes, vista 3D e elevacoes) de uma vez so, " +
                    "respeitando os templates configurados em Preferencias.",
                    "cmdCriarVistas"),

                new TourPasso("2.  Criar Pranchas",
                    "Depois das vistas, gere as pranchas automaticamente — com selo, " +
                    "escala e ordem certa para impressao.",
                    "cmdCriarPranchas"),

                new TourPasso("3.  Detalhar Vistas",
                    "Insere tags, cotas e anotacoes em todas as vistas que voce criou. " +
                    "Marque o que quer detalhar nas Preferencias antes.",
                    "cmdDetailAll"),

                new TourPasso("4.  Preferencias",
                    "Templates, escalas, palavras-chave de sistema e familias padrao " +
                    "ficam aqui. Configure uma vez, use sempre.",
                    "cmdPreferenciasDetalhamento"),

                new TourPasso("5.  Dimensionamento",
                    "Calcula vazao, pressao e diametros conforme NBR 5626 e NBR 8160 — " +
                    "direto no modelo Revit.",
                    "cmdDimensionamento"),

                new TourPasso("6.  Exportar",
                    "Pranchas em PDF/DWG, lista de materiais Excel/PDF, IFC colorido para " +
                    "apresentacao e modelo otimizado para Sketchfab.",
                    "cmdExportarPranchas"),

                new TourPasso("Pronto!",
                    "Voce ja viu os botoes principais. Quando quiser, volte aqui pela " +
                    "Central de Suporte → Tour Guiado. Bons projetos!",
                    "", PosicaoBalao.Centro,
                    "Concluir  ✓"),
            };
        }

        /// <summary>
        /// Twelve steps: an intro, ten numbered steps, and a closing step. The numbered steps
        /// follow the order a user would work through a project, from settings and views through to
        /// export.
        /// </summary>
        private static List<TourPasso> _PrimeiroProjeto()
        {
            // Several identifiers here, such as cmdPreferenciasDetalhamento, cmdCriarVistas,
            // cmdDetailAll and cmdExportarPranchas, also appear in other tours. The same
            // identifier can be pointed at by more than one tour.
            return new List<TourPasso>
            {
                new TourPasso("Do zero ao primeiro projeto",
                    "Vamos fazer juntos: modelo Revit cru → projeto detalhado e exportado. " +
                    "Vou pausar nos passos para voce executar cada acao no Revit.",
                    "", PosicaoBalao.Centro,
                    "Vamos la  →"),

                new TourPasso("1. Configure as preferencias",
                    "Primeiro, abra as Preferencias e defina seus templates de vista, " +
                    "escalas e palavras-chave de sistema.",
                    "cmdPreferenciasDetalhamento"),

                new TourPasso("2. Crie as vistas",
                    "Agora gere todas as vistas que vai precisar. " +
                    "Selecione os pavimentos e tipos de vista.",
                    "cmdCriarVistas"),

                new TourPasso("3. Detalhe as vistas",
                    "Insere tags, cotas e organiza as anotacoes nas vistas criadas.",
                    "cmdDetailAll"),

                new TourPasso("4. Crie pranchas",
                    "Gere as pranchas a partir das vistas detalhadas.",
                    "cmdCriarPranchas"),

                new TourPasso("5. Dimensionamento",
                    "Verifique se a hidraulica esta dimensionada. " +
                    "O plugin calcula conforme normas brasileiras.",
                    "cmdDimensionamento"),

                new TourPasso("6. Coordene furos",
                    "Detecte conflitos com estrutura e marque os furos necessarios.",
                    "cmdFuro"),

                new TourPasso("7. Lista de materiais",
                    "Exporte quantitativos em Excel ou PDF — completo ou por pavimento.",
                    "cmdMaterialList"),

                new TourPasso("8. IFC Colorido",
                    "Gere um IFC com cores por sistema para apresentar ao cliente.",
                    "cmdExportarIFCColorido"),

                new TourPasso("9. Orcamento",
                    "Compras do Meu Jeito cota os materiais do projeto automaticamente.",
                    "cmdComprasDoMeuJeito"),

                new TourPasso("10. Exporte as pranchas",
                    "PDF e DWG em lote — pronto para o cliente ou para o canteiro.",
                    "cmdExportarPranchas"),

                new TourPasso("Projeto pronto!",
                    "Voce passou pelo fluxo completo. Cada um desses botoes tem um " +
                    "tutorial detalhado na Biblioteca.",
                    "", PosicaoBalao.Centro,
                    "Concluir  ✓"),
            };
        }

        /// <summary>
        /// Six steps: an intro, four steps tied to identifiers, and a closing step. The step order
        /// matters, since the detailing step is placed after sizing so its text can refer to the
        /// newly calculated diameters.
        /// </summary>
        private static List<TourPasso> _Dimensionar()
        {
            // Escaped quotes in the closing step's text put a literal quoted tutorial title into
            // the message.
            return new List<TourPasso>
            {
                new TourPasso("Dimensionar instalacoes",
                    "Vou te mostrar como dimensionar uma instalacao hidraulica seguindo a " +
                    "NBR 5626 em 2 minutos.",
                    "", PosicaoBalao.Centro,
                    "Comecar  →"),

                new TourPasso("Botao Dimensionamento",
                    "O calculo comeca por aqui. O plugin le os pontos de consumo e " +
                    "calcula vazao acumulada, perdas e pressao.",
                    "cmdDimensionamento"),

                new TourPasso("Templates e padroes",
                    "Antes de rodar, confirme que as preferencias tem material de tubo " +
                    "e pressao minima certos.",
                    "cmdPreferenciasDetalhamento"),

                new TourPasso("Verifique o detalhamento",
                    "Apos dimensionar, redetalhe para que cotas e tags reflitam os " +
                    "novos diametros calculados.",
                    "cmdDetailAll"),

                new TourPasso("Exporte o memorial",
                    "Use Exportar Pranchas para gerar o memorial de calculo em PDF.",
                    "cmdExportarPranchas"),

                new TourPasso("Pronto",
                    "Quer ver o tutorial completo com os parametros normativos? " +
                    "Abra o tutorial \"Dimensionamento Hidraulico\" na Biblioteca.",
                    "", PosicaoBalao.Centro,
                    "Concluir  ✓"),
            };
        }

        /// <summary>
        /// Four steps, the shortest tour: an intro, the two export identifiers
        /// cmdExportarIFCColorido and cmdExportarSketchfab, and a closing step.
        /// </summary>
        private static List<TourPasso> _IFCApresentacao()
        {
            // Like the other builders, the first and last entries are centred and carry their own
            // button labels, "Comecar  →" and "Concluir  ✓". The middle entries keep the
            // three-argument form.
            return new List<TourPasso>
            {
                new TourPasso("IFC para apresentacao",
                    "Em 60 segundos voce vai exportar um modelo 3D colorido pronto " +
                    "para mostrar ao cliente.",
                    "", PosicaoBalao.Centro,
                    "Comecar  →"),

                new TourPasso("IFC Colorido",
                    "Este botao colore cada sistema (agua fria, esgoto, etc.) antes de " +
                    "exportar, e desfaz a coloracao ao terminar.",
                    "cmdExportarIFCColorido"),

                new TourPasso("Sketchfab",
                    "Para apresentacao web, use este botao — gera um IFC otimizado " +
                    "pronto para upload no Sketchfab.",
                    "cmdExportarSketchfab"),

                new TourPasso("Pronto",
                    "Modelo 3D na nuvem em poucos cliques. Bom trabalho!",
                    "", PosicaoBalao.Centro,
                    "Concluir  ✓"),
            };
        }
    }
}
