/*
 * Plain data holders for a result carrying a __metadata type name and a list of strings.
 */
using System.Collections.Generic;
namespace ALVORIA.PluginSharepoint
{
    public class SupportedSchemaVersions
{
    public TypeMetadata __metadata { get; set; }
    public List<string> results { get; set; }
}

public class TypeMetadata
{
    public string type { get; set; }
}




}
