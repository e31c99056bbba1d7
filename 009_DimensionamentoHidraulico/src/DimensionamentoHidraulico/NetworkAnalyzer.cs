/*
 * Builds a graph of a plumbing network from model elements and their connectors, then derives a
 * rooted tree for each connected component and a list of traced branches. BuildNetworkGraph drives
 * the flow. It can call ResolveVirtualConnections to pair open connectors that sit close together
 * and face each other. It then builds an undirected adjacency from physical and virtual links,
 * splits it into components by breadth-first search, picks a root per component and orients parent
 * and child links outward from that root. After that it traces one branch from each endpoint with
 * _TracePath, which uses its own node map. The element list, element id set, endpoint list,
 * analysis cache and free-connector index are read as inputs, and the summary and query methods
 * read what the last BuildNetworkGraph call produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace DimensionamentoHidraulico
{
    
    public partial class NetworkAnalyzer
    {
        private const double CM_TO_FEET      = 0.0328084;
        private const double FEET_TO_MM      = 304.8;
        /// <summary>
        /// Two connectors count as facing each other when the angle between their Z axes is within
        /// this many degrees of 180.
        /// </summary>
        private const double ANGULAR_TOLERANCE_DEG = 10.0;

        private readonly Document _doc;
        private List<NetworkNode> _allNodes = new List<NetworkNode>();
        private List<Element> _networkElements = new List<Element>();
        /// <summary>
        /// Ids of the elements that form the network. Links to elements outside this set are
        /// dropped both when walking branches and when building edges, while _networkElements
        /// supplies the elements that are iterated.
        /// </summary>
        private HashSet<ElementId> _networkElementIds = new HashSet<ElementId>();
        private List<EndpointInfo> _endpoints = new List<EndpointInfo>();
        /// <summary>
        /// Per-element connector analysis looked up by _TracePath and BuildNetworkGraph. On a miss,
        /// those methods analyse the element on the spot with radius zero and do not store the
        /// result.
        /// </summary>
        private Dictionary<ElementId, ConnectorAnalysis> _analysisCache = new Dictionary<ElementId, ConnectorAnalysis>();
        private List<Ramal> _ramais = new List<Ramal>();
        /// <summary>
        /// Counted by GetNetworkSummary as possible modelling errors.
        /// </summary>
        private List<EndpointInfo> _possibleErrors = new List<EndpointInfo>();
        /// <summary>
        /// Rebuilt by ResolveVirtualConnections. BuildNetworkGraph only calls that method when this
        /// list is empty, so an earlier result is reused until it is resolved again.
        /// </summary>
        private List<VirtualConnection> _virtualConnections = new List<VirtualConnection>();
        /// <summary>
        /// Open connectors paired with the id of their owning element. _AnalyzeElementConnectors
        /// scans this list linearly to decide whether a free connector has a facing partner on
        /// another element.
        /// </summary>
        private List<(ElementId ElementId, Connector Connector)> _freeConnectorIndex = new List<(ElementId, Connector)>();
        /// <summary>
        /// Order-independent keys of the form smallId_largeId for the virtual edges added by the
        /// last BuildNetworkGraph call; EhArestaVirtual consults them.
        /// </summary>
        private readonly HashSet<string> _virtualEdgeKeys = new HashSet<string>();
        public List<EndpointInfo> Endpoints => _endpoints;
        public List<VirtualConnection> VirtualConnections => _virtualConnections;
        
        /// <summary>
        /// One root per connected component, in the order the components were discovered; each root
        /// has IsSource set.
        /// </summary>
        public List<NetworkNode> ComponentRoots { get; } = new List<NetworkNode>();

        
        /// <summary>
        /// The component root with the largest subtree. It stays null until BuildNetworkGraph runs,
        /// and also when no component is found.
        /// </summary>
        private NetworkNode _rootNode;
        public NetworkNode RootNode => _rootNode;
        public List<NetworkNode> AllNodes => _allNodes;
        public List<Ramal> Ramais => _ramais;
        public List<EndpointInfo> PossibleErrors => _possibleErrors;

        public NetworkAnalyzer(Document doc)
        {
            this._doc = doc;
           
        }

        /// <summary>
        /// Returns the element's connectors as a new list. MEP curves expose them directly and
        /// family instances through their MEP model. Any other element, an instance without an MEP
        /// model, or an exception from the API yields an empty list, so callers can loop without
        /// null checks.
        /// </summary>
        private List<Connector> _GetConnectors(Element elem)
        {
            


            try
            {
                ConnectorManager cm = null;
                if (elem is MEPCurve mepCurve)
                {
                    cm = mepCurve.ConnectorManager;
                }
                else if (elem is FamilyInstance fi)
                {
                    cm = fi.MEPModel?.ConnectorManager;
                }

                if (cm?.Connectors != null)
                {
                    return cm.Connectors.Cast<Connector>().ToList();
                }
            }
            catch {  }

            return new List<Connector>();
        }

        /// <summary>
        /// Tests whether two connectors point roughly opposite ways from the angle between their Z
        /// axes. The dot product is clamped to [-1, 1] so rounding cannot push Acos out of its
        /// domain. Example: a dot of -0.99 gives about 171.9°, which is 8.1° from 180, so the
        /// result is true; a dot of -0.98 gives about 168.5°, 11.5° off, so the result is false
        /// with the default 10° tolerance. Any exception counts as not opposite.
        /// </summary>
        private bool _AreDirectionsOpposite(Connector c1, Connector c2, double toleranceDeg = ANGULAR_TOLERANCE_DEG)
        {
            try
            {
                XYZ dir1 = c1.CoordinateSystem.BasisZ;
                XYZ dir2 = c2.CoordinateSystem.BasisZ;
                double dot = dir1.DotProduct(dir2);
                double angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, dot)));
                double angleDeg = angle * 180.0 / Math.PI;
                return Math.Abs(angleDeg - 180.0) <= toleranceDeg;
            }
            catch { return false; }
        }

        /// <summary>
        /// Sorts an element's connectors into three groups and classifies the element from the
        /// counts. A connector is physically connected, or free but facing a free connector of
        /// another element within searchRadiusMm (symbolic), or totally free.
        /// </summary>
        private ConnectorAnalysis _AnalyzeElementConnectors(Element elem, double searchRadiusMm)
        {
            var connectors = _GetConnectors(elem);
            if (connectors.Count == 0)
            {
                return new ConnectorAnalysis { TotalConnectors = 0 };
            }

            var connectedConns      = connectors.Where(c => c.IsConnected).ToList();
            var freeConns           = connectors.Where(c => !c.IsConnected).ToList();
            int symbolicallyConntd  = 0;
            int totallyFree         = 0;

            // With a radius of zero, or with no free connectors, no partner search runs and every
            // free connector counts as totally free.
            if (searchRadiusMm > 0 && freeConns.Count > 0)
            {
                // Connector origins are in feet, so the radius is converted; for example, 50 mm
                // becomes about 0.164 ft.
                double searchRadiusFt = searchRadiusMm / FEET_TO_MM;

                foreach (var freeConn in freeConns)
                {
                    XYZ freeConnOrigin      = freeConn.Origin;
                    bool symbolicallyFound  = false;

                    foreach (var (elementId, otherConn) in _freeConnectorIndex)
                    {
                        // A partner on the same element does not count, so an element cannot close
                        // its own gap.
                        if (elementId == elem.Id) continue;
                        if (freeConnOrigin.DistanceTo(otherConn.Origin) > searchRadiusFt) continue;
                        if (!_AreDirectionsOpposite(freeConn, otherConn, ANGULAR_TOLERANCE_DEG)) continue;

                        symbolicallyFound = true;
                        break;
                    }

                    if (symbolicallyFound)
                        symbolicallyConntd++;
                    else
                        totallyFree++;
                }
            }
            else
            {
                totallyFree = freeConns.Count;
            }

            bool isEndpoint    = false;
            string? endpointType = null;
            bool isPossibleError = false;

            // A single-connector element is always an endpoint, typed by how its one connector is
            // linked. With several connectors, exactly one totally free connector makes the
            // element an endpoint, and more than one marks a possible error. Example: a tee with
            // two connected connectors and one unmatched free one is an endpoint; a tee with one
            // connected and two unmatched free ones is a possible error. Symbolically connected
            // connectors never count as free here.
            if (connectors.Count == 1)
            {
                isEndpoint = true;
                if (connectedConns.Count == 1)
                    endpointType = "unico_conector_conectado";
                else if (symbolicallyConntd == 1)
                    endpointType = "unico_conector_simbolicamente_conectado";
                else
                    endpointType = "unico_conector_totalmente_livre";
            }
            else if (totallyFree == 1)
            {
                isEndpoint = true;
                endpointType = "multiplos_conectores_1_totalmente_livre";
            }
            else if (totallyFree > 1)
            {
                isPossibleError = true;
            }

            return new ConnectorAnalysis
            {
                TotalConnectors       = connectors.Count,
                Connected             = connectedConns.Count,
                SymbolicallyConnected = symbolicallyConntd,
                TotallyFree           = totallyFree,
                IsEndpoint            = isEndpoint,
                EndpointTypeName      = endpointType,
                IsPossibleError       = isPossibleError
            };
        }


        /// <summary>
        /// Pairs each endpoint's disconnected connector with unconnected connectors on other nearby
        /// elements and records a VirtualConnection for each pair found. The list is cleared first,
        /// so the results reflect only this call.
        /// </summary>
        public void ResolveVirtualConnections(double searchRadiusMm = 50.0)
        {
            _virtualConnections.Clear();
            double searchRadiusFt = searchRadiusMm / FEET_TO_MM;

            var processedPairs = new HashSet<string>();

            foreach (var endpoint in _endpoints)
            {
                if (endpoint.DisconnectedConnector == null) continue;

                var dangling = endpoint.DisconnectedConnector;
                XYZ danglingOrigin = dangling.Origin;

                // A cube whose half-side equals the radius, centred on the open connector, bounds
                // the element query; the exact distance test below then trims it to a sphere.
                double delta = searchRadiusFt;
                var outline = new Outline(
                    new XYZ(danglingOrigin.X - delta, danglingOrigin.Y - delta, danglingOrigin.Z - delta),
                    new XYZ(danglingOrigin.X + delta, danglingOrigin.Y + delta, danglingOrigin.Z + delta)
                );

                var filter = new BoundingBoxIntersectsFilter(outline);
                // The query covers every non-type element of the document, not only network
                // elements. BuildNetworkGraph later drops links whose target lies outside the
                // network.
                var nearbyElements = new FilteredElementCollector(_doc)
                    .WherePasses(filter)
                    .WhereElementIsNotElementType()
                    .ToList();

                foreach (var nearbyElem in nearbyElements)
                {
                    if (nearbyElem.Id == endpoint.ElementId) continue;

                    var nearbyConnectors = _GetConnectors(nearbyElem);
                    foreach (var nearbyConn in nearbyConnectors)
                    {
                        if (nearbyConn.IsConnected) continue;
                        double distMm = danglingOrigin.DistanceTo(nearbyConn.Origin) * FEET_TO_MM;

                        // Distances beyond the radius are skipped. Connectors sitting at the same
                        // point as the open one are kept.
                        if (distMm > searchRadiusMm) continue;

                        long srcId = ElementIdCompat.ValorId(endpoint.ElementId);
                        long tgtId = ElementIdCompat.ValorId(nearbyElem.Id);
                        // The key is ordered by id so that A→B and B→A share it; for example, ids
                        // 42 and 7 give 7_42. Once a pair is recorded, further connector matches
                        // between the same two elements are skipped.
                        string pairKey = srcId < tgtId ? $"{srcId}_{tgtId}" : $"{tgtId}_{srcId}";
                        if (processedPairs.Contains(pairKey)) continue;

                        // The pair is marked as processed only after the direction test passes, so
                        // a connector that does not face the open one does not block another
                        // connector of the same element.
                        if (!_AreDirectionsOpposite(dangling, nearbyConn, ANGULAR_TOLERANCE_DEG)) continue;

                        processedPairs.Add(pairKey);
                        _virtualConnections.Add(new VirtualConnection
                        {
                            SourceElementId = endpoint.ElementId,
                            TargetElementId = nearbyElem.Id,
                            SourceConnector = dangling,
                            TargetConnector = nearbyConn,
                            Distance        = distMm
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Finds the element on the other side of a physically connected connector. It walks the
        /// connector's references and skips those owned by the same element. On each referenced
        /// element it looks for the connector that reports being connected to conn, and returns
        /// that connector through refConnector. Returns null, with refConnector null, when conn is
        /// open, when no match exists, or when the API throws.
        /// </summary>
        private Element _GetConnectedElement(Connector conn, out Connector refConnector)
        {
            refConnector = null;
            try
            {
                if (!conn.IsConnected) return null;
                foreach (Connector refConn in conn.AllRefs)
                {
                    if (refConn.Owner.Id == conn.Owner.Id) continue;
                    Element connectedElem = _doc.GetElement(refConn.Owner.Id);
                    if (connectedElem == null) continue;

                    var connectedConnectors = _GetConnectors(connectedElem);
                    foreach (var cc in connectedConnectors)
                    {
                        if (cc.IsConnectedTo(conn))
                        {
                            refConnector = cc;
                            return connectedElem;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Walks a single branch from an endpoint along physical connections and records start,
        /// end, end type and step count in a Ramal. The walk stops at a junction, a source-like
        /// end, a dead end, a revisited element or the step limit. nodeMap is the branch map passed
        /// in by BuildNetworkGraph, and each step links the current node's Parent to the next
        /// element's node.
        /// </summary>
        private Ramal _TracePath(Element startElem, ConnectorAnalysis startAnalysis,
            int ramalId, Dictionary<ElementId, NetworkNode> nodeMap)
        {
            var ramal = new Ramal
            {
                Id = ramalId,
                StartElementId   = startElem.Id,
                StartElementName = startElem.Name ?? ""
            };

            // An endpoint with no physical link cannot be walked, so the branch starts and ends on
            // it. It is typed as symbolic when a facing partner was found, and as isolated
            // otherwise.
            if (startAnalysis.Connected == 0)
            {
                ramal.EndElementId   = startElem.Id;
                ramal.EndElementName = startElem.Name ?? "";
                ramal.EndType        = startAnalysis.SymbolicallyConnected > 0
                    ? "conexao_simbolica" : "isolado";
                ramal.StepCount      = 1;

                _EnsureNode(startElem, nodeMap, isEndpoint: true);
                return ramal;
            }

          
            var visited = new HashSet<ElementId>();
            Element currentElem = startElem;
            Connector? enteredVia = null;

            // safety is both the loop guard (1000 steps) and the step number. Step 1 is the start
            // element, which is why the junction and source checks wait until step 2.
            int safety = 0;
            while (currentElem != null && safety < 1000)
            {
                safety++;

                
                if (visited.Contains(currentElem.Id))
                {
                    ramal.EndElementId   = currentElem.Id;
                    ramal.EndElementName = currentElem.Name ?? "";
                    ramal.EndType        = "ciclo";
                    ramal.StepCount      = safety;
                    return ramal;
                }

                visited.Add(currentElem.Id);

                var node = _EnsureNode(currentElem, nodeMap, isEndpoint: safety == 1);

                // A cache miss is analysed with radius zero, so that element's symbolic count is
                // zero and only physical links count toward connectedCount.
                if (!_analysisCache.TryGetValue(currentElem.Id, out var elemAnalysis))
                {
                    elemAnalysis = _AnalyzeElementConnectors(currentElem, 0);
                }

                int connectedCount = elemAnalysis.Connected + elemAnalysis.SymbolicallyConnected;

                // Example: endpoint pipe (step 1) → elbow (2) → pipe (3) → tee with three links
                // (4) ends as a junction with StepCount 4. An element with one or zero links after
                // the start ends the branch as a source.
                if (connectedCount >= 3 && safety > 1)
                {
                    ramal.EndElementId   = currentElem.Id;
                    ramal.EndElementName = currentElem.Name ?? "";
                    ramal.EndType        = "juncao";
                    ramal.StepCount      = safety;
                    return ramal;
                }

                if (connectedCount <= 1 && safety > 1)
                {
                    ramal.EndElementId   = currentElem.Id;
                    ramal.EndElementName = currentElem.Name ?? "";
                    ramal.EndType        = "fonte";
                    ramal.StepCount      = safety;
                    return ramal;
                }

                var connectors = _GetConnectors(currentElem);
                var connectedConnectors = connectors.Where(c => c.IsConnected).ToList();

                Element nextElem = null;
                Connector? nextConnector = null;

                foreach (var conn in connectedConnectors)
                {
                    // Skipping the connector the walk entered through keeps it moving forward.
                    // enteredVia is the connector on this element that _GetConnectedElement
                    // matched in the previous step. The first connector that leads to a network
                    // element is taken.
                    if (enteredVia != null && conn.Id == enteredVia.Id) continue;

                    Connector refConn;
                    var connectedTo = _GetConnectedElement(conn, out refConn);
                    if (connectedTo == null) continue;
                    if (!_networkElementIds.Contains(connectedTo.Id)) continue;

                    nextElem = connectedTo;
                    nextConnector = refConn;

                    var nextNode = _EnsureNode(nextElem, nodeMap);
                    // Parent is set only once, so a node reached by several branches keeps the
                    // link from the first walk.
                    if (node.Parent == null)
                    {
                        node.Parent = nextNode;
                        if (!nextNode.Children.Contains(node))
                            nextNode.Children.Add(node);
                    }
                    break;
                }

                if (nextElem == null)
                {
                    ramal.EndElementId   = currentElem.Id;
                    ramal.EndElementName = currentElem.Name ?? "";
                    ramal.EndType        = "fim_rede";
                    ramal.StepCount      = safety;
                    return ramal;
                }

                currentElem = nextElem;
                enteredVia = nextConnector;
            }

            // Reached only when the 1000-step limit ends the loop.
            ramal.EndElementId   = currentElem?.Id ?? ElementId.InvalidElementId;
            ramal.EndElementName = currentElem?.Name ?? "";
            ramal.EndType        = "limite_passos";
            ramal.StepCount      = safety;
            return ramal;
        }

        /// <summary>
        /// Returns the element's node from nodeMap, creating and storing it on first use. Later
        /// calls can turn the endpoint flag on but never clear it.
        /// </summary>
        private NetworkNode _EnsureNode(Element elem, Dictionary<ElementId, NetworkNode> nodeMap, bool isEndpoint = false)
        {
            if (nodeMap.ContainsKey(elem.Id))
            {
                if (isEndpoint) nodeMap[elem.Id].IsEndpoint = true;
                return nodeMap[elem.Id];
            }

            var node = _CreateNodeFromElement(elem);
            node.IsEndpoint = isEndpoint;
            nodeMap[elem.Id] = node;
            return node;
        }

        /// <summary>
        /// Rebuilds all graph results from the current element, endpoint and virtual-connection
        /// data. Previous nodes, branches, roots and virtual edge keys are discarded first.
        /// </summary>
        public void BuildNetworkGraph(double virtualRadiusMm = 20.0)
        {
            _allNodes.Clear();
            _rootNode = null;
            _ramais.Clear();
            _virtualEdgeKeys.Clear();
            ComponentRoots.Clear();

            // Virtual links are searched only when none exist yet and the radius is positive; pass
            // 0 to build from physical connections alone.
            if (_virtualConnections.Count == 0 && virtualRadiusMm > 0)
            {
                ResolveVirtualConnections(virtualRadiusMm);
            }

            var adj = new Dictionary<ElementId, HashSet<ElementId>>();

            // Adds an undirected edge. Self-links and null ids are ignored, and the hash sets make
            // duplicate edges harmless.
            void AddEdge(ElementId a, ElementId b)
            {
                if (a == null || b == null || a == b) return;
                if (!adj.TryGetValue(a, out var sa)) { sa = new HashSet<ElementId>(); adj[a] = sa; }
                if (!adj.TryGetValue(b, out var sb)) { sb = new HashSet<ElementId>(); adj[b] = sb; }
                sa.Add(b);
                sb.Add(a);
            }

            foreach (var elem in _networkElements)
            {
                // Every network element gets an entry, so an element with no links still becomes a
                // one-node component.
                if (!adj.TryGetValue(elem.Id, out _)) adj[elem.Id] = new HashSet<ElementId>();

                var conns = _GetConnectors(elem);
                foreach (var conn in conns)
                {
                    if (!conn.IsConnected) continue;
                    Connector _;
                    var other = _GetConnectedElement(conn, out _);
                    if (other == null) continue;
                    if (!_networkElementIds.Contains(other.Id)) continue;
                    AddEdge(elem.Id, other.Id);
                }
            }

            // A virtual link becomes an edge only when both of its ends are network elements. Its
            // key is stored so EhArestaVirtual can tell it apart from physical edges.
            foreach (var vc in _virtualConnections)
            {
                if (!_networkElementIds.Contains(vc.SourceElementId)) continue;
                if (!_networkElementIds.Contains(vc.TargetElementId)) continue;
                AddEdge(vc.SourceElementId, vc.TargetElementId);
                long s = ElementIdCompat.ValorId(vc.SourceElementId);
                long t = ElementIdCompat.ValorId(vc.TargetElementId);
                _virtualEdgeKeys.Add(s < t ? $"{s}_{t}" : $"{t}_{s}");
            }

            var nodeMap = new Dictionary<ElementId, NetworkNode>();
            var endpointIds = new HashSet<ElementId>(_endpoints.Select(e => e.ElementId));

            // Ids whose element no longer resolves get no node, and the traversals below skip
            // neighbours missing from nodeMap.
            foreach (var id in adj.Keys)
            {
                var el = _doc.GetElement(id);
                if (el == null) continue;
                var node = _CreateNodeFromElement(el);
                node.IsEndpoint = endpointIds.Contains(id);
                nodeMap[id] = node;
            }

            var visited = new HashSet<ElementId>();
            var components = new List<List<ElementId>>();

            // Breadth-first search splits the nodes into connected components; each start id that
            // has not been visited yet opens a new component.
            foreach (var start in nodeMap.Keys)
            {
                if (visited.Contains(start)) continue;

                var comp = new List<ElementId>();
                var q = new Queue<ElementId>();
                q.Enqueue(start);
                visited.Add(start);

                while (q.Count > 0)
                {
                    var cur = q.Dequeue();
                    comp.Add(cur);
                    foreach (var nb in adj[cur])
                    {
                        if (!nodeMap.ContainsKey(nb)) continue;
                        if (visited.Add(nb)) q.Enqueue(nb);
                    }
                }
                components.Add(comp);
            }

            foreach (var comp in components)
            {
                var rootId = _EscolherRaizDoComponente(comp, nodeMap, adj);
                if (rootId == null) continue;
                var root = nodeMap[rootId];
                root.IsSource = true;
                ComponentRoots.Add(root);

                // A second breadth-first search from the root orients the component. Each node
                // takes as parent the node from which it was first reached, so cycles are broken
                // and the result is a tree with the root at depth 0.
                var parentVisited = new HashSet<ElementId> { rootId };
                var bfs = new Queue<ElementId>();
                bfs.Enqueue(rootId);
                while (bfs.Count > 0)
                {
                    var cur = bfs.Dequeue();
                    var curNode = nodeMap[cur];
                    foreach (var nbId in adj[cur])
                    {
                        if (!nodeMap.ContainsKey(nbId)) continue;
                        if (!parentVisited.Add(nbId)) continue;
                        var child = nodeMap[nbId];
                        child.Parent = curNode;
                        curNode.Children.Add(child);
                        bfs.Enqueue(nbId);
                    }
                }
            }

            _allNodes = nodeMap.Values.ToList();
            // Among the component roots, the one whose tree has the most nodes becomes the overall
            // root; on a tie, the root that comes earlier in ComponentRoots wins.
            _rootNode = ComponentRoots.OrderByDescending(r => _ContarSubarvore(r)).FirstOrDefault();

            // Classification runs on the finished trees, after every parent and child link has
            // been set.
            ClassificadorDeConexoes.Classificar(_doc, _allNodes);

            int ramalId = 0;
            // Branch tracing uses its own node map, so its Parent links live on separate node
            // objects and leave the trees in _allNodes unchanged.
            var ramalNodeMap = new Dictionary<ElementId, NetworkNode>();

            foreach (var ep in _endpoints)
            {
                var startElem = _doc.GetElement(ep.ElementId);
                if (startElem == null) continue;

                if (!_analysisCache.TryGetValue(ep.ElementId, out var analysis))
                {
                    analysis = _AnalyzeElementConnectors(startElem, 0);
                }

                ramalId++;
                var ramal = _TracePath(startElem, analysis, ramalId, ramalNodeMap);
                _ramais.Add(ramal);
            }
        }

        /// <summary>
        /// Chooses a component root by priority, using ElevationM as height. The highest Equipment
        /// node wins; failing that, the highest endpoint that is not a Fixture; failing that, the
        /// highest node of any kind. Returns null only for an empty component. Example: in a
        /// component with no equipment, a fixture endpoint at 3 m and a pipe endpoint at 1 m, the
        /// pipe becomes the root.
        /// </summary>
        private ElementId _EscolherRaizDoComponente(List<ElementId> comp,
            Dictionary<ElementId, NetworkNode> nodeMap,
            Dictionary<ElementId, HashSet<ElementId>> adj)
        {
            if (comp == null || comp.Count == 0) return null;

            var equipment = comp.Where(id => nodeMap[id].Category == "Equipment")
                                .OrderByDescending(id => nodeMap[id].ElevationM)
                                .FirstOrDefault();
            if (equipment != null) return equipment;

            var endpointPipe = comp.Where(id =>
                    nodeMap[id].IsEndpoint && nodeMap[id].Category != "Fixture")
                .OrderByDescending(id => nodeMap[id].ElevationM)
                .FirstOrDefault();
            if (endpointPipe != null) return endpointPipe;

            return comp.OrderByDescending(id => nodeMap[id].ElevationM).First();
        }

        /// <summary>
        /// Counts the nodes reachable through Children, including the root. It relies on the
        /// children links forming a tree, as BuildNetworkGraph builds them; with a cycle the queue
        /// would never empty.
        /// </summary>
        private static int _ContarSubarvore(NetworkNode raiz)
        {
            int n = 0;
            var q = new Queue<NetworkNode>();
            q.Enqueue(raiz);
            while (q.Count > 0)
            {
                var cur = q.Dequeue();
                n++;
                foreach (var ch in cur.Children) q.Enqueue(ch);
            }
            return n;
        }

        /// <summary>
        /// Returns true when the edge between a and b, in either order, came from a virtual
        /// connection in the last BuildNetworkGraph call; null ids give false.
        /// </summary>
        public bool EhArestaVirtual(ElementId a, ElementId b)
        {
            if (a == null || b == null) return false;
            long x = ElementIdCompat.ValorId(a);
            long y = ElementIdCompat.ValorId(b);
            string key = x < y ? $"{x}_{y}" : $"{y}_{x}";
            return _virtualEdgeKeys.Contains(key);
        }

        /// <summary>
        /// Builds a graph node from an element's data. Point-based elements use their point,
        /// curve-based ones use the midpoint of the curve (normalized parameter 0.5), and anything
        /// else uses the origin. Elevation is the position's Z converted from feet to metres; for
        /// example, Z = 10 ft becomes 3.048 m.
        /// </summary>
        private NetworkNode _CreateNodeFromElement(Element elem)
        {
            XYZ position = XYZ.Zero;

            if (elem.Location is LocationPoint lp)
            {
                position = lp.Point;
            }
            else if (elem.Location is LocationCurve lc)
            {
                position = lc.Curve.Evaluate(0.5, normalized: true);
            }

            return new NetworkNode
            {
                ElementId            = elem.Id,
                ElementName          = elem.Name ?? "",
                Category             = _GetCategoryString(elem),
                Position             = position,
                IsEndpoint           = false,
                IsSource             = false,
                PipeDiameter         = _GetPipeDiameter(elem),
                PipeLength           = _GetPipeLength(elem),
                Material             = _GetPipeMaterial(elem),
                SystemClassification = _GetSystemClassification(elem),
                ElevationM           = position.Z * 0.3048 // Convert feet to meters
            };
        }

        /// <summary>
        /// Maps pipe-related built-in categories to fixed labels that root selection and the
        /// summary compare against; any other category falls back to its display name.
        /// </summary>
        private string _GetCategoryString(Element elem)
        {
            if (elem?.Category == null) return "Unknown";
            long catId = ElementIdCompat.ValorId(elem.Category.Id);
            if (catId == (long)BuiltInCategory.OST_PipeCurves ||
                catId == (long)BuiltInCategory.OST_FlexPipeCurves) return "Pipe";
            if (catId == (long)BuiltInCategory.OST_PipeFitting) return "Fitting";
            if (catId == (long)BuiltInCategory.OST_PipeAccessory) return "Accessory";
            if (catId == (long)BuiltInCategory.OST_PlumbingFixtures) return "Fixture";
            if (catId == (long)BuiltInCategory.OST_MechanicalEquipment) return "Equipment";
            return elem.Category.Name ?? "Unknown";
        }

        /// <summary>
        /// Tries several sources in turn and returns the first non-empty classification. The order
        /// is the element's own built-in parameter, the system of a pipe, parameters looked up by
        /// several names, then the systems of a family instance's connectors. Returns an empty
        /// string when no source yields a value; an exception in one lookup just moves on to the
        /// next.
        /// </summary>
        private string _GetSystemClassification(Element elem)
        {
            if (elem == null) return "";

            try
            {
                var param = elem.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
                if (param != null)
                {
                    string val = param.AsString();
                    if (!string.IsNullOrEmpty(val)) return val;
                }
            }
            catch { }

            if (elem is Pipe pipe)
            {
                var system = pipe.MEPSystem as Element;
                if (system != null)
                {
                    try
                    {
                        var param = system.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
                        if (param != null)
                        {
                            string val = param.AsString();
                            if (!string.IsNullOrEmpty(val)) return val;
                        }
                    }
                    catch { }
                }
            }

            var paramNames = new[] { "Classificacao do sistema", "System Classification", "Classificacao", "System Type" };
            foreach (var pname in paramNames)
            {
                try
                {
                    var p = elem.LookupParameter(pname);
                    if (p != null)
                    {
                        // Text parameters give AsString; other parameters fall back to their
                        // formatted value.
                        string val = p.AsString() ?? p.AsValueString();
                        if (!string.IsNullOrEmpty(val)) return val;
                    }
                }
                catch { }
            }

            if (elem is FamilyInstance fi)
            {
                try
                {
                    if (fi.MEPModel?.ConnectorManager?.Connectors != null)
                    {
                        foreach (Connector conn in fi.MEPModel.ConnectorManager.Connectors)
                        {
                            if (conn.MEPSystem != null)
                            {
                                var sysElem = conn.MEPSystem as Element;
                                var param = sysElem?.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
                                if (param != null)
                                {
                                    string val = param.AsString();
                                    if (!string.IsNullOrEmpty(val)) return val;
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            return "";
        }

        /// <summary>
        /// Returns a diameter in millimetres. It tries the pipe diameter parameter, then the outer
        /// diameter, then the first round connector. Example: a connector radius of 0.082 ft gives
        /// 0.164 ft, about 50 mm. Returns 0 when no source applies.
        /// </summary>
        private double _GetPipeDiameter(Element elem)
        {
            if (elem == null) return 0.0;
            try
            {
                var param = elem.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                if (param != null && param.HasValue)
                    return param.AsDouble() * FEET_TO_MM;
            }
            catch { }

            try
            {
                var param = elem.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
                if (param != null && param.HasValue)
                    return param.AsDouble() * FEET_TO_MM;
            }
            catch { }

            var connectors = _GetConnectors(elem);
            foreach (var conn in connectors)
            {
                if (conn.Shape == ConnectorProfileType.Round)
                {
                    return conn.Radius * 2 * FEET_TO_MM;
                }
            }
            return 0.0;
        }

        /// <summary>
        /// Returns a length in metres from the curve length parameter or the location curve;
        /// point-based elements give 0.
        /// </summary>
        private double _GetPipeLength(Element elem)
        {
            if (elem == null) return 0.0;
            try
            {
                var param = elem.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                if (param != null && param.HasValue)
                    return param.AsDouble() * 0.3048;
            }
            catch { }

            if (elem.Location is LocationCurve lc)
            {
                return lc.Curve.Length * 0.3048;
            }

            return 0.0;
        }

        /// <summary>
        /// Looks for a material in the material parameter, then in the type's name, then in the
        /// type-name parameter, then in the element's own name. The last three go through
        /// _ExtractMaterialFromString, so only recognised keywords are returned from them.
        /// </summary>
        private string _GetPipeMaterial(Element elem)
        {
            if (elem == null) return "";

            try
            {
                var param = elem.get_Parameter(BuiltInParameter.RBS_PIPE_MATERIAL_PARAM);
                if (param != null)
                {
                    var val = param.AsValueString();
                    if (!string.IsNullOrEmpty(val)) return val;
                }
            }
            catch { }

            var typeId = elem.GetTypeId();
            if (typeId != null && typeId != ElementId.InvalidElementId)
            {
                var typeElem = _doc.GetElement(typeId);
                if (typeElem != null)
                {
                    string name = typeElem.Name ?? "";
                    var mat = _ExtractMaterialFromString(name);
                    if (!string.IsNullOrEmpty(mat)) return mat;

                    try
                    {
                        var param = typeElem.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME);
                        if (param != null)
                        {
                            var typeName = param.AsString() ?? "";
                            mat = _ExtractMaterialFromString(typeName);
                            if (!string.IsNullOrEmpty(mat)) return mat;
                        }
                    }
                    catch { }
                }
            }

            string namemat = _ExtractMaterialFromString(elem.Name ?? "");
            if (!string.IsNullOrEmpty(namemat)) return namemat;

            return "";
        }

        /// <summary>
        /// Matches keywords in the upper-cased text in a fixed order and returns the first hit, or
        /// an empty string when none match. CPVC is tested before PVC because CPVC contains PVC, so
        /// Tubo CPVC 25 returns CPVC rather than PVC. Likewise, Aco galvanizado returns Aco,
        /// because that check comes before the GALV check.
        /// </summary>
        private string _ExtractMaterialFromString(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string upper = text.ToUpperInvariant();

            if (upper.Contains("CPVC")) return "CPVC";
            if (upper.Contains("PVC")) return "PVC";
            if (upper.Contains("PPR")) return "PPR";
            if (upper.Contains("COBRE") || upper.Contains("COPPER")) return "Cobre";
            if (upper.Contains("FERRO") || upper.Contains("IRON")) return "Ferro";
            if (upper.Contains("ACO") || upper.Contains("STEEL")) return "Aco";
            if (upper.Contains("PEAD") || upper.Contains("HDPE")) return "PEAD";
            if (upper.Contains("GALV")) return "Galvanizado";

            return "";
        }

        /// <summary>
        /// Builds a multi-line text report from the current endpoints, branches and nodes, joined
        /// with newline characters; the counts reflect the last BuildNetworkGraph call.
        /// </summary>
        public string GetNetworkSummary()
        {
            var lines = new List<string>();
            lines.Add("=== RESUMO DA REDE HIDRAULICA ===");
            lines.Add("");
            lines.Add($"Elementos MEP no modelo: {_networkElements.Count}");
            lines.Add($"Pontos finais: {_endpoints.Count}");

            int symbCount = _endpoints.Count(e => e.Type == EndpointType.SingleConnectorSymbolic);
            if (symbCount > 0)
                lines.Add($"  - Simbolicamente conectados: {symbCount}");

            lines.Add($"Possiveis erros de modelagem: {_possibleErrors.Count}");

            if (_ramais.Count > 0)
            {
                lines.Add("");
                lines.Add($"Ramais tracados: {_ramais.Count}");
                foreach (var r in _ramais)
                {
                    lines.Add($"  Ramal {r.Id}: {r.StartElementName} -> {r.EndElementName} ({r.EndType}, {r.StepCount} passos)");
                }
            }

            lines.Add("");
            lines.Add($"Nos no grafo: {_allNodes.Count}");
            lines.Add($"  - Pipe:      {_allNodes.Count(n => n.Category == "Pipe")}");
            lines.Add($"  - Fitting:   {_allNodes.Count(n => n.Category == "Fitting")}");
            lines.Add($"  - Accessory: {_allNodes.Count(n => n.Category == "Accessory")}");
            lines.Add($"  - Fixture:   {_allNodes.Count(n => n.Category == "Fixture")}");
            lines.Add($"  - Equipment: {_allNodes.Count(n => n.Category == "Equipment")}");

            if (_rootNode != null)
            {
                lines.Add($"\nRaiz: {_rootNode.ElementName} (Id: {ElementIdCompat.ValorId(_rootNode.ElementId)})");
            }
            else
            {
                lines.Add("\nRaiz: NAO ENCONTRADA");
            }

            // Lists the distinct non-empty classifications in alphabetical order, each with its
            // node count.
            var systems = _allNodes.Where(n => !string.IsNullOrEmpty(n.SystemClassification))
                                   .Select(n => n.SystemClassification)
                                   .Distinct()
                                   .OrderBy(s => s)
                                   .ToList();
            if (systems.Any())
            {
                lines.Add("");
                lines.Add("Sistemas:");
                foreach (var sys in systems)
                {
                    int count = _allNodes.Count(n => n.SystemClassification == sys);
                    lines.Add($"  - {sys}: {count} nos");
                }
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// A null or empty filter returns a copy of all endpoints. Otherwise each endpoint's
        /// classification is read again from the model and matched as a case-insensitive substring,
        /// so fria matches Agua Fria.
        /// </summary>
        public List<EndpointInfo> GetEndpointsBySystem(string systemClassification)
        {
            if (string.IsNullOrEmpty(systemClassification))
                return new List<EndpointInfo>(_endpoints);

            return _endpoints.Where(ep =>
            {
                var elem = _doc.GetElement(ep.ElementId);
                if (elem == null) return false;
                var sys = _GetSystemClassification(elem);
                return sys.IndexOf(systemClassification, StringComparison.OrdinalIgnoreCase) >= 0;
            }).ToList();
        }

        /// <summary>
        /// Counts parent hops up to the root, so a root has depth 0. The loop stops after 10,001
        /// hops, which bounds it on very long or circular parent chains.
        /// </summary>
        public int GetNodeDepth(NetworkNode node)
        {
            int depth = 0;
            var current = node;
            while (current.Parent != null)
            {
                depth++;
                current = current.Parent;
                if (depth > 10_000) break;
            }
            return depth;
        }

        /// <summary>
        /// Returns the node followed by each ancestor up to the root. A repeated element id ends
        /// the walk, so circular parent links cannot loop forever.
        /// </summary>
        public List<NetworkNode> GetPathToRoot(NetworkNode node)
        {
            var path = new List<NetworkNode>();
            var current = node;

            var visited = new HashSet<ElementId>();
            while (current != null)
            {
                if (visited.Contains(current.ElementId)) break;
                visited.Add(current.ElementId);
                path.Add(current);
                current = current.Parent;
            }
            return path;
        }
    }
}
