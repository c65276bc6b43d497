/*
 * Adds a ToDebugString extension that renders a QueryExpression as XML text for logging, with one
 * XmlSerializer shared by all calls.
 */
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace ALVORIA.Configuration
{
    // creating an extention of extension :-)
    public static class ExtensionsAgain
    {
        /// <summary>
        /// Built once when the class is first used and reused by every call.
        /// </summary>
        static XmlSerializer querySerializer = new XmlSerializer(typeof(QueryExpression));

        public static string ToDebugString(this QueryExpression inQuery)
        {

            var sb = new StringBuilder();

            try
            {
                XmlWriter xmlWriter = XmlWriter.Create(sb);
                querySerializer.Serialize(xmlWriter, inQuery);
                return sb.ToString();
            }
            catch (Exception e)
            {
                // Any failure becomes a message string, so a debug call never throws into its
                // caller.
                return "ToDebugString Exception:" + e.Message;
            }
        }
    }
}
