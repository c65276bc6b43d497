/*
 * Adds a parameter to any ADO.NET parameter collection by finding, through reflection on its
 * runtime type, a public Add(string, object) method and invoking it; returns null when the type
 * has no such method.
 */
using System.Data.Common;
using System.Reflection;

namespace System.Data.Common
{
	public static class Extensions
	{
		public static DbParameter AddWithValue(this DbParameterCollection parent, string parameterName, object value)
		{
			try
			{
				var method = parent.GetType().GetMethod("Add", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(string), typeof(object) }, null);
				if (method != null)
					return (DbParameter)method.Invoke(parent, new object[] { parameterName, value });
			}
			catch (Exception)
			{ throw; }
			return null;
		}
	}
}
