/*
 * Data contracts for SharePoint REST answers in verbose JSON, where the payload sits under a "d"
 * property. Each top-level type has an explicit conversion from the response text, so
 * (FolderItem)json yields a typed object; the conversion passes the text to JsonDeserializer<T>.
 * Members without an explicit name map to JSON keys with the same spelling.
 */
namespace ALVORIA.PluginSharepoint
{
    using System;
    using System.Runtime.Serialization.Json;

    [System.Runtime.Serialization.DataContract]
    public class ActionUri
    {
        /// <summary>
        /// Maps the "__deferred" object that SharePoint writes for a collection it did not expand.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "__deferred")]
        public Deferred Action { get; set; }
    }

    /// <summary>A link SharePoint's verbose JSON gives in place of a collection it did not expand.</summary>
    [System.Runtime.Serialization.DataContract]
    public class Deferred
    {
        /// <summary>
        /// The property name is the JSON key, so it keeps the lowercase spelling uri. It holds the
        /// address from which the collection can be fetched.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string uri { get; set; }
    }

    /// <summary>The answer of _api/contextinfo (verbose JSON, wrapped in "d").</summary>
    [System.Runtime.Serialization.DataContract]
    public class ContextResponse
    {
        /// <summary>
        /// The contextinfo payload sits under "d", and then under GetContextWebInformation.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "d")]
        public ContextDetails Details { get; set; }

        public static explicit operator ContextResponse(string inJson) => JsonDeserializer<ContextResponse>.Deserialize(inJson);
    }

    [System.Runtime.Serialization.DataContract]
    public class ContextDetails
    {
        [System.Runtime.Serialization.DataMember(Name = "GetContextWebInformation")]
        public ContextWebInformation ContextWebInformation { get; set; }
    }

    [System.Runtime.Serialization.DataContract]
    public class ContextWebInformation
    {
        [System.Runtime.Serialization.DataMember]
        public TypeMetadata __metadata { get; set; }
        /// <summary>
        /// The request digest that SharePoint expects on write requests made through its REST API.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string FormDigestValue { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string SiteFullUrl { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string WebFullUrl { get; set; }
        [System.Runtime.Serialization.DataMember]
        public SupportedSchemaVersions SupportedSchemaVersions { get; set; }
    }

    /// <summary>A folder as GetFolderByServerRelativeUrl and folders/add answer it.</summary>
    [System.Runtime.Serialization.DataContract]
    public class FolderItem
    {
        [System.Runtime.Serialization.DataMember(Name = "d")]
        public FolderDetails Details { get; set; }

        public static explicit operator FolderItem(string inJson) => JsonDeserializer<FolderItem>.Deserialize(inJson);
    }

    [System.Runtime.Serialization.DataContract]
    public class FolderDetails
    {
        [System.Runtime.Serialization.DataMember]
        public string ServerRelativeUrl { get; set; }
        /// <summary>
        /// Only the deferred link is read here; its uri leads to the folder's file collection.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public ActionUri Files { get; set; }
    }

    /// <summary>A file as Files/add answers it.</summary>
    [System.Runtime.Serialization.DataContract]
    public class FileItem
    {
        [System.Runtime.Serialization.DataMember(Name = "d")]
        public FileDetails Details { get; set; }

        public static explicit operator FileItem(string inJson) => JsonDeserializer<FileItem>.Deserialize(inJson);
    }

    [System.Runtime.Serialization.DataContract]
    public class FileDetails
    {
        /// <summary>
        /// The file's path relative to the server, as returned after the upload.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string ServerRelativeUrl { get; set; }
    }
}
