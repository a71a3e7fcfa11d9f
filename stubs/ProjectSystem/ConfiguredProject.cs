// Stands in for Visual Studio's project system (CPS): a configured project read from its project
// file, with the services that BelraTor calls.
namespace Microsoft.VisualStudio.ProjectSystem
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Xaml;
    using System.Xml.Linq;
    using Microsoft.Build.Framework.XamlTypes;
    using Microsoft.VisualStudio.ProjectSystem.Properties;

    /// <summary>
    /// A project file (MSBuild XML, with or without the MSBuild xmlns): its properties from every
    /// PropertyGroup and its items with their metadata.
    /// </summary>
    public class ConfiguredProject
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ProjectItem> items;

        public ConfiguredProject(string projectFile)
        {
            this.File = Path.GetFullPath(projectFile);
            XElement root = XDocument.Load(this.File).Root;
            foreach (XElement property in root.Elements().Where(e => e.Name.LocalName == "PropertyGroup").Elements())
            {
                this.properties[property.Name.LocalName] = property.Value;
            }

            this.items = root.Elements().Where(e => e.Name.LocalName == "ItemGroup").Elements().Select(e => new ProjectItem(this.File, e)).ToList();
            this.Services = new ConfiguredProjectServices(this);
        }

        public string File { get; }

        public IReadOnlyList<IProjectPropertiesContext> Items => this.items;

        public ConfiguredProjectServices Services { get; }

        /// <summary>
        /// The item's metadata when an item type is given, else the project's property; null when
        /// the project sets none.
        /// </summary>
        internal string GetValue(string itemType, string itemName, string name)
        {
            IDictionary<string, string> values = itemType == null
                ? this.properties
                : this.items.FirstOrDefault(i => i.ItemType == itemType && i.ItemName == itemName)?.Metadata;
            string value = null;
            values?.TryGetValue(name, out value);
            return value;
        }
    }

    public class ConfiguredProjectServices
    {
        internal ConfiguredProjectServices(ConfiguredProject project)
        {
            this.PropertyPagesCatalog = new PropertyPagesCatalogProvider(project);
            this.AdditionalRuleDefinitions = new AdditionalRuleDefinitionsService(this.PropertyPagesCatalog);
        }

        public AdditionalRuleDefinitionsService AdditionalRuleDefinitions { get; }

        public PropertyPagesCatalogProvider PropertyPagesCatalog { get; }
    }

    public class AdditionalRuleDefinitionsService
    {
        private readonly PropertyPagesCatalogProvider catalogProvider;

        internal AdditionalRuleDefinitionsService(PropertyPagesCatalogProvider catalogProvider)
        {
            this.catalogProvider = catalogProvider;
        }

        /// <summary>
        /// Puts the rule into the context's memory-only catalog, in place of any rule of the same
        /// name.
        /// </summary>
        public void AddRuleDefinition(Rule rule, string context)
        {
            this.catalogProvider.GetOrAddMemoryOnlyCatalog(context).Add(rule);
        }
    }

    public class PropertyPagesCatalogProvider
    {
        private readonly ConfiguredProject project;
        private readonly Dictionary<string, PropertyPagesCatalog> memoryOnlyCatalogs = new Dictionary<string, PropertyPagesCatalog>();
        private readonly Lazy<Task<IImmutableDictionary<string, IPropertyPagesCatalog>>> namedCatalogs;

        internal PropertyPagesCatalogProvider(ConfiguredProject project)
        {
            this.project = project;
            this.namedCatalogs = new Lazy<Task<IImmutableDictionary<string, IPropertyPagesCatalog>>>(this.ReadNamedCatalogs);
        }

        /// <summary>
        /// The named catalogs, read from the project's rule files on the first call only, as the
        /// project file itself is read only once.
        /// </summary>
        public Task<IImmutableDictionary<string, IPropertyPagesCatalog>> GetCatalogsAsync()
        {
            return this.namedCatalogs.Value;
        }

        public IPropertyPagesCatalog GetMemoryOnlyCatalog(string context)
        {
            return this.GetOrAddMemoryOnlyCatalog(context);
        }

        internal PropertyPagesCatalog GetOrAddMemoryOnlyCatalog(string context)
        {
            return this.GetOrAdd(this.memoryOnlyCatalogs, context);
        }

        /// <summary>
        /// From the project's PropertyPageSchema items: each a rule file relative to the project
        /// file, listed under each name in its Context metadata (separated by ';', "Project" when
        /// there is none).
        /// </summary>
        private Task<IImmutableDictionary<string, IPropertyPagesCatalog>> ReadNamedCatalogs()
        {
            var catalogs = new Dictionary<string, PropertyPagesCatalog>();
            foreach (ProjectItem schema in this.project.Items.OfType<ProjectItem>().Where(i => i.ItemType == "PropertyPageSchema"))
            {
                string path = Path.Combine(Path.GetDirectoryName(this.project.File), schema.ItemName.Replace('\\', Path.DirectorySeparatorChar));
                var rules = ((IProjectSchemaNode)XamlServices.Load(path)).GetSchemaObjects(typeof(Rule)).Cast<Rule>().ToList();
                schema.Metadata.TryGetValue("Context", out string contexts);
                foreach (string context in (string.IsNullOrEmpty(contexts) ? "Project" : contexts).Split(';').Select(c => c.Trim()).Where(c => c.Length > 0))
                {
                    rules.ForEach(this.GetOrAdd(catalogs, context).Add);
                }
            }

            return Task.FromResult<IImmutableDictionary<string, IPropertyPagesCatalog>>(catalogs.ToImmutableDictionary(c => c.Key, c => (IPropertyPagesCatalog)c.Value));
        }

        private PropertyPagesCatalog GetOrAdd(Dictionary<string, PropertyPagesCatalog> catalogs, string context)
        {
            if (!catalogs.TryGetValue(context, out PropertyPagesCatalog catalog))
            {
                catalogs[context] = catalog = new PropertyPagesCatalog(this.project);
            }

            return catalog;
        }
    }
}
