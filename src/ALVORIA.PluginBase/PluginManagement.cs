/*
 * Gives Dynamics plugins and custom workflow activities one base class. It resolves the execution
 * context, the tracing service and an organization service that runs as the calling user, then
 * serves typed input and output parameters and named settings. Settings are read lazily. The first
 * use of Settings, the indexer, GetValue or HasSettings does three things: it looks up the product
 * record by ProductName, builds a query on alvoria_pluginsettings from the overridable filter
 * hooks and NameFilter, and keeps the result for the life of the instance. Every step writes a
 * line through TraceToCRM. The parameter and setting readers catch their own exceptions and return
 * null or a default instead of throwing.
 */
namespace ALVORIA.PluginBase
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Workflow;
    using System;
    using System.Activities;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    public class PluginManagement
    {
        /// <summary>
        /// Its ToString gives the INF or ERR tag written into the prefix of every trace line.
        /// </summary>
        public enum eMsgType
        {
            INF = 0,
            ERR = 1
        }

        public delegate void EmptyContextEvent(PluginManagement source);
        /// <summary>
        /// This event is static, so one subscription covers every instance in the process. When the
        /// workflow constructor gets a null context and a handler is subscribed, the handler runs
        /// instead of the exception. The handler receives an instance whose context, services,
        /// ProductName and IsConfigurationPlugin are all still unset at that moment.
        /// </summary>
        public static event PluginManagement.EmptyContextEvent OnEmptyContext = null;

        private Int32 _maxTraceEntryLength = 200000;
        private List<string> _excludedSettingNames;
        private List<string> _includedSettingNames;
        private IExecutionContext _context;
        private IPluginExecutionContext _pluginContext;
        private CodeActivityContext _codeActivityContext;
        private IWorkflowContext _workFlowContext;
        private IOrganizationService _service;
        private ITracingService _tracingService;
        private Boolean _isConfigurationPlugin;
        private String _productName;
        private List<PluginSetting> _settings;
        private String _pluginName;
        /// <summary>
        /// These are the three columns read for each setting. PluginSetting.Update retrieves
        /// records with this same instance.
        /// </summary>
        internal readonly ColumnSet _columnSet = new ColumnSet("alvoria_value", "alvoria_category", "alvoria_name");
        /// <summary>
        /// Guid.Empty means the product record has not been found yet, and SettingsID keeps looking
        /// it up until it is.
        /// </summary>
        private Guid _settingsID = Guid.Empty;
        #region Constructors

        /// <summary>
        /// Entry point for workflow activities. Context and WorkFlowContext both come from the
        /// IWorkflowContext extension. The tracing service is set before the first Information
        /// call, so that call is already written out, and the organization service runs as
        /// Context.UserId.
        /// </summary>
        protected PluginManagement(CodeActivityContext executionContext, String inProductName, Boolean isConfigurationPlugin)
        {
            if (executionContext == null)
            {
                if (OnEmptyContext != null)
                {
                    OnEmptyContext(this);
                }
                else
                {
                    throw new InvalidPluginExecutionException("No execution context");
                }
            }
            else
            {
                this.Context = executionContext.GetExtension<IWorkflowContext>();
                this.TracingService = executionContext.GetExtension<ITracingService>();
                this.CodeActivityContext = executionContext;
                this.WorkFlowContext = executionContext.GetExtension<IWorkflowContext>();

                IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
                this.Information("PluginManagement", "Creating Service for UserID : " + Context.UserId);
                this.Service = serviceFactory.CreateOrganizationService(Context.UserId);
            }
            this.IsConfigurationPlugin = isConfigurationPlugin;
            this.ProductName = inProductName;
            this.Information("PluginManagement", "product: " + ProductName + " isConfigurationPlugin: " + IsConfigurationPlugin.ToString());
        }

        /// <summary>
        /// Entry point for plugins, where Context is the IPluginExecutionContext taken from the
        /// provider. Any failure, such as a service the provider cannot supply, is traced and
        /// rethrown as InvalidPluginExecutionException with the original as its inner exception. If
        /// the tracing service itself was not resolved, that trace is dropped, because TraceToCRM
        /// skips a null tracer.
        /// </summary>
        protected PluginManagement(IServiceProvider serviceProvider, String inProductName, Boolean isConfigurationPlugin)
        {
            try
            {
                Context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                TracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                this.Information("PluginManagement", "Creating Service for UserID : " + Context.UserId);
                Service = serviceFactory.CreateOrganizationService(Context.UserId);
                IsConfigurationPlugin = isConfigurationPlugin;
                ProductName = inProductName;
                this.Information("PluginManagement", "product: " + ProductName + " isConfigurationPlugin: " + IsConfigurationPlugin.ToString());
            }
            catch (Exception ex)
            {
                this.Error("PluginManagement", ex);
                throw new InvalidPluginExecutionException("Unable to initialize Plugin Context", ex);
            }
        }

        #endregion Constructors

        #region BaseClassProperties 

        public Int32 MaxTraceEntryLength { 
            get { return _maxTraceEntryLength; }
            set { _maxTraceEntryLength = value; }
        }

        public List<String> ExcludedSettingNames
        {
            get
            {
                return _excludedSettingNames;
            }
            set
            {
                _excludedSettingNames = value;
            }
        }

        public List<String> IncludedSettingNames
        {
            get
            {
                return _includedSettingNames;
            }
            set
            {
                _includedSettingNames = value;
            }
        }

        public IExecutionContext Context
        {
            get
            {
                return (_context);
            }
            set
            {
                _context = value;
            }
        }

        public IPluginExecutionContext PluginContext
        {
            get
            {
                return (_pluginContext);
            }

            set
            {
                _pluginContext = value;
            }
        }

        public CodeActivityContext CodeActivityContext
        {
            get
            {
                return (_codeActivityContext);
            }
            set
            {
                _codeActivityContext = value;
            }
        }

        public IWorkflowContext WorkFlowContext
        {
            get
            {
                return (_workFlowContext);
            }

            set
            {
                _workFlowContext = value;
            }
        }

        public IOrganizationService Service
        {
            get
            {
                return (_service);
            }
            set
            {
                _service = value;
            }
        }

        public ITracingService TracingService
        {
            get
            {
                return (_tracingService);
            }
            set
            {
                _tracingService = value;
            }
        }

        public Boolean IsConfigurationPlugin
        {
            get
            {
                return (_isConfigurationPlugin);
            }
            set
            {
                _isConfigurationPlugin = value;
            }
        }

        public String ProductName
        {
            get
            {
                return (_productName);
            }
            set
            {
                _productName = value;
            }
        }

        /// <summary>
        /// The list is created before ReadSettings runs. A failed read therefore leaves an empty
        /// list that is never retried for this instance.
        /// </summary>
        public List<PluginSetting> Settings
        {
            get
            {
                if (_settings == null)
                {
                    _settings = new List<PluginSetting>();
                    ReadSettings();
                }
                return (_settings);
            }
        }

        public String PluginName { get => _pluginName; set => _pluginName = value; }

        #endregion BaseClassProperties 

        #region BaseClassFunctions

        /// <summary>
        /// Builds each line from the local time in M/d/yyyy h:mm:ss tt form, the tag, and the
        /// method name right-aligned in 25 characters; for example "Query" becomes twenty spaces
        /// followed by Query. Nothing is written when no tracing service was resolved. A null
        /// method name throws inside the try and is traced as a failed trace line instead.
        /// </summary>
        private void TraceToCRM(String method, String msg, eMsgType msgType)
        {
            try
            {
                if (this.TracingService != null)
                {
                    var logMsg = $"{DateTime.Now.ToString("M/d/yyyy h:mm:ss tt")}::{msgType.ToString()}::{method.PadLeft(25)}::";
                    TracingService.Trace($"{logMsg}{msg}");
                }
            }
            catch (Exception ex)
            {
                TracingService.Trace($"Unable to do traceline {ex.Message}");
            }
        }

        /// <summary>
        /// Uses PluginName as the method column, falling back to "no plugin" when it has not been
        /// set.
        /// </summary>
        public void Information(String inMsg)
        {
            TraceToCRM(PluginName ?? "no plugin", inMsg, eMsgType.INF);
        }

        public void Information(String inMethod, String inMsg)
        {
            TraceToCRM(inMethod, inMsg, eMsgType.INF);
        }

        /// <summary>
        /// The method column is PluginName or "no plugin", and inMsg becomes the first error line.
        /// Calls in this class such as Error("this[", ex) land here, so their first argument is
        /// traced as the message.
        /// </summary>
        public void Error(String inMsg, Exception ex)
        {
            Error((PluginName ?? "no plugin"), inMsg, ex);
        }

        /// <summary>
        /// Writes a block of ERR lines: the message, an opening banner, the outer exception's stack
        /// trace, the message of every exception down the InnerException chain, then a closing
        /// banner. ex must not be null, because its StackTrace is read before the loop tests for
        /// null.
        /// </summary>
        public void Error(String inMethod, String inMsg, Exception ex)
        {
            TraceToCRM(inMethod, inMsg, eMsgType.ERR);
            TraceToCRM(inMethod, "ERROR ON xRMCRMBase CLASS", eMsgType.ERR);
            TraceToCRM(inMethod, ex.StackTrace, eMsgType.ERR);
            TraceToCRM(inMethod, "ERROR TRACE", eMsgType.ERR);
            while (ex != null)
            {
                TraceToCRM(inMethod, ex.Message, eMsgType.ERR);
                ex = ex.InnerException;
            }
            TraceToCRM(inMethod, "END OF  ERROR ON xRMCRMBase CLASS", eMsgType.ERR);
        }

        /// <summary>
        /// Returns default(T) when the parameter is absent or anything fails. Failures are traced,
        /// not thrown.
        /// </summary>
        public T InputParameter<T>(String inParameterName)
        {
            try
            {
                this.Information("InputParameter", "Getting InputParameter : " + inParameterName + " Type : " + typeof(T).FullName);
                if (Context.InputParameters.Contains(inParameterName))
                {
                    var tmp = Context.InputParameters[inParameterName];
                    if (tmp != null)
                    {
                        this.Information("InputParameter", tmp.GetType().FullName);
                        // A value whose runtime type does not fit T is converted through its
                        // string form. For example, the string "42" requested as Int32 goes
                        // through Int32Converter and returns 42. Text that cannot be parsed throws
                        // into the catch and yields default(T).
                        if (!typeof(T).IsAssignableFrom(tmp.GetType()))
                        {
                            this.Information("Converting");
                            return ((T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(tmp?.ToString()));
                        }
                    }
                    // A present but null value reaches this cast. It gives null for reference and
                    // nullable types; for a non-nullable value type the cast throws and the catch
                    // returns default(T).
                    return ((T)tmp);
                }
            }
            catch (Exception ex)
            {
                this.Error(inParameterName + ":" + typeof(T).FullName, ex);
            }
            return (default(T));
        }

        /// <summary>
        /// There is no conversion here: the stored value must already be castable to T. Otherwise
        /// the failed cast is traced and default(T) is returned.
        /// </summary>
        public T OutputParameter<T>(String inParameterName)
        {
            try
            {
                this.Information("OutputParameter", "Getting OutputParameter : " + inParameterName + " Type : " + typeof(T).FullName);
                if (Context.OutputParameters.Contains(inParameterName))
                {
                    var tmp = Context.OutputParameters[inParameterName];
                    if (tmp != null)
                    {
                        this.Information("OutputParameter", tmp.GetType().FullName);
                    }
                    return ((T)Context.OutputParameters[inParameterName]);
                }
            }
            catch (Exception ex)
            {
                this.Error(inParameterName + ":" + typeof(T).FullName, ex);
            }
            return (default(T));
        }

        /// <summary>
        /// Searches Settings by exact, case-sensitive name and returns the stored value, which
        /// ReadSettings sets to an empty string when the record has none. Returns null when the
        /// name is absent or the search throws. The first read loads all settings.
        /// </summary>
        public String this[String inSettingsName]
        {

            get
            {
                try
                {
                    PluginSetting tmp = Settings.Where(x => (x.Name == inSettingsName)).FirstOrDefault();
                    if (tmp != null)
                    {
                        this.Information("this[", inSettingsName + " FOUND = " + tmp.Value);
                        return (tmp.Value);
                    }
                    else
                    {
                        this.Information("this[", inSettingsName + " NOT FOUND");
                    }
                }
                catch (Exception ex)
                {
                    this.Error("this[", ex);
                }
                return (null);
            }
        }

        /// <summary>
        /// For string, the indexer is read directly, so a missing setting makes ToString throw and
        /// the outer catch returns inDefaultValue. Other types parse the stored text with the
        /// TypeDescriptor converter for T. With a setting Timeout of "30",
        /// GetValue&lt;int&gt;("Timeout", 10) returns 30, while "abc" or a missing Timeout returns
        /// 10. One call can search the settings up to three times, and each search writes a trace
        /// line.
        /// </summary>
        public T GetValue<T>(String inSettingsName, T inDefaultValue = default(T))
        {
            try
            {
                this.Information("GetValue", "Getting Setting :" + inSettingsName + " Type : " + typeof(T).FullName);

                if (typeof(T) == typeof(String))
                {
                    this.Information("GetValue", "Fast Conversion");
                    return ((T)(object)(this[inSettingsName].ToString()));
                }
                try
                {
                    this.Information("GetValue", "Getting Setting To " + this[inSettingsName].ToString());
                    return ((T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(this[inSettingsName].ToString()));
                }
                catch
                {
                    this.Information("GetValue", inSettingsName + " NOT AVAILABLE - USING DEFAULT VALUE");
                    return (inDefaultValue);
                }
            }
            catch
            {
            } //Return Default
            return (inDefaultValue);
        }

        /// <summary>
        /// Expects _settings to be non-null, which the Settings getter ensures before calling.
        /// Records are taken in the order the service returns them, and only the first record for
        /// each alvoria_name is kept, so later duplicates are ignored.
        /// </summary>
        private void ReadSettings()
        {
            this.Information("ReadSettings", "Creating");
            if (_settings != null)
            {
                _settings.Clear();
            }

            try
            {
                EntityCollection tmp = Service.RetrieveMultiple(this.Query);
                foreach (Entity entity in tmp.Entities)
                {
                    try
                    {
                        // A record without alvoria_name throws on the entity indexer here. That
                        // record is traced and skipped, and the remaining records are still read.
                        var tmpSetting = _settings.Where(x => x.Name == entity["alvoria_name"].ToString()).FirstOrDefault();
                        if (tmpSetting == null)
                        {
                            var pluginSetting = new PluginSetting() { Id = entity.Id, Name = entity["alvoria_name"].ToString(), Value = entity.GetAttributeValue<String>("alvoria_value") ?? String.Empty, Parent = this };
                            _settings.Add(pluginSetting);
                            this.Information("ReadSettings", "Adding Setting value :" + pluginSetting.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        this.Error("Collecting Settings", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed query, including one that fails while building Query or resolving
                // SettingsID, is traced and leaves the list empty.
                this.Error("Collecting Settings", ex);
            }
        }

        /// <summary>
        /// Finds the active (statecode 0) alvoria_product whose name equals ProductName and keeps
        /// the first match's id. With no match the value stays Guid.Empty, so the lookup runs again
        /// on every access and PluginSetting.Update refuses to write. This getter does not catch
        /// service errors itself.
        /// </summary>
        public Guid SettingsID
        {
            get
            {
                if (_settingsID == Guid.Empty)
                {
                    this.Information("SettingsID", "Getting Setting ID for " + ProductName);

                    var qe = new QueryExpression("alvoria_product");
                    qe.ColumnSet = new ColumnSet("alvoria_productid");
                    qe.Criteria.AddCondition("alvoria_name", ConditionOperator.Equal, ProductName);
                    qe.Criteria.AddCondition("statecode", ConditionOperator.Equal, "0");

                    var tmp = Service.RetrieveMultiple(qe);

                    if (tmp.Entities.Count > 0)
                    {
                        _settingsID = tmp[0].Id;
                    }
                    this.Information("SettingsID=" + _settingsID.ToString());
                }
                return (_settingsID);
            }
        }

        /// <summary>
        /// Built fresh on each access. The nested filters and the product condition sit under
        /// Criteria, whose default operator is And, so a record must pass the hook filter and the
        /// name filter and belong to this product. Errors are traced and rethrown to ReadSettings.
        /// </summary>
        protected virtual QueryExpression Query
        {
            get
            {
                this.Information("Query", "Creating");
                QueryExpression qe = new QueryExpression("alvoria_pluginsettings");

                try
                {
                    qe.ColumnSet = _columnSet;

                    FilterExpression tmpFilter = null;

                    // Only one of the two hook filters applies, chosen by IsConfigurationPlugin.
                    // Both hooks return null here, so without an override only the name and
                    // product conditions are added.
                    if (IsConfigurationPlugin)
                    {
                        this.Information("Query", "IsConfigurationPlugin so checking _queryConfigFilter");
                        tmpFilter = this._queryConfigFilter;
                        if (tmpFilter != null)
                        {
                            this.Information("Query", "Adding _queryConfigFilter to Criteria");
                            qe.Criteria.AddFilter(tmpFilter);
                        }
                    }
                    else
                    {
                        this.Information("Query", "Is NOT IsConfigurationPlugin so checking _queryNonConfigFilter");
                        tmpFilter = this._queryNonConfigFilter;
                        if (tmpFilter != null)
                        {
                            this.Information("Query", "Adding _queryNonConfigFilter to Criteria");
                            qe.Criteria.AddFilter(tmpFilter);
                        }
                    }

                    tmpFilter = NameFilter;
                    if (tmpFilter != null)
                    {
                        this.Information("Query", "Adding NameFilter to Criteria");
                        qe.Criteria.AddFilter(tmpFilter);
                    }

                    this.Information("Query", "Adding ITEM to Criteria");
                    qe.Criteria.AddCondition("alvoria_product", ConditionOperator.Equal, SettingsID);
                    this.Information("Query", "Criteria for Query created sucessfull");
                }
                catch (Exception)
                {
                    this.Information("Query", "Unable to create the Criteria for Query");
                    throw;
                }

                return qe;
            }
        }

        /// <summary>
        /// Exclusions take precedence: when ExcludedSettingNames has entries, IncludedSettingNames
        /// is ignored. A name containing % is matched as a LIKE pattern, and any other name is
        /// matched exactly. With exclusions Debug% and Secret, the filter is name NOT LIKE Debug%
        /// AND name not equal to Secret. With only inclusions Mail% and Timeout, it is LIKE Mail%
        /// OR equal to Timeout. A null list counts as empty, but a null entry throws on Contains.
        /// Returns null when both lists are empty, so no name condition is added.
        /// </summary>
        protected virtual FilterExpression NameFilter
        {
            get
            {
                this.Information("NameFilter", "...");
                FilterExpression tmpFilter = new FilterExpression(LogicalOperator.Or);

                foreach (String tmpName in ExcludedSettingNames ?? new List<string>())
                {
                    this.Information("NameFilter", "Excluding " + tmpName + ": " + (tmpName.Contains("%") ? ConditionOperator.NotLike : ConditionOperator.NotEqual) + " with " + tmpName);
                    tmpFilter.AddCondition("alvoria_name", tmpName.Contains("%") ? ConditionOperator.NotLike : ConditionOperator.NotEqual, tmpName);
                }

                if (tmpFilter.Conditions.Count > 0)
                {
                    tmpFilter.FilterOperator = LogicalOperator.And; // a name is excluded by any one of them
                    return (tmpFilter);
                }

                foreach (String tmpName in IncludedSettingNames ?? new List<string>())
                {
                    this.Information("NameFilter", "Including " + tmpName + ": " + (tmpName.Contains("%") ? ConditionOperator.Like : ConditionOperator.Equal) + " with " + tmpName);
                    tmpFilter.AddCondition("alvoria_name", tmpName.Contains("%") ? ConditionOperator.Like : ConditionOperator.Equal, tmpName);
                }

                if (tmpFilter.Conditions.Count > 0)
                {
                    return (tmpFilter);
                }

                this.Information("NameFilter", "No filter to return");
                return (null);
            }
        }

        /// <summary>
        /// Override hook: a derived class returns extra criteria here for configuration plugins,
        /// and in _queryNonConfigFilter for all others. Returning null adds nothing.
        /// </summary>
        protected virtual FilterExpression _queryConfigFilter
        {
            get
            {
                return (null);
            }
        }

        protected virtual FilterExpression _queryNonConfigFilter
        {
            get
            {
                return (null);
            }
        }

        /// <summary>
        /// Reading this loads the settings on first use.
        /// </summary>
        public Boolean HasSettings
        {
            get
            {
                return (Settings.Count > 0);
            }
        }

        /// <summary>
        /// Reflection looks for a public constructor of T that takes exactly one
        /// CodeActivityContext. inProductName and inIsConfiguration are not passed on, so that
        /// constructor supplies them to the base itself. A null context is passed to the
        /// constructor as is, where the base either raises OnEmptyContext or throws.
        /// </summary>
        public static T PluginManagementFactory<T>(CodeActivityContext inExecutionContext, String inProductName, Boolean inIsConfiguration) where T : PluginManagement
        {
            return (PluginManagementFactory<T>(typeof(T).GetConstructor(new Type[] { typeof(CodeActivityContext) }), new Object[] { inExecutionContext }, inExecutionContext?.GetExtension<ITracingService>()));
        }

        /// <summary>
        /// Works the same way for a constructor that takes one IServiceProvider. The tracer is
        /// fetched from the provider first, so a null provider throws here before any constructor
        /// runs.
        /// </summary>
        public static T PluginManagementFactory<T>(IServiceProvider inServiceProvider, String inProductName, Boolean inIsConfiguration) where T : PluginManagement
        {
            return (PluginManagementFactory<T>(typeof(T).GetConstructor(new Type[] { typeof(IServiceProvider) }), new Object[] { inServiceProvider }, (ITracingService)inServiceProvider.GetService(typeof(ITracingService))));
        }

        /// <summary>
        /// Returns default(T), which is null, when T has no matching constructor. An exception from
        /// the constructor arrives wrapped in a TargetInvocationException by
        /// ConstructorInfo.Invoke; its message is traced to the given tracer and it is rethrown
        /// unchanged.
        /// </summary>
        private static T PluginManagementFactory<T>(System.Reflection.ConstructorInfo inConstructorInfo, Object[] inInvokeParameter, ITracingService inTracingService) where T : PluginManagement
        {
            if (inConstructorInfo != null)
            {
                try
                {
                    T tmp = default(T);

                    try
                    {
                        tmp = (T)inConstructorInfo.Invoke(inInvokeParameter);
                    }
                    catch (Exception e)
                    {
                        if (inTracingService != null)
                        {
                            inTracingService.Trace($"Unable to invoke for plugin : {e.Message}");
                        }
                        throw;
                    }

                    // Traced through the new instance, so the line uses that instance's tracer and
                    // PluginName.
                    tmp.Information("Instantiated " + tmp?.ToString());
                    return (tmp);
                }
                catch (Exception)
                {
                    throw;
                }
            }
            return (default(T));
        }

        #endregion BaseClassFunctions
    }
}
