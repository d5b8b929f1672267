using System;
using System.Collections.Generic;
using System.Xml;
using System.Text;
using EVRIVIK.Common;

/////////////////////////////////////////////////////////////////
///                                                           ///
/// Tree Nodes                                                ///
///                                                           ///
/////////////////////////////////////////////////////////////
namespace EVRIVIK.Containers
{
    /// <summary>
    /// Tree of Node objects holding user data. When OwnDataObjects is set, disposing a node also
    /// disposes its data where that data is IDisposable.
    /// </summary>
    public class Tree : IDisposable
    {
        //
        // properties: root node
        //
        Node m_Root;
        public Node Root
        {
            get { return m_Root; }
        }

        //
        // node
        //
        public sealed class Node : IDisposable, IComparable
        {
            //
            // member vars
            //
            // pointer to the parent object
            internal Node m_Parent;
            // object reference to arbitrary data
            internal object m_Object;
            // list of children nodes, could be empty if a leaf node
            internal List<Node> m_Children = new List<Node>();
            // flag for ownership over the node objects
            bool        m_OwnData = false;

            // special member for customized XML generation
            string    m_KeyField = "";
            string    m_CaptionField = "";
            string    m_XMLElement = "";

            
            //
            // constructor
            //
            internal Node() { }
            internal Node(Tree.Node parent) {
                m_Parent = parent;
            }
            internal Node(Tree.Node parent, object data) {
                m_Parent = parent;
                m_Object = data;
            }
            public void SetKeyCaption(string keyField, string captionField) {
                m_KeyField = keyField;
                m_CaptionField = captionField;
            }
            public void SetXMLElement(string eltName) {
                m_XMLElement = eltName;
            }

            public void Dispose() {
                // Children are disposed first, so the whole subtree is released before this node's
                // data.
                foreach (IDisposable d in m_Children)
                    d.Dispose();
                m_Children.Clear();
                if (m_OwnData && m_Object != null) {
                    IDisposable d = m_Object as IDisposable;
                    if (d != null) {
                        d.Dispose();
                    }
                }
                // The node stays in its parent's child list. RemoveChild and SetRootNode handle
                // unlinking separately.
                m_Object = null;
                m_Parent = null;
                GC.SuppressFinalize(this);
            }

            internal void SetDataOwnershipRule(bool ownData) {
                m_OwnData = ownData;
                // Applied recursively, so one subtree never mixes owned and unowned data.
                foreach (Node n in m_Children)
                    n.SetDataOwnershipRule(ownData);
            }

            #region IComparable Members

            public int CompareTo(object obj) {
                // A null argument compares as equal.
                if (obj == null)
                    return 0;

                object other = null;
                if (obj is Node)
                    other = ((Node)obj).m_Object;

                IComparable d = m_Object as IComparable;
                IComparable s = other as IComparable;

                // Both data objects must be IComparable, or the fallback below is used.
                if (d != null && s != null)
                    return d.CompareTo(s);
                if (m_Object != null && other != null)
                    return m_Object.GetHashCode().CompareTo(other.GetHashCode());

                // Used when either side has no data. It compares the node's own hash code with the
                // argument's, so the order is arbitrary.
                return GetHashCode().CompareTo(obj.GetHashCode());
            }

            #endregion

            //
            // property: data
            public object Data
            {
                get { return m_Object; }
                set { m_Object = value; }
            }

            //
            // Find the data object from a named field
            // the field can be property or a variable
            //
            public object GetDataField(string field) {
                if (m_Object == null)
                    return null;

                // An empty field name returns null, so Key and Caption are "" until SetKeyCaption
                // is called.
                if (field.IsNullOrEmpty())
                    return null;

                System.Type type = m_Object.GetType();
                // Only public instance members are found. A property is preferred over a field
                // with the same name.
                System.Reflection.PropertyInfo property = type.GetProperty(field);
                if (property != null) {
                    return property.GetValue(m_Object, null);
                }

                System.Reflection.FieldInfo fld = type.GetField(field);
                if (fld != null)
                    return fld.GetValue(m_Object);

                return null;
            }

            //
            // property: key
            //
            public string Key
            {
                get {
                    object obj = GetDataField(m_KeyField);
                    return obj != null ? obj.ToString() : "";
                }
            }

            //
            // property: caption
            //
            public string Caption
            {
                get {
                    object obj = GetDataField(m_CaptionField);
                    return obj != null ? obj.ToString() : "";
                }
            }

            //
            // property: parent
            // node reference to the parent node
            //
            public Node Parent
            {
                get { return m_Parent; }
            }
            //
            // still more properties:
            //
            // root node does not have a parent node
            public bool IsRoot
            {
                get { return m_Parent == null; }
            }
            // array of the children nodes
            public Node[] Children
            {
                get { return Nodes(m_Children);; }
            }
            // flag if node has children nodes
            public bool HasChildren
            {
                get { return (ChildrenCount > 0); }
            }
            // number of children nodes
            public int ChildrenCount
            {
                get { return m_Children.Count; }
            }
            public Node GetChildAt(int iChld)
            {
                // Throws when the index is out of range.
                return m_Children[iChld];
            }
            
            private Node[] Nodes(List<Node> lst)
            {
                Node[] n = new Node[lst.Count];
                for (int i = 0; i < n.Length; i++)
                    n[i] = lst[i];
                return n;
            }

            //
            // add a new node with data to the tree
            //
            public Node AddChild()
            {
                return AddChild(null);
            }
            public Node AddChild(object data)
            {
                Node ret = new Tree.Node(this, data);
                // A new child takes the parent's ownership rule, so the rule stays the same across
                // the tree.
                ret.SetDataOwnershipRule(m_OwnData);
                m_Children.Add(ret);
                return ret;
            }

            //
            // remove child by index 
            //
            public void RemoveChild(int iChild)
            {
                Node node = GetChildAt(iChild);
                // The child's data is disposed before it is removed, if this tree owns data. The
                // node cannot be used afterwards.
                node.Dispose();
                m_Children.RemoveAt(iChild);
            }

            //
            // add an existing (detached) node to the list of children
            //
            internal void AttachChild(Node node) {
                m_Children.Add(node);
                node.m_Parent = this;
                // A moved subtree takes on the new parent's ownership rule, replacing its old one.
                node.SetDataOwnershipRule(m_OwnData);
            }

            //
            // detach a node from this node
            //
            internal void DetachChild(Node node) {
                if (IsChild(node)) {
                    int iNode = node.Index;
                    DetachChild(iNode);
                }
            }

            internal Node DetachChild(int iNode) {
                Node node = m_Children[iNode];
                // A detached node has no parent and is not disposed. The caller must attach it
                // again or dispose it.
                node.m_Parent = null;
                m_Children.RemoveAt(iNode);
                return node;
            }

            //
            // replace the node in the tree with 
            // another node as the parent
            // the order of the children is not affected in this case
            //
            public bool Move(Node newParent) {
                // The root cannot be moved.
                if (m_Parent == null)
                    return false;

                // Rejects a new parent that is this node or one of its descendants, because the
                // move would create a cycle.
                if (newParent.IsInPath(this))
                    return false;

                m_Parent.DetachChild(this);
                newParent.AttachChild(this);
                return true;
            }

            public void SortChildren() {
                // Uses Node.CompareTo, so the order follows the data where the data can be
                // compared. List.Sort is not stable, so equal items may change order.
                m_Children.Sort();
            }

            //
            // path
            //
            // get list of nodes from the root node to this node
            public Node[]  Path
            {
                get
                {
                    Tree.Node node = this;
                    List<Node> lst = new List<Node>();
                    do
                    {
                        // Built from the root down. For a node three levels deep, Path has 4
                        // entries and Level is 3.
                        lst.Insert(0, node);
                        node = node.m_Parent;
                    }
                    while (node != null);
                    return Nodes(lst);
                }
            }

            public bool IsInPath(Node node) {
                Node [] path = Path;
                foreach (Node n in path) {
                    // The check walks up from this node toward the root. In Move it is called on
                    // newParent with the moving node, so it finds ancestors of the new parent.
                    if (n == node)
                        return true;
                }
                return false;
            }

            //
            // child index
            //
            // get 0-based index for this node in the parent's list of
            // children nodes,  -1 if not a child node
            //
            public int ChildIndex(Node nodeChild)
            {
                if (nodeChild.m_Parent != this)
                    return -1;
                int iChldIdx = 0;
                for (; iChldIdx < m_Children.Count; iChldIdx++)
                {
                    if (m_Children[iChldIdx] == nodeChild)
                        break;
                }
                // When the parent field points here but the node is not in the list, this returns
                // Count instead of -1.
                return iChldIdx;
            }

            //
            // child flag
            //
            // true if the node is a child of this node
            //
            public bool IsChild(Node node)
            {
                return ChildIndex(node) != -1;
            }

            //
            // index
            //
            // get this node's index within the subnodes of the parent node
            //
            public int Index
            {
                get
                {
                    if (m_Parent == null)
                        return -1;
                    int idx = m_Parent.ChildIndex(this);
                    return idx;
                }
            }

            //
            // level
            //
            // compute the tree level for this node (root node = level 0)
            //
            public int Level
            {
                get
                {
                    return Path.Length - 1;
                }
            }

            //
            // leaf
            //
            // flag if this is a leaf node (i.e. has no children)
            //
            public bool LeafNode
            {
                get
                {
                    return !HasChildren;
                }
            }

            //
            // find child
            //
            // search this node for a matching child using data to find
            //
            public Node FindChild(object data)
            {
                foreach (Node child in m_Children)
                {
                    // Only a child's own data is compared, not its descendants'.
                    if (child.FindNode(data, false, false) != null)
                        return child;
                }
                return null;
            }

            //
            // find leaf node
            public Node  FindLeafNode(object data)
            {
                return FindNode(data, false, true);
            }

            //
            // find node
            //
            // find a specific node by the object it contains
            //
            public Node FindNode(object data)
            {
                return FindNode(data, false, false);
            }

            //
            // find node
            //
            // find a specific node by the object it contains
            //
            public Node FindNode(object data, bool bDeep)
            {
                return FindNode(data, bDeep, false);
            }

            //
            // find node
            // 
            // find node by the object it contains
            //    bRecursive: traverse the tree for a match
            //    bInLeafOnly: check on nodes without children only
            //
            public Node FindNode(object data, bool bRecursive, bool bInLeafOnly)
            {
                // Null data matches only a node with null data. Otherwise Equals from the stored
                // object decides.
                if (!bInLeafOnly || LeafNode) {
                    if (data == null && m_Object == null)
                        return this;

                    if (data != null && m_Object != null) {
                        if (m_Object.Equals(data))
                            return this;
                    }
                }

                // A leaf-only search always goes down the tree, even when bRecursive is false.
                if (bInLeafOnly | bRecursive) {
                    foreach (Node child in m_Children) {
                        Node n = child.FindNode(data, bRecursive, bInLeafOnly);
                        if (n != null)
                            return n;
                    }
                }

			    return null;
            }

            //
            // property: LeafNodes
            //
            // returns an array of all leaf nodes
            //
            public Node [] LeafNodes
            {
                get {
                    List<Node> lstLeaves = new List<Node>();
                    CollectLeaves(lstLeaves);
                    return Nodes(lstLeaves);
                }
            }

            private void CollectLeaves(List<Node> lst) {
                // A node with no children, including a root on its own, counts as a leaf.
                if (LeafNode) {
                    lst.Add(this);
                }
                else {
                    foreach (Node child in m_Children) {
                        child.CollectLeaves(lst);
                    }
                }
            }

            #region XML Generation
            //
            // ToXML
            // converts the node and its children into XML elements
            //
            public void ToXML(XmlNode parent, ToXMLHandler handler) {
                XmlElement element = null;
                XmlDocument doc = parent is XmlDocument ? parent as XmlDocument : parent.OwnerDocument;
                if (m_Object != null) {
                    // The handler has to return a node of the given document, or AppendChild
                    // throws.
                    element = handler(doc, m_Object);
                    parent.AppendChild(element);
                }
                else {
                    string eltName = m_XMLElement;
                    if (eltName.IsNullOrEmpty())
                        eltName = m_Parent == null ? "Root" : "Node";
                    element = doc.CreateElement(eltName);
                    parent.AppendChild(element);                        
                }
            
                foreach (Node child in m_Children) {
                    // Children are nested under this node's element, so the XML follows the shape
                    // of the tree.
                    child.ToXML(element, handler);
                }
           }
            #endregion XML Generation
        }

        public sealed class NodeAdaptor
        {
            Node m_Node;
            public NodeAdaptor(Tree.Node node)
            {
                m_Node = node;
            }

            /// <summary>
            /// Returns "" when no node is set and "null" when the node has no data, so the two
            /// cases can be told apart.
            /// </summary>
            public override string ToString()
            {
                if (m_Node == null)
                    return "";
                if (m_Node.Data == null)
                    return "null";
                return m_Node.Data.ToString();
            }

            public Node Node
            {
                get { return m_Node; }
            }
        }


        /// <summary>
        /// constructor
        /// </summary>
        public Tree() {
            SetRootNode(null);
        }

        /// <summary>
        /// constructor
        /// </summary>
		public Tree(object rootData)
        {
            SetRootNode(rootData);
        }

        private bool m_OwnDataObjects = false;
        public bool OwnDataObjects
        {
            get { return m_OwnDataObjects; }
            set { 
                // The new ownership rule is pushed through the existing tree at once.
                m_OwnDataObjects = value;
                if (m_Root != null)
                    m_Root.SetDataOwnershipRule(value);
            }
        }

        //
        // remove all nodes from the tree and create a new root node with data object
        //
        public Node SetRootNode() {
            return SetRootNode(null);
        }
        public Node SetRootNode(object rootData)
        {
            if (m_Root != null) {
                // The old tree is disposed, including owned data, before it is replaced.
                m_Root.Dispose();
            }
            m_Root = new Node(null, rootData);
            // The new root takes the tree's ownership rule, and its children then take it from the
            // root.
            m_Root.SetDataOwnershipRule(m_OwnDataObjects);
            return m_Root;
        }

        public void Dispose() {
            if (m_Root != null) {
                m_Root.Dispose();
                m_Root = null;
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns false for the root, or when newParent lies inside the moving subtree.
        /// </summary>
        public bool MoveNode(Node node, Node newParent) {
            return node.Move(newParent);
        }

        //
        // find leaf node
        //
        public Node FindLeafNode(object data) {
            return FindNode(data, false, true);
        }

        //
        // find node
        //
        // find a specific node by the object it contains
        //
        public Node FindNode(object data)
        {
            return FindNode(data, false, false);
        }

        //
        // find node
        //
        // find a specific node by the object it contains
        //
        public Node FindNode(object data, bool bDeep)
        {
            return FindNode(data, bDeep, false);
        }

        //
        // find node
        //
        // find a specific node by the object it contains
        //    bRecursive: traverse the tree for a match
        //    bInLeafOnly: check on nodes without children only
        //
        public Node FindNode(object data, bool bRecursive, bool bInLeafOnly) {
            if (m_Root == null)
                return null;
            return m_Root.FindNode(data, bRecursive, bInLeafOnly);
        }

        //
        // TreeToText
        // dumps all tree nodes to a string readable
        //
        public string    TreeToText()
        {
            // Reached only after Dispose, because the constructors always create a root.
            if (m_Root == null)
                return "TREE IS EMPTY";

            StringBuilder bld = new StringBuilder();
            DumpTree(bld, m_Root, 0);            
            return bld.ToString();
        }

		#region dump of text representation
        //
        // DumpTree
        // dump node into string, adds separators and indentation according to the
        // level of the node in the tree
        //
        private void DumpTree(StringBuilder bld, Node node, int level)
        {
            // Each level adds two spaces of indentation. For example, level 2 gives four spaces.
            string[] tabs = new string[level];
            for (int i = 0; i < tabs.Length; i++)
                tabs[i] = "  ";
            string sTab = String.Concat(tabs);

            bld.Append(sTab).Append(new NodeAdaptor(node).ToString()).Append(Environment.NewLine);
            
            foreach (Node child in node.m_Children)
            {
                DumpTree(bld, child, level + 1);
            }
        }

		#endregion

        #region XML Generation
        //
        // ToXML
        // converts the tree into an XML document 
        //
		public delegate XmlElement ToXMLHandler(XmlDocument doc, object obj);

        public XmlDocument ToXML(ToXMLHandler processor) {
            XmlDocument doc = new XmlDocument();
            // Throws when the tree has been disposed, because Root is then null.
            Root.ToXML(doc, processor);
            return doc;
        }
        #endregion XML Generation
    }
}
