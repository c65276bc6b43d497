using System.Collections.Generic;
using System.IO;

namespace ALVORIA.CrmDataProvider.MetaData
{
    /// <summary>
    /// The string table behind StaticTimeZoneCache: TimeZoneStrings.txt, embedded in the assembly, an id and its string a line.
    /// </summary>
    internal static class TimeZoneStrings
    {
        private static readonly Dictionary<int, string> _strings = Load();

        private static Dictionary<int, string> Load()
        {
            var result = new Dictionary<int, string>();
            using (var reader = new StreamReader(typeof(TimeZoneStrings).Assembly.GetManifestResourceStream("TimeZoneStrings.txt")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("#") || line.Trim().Length == 0) continue;
                    var parts = line.Split(new[] { '\t' }, 2);
                    result.Add(int.Parse(parts[0]), parts[1]);
                }
            }
            return result;
        }

        public static string Get(int id)
        {
            return _strings[id];
        }
    }
}
