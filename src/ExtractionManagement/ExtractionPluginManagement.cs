/*
 * Reads the plug-in settings through the base indexer and GetValue, and builds the blob-storage
 * and SharePoint managers from them on first use. Each manager's OnTrace is wired to the base
 * Information. GetFileExtraction uses the extraction type to pick one of the two managers and load
 * a stored file back. The GetProxyFrom methods wrap an entity from the execution context's
 * parameters or pre-image in a CrmProxy. One ExecutionHistory is created lazily per instance and
 * shared by its proxies.
 */
namespace ALVORIA.ExtractionManagement
{
    using ALVORIA.BlobManagement;
    using ALVORIA.Configuration;
    using ALVORIA.PluginBase;
    using ALVORIA.PluginSharepoint;
    using Microsoft.Xrm.Sdk;
    using System;
    using System.Activities;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// The blob metadata names CrmProxy.BlobMetaData hands to PutBlob as request headers.
    /// </summary>
    public static class Statics
    {
        /// <summary>
        /// Azure Blob Storage keeps request headers with the x-ms-meta- prefix as metadata of the
        /// blob, so these values are stored with each file.
        /// </summary>
        public const string MetaDataAttachmentEntity = "x-ms-meta-attachmententity";
        public const string MetaDataAttachmentId = "x-ms-meta-attachmentid";
        public const string MetaDataPluginName = "x-ms-meta-pluginname";
    }

    /// <summary>
    /// Manager of the extraction plug-ins and workflow activity: their settings, stores and proxies.
    /// </summary>
    public class ExtractionPluginManagement : PluginManagement
    {
        private ABSRestManager _absRestManager;
        private SharepointManager _sharepointManager;
        private ExecutionHistory _executionHistory;

        public ExtractionPluginManagement(IServiceProvider serviceProvider) : base(serviceProvider, null, false) { }

        public ExtractionPluginManagement(CodeActivityContext executionContext) : base(executionContext, null, false) { }

        public ABSRestManager ABSRestManager
        {
            get
            {
                // The manager is built once per instance, and the settings are read only at that
                // first use; later changes to ABSAccountName, ABSSasKey or ABSEndPoint do not
                // reach the cached manager.
                if (_absRestManager == null)
                {
                    var manager = new ABSRestManager(this["ABSAccountName"], this["ABSSasKey"]);
                    var endPoint = this["ABSEndPoint"];
                    if (!string.IsNullOrEmpty(endPoint))
                    {
                        // With ABSEndPoint empty or missing, the manager keeps its own end point.
                        // A set end point is stored without trailing slashes, so "E//" becomes
                        // "E".
                        manager.SetEndPoint(endPoint.TrimEnd('/'));
                    }
                    manager.OnTrace += Information;
                    _absRestManager = manager;
                }
                return _absRestManager;
            }
        }

        public SharepointManager SharepointManager
        {
            get
            {
                if (_sharepointManager == null)
                {
                    // A non-empty SharePointConfiguration selects the first constructor, and the
                    // server name, user and password settings are then not read. Both constructors
                    // get the same ADFS, envelope, JWT and delete settings.
                    var manager = !string.IsNullOrEmpty(this["SharePointConfiguration"])
                        ? new SharepointManager(this["SharePointConfiguration"], this["SharePointAuthADFS"], this["SharePointHomeRealmADFS"], this["SharePointRelyingPartyTrustIdentifiers"],
                            this["SharePointEnvelope"], this["SharePointJWT"], this["SharePointThrowOnDeleteError"], this["EnableCascadeDelete"], this["ThrowOnCascadeDeleteFailure"])
                        : new SharepointManager(this["SharePointServerName"], this["SharePointUserName"], this["SharePointPassword"], this["SharePointAuthADFS"], this["SharePointHomeRealmADFS"],
                            this["SharePointRelyingPartyTrustIdentifiers"], this["SharePointEnvelope"], this["SharePointJWT"], this["SharePointThrowOnDeleteError"], this["EnableCascadeDelete"], this["ThrowOnCascadeDeleteFailure"]);
                    manager.OnTrace += Information;
                    // SharepointRedirects arrives as a key=value map built by GetMap, and
                    // SharePointSTS replaces the manager's STS only when it is set.
                    manager.SetSharepointRedirects(GetMap("SharepointRedirects"));
                    var sts = this["SharePointSTS"];
                    if (!string.IsNullOrEmpty(sts))
                    {
                        manager.SetSTS(sts);
                    }
                    _sharepointManager = manager;
                }
                return _sharepointManager;
            }
        }

        public bool IsValidBlobConfiguration => !string.IsNullOrEmpty(this["ABSAccountName"]) && !string.IsNullOrEmpty(this["ABSSasKey"]);

        public bool IsValidSharePointConfiguration => !string.IsNullOrEmpty(this["SharePointConfiguration"]) || !string.IsNullOrEmpty(this["SharePointServerName"]);

        public bool EnableCascadeDelete => GetValue<bool>("EnableCascadeDelete");

        public bool ThrowOnCascadeDeleteFailure => GetValue<bool>("ThrowOnCascadeDeleteFailure");

        public int RetrieveMultipleThreshold => GetValue<int>("RetrieveMultipleThreshold");

        public Dictionary<string, string> BlobContainerNotes => GetMap("BlobContainerNotes");

        public Dictionary<string, string> BlobContainerAttachments => GetMap("BlobContainerAttachments");

        public string DefaultBlobContainer => this["DefaultBlobContainer"];

        /// <summary>
        /// "a; b;;" gives ["a", "b"] because empty entries are dropped before trimming. An entry of
        /// only spaces, as in "a; ;b", stays as an empty string, and a missing setting gives an
        /// empty list.
        /// </summary>
        public List<string> ExcludedEntities => (this["ExcludedEntities"] ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();

        /// <summary>
        /// The history all proxies of this execution share.
        /// </summary>
        internal ExecutionHistory ExecutionHistory => _executionHistory ?? (_executionHistory = new ExecutionHistory(this));

        /// <summary>
        /// A setting of the form key=value;key=value as a dictionary.
        /// </summary>
        private Dictionary<string, string> GetMap(string inSettingsName)
        {
            var result = new Dictionary<string, string>();
            foreach (var pair in (this[inSettingsName] ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first '=' splits, so later ones stay in the value. "a=1; b = x=y ;c"
                // gives a→"1" and b→"x=y", while "c" has no '=' and is dropped; a repeated key
                // keeps its last value.
                var keyValue = pair.Split(new[] { '=' }, 2);
                if (keyValue.Length == 2)
                {
                    result[keyValue[0].Trim()] = keyValue[1].Trim();
                }
            }
            return result;
        }

        /// <summary>
        /// The file an extraction reference points at: a blob address as PutBlob hands it out, or a SharePoint link.
        /// </summary>
        public MemoryStream GetFileExtraction(string inReference, string inExtractionType)
        {
            if (inExtractionType.Eq("Blob"))
            {
                // Only the end point's length is cut off, so the reference must start with that
                // end point. With EndPoint "E" and reference "E/notes/x/a.pdf", path is
                // "notes/x/a.pdf", giving container "notes" and blob "x/a.pdf". A path without '/'
                // makes IndexOf return -1, and Substring then throws ArgumentOutOfRangeException.
                var path = inReference.Substring(ABSRestManager.EndPoint.Length).TrimStart('/');
                var slash = path.IndexOf('/');
                return new MemoryStream(ABSRestManager.GetBlob(path.Substring(0, slash), path.Substring(slash + 1)));
            }
            if (inExtractionType.Eq("SharePoint"))
            {
                return new MemoryStream(SharepointManager.RetrieveFileFromSharepoint(inReference, this));
            }
            throw new InvalidPluginExecutionException("Unknown RevertableExtractionType: " + inExtractionType);
        }

        public T GetProxyFromInputParameters<T>(string inParameterName) where T : CrmProxy
        {
            return CrmProxy.CrmProxyFactory<T>(this, InputParameter<Entity>(inParameterName));
        }

        public T GetProxyFromOutputParameters<T>(string inParameterName) where T : CrmProxy
        {
            return CrmProxy.CrmProxyFactory<T>(this, OutputParameter<Entity>(inParameterName));
        }

        public T GetProxyFromPreEntityImage<T>(string inImageName) where T : CrmProxy
        {
            // A pre-image not registered for the step reaches the factory as null instead of
            // throwing here.
            return CrmProxy.CrmProxyFactory<T>(this, Context.PreEntityImages.Contains(inImageName) ? Context.PreEntityImages[inImageName] : null);
        }
    }
}
