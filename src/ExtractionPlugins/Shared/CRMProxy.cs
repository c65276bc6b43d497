/*
 * Wraps a Dataverse Entity record that stands for a stored file, so extraction plugins can read
 * and write its body, file name, size and owning object through one set of virtual properties, and
 * can work out which blob container and blob name belong to it. The base class reads attributes
 * from CrmObject, fetches the owning-object reference or any single column from the service when
 * it is not loaded, and logs through the PluginManagement given at construction. CrmProxyFactory
 * builds a derived proxy by reflection from the same two arguments the constructor takes.
 * EmailBodyProxy fits email body records, which have no file name, to the same contract by
 * deriving name, size and owner from the record itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using ALVORIA.ExtractionManagement;
using System.Reflection;
using Microsoft.Xrm.Sdk.Query;

namespace ALVORIA.Configuration
{
    #region Base Class
    /// <summary>
    /// Derived classes fix the entity logical name and the regarding-type to container map; the
    /// attribute names default to the fields below and can be overridden.
    /// </summary>
    public abstract class CrmProxy
    {        
        #region properties
        /// <summary>
        /// Logical Name of the entity to this Proxy
        /// </summary>
        protected abstract string SchemaName { get; }
        private readonly string _BodyFieldName = "body";
        private readonly string _FileNameFieldName = "filename";
        private readonly string _FileSizeFieldName = "filesize";
        private readonly string _ObjectIdFieldName = "objectid";
        private Entity _CrmObject;

        /// <summary>
        /// Embeded reference to the managing PluginManagement Object
        /// </summary>
        public ExtractionPluginManagement PluginManagement { get; set; }
        public virtual string BodyField => _BodyFieldName;
        public virtual string FileNameField => _FileNameFieldName;
        public virtual string FileSizeField => _FileSizeFieldName;
        public virtual string ObjectIdField => _ObjectIdFieldName;

        /// <summary>
        /// Keys are regarding entity logical names and values are container names;
        /// GetBlobContainerForType consults this map before falling back to the default container.
        /// </summary>
        abstract public Dictionary<string, string> BlobContainerTypeMap { get; }
        /// <summary>
        /// Get or Set the CRM Object being proxied
        /// </summary>
        public Entity CrmObject
        {
            get => _CrmObject; set
            {
                _CrmObject = value;
            }
        }

        /// <summary>
        /// True only when FileName is not blank and its suffix marks a stored blob or a SharePoint
        /// reference; the result and the file name are logged on every read.
        /// </summary>
        public virtual bool ValidForRetrieve
        {
            get
            {
                bool result = !string.IsNullOrWhiteSpace(FileName);
                string extraInfo = $"{nameof(FileName)}:{result.ToString()} - FileName:{FileName}";
                result = result && (IsRevertableBlob || IsRevertableSPFile);
                PluginManagement.Information("::ValidForRetrieve:", $"{nameof(CrmProxy)}::{nameof(ValidForRetrieve)} = {result.ToString()} ({extraInfo})");
                return result;
            }
        }
        #endregion properties

        #region Constructor
        /// <summary>
        /// Both arguments are checked first, so a null entity or plugin management object throws
        /// instead of producing a half-built proxy.
        /// </summary>
        public CrmProxy(ALVORIA.PluginBase.PluginManagement inPM, Entity inSource)
        {
            if (inSource == null)
            { throw new InvalidPluginExecutionException($"Source Entity was missing, was expected"); }
            if (inPM == null) { throw new InvalidPluginExecutionException($"PluginManagement Object was missing, was expected"); }

            CrmObject = inSource;
            // The as cast yields null when inPM is not an ExtractionPluginManagement, and all
            // later logging and service calls go through this property.
            PluginManagement = inPM as ExtractionPluginManagement;
            // The record's logical name, lowercased, must equal SchemaName exactly, so a proxy
            // only wraps records of its own entity; a mismatch throws.
            if (CrmObject.LogicalName?.ToLower() != SchemaName)
            { throw new Exception($"Schema Name {CrmObject.LogicalName} != {SchemaName}"); }
        }
        #endregion Constructor

        #region Methods

        /// <summary>
        /// Returns an empty list when ObjectId is null; otherwise three entries keyed by the
        /// Statics metadata names, holding the owning entity's logical name, its id and the calling
        /// plugin name.
        /// </summary>
        public SortedList<string, string> BlobMetaData(string inPluginName)
        {
            SortedList<string, string> result = new SortedList<string, string>();

            if (ObjectId != null)
            {
                result.Add(Statics.MetaDataAttachmentEntity, ObjectId.LogicalName);
                result.Add(Statics.MetaDataAttachmentId, ObjectId.Id.ToString());
                result.Add(Statics.MetaDataPluginName, inPluginName);
            }
            return result;
        }

        /// <summary>
        /// Defaults to the owning object; BlobContainer picks the container from this reference's
        /// logical name.
        /// </summary>
        public virtual EntityReference RegardingObjectId => ObjectId;

        public ExecutionHistory ExecutionHistory => PluginManagement.ExecutionHistory;

        /// <summary>
        /// Checks in a fixed order: an excluded type throws, a mapped type returns its mapped
        /// container, and anything else falls back to the default container, which must not be
        /// empty. A null type is looked up under the key "null", so it can be excluded or mapped
        /// like any other. Example: with "account" mapped to "acct-files", "account" returns
        /// "acct-files", while an unmapped "contact" returns DefaultBlobContainer.
        /// </summary>
        public string GetBlobContainerForType(string regardingType)
        {
            if (PluginManagement.ExcludedEntities.Contains(regardingType ?? "null"))
            { throw new InvalidPluginExecutionException(regardingType + " BlobContainerName excluded, exiting"); }
            if (BlobContainerTypeMap.ContainsKey(regardingType ?? "null"))
            { return BlobContainerTypeMap[regardingType ?? "null"]; }
            string result = PluginManagement.DefaultBlobContainer;
            if (string.IsNullOrEmpty(result))
            { throw new InvalidPluginExecutionException(regardingType + " Unable to determin target Blob Container, sanity check configuration"); }
            return result;
        }

        public string BlobContainer
        { get => GetBlobContainerForType(RegardingObjectId?.LogicalName); }
        /// <summary>
        /// Does nothing when no record is wrapped; otherwise it overwrites an existing attribute or
        /// adds a new one, so the property setters work whether or not the column was loaded.
        /// </summary>
        public void UpsertAttribute(string inFieldName, object inFieldValue)
        {
            if (CrmObject != null)
            {
                if (CrmObject.Contains(inFieldName))
                { CrmObject[inFieldName] = inFieldValue; }
                else
                { CrmObject.Attributes.Add(inFieldName, inFieldValue); }
            }
        }

        /// <summary>
        /// Called by WorkerCodeActivity.UpdateFileStream after a downloaded file has been written
        /// into the body.
        /// </summary>
        public virtual void OnRetrieveEntity() { } // Override to load extra properties on a per entity basis as required
        public virtual void OnRetrieveMultipleEntity() { } // Perform post load work required over (loads of) entities               

        /// <summary>
        /// Retrieves a secure field  
        /// </summary>
        public object ReloadAttribute(string inAttributeName)
        {
            // Queries by the column named SchemaName followed by "id" and fetches only the
            // requested column; returns null when no row comes back or the column is absent from
            // it.
            QueryExpression qe = new QueryExpression(SchemaName);
            qe.Criteria.AddCondition($"{SchemaName}id", ConditionOperator.Equal, CrmObject.Id);
            qe.ColumnSet = new ColumnSet(inAttributeName);
            AttributeCollection ar = PluginManagement.Service.RetrieveMultiple(qe)?.Entities?.FirstOrDefault()?.Attributes;
            if (ar != null && ar.ContainsKey(inAttributeName))
            {
                return ar[inAttributeName];
            }
            return null;
        }

        #endregion Methods
        #region Shared Properties

        public virtual string Body
        {
            get => CrmObject.GetAttributeValue<string>(BodyField);
            set => UpsertAttribute(BodyField, value);
        }
        public virtual string FileName
        {
            // Returns the stored name percent-escaped, so "a b.pdf" reads as "a%20b.pdf"; null or
            // empty values come back unchanged. The raw value is only passed on through
            // FileNameSizeDecoded.
            get => !string.IsNullOrEmpty(CrmObject.GetAttributeValue<string>(FileNameField)) ? Uri.EscapeDataString(CrmObject.GetAttributeValue<string>(FileNameField)) : CrmObject.GetAttributeValue<string>(FileNameField);
            set => UpsertAttribute(FileNameField, value);
        }
        /// <summary>
        /// Hands both the raw stored name (an empty string when missing) and its escaped form to
        /// ABSRestManager, which returns the name and size that UpdateFileStream writes back.
        /// </summary>
        public virtual Tuple<string, int> FileNameSizeDecoded => ALVORIA.BlobManagement.ABSRestManager.GetFileNameSizeDecoded(CrmObject.GetAttributeValue<string>(FileNameField) ?? string.Empty, FileName);

        public virtual int FileSize
        {
            get => CrmObject.GetAttributeValue<int>(FileSizeField);
            set => UpsertAttribute(FileSizeField, value);
        }

        /// <summary>
        /// Loads the owner reference lazily: when the column is not in the record and the record
        /// has an id, that column alone is fetched and added to CrmObject, so later reads use the
        /// cached value.
        /// </summary>
        public virtual EntityReference ObjectId
        {
            get
            {
                if (!CrmObject.Contains(ObjectIdField))
                {
                    try
                    {
                        if (CrmObject.Id != Guid.Empty)
                        {
                            PluginManagement?.Information($":{nameof(ObjectId)}:", $"{SchemaName}:{CrmObject.Id}:{ObjectIdField}");
                            Entity secureAttachment = PluginManagement.Service.Retrieve(SchemaName, CrmObject.Id, new ColumnSet(ObjectIdField));
                            if (secureAttachment.Contains(ObjectIdField))
                            {
                                CrmObject.Attributes.Add(ObjectIdField, secureAttachment[ObjectIdField]);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Service errors are logged one per nesting level, numbered from 0 for the
                        // outer exception, and then swallowed, so the getter falls through and
                        // returns null.
                        for (int i = 0; e != null; i++)
                        {
                            PluginManagement?.Information($":{nameof(ObjectId)}:", $"ex:{i}:{e.Message}");
                            e = e.InnerException;
                        }
                    }
                }
                // Null when the column is still absent after the attempt, which includes every
                // record whose id is empty.
                return CrmObject.GetAttributeValue<EntityReference>(ObjectIdField);
            }
            set => UpsertAttribute(ObjectIdField, value);
        }

        public virtual bool IsRevertableBlob
        {
            get
            {
                // Case-insensitive suffix test on the escaped name; escaping leaves dots alone, so
                // "Report.IDENTIFIER" counts as a blob marker.
                bool result = (FileName ?? string.Empty).ToLower().EndsWith(".identifier");
                PluginManagement.Information("IsRevertableBlob", $"r:{result.ToString()}:size:{FileSize}:{FileName}");
                return result;
            }
        }

        public virtual bool IsRevertableSPFile
        {
            get
            {

                // Same test as IsRevertableBlob but with the ".spid" suffix, which marks a file
                // whose body holds a SharePoint reference.
                bool result = (FileName ?? string.Empty).ToLower().EndsWith(".spid");
                PluginManagement.Information("IsRevertableBlob", $"r:{nameof(IsRevertableSPFile)}:{result.ToString()}:size:{FileSize}:{FileName}");
                return result;
            }
        }

        /// <summary>
        /// ABSRestManager derives the name from the whole wrapped record.
        /// </summary>
        public virtual string BlobName => ALVORIA.BlobManagement.ABSRestManager.GetBlobName(CrmObject);

        #endregion Shared Properties

        /// <summary>
        /// Writes the record's logical name, its id and every attribute key and value into one log
        /// entry.
        /// </summary>
        public void TraceObject()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"TraceObject:{CrmObject?.LogicalName}:{CrmObject?.Id}");
            if (CrmObject != null)
            {
                foreach (var kvp in CrmObject.Attributes)
                {
                    sb.AppendLine($"{kvp.Key} {kvp.Value}");
                }
            }
            PluginManagement.Information("IsRevertableBlob", sb.ToString());
        }

        /// <summary>
        /// Returns null for a null entity, when T has no public constructor taking exactly
        /// (PluginManagement, Entity), or when that constructor throws. This includes the argument
        /// and schema checks in the CrmProxy constructor. The error is logged, not rethrown.
        /// </summary>
        static public T CrmProxyFactory<T>(ALVORIA.PluginBase.PluginManagement inPM, Entity inEntity)
          where T : CrmProxy
        {

            if (inEntity == null)
            {
                inPM.Information("CRMProxyFactory", $"Source Entity is Null... must be a create record ");
                return default(T);
            }
            inPM.Information($"CRMProxyFactory", $"<{typeof(T).FullName}> Source Entity {inEntity?.GetType().FullName}");
            ConstructorInfo ci = typeof(T).GetConstructor(new Type[] { typeof(ALVORIA.PluginBase.PluginManagement), typeof(Entity) });
            if (ci != null)
            {
                inPM.Information("CRMProxyFactory", $"Try Dynamic Invoke CTOR");
                try
                {
                    T result = (T)ci.Invoke(new object[] { inPM, inEntity });
                    if (result != null)
                    {
                        inPM.Information("CRMProxyFactory", $"DynamicInvokeResult {result.CrmObject?.Id}:{result.CrmObject?.LogicalName}");
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    inPM.Error("CRMProxyFactory", $"Error Invoking ConstructorInfo ", ex);
                    return default(T);
                }
            }
            inPM.Information("CRMProxyFactory", $"Dynamic CTOR method returned Null");
            return default(T);
        }
    }
    #endregion Base Class

    /// <summary>
    /// Treats an email body record as if it were an attachment: the record is its own owner, its
    /// name and size are fixed, and a body beginning with "pb;" marks it as stored in a blob.
    /// </summary>
    public class EmailBodyProxy : CrmProxy
    {

        protected override string SchemaName => "emailbody";

        public EmailBodyProxy(ALVORIA.PluginBase.PluginManagement inPM, Entity inSource) : base(inPM, inSource) { }

        public override string ObjectIdField => "emailid";

        /// <summary>
        /// Container lookup uses the attachment map; since RegardingObjectId resolves to this
        /// record's own reference, the key looked up is "emailbody".
        /// </summary>
        public override Dictionary<string, string> BlobContainerTypeMap => PluginManagement.BlobContainerAttachments;
        /// <summary>
        /// Here is where this acts more like an attachment ... since the email has NO TITLE, a blob cannot be created
        /// mimic an attachment by citing the name as ".email.html"
        /// </summary>
        public override string BlobName => CrmObject.Id.ToString("N") + ".email.html";
        public override string BodyField => _BodyField;
        private string _BodyField = "body";
        /// <summary>
        /// The name is always BlobName, the record id as 32 hex digits followed by ".email.html",
        /// so the name check in ValidForRetrieve always passes. Assignments are ignored here and
        /// for FileSize, which always reads 100.
        /// </summary>
        public override string FileName { get => BlobName; set { } }
        public override int FileSize { get => 100; set { } }
        public override string Body
        {
            get => CrmObject.GetAttributeValue<string>(_BodyField);
            // The value is passed through FromBase64 before it is stored, so the base64 download
            // that UpdateFileStream assigns goes through FromBase64 on its way into the record.
            set => UpsertAttribute(_BodyField, value.FromBase64());
        }

        /// <summary>
        /// Uses the record's own reference, so BlobMetaData records the entity "emailbody" and this
        /// record's id.
        /// </summary>
        public override EntityReference ObjectId { get => CrmObject.ToEntityReference(); set { /* no set of RO property in an email*/ } }

        public override Tuple<string, int> FileNameSizeDecoded => new Tuple<string, int>(BlobName, FileSize);

        public override bool IsRevertableBlob
        {
            get
            {
                // Leading whitespace is ignored and the prefix test is case-sensitive; a missing
                // body counts as empty and gives false.
                if ((CrmObject.GetAttributeValue<string>(_BodyField) ?? string.Empty).Trim().StartsWith("pb;")) { return true; }
                return false;
            }
        }

        /// <summary>
        /// Email bodies never take the SharePoint path in UpdateFileStream.
        /// </summary>
        public override bool IsRevertableSPFile => false;
    }
}
