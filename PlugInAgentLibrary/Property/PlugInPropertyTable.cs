/*
 * Pairs a table name with an array of PlugInProperty sets, which is kept by reference.
 */
namespace PlugInAgentLibrary.Property
{
    public sealed class PlugInPropertyTable
    {
        public string Name { get; private set; }
        
        public PlugInProperty[] PlugInProperties { get; private set; }

        public PlugInPropertyTable(string name, PlugInProperty[] properties)
        {
            Name = name;
            PlugInProperties = properties;
        }
    }
}
