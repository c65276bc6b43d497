/*
 * Turns JSON text into a T with one cached DataContractJsonSerializer per T, reading the text as
 * UTF-8 bytes.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

internal static class JsonDeserializer<T> where T : class
{
    private static DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));

    public static T Deserialize(string json)
    {
        return (T)serializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(json)));
    }
}
