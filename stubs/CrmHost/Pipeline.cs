// Stand-in for CRM's event pipeline: the organization service the plug-ins are handed, running the steps
// registered for each message (stage, images, depth) the way CRM does, and the workflow host's side.
using ALVORIA.AE.Storage.Annotations;
using ALVORIA.AE.Storage.Emails;
using ALVORIA.AE.Storage.Workflows;
using ElleTix.Plugins.Test;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using System;
using System.Activities;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CrmHost
{
    /// <summary>A plug-in step as registered in CRM.</summary>
    public class Step
    {
        public Step(string message, string entity, int stage, Type plugin, string preImage = null)
        {
            Message = message; Entity = entity; Stage = stage; Plugin = plugin; PreImage = preImage;
        }

        public string Message { get; }
        public string Entity { get; }
        public int Stage { get; }
        public Type Plugin { get; }
        public string PreImage { get; }

        public static readonly Step[] Registered =
        {
            new Step("Retrieve", "annotation", 40, typeof(PostRetrieveAnnotation)),
            new Step("RetrieveMultiple", "annotation", 40, typeof(PostRetrieveMultipleAnnotation)),
            new Step("Delete", "annotation", 40, typeof(PostDeleteAnnotation), "new_aeannotationid"),
            new Step("Update", "annotation", 20, typeof(PreUpdateAnnotation), "AEPreUpdateAnnotation"),
            new Step("Retrieve", "activitymimeattachment", 40, typeof(PostRetrieveActivityMimeAttachment)),
            new Step("RetrieveMultiple", "activitymimeattachment", 40, typeof(PostRetrieveMultipleActivityMimeAttachment)),
            new Step("Delete", "activitymimeattachment", 40, typeof(PostDeleteActivityMimeAttachment), "activitymimeattachment"),
            new Step(null, null, 40, typeof(TestMe)),
        };
    }

    public class TextTracingService : ITracingService
    {
        private readonly TextWriter _writer;

        public TextTracingService(TextWriter writer)
        {
            _writer = TextWriter.Synchronized(writer);
        }

        public void Trace(string format, params object[] args)
        {
            _writer.WriteLine(args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }

    /// <summary>The workflow host's context: a RemoteExecutionContext seen as an IWorkflowContext.</summary>
    public class WorkflowContext : IWorkflowContext
    {
        private readonly RemoteExecutionContext _context;

        public WorkflowContext(RemoteExecutionContext context) { _context = context; }

        public int Mode => _context.Mode;
        public int IsolationMode => _context.IsolationMode;
        public int Depth => _context.Depth;
        public string MessageName => _context.MessageName;
        public string PrimaryEntityName => _context.PrimaryEntityName;
        public Guid? RequestId => _context.RequestId;
        public string SecondaryEntityName => _context.SecondaryEntityName;
        public ParameterCollection InputParameters => _context.InputParameters;
        public ParameterCollection OutputParameters => _context.OutputParameters;
        public ParameterCollection SharedVariables => _context.SharedVariables;
        public Guid UserId => _context.UserId;
        public Guid InitiatingUserId => _context.InitiatingUserId;
        public Guid BusinessUnitId => _context.BusinessUnitId;
        public Guid OrganizationId => _context.OrganizationId;
        public string OrganizationName => _context.OrganizationName;
        public Guid PrimaryEntityId => _context.PrimaryEntityId;
        public EntityImageCollection PreEntityImages => _context.PreEntityImages;
        public EntityImageCollection PostEntityImages => _context.PostEntityImages;
        public EntityReference OwningExtension => _context.OwningExtension;
        public Guid CorrelationId => _context.CorrelationId;
        public bool IsExecutingOffline => _context.IsExecutingOffline;
        public bool IsOfflinePlayback => _context.IsOfflinePlayback;
        public bool IsInTransaction => _context.IsInTransaction;
        public Guid OperationId => _context.OperationId;
        public DateTime OperationCreatedOn => _context.OperationCreatedOn;
    }

    public class ServiceFactory : IOrganizationServiceFactory
    {
        private readonly RecordStore _store;
        private readonly ITracingService _trace;
        private readonly int _callerDepth;

        public ServiceFactory(RecordStore store, ITracingService trace, int callerDepth)
        {
            _store = store; _trace = trace; _callerDepth = callerDepth;
        }

        /// <summary>
        /// The userId argument is ignored here, so every service runs as the same empty user. In
        /// CRM the service runs as the given user, or as the calling user when userId is null.
        /// </summary>
        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return new PipelineService(_store, _trace, _callerDepth + 1);
        }
    }

    public class PluginServiceProvider : IServiceProvider
    {
        private readonly Dictionary<Type, object> _services;

        public PluginServiceProvider(IPluginExecutionContext context, ITracingService trace, IOrganizationServiceFactory factory)
        {
            _services = new Dictionary<Type, object>
            {
                [typeof(IPluginExecutionContext)] = context,
                [typeof(ITracingService)] = trace,
                [typeof(IOrganizationServiceFactory)] = factory,
            };
        }

        /// <summary>
        /// Only these three services are offered here, and any other type gives null, while CRM's
        /// provider also hands out its other services.
        /// </summary>
        public object GetService(Type serviceType)
        {
            return _services.TryGetValue(serviceType, out var service) ? service : null;
        }
    }

    /// <summary>The organization service at one depth: each message runs the steps registered for it around the store's operation.</summary>
    public class PipelineService : IOrganizationService
    {
        private readonly RecordStore _store;
        private readonly ITracingService _trace;
        private readonly int _depth;

        public PipelineService(RecordStore store, ITracingService trace, int depth = 1)
        {
            _store = store; _trace = trace; _depth = depth;
        }

        /// <summary>
        /// UserId is always Guid.Empty here, and IsInTransaction and the other unset context fields
        /// keep their defaults; CRM fills them for the calling user and operation.
        /// </summary>
        private RemoteExecutionContext NewContext(string message, string entityName, Guid id, Entity preImage = null)
        {
            var context = new RemoteExecutionContext
            {
                MessageName = message, PrimaryEntityName = entityName, PrimaryEntityId = id, Depth = _depth,
                UserId = Guid.Empty, CorrelationId = Guid.NewGuid(), OperationCreatedOn = DateTime.UtcNow,
            };
            foreach (var step in Steps(message, entityName).Where(s => s.PreImage != null && preImage != null))
            {
                context.PreEntityImages[step.PreImage] = preImage;
            }
            return context;
        }

        private static IEnumerable<Step> Steps(string message, string entityName)
        {
            return Step.Registered.Where(s => (s.Message ?? message) == message && (s.Entity ?? entityName) == entityName);
        }

        /// <summary>
        /// Only stages 20 and 40 are ever run here, without CRM's pre-validation stage 10. Steps
        /// run in the order of Registered, not by an execution rank as in CRM.
        /// </summary>
        private void Run(RemoteExecutionContext context, int stage)
        {
            context.Stage = stage;
            foreach (var step in Steps(context.MessageName, context.PrimaryEntityName).Where(s => s.Stage == stage))
            {
                var plugin = (IPlugin)Activator.CreateInstance(step.Plugin);
                plugin.Execute(new PluginServiceProvider(context, _trace, new ServiceFactory(_store, _trace, _depth)));
            }
        }

        public Guid Create(Entity entity)
        {
            var context = NewContext("Create", entity.LogicalName, entity.Id);
            context.InputParameters["Target"] = entity;
            Run(context, 20);
            var id = _store.Create(entity);
            context.PrimaryEntityId = id;
            context.OutputParameters["id"] = id;
            // A plug-in that throws at stage 40 leaves the store already changed here, in Update
            // and Delete too, whereas CRM rolls back the whole synchronous operation.
            Run(context, 40);
            return id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            var context = NewContext("Retrieve", entityName, id);
            context.InputParameters["Target"] = new EntityReference(entityName, id);
            context.InputParameters["ColumnSet"] = columnSet;
            Run(context, 20);
            context.OutputParameters["BusinessEntity"] = _store.Retrieve(entityName, id, columnSet);
            Run(context, 40);
            return (Entity)context.OutputParameters["BusinessEntity"];
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            var expression = query as QueryExpression ?? (query is FetchExpression fetch ? RecordStore.FromFetchXml(fetch.Query) : throw new NotSupportedException(query?.GetType().Name + " is not supported by the host stand-in"));
            var context = NewContext("RetrieveMultiple", expression.EntityName, Guid.Empty);
            context.InputParameters["Query"] = query;
            Run(context, 20);
            context.OutputParameters["BusinessEntityCollection"] = _store.RetrieveMultiple(expression);
            Run(context, 40);
            return (EntityCollection)context.OutputParameters["BusinessEntityCollection"];
        }

        public void Update(Entity entity)
        {
            var context = NewContext("Update", entity.LogicalName, entity.Id, _store.Retrieve(entity.LogicalName, entity.Id, new ColumnSet(true)));
            context.InputParameters["Target"] = entity;
            Run(context, 20);
            _store.Update(entity);
            Run(context, 40);
        }

        public void Delete(string entityName, Guid id)
        {
            var context = NewContext("Delete", entityName, id, _store.Retrieve(entityName, id, new ColumnSet(true)));
            context.InputParameters["Target"] = new EntityReference(entityName, id);
            Run(context, 20);
            _store.Delete(entityName, id);
            Run(context, 40);
        }

        /// <summary>
        /// Only FetchXmlToQueryExpressionRequest is answered here, and every other request throws,
        /// where CRM would execute it.
        /// </summary>
        public OrganizationResponse Execute(OrganizationRequest request)
        {
            if (request is FetchXmlToQueryExpressionRequest fetchRequest)
            {
                var response = new FetchXmlToQueryExpressionResponse();
                response.Results["Query"] = RecordStore.FromFetchXml(fetchRequest.FetchXml);
                return response;
            }
            throw new NotSupportedException(request?.RequestName + " is not supported by the host stand-in");
        }

        /// <summary>
        /// Associate and Disassociate throw here, while CRM links or unlinks the records.
        /// </summary>
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Associate is not supported by the host stand-in");
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Disassociate is not supported by the host stand-in");
        }

        /// <summary>Runs the RevertExtractionWorkflow activity on a record, as CRM's workflow host does.</summary>
        public void Revert(string entityName, Guid id)
        {
            var context = new WorkflowContext(NewContext("ExecuteWorkflow", entityName, id));
            var invoker = new WorkflowInvoker(new RevertExtractionWorkflow());
            invoker.Extensions.Add(context);
            invoker.Extensions.Add(_trace);
            invoker.Extensions.Add(new ServiceFactory(_store, _trace, _depth));
            invoker.Invoke(new Dictionary<string, object> { ["RevertSource"] = new EntityReference(entityName, id) });
        }
    }
}
