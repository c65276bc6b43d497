// Stand-in for CRM's front door: one message a run on the stored records, printing the trace and the resulting record(s).
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Globalization;
using System.Linq;

namespace CrmHost
{
    public static class Program
    {
        private const string Usage = @"crmhost [--store FILE] [--depth N] <command>
  create <entity> [id=GUID] attr=value...
  retrieve <entity> <id> [col,col,...]       (no columns: all)
  retrievemultiple <entity> <col,col,...|all|fetchxml>
  update <entity> <id> attr=value...
  delete <entity> <id>
  revert <email|annotation> <id>             (runs RevertExtractionWorkflow)
values: text, int:5, bool:true, option:0, guid:GUID, date:2026-01-31T10:00:00Z, ref:entity:GUID";

        public static int Main(string[] args)
        {
            var store = Environment.GetEnvironmentVariable("CRMHOST_STORE") ?? "crmstore.xml";
            var depth = 1;
            var rest = args.ToList();
            while (rest.Count > 1 && rest[0].StartsWith("--"))
            {
                if (rest[0] == "--store") store = rest[1];
                else if (rest[0] == "--depth") depth = int.Parse(rest[1]);
                else break;
                rest.RemoveRange(0, 2);
            }
            if (rest.Count < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            try
            {
                var service = new PipelineService(new RecordStore(store), new TextTracingService(Console.Out), depth);
                Run(service, rest[0], rest[1], rest.Skip(2).ToArray());
                return 0;
            }
            catch (IndexOutOfRangeException)
            {
                Console.Error.WriteLine("Error: missing arguments" + Environment.NewLine + Usage);
                return 2;
            }
            catch (Exception e)
            {
                for (; e != null; e = e.InnerException)
                {
                    Console.Error.WriteLine("Error: " + e.Message);
                }
                return 1;
            }
        }

        private static void Run(PipelineService service, string command, string entityName, string[] args)
        {
            switch (command)
            {
                case "create":
                    var entity = ToEntity(entityName, Guid.Empty, args);
                    Console.WriteLine(service.Create(entity));
                    break;
                case "retrieve":
                    var columns = args.Length > 1 ? new ColumnSet(args[1].Split(',')) : new ColumnSet(true);
                    Print(service.Retrieve(entityName, Guid.Parse(args[0]), columns));
                    break;
                case "retrievemultiple":
                    var query = args[0].TrimStart().StartsWith("<") ? (QueryBase)new FetchExpression(args[0])
                        : new QueryExpression(entityName) { ColumnSet = args[0] == "all" ? new ColumnSet(true) : new ColumnSet(args[0].Split(',')) };
                    foreach (var record in service.RetrieveMultiple(query).Entities) Print(record);
                    break;
                case "update":
                    service.Update(ToEntity(entityName, Guid.Parse(args[0]), args.Skip(1)));
                    Console.WriteLine("updated");
                    break;
                case "delete":
                    service.Delete(entityName, Guid.Parse(args[0]));
                    Console.WriteLine("deleted");
                    break;
                case "revert":
                    service.Revert(entityName, Guid.Parse(args[0]));
                    Console.WriteLine("reverted");
                    break;
                default:
                    throw new ArgumentException("Unknown command " + command + Environment.NewLine + Usage);
            }
        }

        private static Entity ToEntity(string entityName, Guid id, System.Collections.Generic.IEnumerable<string> assignments)
        {
            var entity = new Entity(entityName, id);
            foreach (var assignment in assignments)
            {
                var pair = assignment.Split(new[] { '=' }, 2);
                if (pair.Length != 2) throw new ArgumentException("Expected attr=value, got " + assignment);
                if (pair[0] == "id") entity.Id = Guid.Parse(pair[1]);
                else entity[pair[0]] = ToValue(pair[1]);
            }
            return entity;
        }

        /// <summary>A typed value from its short prefix; text without one.</summary>
        public static object ToValue(string text)
        {
            var colon = text.IndexOf(':');
            var value = colon < 0 ? text : text.Substring(colon + 1);
            switch (colon < 0 ? string.Empty : text.Substring(0, colon))
            {
                case "int": return int.Parse(value, CultureInfo.InvariantCulture);
                case "bool": return bool.Parse(value);
                case "option": return new OptionSetValue(int.Parse(value, CultureInfo.InvariantCulture));
                case "guid": return Guid.Parse(value);
                case "date": return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                case "ref":
                    var parts = value.Split(':');
                    return new EntityReference(parts[0], Guid.Parse(parts[1]));
                default: return text;
            }
        }

        private static void Print(Entity record)
        {
            Console.WriteLine($"{record.LogicalName} {record.Id}");
            foreach (var attribute in record.Attributes.OrderBy(a => a.Key))
            {
                var value = attribute.Value is EntityReference reference ? $"ref:{reference.LogicalName}:{reference.Id}"
                    : attribute.Value is OptionSetValue option ? "option:" + option.Value
                    : Convert.ToString(attribute.Value, CultureInfo.InvariantCulture);
                Console.WriteLine($"  {attribute.Key} = {value}");
            }
        }
    }
}
