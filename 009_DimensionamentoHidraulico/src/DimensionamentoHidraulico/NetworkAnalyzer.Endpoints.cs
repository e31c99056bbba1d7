/*
 * Classifies every element of the hydraulic network in two passes. The first pass keeps elements
 * in the network categories that have connectors and indexes each unconnected connector. The
 * second pass analyses each element's connectors within the given radius and caches the result by
 * element id. It then files the element as an endpoint, as a possible error, or not at all. All
 * collections are cleared first, so each call replaces the previous result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace DimensionamentoHidraulico
{
    public partial class NetworkAnalyzer
    {
        // Categorias que formam a rede hidráulica (tubos, conexões, acessórios, aparelhos, equipamentos).
        private static readonly BuiltInCategory[] _CategoriasDaRede =
        {
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_MechanicalEquipment
        };

        /// <summary>
        /// Coleta os elementos da rede com conectores, indexa os conectores soltos e classifica cada
        /// elemento: ponta (um conector, ou um só conector totalmente livre), aparelho com todos os
        /// conectores ligados, ou possível erro (dois ou mais conectores livres). Um raio de 0 não
        /// procura ligação simbólica. O progresso recebe (atual, total).
        /// </summary>
        public void DetectEndpoints(double raioMm, Action<int, int> progresso)
        {
            // Clearing here keeps a rerun from mixing old elements, endpoints or free connectors
            // with new ones.
            _networkElements.Clear();
            _networkElementIds.Clear();
            _endpoints.Clear();
            _possibleErrors.Clear();
            _analysisCache.Clear();
            _freeConnectorIndex.Clear();

            foreach (Element elem in new FilteredElementCollector(_doc).WhereElementIsNotElementType())
            {
                // Elements without a category, or outside the network categories, are ignored.
                if (elem.Category == null || !_CategoriasDaRede.Contains(elem.Category.BuiltInCategory)) continue;
                var conns = _GetConnectors(elem);
                if (conns.Count == 0) continue;
                _networkElements.Add(elem);
                _networkElementIds.Add(elem.Id);
                foreach (var c in conns)
                    if (!c.IsConnected) _freeConnectorIndex.Add((elem.Id, c));
            }

            int total = _networkElements.Count;
            for (int i = 0; i < total; i++)
            {
                Element elem = _networkElements[i];
                var analise = _AnalyzeElementConnectors(elem, raioMm);
                _analysisCache[elem.Id] = analise;
                string categoria = _GetCategoryString(elem);

                // Endpoint status wins over the fixture rule, which wins over the error rule; an
                // element that matches none of them is not recorded.
                EndpointType? tipo = null;
                if (analise.IsEndpoint)
                {
                    switch (analise.EndpointTypeName)
                    {
                        case "unico_conector_conectado": tipo = EndpointType.SingleConnectorConnected; break;
                        case "unico_conector_simbolicamente_conectado": tipo = EndpointType.SingleConnectorSymbolic; break;
                        case "unico_conector_totalmente_livre": tipo = EndpointType.SingleConnectorFree; break;
                        // Any other endpoint type name is treated as several connectors with one
                        // free.
                        default: tipo = EndpointType.MultipleConnectorsOneFree; break;
                    }
                }
                else if (categoria == "Fixture" && analise.TotallyFree == 0)
                    tipo = EndpointType.FixtureAllConnected;
                else if (analise.IsPossibleError)
                    tipo = EndpointType.PossibleError;

                if (tipo.HasValue)
                {
                    var info = new EndpointInfo
                    {
                        ElementId = elem.Id,
                        Name = elem.Name ?? "",
                        Category = categoria,
                        Type = tipo.Value,
                        Analysis = analise,
                        Position = _CreateNodeFromElement(elem).Position,
                        DisconnectedConnector = _GetConnectors(elem).FirstOrDefault(c => !c.IsConnected)
                    };
                    if (tipo == EndpointType.PossibleError) _possibleErrors.Add(info);
                    else _endpoints.Add(info);
                }
                // Progress is reported after each element, ending at (total, total); with no
                // network elements it is never called.
                progresso?.Invoke(i + 1, total);
            }
        }
    }
}
