/*
 * Extension helpers that turn any object into Base64 text through BinaryFormatter and back,
 * deep-copy an object by a serialize-then-deserialize round trip, and read class attributes or
 * property values through reflection. Serialize/Deserialize and ToBinaryBase64/FromBinaryBase64
 * write and read the same format, so text from either writer can be read by either reader; every
 * object in the graph must be marked serializable or the formatter throws.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace System
{
	public static class AttributeExtensions
	{
		/// <summary>
		/// Shared formatter, used only by Clone; the other methods each create their own.
		/// </summary>
		private static BinaryFormatter formatter = new BinaryFormatter();

		public static string Serialize(this object source)
		{
			BinaryFormatter formatter = new BinaryFormatter();
			var ms = new MemoryStream();
			formatter.Serialize(ms, source);
			return Convert.ToBase64String(ms.ToArray());
		}

		public static T Deserialize<T>(this string inSerialized)
		{
			BinaryFormatter formatter = new BinaryFormatter();
			byte[] data = Convert.FromBase64String(inSerialized);
			var stream = new MemoryStream(data);
			return (T)formatter.Deserialize(stream);
		}

		/// <summary>
		/// Deep copy: the stream is rewound to position 0 after writing so Deserialize reads back
		/// the bytes just written, giving a new object graph typed as object.
		/// </summary>
		public static object Clone(this object inSource)
		{
			try
			{
				using (MemoryStream ms = new MemoryStream())
				{
					formatter.Serialize(ms, inSource);
					ms.Seek(0, SeekOrigin.Begin);
					return formatter.Deserialize(ms);
				}
			}
			catch { throw; }
		}

		public static string ToBinaryBase64(this object inSource)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				BinaryFormatter formatter = new BinaryFormatter();
				formatter.Serialize(ms, inSource);
				return Convert.ToBase64String(ms.ToArray());
			}
		}

		public static T FromBinaryBase64<T>(this string inBase64Representation)
		{
			try
			{
				using (MemoryStream ms = new MemoryStream(Convert.FromBase64CharArray(inBase64Representation.ToCharArray(), 0, inBase64Representation.Length)))
				{

					BinaryFormatter formatter = new BinaryFormatter();
					return (T)formatter.Deserialize(ms);
				}
			}
			catch (Exception)
			{ throw; }
		}

		/// <summary>
		/// Takes the first matching attribute, including one inherited from a base class, and
		/// passes it to valueSelector; returns default(TValue) when none is applied.
		/// </summary>
		public static TValue GetAttributeValue<TAttribute, TValue>(this Type type, Func<TAttribute, TValue> valueSelector)
		where TAttribute : Attribute
		{
			if (type.GetCustomAttributes(typeof(TAttribute), true).FirstOrDefault() is TAttribute att)
			{
				return valueSelector(att);
			}
			return default(TValue);
		}
		public static TAttribute GetAttribute<TAttribute>(this Type type)
		where TAttribute : Attribute
		{

			if (type.GetCustomAttributes(typeof(TAttribute), true).FirstOrDefault() is TAttribute att)
			{
				return att;
			}
			return default(TAttribute);
		}

		/// <summary>
		/// Reflection substitute
		/// </summary>
		public static T GetProperty<T>(this object source, string inPropertyName, object[] index = null, BindingFlags inBinding = BindingFlags.Instance | BindingFlags.Public)
		{
			try
			{
				// Any failure yields default(T): a missing property (GetProperty returns null, so
				// the GetValue call throws), a getter that throws, or a value that cannot be cast
				// to T.
				return (T)source.GetType().GetProperty(inPropertyName, inBinding).GetValue(source, index);
			}
			catch { return default(T); }
		}

	}
}
