/*
 * Holds one alvoria_pluginsettings record, either loaded by PluginManagement.ReadSettings or built
 * by a caller, and writes its value back through the parent's organization service. Update inserts
 * a record linked to the parent's product when Id is empty and rewrites the existing record's
 * value otherwise.
 */
namespace ALVORIA.PluginBase
{
    using Microsoft.Xrm.Sdk;
    using System;

    public class PluginSetting
    {
        private String _name;
        private String _value;
        private Guid _id = Guid.Empty;

        private PluginManagement _parent;

        public String Name { get { return (_name); } set { _name = value; } }
        public String Value { get { return (_value); } set { _value = value; } }
        public Guid Id { get { return (_id); } set { _id = value; } }
        public PluginManagement Parent { get { return (_parent); } set { _parent = value; } }

        public override string ToString()
        {
            // Values longer than 40 characters are cut for tracing: a 100-character value prints
            // as Name= followed by its first 40 characters.
            return ((Value?.Length ?? 0) > 40) ? (Name + "=" + Value.Substring(0, 40)) : (Name + "=" + Value);
        }

        /// <summary>
        /// Returns false when there is no parent or the parent's product is not found; service
        /// failures are traced through the parent and also return false. After a create, Id holds
        /// the new record, so the next call updates it. The update path writes only alvoria_value,
        /// so a changed Name is not stored.
        /// </summary>
        public Boolean Update()
        {
            try
            {
                if (Parent == null) return (false);
                if (Parent.SettingsID == Guid.Empty) return (false);

                Entity tmpSetting = null;
                if (Id == Guid.Empty)
                {
                    tmpSetting = new Entity("alvoria_pluginsettings");
                    tmpSetting.Attributes.Add("alvoria_name", Name);
                    tmpSetting.Attributes.Add("alvoria_product", new EntityReference("alvoria_product", Parent.SettingsID));
                    tmpSetting.Attributes.Add("alvoria_value", Value);
                    Id = Parent.Service.Create(tmpSetting);
                }
                else
                {
                    tmpSetting = Parent.Service.Retrieve("alvoria_pluginsettings", Id, Parent._columnSet);
                    tmpSetting["alvoria_value"] = Value;
                    Parent.Service.Update(tmpSetting);
                }
                return (true);
            }
            catch (Exception ex)
            {
                Parent.Error("PluginSetting.Update", Name, ex);
            }
            return (false);
        }
    }
}
