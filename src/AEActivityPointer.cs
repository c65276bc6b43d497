/*
 * Wraps platform records so that attachment, activity and note rows can be handled through the
 * shared CrmProxy contract. Each subclass supplies its table name, the field that holds the file
 * or body content, and the blob container map that applies to it. The activity proxy treats the
 * activity's description text as a single HTML blob whose name and size are fixed. Its
 * name-setting, size-setting and link-setting setters ignore their input.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using ALVORIA.PluginBase;
using System;
using System.Collections.Generic;

namespace ALVORIA.Configuration
{
    public class ActivityMimeAttachmentProxy : CrmProxy
    {
        public ActivityMimeAttachmentProxy(PluginManagement inPM, Entity inSource) :
            base(inPM, inSource) { }

        protected override string SchemaName { get { return "activitymimeattachment"; } }

        /// <summary>
        /// Each read runs a Retrieve of the parent email by ObjectId, asking only for
        /// regardingobjectid, so repeated reads cost a service call apiece; a null result from the
        /// null-conditional yields null.
        /// </summary>
        public override EntityReference RegardingObjectId { get { return PluginManagement.Service.Retrieve("email", ObjectId.Id, new ColumnSet("regardingobjectid"))?.GetAttributeValue<EntityReference>("regardingobjectid"); } }

        public override Dictionary<string, string> BlobContainerTypeMap { get { return PluginManagement.BlobContainerAttachments; } }
    }

    public class ActivityPointerProxy : CrmProxy
    {
        private string _bodyField = "description";

        public ActivityPointerProxy(PluginManagement inPM, Entity inSource) :
            base(inPM, inSource) { }

        protected override string SchemaName { get { return "activitypointer"; } }
        public override string ObjectIdField { get { return "regardingobjectid"; } }
        public override Dictionary<string, string> BlobContainerTypeMap { get { return PluginManagement.BlobContainerAttachments; } }

        /// <summary>
        /// The "N" format gives the record id as 32 hex digits without hyphens, so the blob is
        /// named like 0123456789abcdef0123456789abcdef.html.
        /// </summary>
        public override string BlobName { get { return CrmObject.Id.ToString("N") + ".html"; } }
        public override string BodyField { get { return _bodyField; } }

        public override string FileName
        {
            get { return BlobName; }
            set { }
        }

        public override int FileSize
        {
            // Reported size is always 100 regardless of the body length, and the setter discards
            // any assigned value.
            get { return 100; }
            set { }
        }

        public override string Body
        {
            get { return CrmObject.GetAttributeValue<string>(_bodyField); }
            // Incoming values go through FromBase64 with a null second argument before being
            // written to the description field.
            set { UpsertAttribute(_bodyField, System.Extensions.FromBase64(value, null)); }
        }

        public override EntityReference ObjectId
        {
            get { return CrmObject.ToEntityReference(); }
            set { }
        }

        public override Tuple<string, int> FileNameSizeDecoded { get { return Tuple.Create(BlobName, FileSize); } }

        public override bool IsRevertableBlob
        {
            get
            {
                if ((CrmObject.GetAttributeValue<string>(_bodyField) ?? string.Empty).Trim().StartsWith("https://"))
                    return true;

                return false;
            }
        }

        public override bool IsRevertableSPFile { get { return false; } }
    }

    public class AnnotationProxy : CrmProxy
    {
        public AnnotationProxy(PluginManagement inPM, Entity inSource) :
            base(inPM, inSource) { }

        public override string BodyField { get { return "documentbody"; } }
        protected override string SchemaName { get { return "annotation"; } }
        public override Dictionary<string, string> BlobContainerTypeMap { get { return PluginManagement.BlobContainerNotes; } }

        public override void OnRetrieveEntity()
        {
            // isdocument is forced to true on the record before the base retrieve handling runs,
            // on both single and multiple retrieves.
            UpsertAttribute("isdocument", true);

            base.OnRetrieveEntity();
        }

        public override void OnRetrieveMultipleEntity()
        {
            UpsertAttribute("isdocument", true);

            base.OnRetrieveMultipleEntity();
        }

    }
}
