// Stand-in for CRM's database: records kept in one file (the SDK's DataContract XML of an EntityCollection),
// answering Create, Retrieve, RetrieveMultiple (QueryExpression, FetchXML), Update and Delete.
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;

namespace CrmHost
{
    public class RecordStore
    {
        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(EntityCollection));
        private readonly string _path;
        private readonly List<Entity> _records = new List<Entity>();

        public RecordStore(string path)
        {
            _path = path;
            if (File.Exists(path))
            {
                using (var stream = File.OpenRead(path))
                {
                    _records.AddRange(((EntityCollection)Serializer.ReadObject(stream)).Entities);
                }
            }
        }

        private void Save()
        {
            using (var stream = File.Create(_path))
            {
                Serializer.WriteObject(stream, new EntityCollection(_records));
            }
        }

        private Entity Find(string entityName, Guid id)
        {
            // A missing record throws InvalidOperationException here, where CRM answers with a
            // FaultException<OrganizationServiceFault>.
            return _records.FirstOrDefault(r => r.LogicalName == entityName && r.Id == id)
                ?? throw new InvalidOperationException($"{entityName} With Id = {id} Does Not Exist");
        }

        private static Entity Copy(Entity source, ColumnSet columns)
        {
            var result = new Entity(source.LogicalName, source.Id);
            foreach (var attribute in source.Attributes)
            {
                if (columns.AllColumns || columns.Columns.Contains(attribute.Key) || attribute.Key == source.LogicalName + "id")
                {
                    result[attribute.Key] = attribute.Value;
                }
            }
            return result;
        }

        public Guid Create(Entity entity)
        {
            lock (_records)
            {
                var record = Copy(entity, new ColumnSet(true));
                // An Id already in the store is added a second time here, where CRM refuses the
                // duplicate key.
                record.Id = entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id;
                record[record.LogicalName + "id"] = record.Id;
                _records.Add(record);
                Save();
                return record.Id;
            }
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            lock (_records)
            {
                return Copy(Find(entityName, id), columnSet ?? new ColumnSet(true));
            }
        }

        public EntityCollection RetrieveMultiple(QueryExpression query)
        {
            lock (_records)
            {
                // The query's Orders, TopCount, paging and LinkEntities are not read here, unlike
                // CRM, which sorts, limits, pages and joins.
                return new EntityCollection(_records.Where(r => r.LogicalName == query.EntityName && Matches(r, query.Criteria))
                    .Select(r => Copy(r, query.ColumnSet)).ToList()) { EntityName = query.EntityName };
            }
        }

        public void Update(Entity entity)
        {
            lock (_records)
            {
                var record = Find(entity.LogicalName, entity.Id);
                foreach (var attribute in entity.Attributes)
                {
                    record[attribute.Key] = attribute.Value;
                }
                Save();
            }
        }

        public void Delete(string entityName, Guid id)
        {
            lock (_records)
            {
                _records.Remove(Find(entityName, id));
                Save();
            }
        }

        private static bool Matches(Entity record, FilterExpression filter)
        {
            var results = filter.Conditions.Select(c => Matches(record, c)).Concat(filter.Filters.Select(f => Matches(record, f))).ToList();
            return filter.FilterOperator == LogicalOperator.And ? results.All(r => r) : results.Count == 0 || results.Any(r => r);
        }

        private static bool Matches(Entity record, ConditionExpression condition)
        {
            var actual = record.Contains(condition.AttributeName) ? AsText(record[condition.AttributeName]) : null;
            var expected = condition.Values.Count > 0 ? AsText(condition.Values[0]) : null;
            switch (condition.Operator)
            {
                case ConditionOperator.Equal:
                    return actual != null && string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.NotEqual:
                    // A record without the attribute matches NotEqual here, while in CRM a null
                    // value matches neither eq nor ne.
                    return !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.Like:
                    return actual != null && actual.Like(expected);
                case ConditionOperator.NotLike:
                    return !(actual != null && actual.Like(expected));
                default:
                    // Any operator other than these four throws here, though CRM supports many
                    // more.
                    throw new NotSupportedException($"Condition operator {condition.Operator} is not supported by the host stand-in");
            }
        }

        /// <summary>A value as text for comparing: references by Id, option sets by Value.</summary>
        private static string AsText(object value)
        {
            if (value is EntityReference reference) return reference.Id.ToString();
            if (value is OptionSetValue option) return option.Value.ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>A FetchXML query (attributes, all-attributes, nested filters of eq/ne/like/not-like conditions) as a QueryExpression.</summary>
        public static QueryExpression FromFetchXml(string fetchXml)
        {
            var entity = XDocument.Parse(fetchXml).Root.Element("entity") ?? throw new ArgumentException("FetchXML without an entity");
            var query = new QueryExpression((string)entity.Attribute("name"));
            query.ColumnSet = entity.Element("all-attributes") != null
                ? new ColumnSet(true)
                : new ColumnSet(entity.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray());
            foreach (var filter in entity.Elements("filter"))
            {
                query.Criteria.AddFilter(FromFetchFilter(filter));
            }
            return query;
        }

        private static readonly Dictionary<string, ConditionOperator> FetchOperators = new Dictionary<string, ConditionOperator>
        {
            ["eq"] = ConditionOperator.Equal, ["ne"] = ConditionOperator.NotEqual, ["neq"] = ConditionOperator.NotEqual,
            ["like"] = ConditionOperator.Like, ["not-like"] = ConditionOperator.NotLike,
        };

        private static FilterExpression FromFetchFilter(XElement element)
        {
            var filter = new FilterExpression((string)element.Attribute("type") == "or" ? LogicalOperator.Or : LogicalOperator.And);
            foreach (var condition in element.Elements("condition"))
            {
                var name = (string)condition.Attribute("operator");
                if (!FetchOperators.ContainsKey(name))
                {
                    throw new NotSupportedException($"FetchXML operator {name} is not supported by the host stand-in");
                }
                filter.AddCondition((string)condition.Attribute("attribute"), FetchOperators[name], (string)condition.Attribute("value"));
            }
            foreach (var child in element.Elements("filter"))
            {
                filter.AddFilter(FromFetchFilter(child));
            }
            return filter;
        }
    }
}
