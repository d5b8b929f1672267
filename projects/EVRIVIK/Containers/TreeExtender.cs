/*
 * Converts a Tree, a sequence of nodes or a single node to JSON. Each node is mapped to an
 * anonymous object of its properties, and that object is passed to JSON.Serialize with null
 * options. The mapping recurses through Children, so each node carries its whole subtree.
 */
using EVRIVIK.IO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVRIVIK.Containers
{
	public static class TreeExtender
	{
		public static string ToJSON(this Tree tree)
		{
			// Whole-tree output wraps the root's subtree in an object under a Tree property.
			return JSON.Serialize(new { Tree = tree.Root._ToJSON() }, (JSON.SerializeOptions)null);
		}

		public static string ToJSON(this IEnumerable<Tree.Node> nodes)
		{
			return JSON.Serialize(nodes.Select(n => ((Tree.Node)n)._ToJSON()), (JSON.SerializeOptions)null);
		}

		public static string ToJSON(this Tree.Node node)
		{
			return JSON.Serialize(node._ToJSON(), (JSON.SerializeOptions)null);
		}

		private static object _ToJSON(this Tree.Node node)
		{
			return new
			{
				Key = node.Key,
				Caption = node.Caption,
				IsRoot = node.IsRoot,
				HasChildren = node.HasChildren,
				ChildrenCount = node.ChildrenCount,
				Index = node.Index,
				Level = node.Level,
				IsLeafNode = node.LeafNode,
				Data = (Object) node.Data,
				Children = node.HasChildren ? node.Children.Select(_ToJSON) : null
			};
		}
	}
}
