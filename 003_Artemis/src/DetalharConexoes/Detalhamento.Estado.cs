using System;
using System.Collections.Generic;
using Artemis.BackEnd.Detalhamento;

namespace DetalharConexoes
{
    public partial class Detalhamento
    {
        // Estado da execucao que as pecas do motor leem, como no motor de colunas: obstaculos da
        // vista, medida da tag, progresso, leques do motor e os parametros da tag.
        private List<ObstaculoRect> _obstaculos = new List<ObstaculoRect>();
        private double _tagLargMm = TAG_LARG_MM;
        private double _tagAlturaMm = TAG_ALTURA_MM;
        private ProgressoMotorTags _prog =>
            _progCampo ?? (_progCampo = new ProgressoMotorTags("conexoes"));
        private readonly Dictionary<long, List<PossibilidadeTag>> _lequeMotor
            = new Dictionary<long, List<PossibilidadeTag>>();
        private readonly List<(Guid guid, string nome)> _paramsSharedDaTag = new List<(Guid, string)>();

        // Os 12 pares de cantos (indices 0..7 por bits x, y, z) que formam as arestas de uma caixa.
        private static readonly int[,] ARESTAS_CUBO =
        {
            { 0, 1 }, { 2, 3 }, { 4, 5 }, { 6, 7 },
            { 0, 2 }, { 1, 3 }, { 4, 6 }, { 5, 7 },
            { 0, 4 }, { 1, 5 }, { 2, 6 }, { 3, 7 }
        };

        // Distancia minima (mm) e cadencia da regua de distancias.
        private static readonly (double distanciaMinMm, int cadencia)[] TABELA_DISTANCIA = {
            (5,1),(10,2),(15,5),(20,15),(30,60),(50,250),(70,1000),(100,5000),(150,20000)
        };

        // Nomes de parametro que nunca sao o campo de numeracao.
        private static readonly string[] PARAM_NOME_EXCLUIR =
        {
            "diametro", "diâmetro", "diameter", "diam",
            "sistema", "system", "material", "tamanho", "size",
            "comprimento", "length", "espessura", "thickness",
            "pressao", "pressure", "vazao", "flow", "velocidade",
            "velocity", "temperatura", "temperature", "rugosidade",
            "roughness", "nivel", "nível", "level", "marca", "mark"
        };
    }
}
