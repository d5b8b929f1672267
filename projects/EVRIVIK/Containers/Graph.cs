using System;
using System.Collections.Generic;

namespace EVRIVIK.Containers
{
    /// <summary>
    /// Directed graph of Node and Link objects. Nodes are looked up by a user ID, and the path
    /// search runs an exhaustive depth-first walk that never revisits a node on the current path.
    /// </summary>
    public class Graph
    {
        //
        // base class for Node and Link
        //
        public abstract class GraphElement
        {
            //
            // provider for weight of the graph element
            //
            public interface IWeight { // provider for weight of the graph element
                float Weight { get; }
            }

            //
            // the default provider class
            //
            public class ConstantWeight : IWeight {
                internal float m_W;
                public ConstantWeight(float w) { m_W = w; }
                public float Weight { get { return m_W; } }
            }

            // a provider of weights
            IWeight m_Weight;
            // object reference to arbitrary data
            protected object m_Data;

            /// <summary>
            /// Each subclass supplies its starting weight. It is called from the base constructor,
            /// so an override runs before the subclass's own field initializers have run.
            /// </summary>
            protected abstract IWeight DefaultWeightProvider();

			//
            // constructor
            public GraphElement() : this(null) {}
            //
            // constructor with user data
            public GraphElement(object data) {
                // initialize
                m_Weight = DefaultWeightProvider();
                m_Data = data;
            }

            //
            // property: Weight
            //
            // gets the vertex/edge weight or sets it directly,
            // (this will override the current provider)
            public float Weight {
                get {
                    return m_Weight.Weight;
                }
                set {
                    // Setting a weight replaces any attached provider with a fixed value, so a
                    // custom provider is dropped.
                    m_Weight = new ConstantWeight(value);
                }
            }

            //
            // AttachWeightProvider
            //
            // Attach a new weight provider (like the user can define a
            // custom weight provider instead of using a constant weight )
            public void AttachWeightProvider(IWeight wp) {
                // The provider is read every time Weight is read. A path's weight can therefore
                // change after the path was built.
                m_Weight = wp;
            }

            //
            // Property: Data
            //
            // object reference to the data
            public object Data
            {
                get { return m_Data; }
                set { m_Data = value; }
            }

			//
            // override ToString()
			public override string ToString() {
                // The text "null" stands for missing data, and Link.ToString tests for this same
                // text.
                return m_Data == null ? "null" : m_Data.ToString();
            }
        }

        //
        // Node class
        //
        public class Node : GraphElement {
            protected override IWeight DefaultWeightProvider() {
                // Nodes weigh 0 by default, so unless set otherwise a path's weight is the sum of
                // its link weights.
                return new ConstantWeight(0);
            }
            //
            // constructor
            public Node() : this(null) {}
            //
            // constructor, initialize with data object
            public Node(object data) : base(data) {}

            // internal member to hold a list of elements connected to the node
            internal List<GraphElement> m_links = new List<GraphElement>();

			//
            // override ToString() to override the base class describing the node
			public override string ToString()
            {
                return base.ToString();
            }
        }

        //
        // Link class
        //
        public class Link : GraphElement {
            protected override IWeight DefaultWeightProvider() {
                // Links weigh 1 by default, so unweighted graphs measure paths by hop count.
                return new ConstantWeight(1);
            }

            //
            // constructor
            internal Link(Node from, Node to) : this(from, to, null) {}

            //
            // constructor including user data
            internal Link(Node from, Node to, object data) : base(data) {
                m_from = from;
                m_to = to;
            }

            // source node
            private Node m_from;
            //
            // property: source node
            public Node From {
                get { return m_from; }
            }

            // target node
            private Node m_to;
            //
            // property: target node
            public Node To {
                get { return m_to; }
            }

            //
            // override ToString() to override the base class describing the path
            // (shows route like "From-To: Data")
            public override string ToString() {
                string strData = base.ToString();
                // Data whose own ToString returns "null" is treated the same as having no data.
                if (strData == "null")
                    return string.Format("{0}-{1}", m_from.ToString(), m_to.ToString());
                else
                    return string.Format("{0}-{1}: {2}", m_from.ToString(), m_to.ToString(), strData);
            }
        }

        //
        // Path class
        //
        // controls a list of graph elements (nodes and links) stored sequentially in the path
        //
        public class Path {
            /// <summary>
            /// Elements alternate node, link, node, ..., ending on a node, until StripNodes or
            /// StripLinks removes one kind.
            /// </summary>
            internal List<GraphElement> m_elements = new List<GraphElement>();

            // constructor
            public Path() {}

            //
            // property: Weight
            //
            // sums up the weight for all elements in the path
            public float Weight {
                get {
                    // sum up the weight for all elements in the path
                    float sum = 0;
                    // Every element counts, so node weights are added to link weights. For
                    // example, nodes of weight 0, 2 and 0 joined by links of weight 1 and 3 give
                    // 6.
                    foreach(GraphElement ge in m_elements)
                        sum += ge.Weight;
                    return sum;
                }
            }

            //
            // property: Elements
            //
            // element array containing the path
            public GraphElement[] Elements {
                get {
                    GraphElement[] arr = new GraphElement[m_elements.Count];
                    // The caller gets a copy, so changing the array leaves the path unchanged.
                    for(int i=0; i<arr.Length; i++) arr[i] = m_elements[i];
                    return arr;
                }
            }

            private object m_Data;
            public object Data
            {
                get { return m_Data; }
                set { m_Data = value; }
            }

            //
            // property: From
            //
            // source node of the path
            public Node From {
                get {
                    if (m_elements.Count == 0)
                        return null;

                    // get the first element
                    GraphElement ge = m_elements[0];

                    // if element is a node, return it directly
                    if (ge is Node)
                        return (Node)ge;
                    // if it's a link, give the source node
                    if (ge is Link)
                        return ((Link)ge).From;

                    return null;
                }
            }
            //
            // property: To
            //
            // target node of the path
            public Node To {
                get {
                    if (m_elements.Count == 0)
                        return null;

                    // get the last path element
                    GraphElement ge = m_elements[m_elements.Count-1];

                    // if element is a node, return it directly
                    if (ge is Node)
                        return (Node)ge;
                    // if it's a link, give the target node
                    if (ge is Link)
                        return ((Link)ge).To;

                    return null;
                }
            }

            //
            // Strip the nodes from the path (i.e. remove node elements from the path,
            // so the path contains links only)
            public void StripNodes() {
                // A path of one element is left as it is, so a single-node path keeps its node
                // even under StripNodes.
                if (m_elements.Count <= 1)
                    return;
                List<GraphElement> lstNew = new List<GraphElement>();
                foreach (GraphElement ge in m_elements) {
                    if (ge is Link)
                        lstNew.Add(ge);
                }                
                // After stripping, Weight sums only the kept kind, so it usually differs from the
                // weight found during the search.
                m_elements = lstNew;
            }

            //
            // Strip the links from the path (i.e. remove link elements from the path,
            // so the path contains nodes only)
            public void StripLinks() {
                if (m_elements.Count <= 1)
                    return;
                List<GraphElement> lstNew = new List<GraphElement>();
                foreach (GraphElement ge in m_elements) {
                    if (ge is Node)
                        lstNew.Add(ge);
                }                
                m_elements = lstNew;
            }
        }

        // by default, the constructor is internal so the user can't call it directly,
        // instead use the CreateNewNode(...) and LinkNode(...) methods of the Graph class
        //////////////////////////////////////////////////////////////////////////////
        ///  Graph class, internal variables                                       ///
        //////////////////////////////////////////////////////////////////////////////

        // creates a transient mapping from user "node IDs" to internal Node objects
        Dictionary<object, Node> m_mapNodes = new Dictionary<object, Node>();
        // creates a transient mapping from hascode of internal Node objects to user "node IDs"
        Dictionary<object, object> m_mapReverse = new Dictionary<object,object>();
        // map of links
        Dictionary<int, Link> m_mapLinks = new Dictionary<int,Link>();


        //
        //
        // Heavy lifting methods
        //
        //

        #region Helper classes
        //
        // helper class for Findpath: pathbuilder
        //
        internal class PathBuilder {
            private float m_currentWeight = 0;
            Stack<GraphElement> m_visited = new Stack<GraphElement>();
            private Node m_A, m_B;
            List<Path> m_bestCandidates = new List<Path>();
            /// <summary>
            /// The search for the smallest path starts high, so the first path that reaches the
            /// target becomes the first candidate.
            /// </summary>
            float m_bestCandidateWeight = float.MaxValue;
            bool m_bLookingForSmallest = false;
            bool m_bLookingForAll = false;

            public PathBuilder(Node a, Node b) {
                m_A = a;
                m_B = b;
            }

            public Path BuildSmallest() {
                m_bLookingForAll = false;
                m_bLookingForSmallest = true;
                TraverseFromNode(m_A);
                if (m_bestCandidates.Count > 0)
                    return m_bestCandidates[0];
                return null;
            }

            public Path BuildLargest() {
                m_bLookingForAll = false;
                m_bLookingForSmallest = false;
                // The search for the largest path starts at the lowest value, so any path that is
                // found beats it.
                m_bestCandidateWeight = Single.MinValue;
                TraverseFromNode(m_A);
                if (m_bestCandidates.Count > 0)
                    return m_bestCandidates[0];
                return null;
            }

            public Path[] BuildAll() {
                m_bLookingForAll = true;
                m_bLookingForSmallest = false;
                TraverseFromNode(m_A);
                Path[] pathes = new Path[m_bestCandidates.Count];
                for(int i=0; i<pathes.Length; i++)
                    pathes[i] = m_bestCandidates[i];
                return pathes;
            }

            //
            // add element to the stack
            //
            void EnterElement(GraphElement ge) {
                m_visited.Push(ge);
                // The running weight of the current stack is kept up to date, so pruning never has
                // to sum the stack again.
                m_currentWeight += ge.Weight;
            }

            //
            // remove element from stack
            //
            void LeaveElement() {
                GraphElement ge = m_visited.Pop();
                // This undoes EnterElement exactly. The pairs must stay balanced, or the running
                // weight drifts.
                m_currentWeight -= ge.Weight;
            }

            //
            // traverse graph
            //
            void TraverseFromNode(Node node) {
                EnterElement(node);

                // The target node is compared by reference. When the start node is the target, the
                // result is the one-node path.
                if (node == m_B) {  // found the exit...............
                    
                    // put all journal entries into a graph path
                    Path p = new Path();
                    // Stack.ToArray lists the top of the stack first. Inserting each element at
                    // the front puts the path back in start-to-target order.
                    foreach(GraphElement ge in m_visited.ToArray())
                        p.m_elements.Insert(0, ge);

                    // path is new best candidate
                    float candidateWeight = p.Weight;
                    if (m_bLookingForAll) {
                        m_bestCandidates.Add(p);
                    }
                    else {
                        // No weight check is made for the smallest path. A path that reaches this
                        // point already passed the pruning below, so it is lighter than the
                        // current best.
                        if (m_bLookingForSmallest
                            || candidateWeight > m_bestCandidateWeight) {
                            m_bestCandidateWeight = candidateWeight;
                            m_bestCandidates.Clear();
                            m_bestCandidates.Add(p);
                        }
                    }
                }
                else {
                    // go to the next node
                    foreach (Link link in node.m_links) {
                        // start on From-Node, count until you find the target-node
                        Node target = link.To;
                        // A node already on the stack is skipped, so cycles end and every path is
                        // simple.
                        if (m_visited.Contains(target))
                            continue;

                        // Pruning is used only in the smallest-path search. The largest and
                        // all-paths searches walk every simple path, which grows exponentially
                        // with graph size.
                        if (!m_bLookingForAll && m_bLookingForSmallest) {
                            float nextWeight = (link.Weight + target.Weight);
                            // With ">=", a path of equal weight is cut off, so the first path
                            // found at the smallest weight is the one kept. This cut assumes
                            // weights are never negative. A negative weight later in a path could
                            // make a cut path lighter.
                            if (m_currentWeight + nextWeight >= m_bestCandidateWeight) {
                                continue;
                            }
                        }
                        EnterElement(link);
                        // From node -> target node
                        TraverseFromNode(target);
                        // The link is popped after the recursive call returns, and the target node
                        // has already popped itself.
                        LeaveElement();
                    }
                }

                // remove form stack
                LeaveElement();
            }
        }
        #endregion // Helper classes


        //////////////////////////////////////////////////////////////////////////////
        ///  Graph class, public access methods                                    ///
        //////////////////////////////////////////////////////////////////////////////

        //
        // remove all nodes and links from the graph
        //
        public void Clear() {
            m_mapNodes.Clear();
            m_mapReverse.Clear();
            m_mapLinks.Clear();
        }

        //
        // create a new node of data with a given node weight
        public Node CreateNewNode() {
            return CreateNewNode(null);
        }
        public Node CreateNewNode(object nodeID) {
            return CreateNewNode(nodeID, nodeID, 0);
        }
        public Node CreateNewNode(object nodeID, object nodeData) {
            return CreateNewNode(nodeID, nodeData, 0);
        }
        public Node CreateNewNode(object nodeID, float nodeWeight) {
            return CreateNewNode(nodeID, nodeID, nodeWeight);
        }
        public Node CreateNewNode(object nodeID, object nodeData, float nodeWeight) {
            // if the nodeID already exists
            Node node = null;
            // When the ID already exists, the node is reused and only its non-default data and
            // weight are updated.
            if (nodeID != null)
                node = GetNode(nodeID);

            // if it's a new node, create it and store it
            if (node == null) {
                node = new Node();
                // When the ID is null, the node's own hash code becomes its key, so every call
                // with a null ID creates a separate node.
                m_mapNodes.Add(nodeID!=null ? nodeID : node.GetHashCode(), node);
                // Two different nodes with equal hash codes would make Add throw here.
                m_mapReverse.Add(node.GetHashCode(), nodeID!=null ? nodeID : node.GetHashCode());
            }

            // now set the data members
            if (nodeData != null)
                node.Data = nodeData;
            // A weight of 0 means "leave unchanged", so this overload cannot set a weight back to
            // 0. Use the Weight property for that.
            if (nodeWeight != 0)
                node.Weight = nodeWeight;

            // return node
            return node;
        }

        //
        // get node for a`ID
        //
        public Node GetNode(object nodeID) {
            Node node;
            if (nodeID == null || !m_mapNodes.TryGetValue(nodeID, out node))
                return null;
            return node;
        }

        //
        // get a node's ID
        //
        public object GetNodeID(Node node) {
            object id;
            if (node == null || !m_mapReverse.TryGetValue(node.GetHashCode(), out id))
                return null;
            return id;
        }

        //
        // remove a node from the graph
        // Nodes can be removed by GraphElement/Node object
        //
        public void RemoveNode(Node node) {
            object id = GetNodeID(node);
            if (id == null)
                return;
            RemoveNode(id);
        }

        //
        // Nodes can also be removed by their ID
        //
        public void RemoveNode(object nodeID) {

            // this removes the "From" links too

            Node node = GetNode(nodeID);
            if (node == null)
                return;

            // collect from and to links and remove them from map
            List<Link> toLinks = new List<Link>();
            List<Link> fromLinks = new List<Link>();
            // Scans every link, so removing a node costs time in proportion to the total number of
            // links.
            foreach (Link link in m_mapLinks.Values) {
                if (link.To == node)
                    toLinks.Add(link);
                if (link.From == node)
                    fromLinks.Add(link);
            }

            // Outgoing links also live in the node's own list, which is cleared below. Here they
            // only need to leave the map.
            foreach (Link fromLink in fromLinks)
                m_mapLinks.Remove(fromLink.GetHashCode());

            foreach (Link link in toLinks) {
                // Incoming links are held in the source node's list, so they must be removed there
                // too. Otherwise a search could still reach the removed node.
                link.From.m_links.Remove(link);
                m_mapLinks.Remove(link.GetHashCode());
            }

            node.m_links.Clear();

            // remove from "mapping from ID to node"
            m_mapNodes.Remove(nodeID);

            // remove from "mapping from node to ID"
            m_mapReverse.Remove(node.GetHashCode());
        }

        //
        // property: nodes, return an array of the graph nodes
        //
        public Node[] Nodes {
            get {
                Node[] nodes = new Node[m_mapNodes.Count];
                int i = 0;
                foreach (Node node in m_mapNodes.Values) {
                    nodes[i++] = node;
                }
                return nodes;
            }
        }

        //
        // create a link from one node to another one
        //
        public Link LinkNode(Node node, Node toNode) {
            return LinkNode(node, toNode, null, 0);
        }
        public Link LinkNode(Node node, Node toNode, object linkData) {
            return LinkNode(node, toNode, linkData, 0);
        }
        public Link LinkNode(Node node, Node toNode, float linkWeight) {
            return LinkNode(node, toNode, null, linkWeight);
        }
        /// <summary>
        /// At most one link is kept per direction between two nodes. Linking again only updates
        /// data and weight, and a weight of 0 again means unchanged.
        /// </summary>
        public Link LinkNode(Node node, Node toNode, object linkData, float linkWeight) {
            // if the link already exists
            Link link = GetLink(node, toNode);
            if (link == null) {
                link = new Link(node, toNode, linkData);
                node.m_links.Add(link);
                // Links are keyed by hash code, so a different link with an equal hash code would
                // make Add throw.
                m_mapLinks.Add(link.GetHashCode(), link);
            }

            // now set the data members
            if (linkData != null)
                link.Data = linkData;
            if (linkWeight != 0)
                link.Weight = linkWeight;

            // return link
            return link;
        }
        public void LinkNodes(Node node1, Node node2) {
            LinkNodes(node1, node2, null, 0);
        }
        public void LinkNodes(Node node1, Node node2, object linkData) {
            LinkNodes(node1, node2, linkData, 0);
        }
        public void LinkNodes(Node node1, Node node2, float linkWeight) {
            LinkNodes(node1, node2, null, linkWeight);
        }
        /// <summary>
        /// Creates two separate directed links, each with its own weight. Changing one later does
        /// not change the other.
        /// </summary>
        public void LinkNodes(Node node1, Node node2, object linkData, float linkWeight) {
            LinkNode(node1, node2, linkData, linkWeight);
            LinkNode(node2, node1, linkData, linkWeight);
        }

        //
        // get the link from Node A -> Node B
        //
        public Link GetLink(Node nodeFrom, Node nodeTo) {
            // A nodeFrom of null throws here.
            foreach (Link link in nodeFrom.m_links) {
                if (link.To == nodeTo)
                    return link;
            }
            return null;
        }

        //
        // is the link from Node A -> Node B?
        //
        public bool IsLinked(Node nodeFrom, Node nodeTo) {
            return (GetLink(nodeFrom, nodeTo) != null);
        }

        //
        // cancel link from Node A -> Node B
        //
        public void Unlink(Node nodeFrom, Node nodeTo) {
            Link link = GetLink(nodeFrom, nodeTo);
            if (link == null)
                return;
            // The link is removed both from the map and from the source's list, keeping the two in
            // step.
            m_mapLinks.Remove(link.GetHashCode());
            nodeFrom.m_links.Remove(link);
        }

        //
        // cancel link from Node A -> Node B -> Node A 
        //
        public void UnlinkDual(Node node1, Node node2) {
            Unlink(node1, node2);
            Unlink(node2, node1);
        }

        //
        // property: links, an array of all links
        //
        public Link[] Links {
            get {
                Link[] links = new Link[m_mapLinks.Count];
                int i = 0;
                foreach (Link link in m_mapLinks.Values) {
                    links[i++] = link;
                }
                return links;
            }
        }

        //
        // get the shortest path from node A to node B
        //
        public Path GetSmallestPath(Node nodeA, Node nodeB) {
            return GetSmallestPath(nodeA, nodeB, null);
        }

        //
        // get the largest path from node A to node B
        //
        public Path GetLargestPath(Node nodeA, Node nodeB) {
            return GetLargestPath(nodeA, nodeB, null);
        }

        //
        // get all paths from node A to node B
        //
        public Path[] GetAllPathes(Node nodeA, Node nodeB) {
            return GetAllPathes(nodeA, nodeB, null);
        }

        //
        // get the shortest path from node A to node B
        //
        public Path GetSmallestPath(Node nodeA, Node nodeB, object data) {
            // Returns null when there is no path. With the default weights, the result is the path
            // with the fewest hops.
            PathBuilder pb = new PathBuilder(nodeA, nodeB);
            Path p = pb.BuildSmallest();
            if (p != null)
                p.Data = data;
            return p;
        }

        //
        // get the largest path from node A to node B
        //
        public Path GetLargestPath(Node nodeA, Node nodeB, object data) {
            PathBuilder pb = new PathBuilder(nodeA, nodeB);
            Path p = pb.BuildLargest();
            if (p != null)
                p.Data = data;
            return p;
        }

        //
        // get all paths from node A to node B
        //
        public Path[] GetAllPathes(Node nodeA, Node nodeB, object data) {
            PathBuilder pb = new PathBuilder(nodeA, nodeB);
            Path[] pathes = pb.BuildAll();
            // All returned paths share the same data object.
            foreach (Path p in pathes)
                p.Data = data;
            return pathes;
        }

    }


}
