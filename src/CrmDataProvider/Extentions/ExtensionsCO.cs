/*
 * LINQ-style helpers: a depth-first walk of a WinForms tree, a null-tolerant case-insensitive
 * string comparison, and joining a sequence into one separated string, where items exposing a REST
 * expression are written as that expression.
 */
using ALVORIA.CrmDataProvider.Interfaces;
using System.Data;
using System.Windows.Forms;
using System.Text;
using Microsoft.Xrm.Sdk;
using System.Collections;
using System.Collections.Generic;

namespace System.Linq
{
	static public class ExtensionsCO
	{
		public static IEnumerable<TreeNode> Descendants(this TreeNode root)
		{
			// Stack-based pre-order walk that includes root; children are pushed in order, so
			// siblings come out last-first.
			var nodes = new Stack<TreeNode>(new[] { root });
			while (nodes.Any())
			{
				TreeNode node = nodes.Pop();
				yield return node;
				foreach (var n in node.Nodes.Cast<TreeNode>()) nodes.Push(n);
			}
		}

		public static bool Eq(this String source, string target)
		{
			if (source == target)
				return true;

			if (source == null || target == null)
				return false;

			// Two nulls are equal; otherwise an ordinal comparison ignoring case.
			return source.Equals(target, StringComparison.OrdinalIgnoreCase);
		}

		public static string ToCSV(this System.Collections.IEnumerable source, string inSeperator = ",")
		{
			var sb = new StringBuilder();
			foreach (var item in source)
			{
				var ires = item as IRESTable;
				if (ires != null)
					sb.Append(ires.RestExpression + inSeperator);
				else
					sb.Append(item + inSeperator);
			}
			// Drops the trailing separator: [1, 2, 3] gives "1,2,3"; an empty source gives "".
			if (inSeperator != null && sb.Length >= inSeperator.Length) sb.Remove(sb.Length - inSeperator.Length, inSeperator.Length);

			return sb.ToString();
		}

		public static string ToCSV<T>(this System.Collections.IEnumerable source, Func<T, string> inPredicate, string inSeperator = ",")
		{
			var sb = new StringBuilder();
			// Each item is cast to T, so an item of another type throws InvalidCastException.
			foreach (T item in source)
				sb.Append(inPredicate(item) + inSeperator);

			if (inSeperator != null && sb.Length >= inSeperator.Length) sb.Remove(sb.Length - inSeperator.Length, inSeperator.Length);

			return sb.ToString();
		}

	}
}
