/*
 * General string, number, date, URL, registry and CRM helpers used across the provider. Most are
 * independent one-call transforms. StringAsGuid/GuidAsString and ToBase64/FromBase64 are inverse
 * pairs that must be used together, and ToDataTable relies on AttributeValueToString to flatten
 * CRM attribute values into text.
 */
using Microsoft.Win32;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace System
{
    public static class Extensions
    {
        /// <summary>
        /// Only '/' is trimmed; used by CombineAsUrl.
        /// </summary>
        private static char[] charsToTrim = { '/' };

        public static string UtfToAscii(this string inText)
        {
            var buffer = new StringBuilder();

            foreach (var ch in inText)
            {
                var x = (int)ch;
                // Keeps printable ASCII 32 to 127 plus LF and CR, so "a\tb€" becomes "ab" because
                // tab (9) and € (8364) fall outside.
                if ((x <= 127 && x >= 32) || x == 10 || x == 13)
                    buffer.Append(ch);
            }

            return buffer.ToString();
        }

        public static NameValueCollection ParseQueryString(this System.Uri uri)
        {
            var kvp = new NameValueCollection();

            // Remove(0, 1) drops the leading '?'; each pair is split at its first '=' only, and
            // the value is URL-decoded but the key is not. Example: "?a=1&b=x%20y&c" gives a="1",
            // b="x y", c="". An empty query returns an empty collection.
            return
            !string.IsNullOrWhiteSpace(uri.Query) ?
            uri.Query.Remove(0, 1).Split('&').Select(p => p.Split(new[] { '=' }, 2)).Aggregate(kvp,
                  (s, item) =>
                  {
                      s.Add(item[0], item.Length > 1 ? WebUtility.UrlDecode(item[1]) : string.Empty);
                      return s;
                  })
                 : kvp;
        }

        public static Guid StringAsGuid(this string str)
        {
            string aggregateString = string.Empty;

            // Each char becomes two hex digits, so at most 16 chars fit in the 32 digits of a
            // Guid, and a char above 0xFF would need more than two.
            if (str.Length > 16 || str.Any(chr => chr > 0xFF))
                throw new ArgumentOutOfRangeException("String can not be interpreted as as Guid");

            foreach (var chr in str)
                aggregateString += ((int)chr).ToString("X2");

            // Example: "AB" gives "4142", left-padded with zeros to
            // 00000000-0000-0000-0000-000000004142.
            return new System.Guid(aggregateString.PadLeft(32, '0'));
        }

        public static string GuidAsString(this Guid guid)
        {
            string retValue = String.Empty;
            string guidString = guid.ToString("N");

            // Reads the 32 hex digits two at a time and skips every "00" pair, which removes the
            // zero padding added by StringAsGuid; a 0x00 char inside the original string is
            // skipped the same way.
            while (guidString.Length > 0)
            {
                string temporary = guidString.Substring(0, 2);
                guidString = guidString.Substring(2);

                if (temporary == "00") continue;

                var recoveredChar = Int32.Parse(temporary, System.Globalization.NumberStyles.HexNumber);

                retValue += ((char)recoveredChar).ToString();
            }

            return retValue;
        }

        /// <summary>
        /// Only boxed primitive numeric types and decimal count; numeric strings and char do not.
        /// </summary>
        public static bool IsNumber(this object value)
        {
            if (value == null) return false;
            return value is sbyte
                    || value is byte
                    || value is short
                    || value is ushort
                    || value is int
                    || value is uint
                    || value is long
                    || value is ulong
                    || value is float
                    || value is double
                    || value is decimal;
        }

        public static string ToBase64(this string source, Text.Encoding inEncoding = null, bool inCreateScrambledBase64 = false)
        {

            if (source == null) throw new ArgumentNullException("source");
            if (inEncoding == null) inEncoding = Text.Encoding.ASCII;

            // Scrambled form: each char is cut to its low byte regardless of inEncoding, and a
            // leading "+" marks the result so FromBase64 decodes it the same way; "Hi" gives
            // "+SGk=".
            if (inCreateScrambledBase64)
                return "+" + Convert.ToBase64String(source.Select(p => (byte)p).ToArray());

            return Convert.ToBase64String(inEncoding.GetBytes(source));

        }

        public static int IndexOf(this string s, string match, int occurence, bool caseSensitive)
        {
            if (match == null || s == null || occurence <= 0)
            { return -1; }

            // We use the loop trickery below for performance purposes.  
            // We don't want to run the ternary operator (if statement) unnecessarily per iteration  

            int currentOccurence = 1;
            int indexOfOccurence = -1;

            // Don't want to run the if statement 4 times if we don't have to  
            if (caseSensitive)
            {
                // Each search starts one past the previous hit, so overlapping matches count: in
                // "aaaa" the 2nd occurrence of "aa" is at index 1.
                while ((currentOccurence <= occurence) && (indexOfOccurence = s.IndexOf(match, indexOfOccurence + 1)) != -1)
                {
                    if (currentOccurence == occurence)

                        return indexOfOccurence;

                    currentOccurence++;
                }
            }
            else
            {
                // Both strings are lowercased once and then the same loop runs.
                s = s.ToLower();
                match = match.ToLower();

                while ((currentOccurence <= occurence) && (indexOfOccurence = s.IndexOf(match, indexOfOccurence + 1)) != -1)
                {
                    if (currentOccurence == occurence)
                        return indexOfOccurence;

                    currentOccurence++;
                }
            }

            // If we got to here it means that not as many occurences existed in the input string 
            return -1;
        }

        public static string FromBase64(this string source, Text.Encoding inEncoding = null)
        {

            if (source == null) throw new ArgumentNullException("source");

            if ((source ?? string.Empty).StartsWith("+"))
                return new String(Convert.FromBase64String(source.Substring(1)).Select(p => (char)p).ToArray());

            if (inEncoding == null) inEncoding = Text.Encoding.ASCII;
            return inEncoding.GetString(Convert.FromBase64String(source));

        }

        public static byte[] ConvertBase64StringToByteArray(string inBase64)
        {
            return Convert.FromBase64String(inBase64);
        }

        /// <summary>
        /// baseValue is a tick count; 0 gives "01010001-000000".
        /// </summary>
        public static string ToDbgDateTime(this long baseValue)
        {
            return new System.DateTime(baseValue).ToString("ddMMyyyy-HHmmss");
        }

        public static string TrimToLength(this string str, int maxLength)
        {
            // A null str returns null; a longer string is cut, so ("abcdef", 3) gives "abc".
            return ((str ?? string.Empty).Length <= maxLength ? str : str.Substring(0, maxLength));
        }

        public static string ToUpperCaseFirstLetter(this string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return s;

            // turn the string into a character array
            char[] a = s.ToCharArray();

            // Set the 1st char to upper case
            a[0] = char.ToUpper(a[0]);

            return new string(a);

        }

        public static String ReverseString(this string s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }

        public static bool Like(this string str, string pattern)
        {
            // Two nulls match; a single null never matches.
            if (str == null || pattern == null)
                return str == pattern;

            // SQL LIKE style match over the whole string, ignoring case: '_' is one char and '%'
            // any run, and Regex.Escape leaves both unescaped so the replacements find them.
            // "Smith".Like("sm_t%") is true.
            return new Regex(@"\A" + Regex.Escape(pattern).Replace("_", ".").Replace("%", ".*") + @"\z", RegexOptions.Singleline | RegexOptions.IgnoreCase).IsMatch(str);

        }


        public delegate void InvokeIfRequiredDelegate<T>(T obj)
            where T : ISynchronizeInvoke;

        // Helper extensions  
        public static void InvokeIfRequired<T>(this T obj, InvokeIfRequiredDelegate<T> action)
            where T : ISynchronizeInvoke
        {
            // Off the owning thread, Invoke runs the action on that thread and blocks until it
            // finishes; on the owning thread it runs directly.
            if (obj.InvokeRequired)
            {
                var args = new object[] { obj };
                obj.Invoke(action, args);
            }
            else
            {
                action(obj);
            }
        }




        public static System.DateTime ConvertFromUTC(this System.DateTime source, int inTimeZoneCode)
        {
            // Looks the code up in a cached time-zone table and delegates the conversion to that
            // entry.
            return ALVORIA.CrmDataProvider.MetaData.StaticTimeZoneCache.TimeZoneCodes[inTimeZoneCode].ConvertFromUTC(source);
        }

        public static bool SecureRegistryKey(this RegistryKey parent, bool disableInheritance = false, bool includeEveryoneReadonly = true)
        {

            // A fresh RegistrySecurity is applied, so the key's explicit rules become exactly
            // these: domain users read (ExecuteKey), domain admins full control and, optionally,
            // everyone read, all inherited by subkeys. The domain comes from the current Windows
            // user's SID.
            var rs = new RegistrySecurity();
            var ident = WindowsIdentity.GetCurrent();

            rs.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.AccountDomainUsersSid, ident.User.AccountDomainSid), RegistryRights.ExecuteKey, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
            rs.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.AccountDomainAdminsSid, ident.User.AccountDomainSid), RegistryRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));

            if (includeEveryoneReadonly)
                rs.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), RegistryRights.ExecuteKey, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));

            // With disableInheritance, rules inherited from parent keys are dropped rather than
            // copied.
            if (disableInheritance)
                rs.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            parent.SetAccessControl(rs);

            // Returns true whenever SetAccessControl does not throw.
            return true;

        }

        public static string ExpandEnvironmentVariables(this string inPath)
        {
            int insertIndex = 0;
            try
            {
                return Environment.ExpandEnvironmentVariables(inPath);
            }
            catch
            {
                // Fallback expands one variable between the first and last '%': "%TEMP%\log" takes
                // key "TEMP", removes "%TEMP%" and inserts its value at index 0.
                if (inPath.Contains("%"))
                {
                    insertIndex = inPath.IndexOf("%");
                    string environmentKey = inPath.Substring(inPath.IndexOf("%") + 1, inPath.LastIndexOf("%") - (inPath.IndexOf("%") + 1));
                    inPath = inPath.Remove(inPath.IndexOf("%"), (inPath.LastIndexOf("%") - inPath.IndexOf("%")) + 1);

                    string envValue = Environment.GetEnvironmentVariable(environmentKey);

                    inPath = inPath.Insert(insertIndex, envValue);
                    return inPath;
                }
                else
                {
                    return inPath;
                }
            }
        }

        public static string DecodeFromUtf8AsUnicode(this string utf8String)
        {
            string rolledOutString = String.Empty;
            if (string.IsNullOrEmpty(utf8String)) return utf8String;
            if (!utf8String.Contains(@"\")) return utf8String;

            bool afterBackslash = false;
            foreach (var splintered in utf8String.Split(new char[] { '\\' }))
            {
                int rebuiltUnicode;
                if (afterBackslash && splintered.StartsWith("u") && splintered.Length >= 5 && int.TryParse(splintered.Substring(1, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rebuiltUnicode))
                {
                    rolledOutString += ((char)rebuiltUnicode).ToString();
                    rolledOutString += splintered.Substring(5);
                }
                else
                {
                    rolledOutString += (afterBackslash ? @"\" : string.Empty) + splintered;
                }
                afterBackslash = true;
            }

            return rolledOutString;
        }

        public static string CombineAsUrl(this string inPath, params string[] args)
        {
            string returnPath = inPath.TrimEnd(charsToTrim);

            foreach (var part in args)
            {
                var trimmed = part.Trim(charsToTrim);
                returnPath += "/" + trimmed;
            }

            return returnPath;
        }

        /// <summary>
        /// Columns are the union of attribute keys in the order first seen, all typed as string;
        /// each entity becomes one row, and a null converted value is stored as DBNull.
        /// </summary>
        public static DataTable ToDataTable(this Microsoft.Xrm.Sdk.EntityCollection BEC)
        {
            DataTable table = new DataTable();
            for (int i = 0; i < BEC.Entities.Count; i++)
            {
                DataRow row = table.NewRow();
                Microsoft.Xrm.Sdk.Entity entity = BEC.Entities[i];
                foreach (string key in entity.Attributes.Keys)
                {
                    string columnName = key;
                    string value = AttributeValueToString(entity.Attributes[key]);
                    if (table.Columns.IndexOf(columnName) == -1)
                    {
                        table.Columns.Add(key, typeof(string));
                    }
                    row[columnName] = (object)value ?? DBNull.Value;
                }
                table.Rows.Add(row);
            }
            return table;
        }

        /// <summary>
        /// A lookup gives its Name, an option set its integer, money its amount, and an aliased
        /// value is unwrapped and converted recursively; null gives null.
        /// </summary>
        private static string AttributeValueToString(object value)
        {
            if (value is Microsoft.Xrm.Sdk.EntityReference)
                return ((Microsoft.Xrm.Sdk.EntityReference)value).Name;

            if (value is Microsoft.Xrm.Sdk.OptionSetValue)
                return ((Microsoft.Xrm.Sdk.OptionSetValue)value).Value.ToString();

            if (value is Microsoft.Xrm.Sdk.Money)
                return ((Microsoft.Xrm.Sdk.Money)value).Value.ToString();

            if (value is Microsoft.Xrm.Sdk.AliasedValue)
                return AttributeValueToString(((Microsoft.Xrm.Sdk.AliasedValue)value).Value);

            return value?.ToString();
        }


    }
}
