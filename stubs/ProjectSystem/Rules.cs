// Stands in for Visual Studio's project system (CPS): catalogs of rules, rules bound to the
// project or to an item, and the properties that they give.
namespace Microsoft.VisualStudio.ProjectSystem.Properties
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.Build.Framework.XamlTypes;

    internal class PropertyPagesCatalog : IPropertyPagesCatalog
    {
        private readonly ConfiguredProject project;
        private readonly Dictionary<string, Rule> rules = new Dictionary<string, Rule>();

        internal PropertyPagesCatalog(ConfiguredProject project)
        {
            this.project = project;
        }

        internal void Add(Rule rule)
        {
            this.rules[rule.Name] = rule;
        }

        public IRule BindToContext(string schemaName, string file, string itemType, string itemName)
        {
            return this.rules.TryGetValue(schemaName, out Rule rule) ? new BoundRule(this.project, rule, file, itemType, itemName) : null;
        }
    }

    internal class BoundRule : IRule
    {
        private readonly ConfiguredProject project;
        private readonly Rule rule;

        internal BoundRule(ConfiguredProject project, Rule rule, string file, string itemType, string itemName)
        {
            this.project = project;
            this.rule = rule;
            this.File = file;
            this.ItemType = itemType;
            this.ItemName = itemName;
        }

        public string File { get; }

        public string ItemType { get; }

        public string ItemName { get; }

        /// <summary>
        /// The value is what the project sets for the bound item or the project, else the rule
        /// property's Default, else "".
        /// </summary>
        public IProperty GetProperty(string propertyName)
        {
            BaseProperty property = this.rule.Properties.FirstOrDefault(p => p.Name == propertyName);
            if (property == null)
            {
                return null;
            }

            return new EvaluatedProperty(property.Name, this.project.GetValue(this.ItemType, this.ItemName, property.Name) ?? property.Default ?? "");
        }
    }

    internal class EvaluatedProperty : IEvaluatedProperty
    {
        private readonly string value;

        internal EvaluatedProperty(string name, string value)
        {
            this.Name = name;
            this.value = value;
        }

        public string Name { get; }

        public Task<string> GetEvaluatedValueAtEndAsync()
        {
            return Task.FromResult(this.value);
        }
    }
}
