namespace ALVORIA.PluginSharepoint
{
    using System;
    using System.Runtime.Serialization.Json;

    [System.Runtime.Serialization.DataContract]
    public class ActionUri
    {
        [System.Runtime.Serialization.DataMember(Name = "__deferred")]
        public Deferred Action { get; set; }
    }
}
