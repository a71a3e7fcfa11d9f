namespace BelraTor
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Xaml;
    using System.Collections.Immutable;
    using Microsoft.Build.Framework.XamlTypes;
    using Microsoft.VisualStudio.ProjectSystem;
    using Microsoft.VisualStudio.ProjectSystem.Properties;

    /// <summary>
    /// Typed access to the "None" item schema. Each getter looks up a property in the bound rule
    /// first, then in a fallback rule built from XAML embedded in this assembly. It returns null
    /// when neither rule has the property.
    /// </summary>
    internal class None
    {
        /// <summary>
        /// Shared by all instances, so the embedded XAML is parsed once and later instances reuse
        /// the same renamed Rule object.
        /// </summary>
        private static Rule deserializedFallbackRule;

        /// <summary>
        /// This lock belongs to one instance. It only stops two threads on this instance from
        /// building fallbackRule twice.
        /// </summary>
        private object locker = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="None"/> class.
        /// </summary>
        /// <param name="rule">The rule.</param>
        internal None(IRule rule)
        {
            // The rule may be null. With only this constructor, configuredProject stays null, so
            // no fallback is built and every getter returns null when rule is null.
            this.rule = rule;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="None"/> class.
        /// </summary>
        /// <param name="configuredProject">The configured project.</param>
        /// <param name="catalogs">The catalogs.</param>
        /// <param name="context">The context.</param>
        /// <param name="file">The file.</param>
        /// <param name="itemType">Type of the item.</param>
        /// <param name="itemName">Name of the item.</param>
        /// <exception cref="System.ArgumentNullException">configuredProject</exception>
        internal None(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, string file, string itemType, string itemName)
        : this(GetRule(catalogs.GetValueOrDefault(context), file, itemType, itemName))
        {
            // The chained call has already bound the rule by the time this check runs. A context
            // absent from catalogs gives a null rule, which leaves the getters to the fallback.
            if (configuredProject == null)
            {
                throw new ArgumentNullException("configuredProject");
            }

            // The item coordinates are kept so the fallback rule is later bound to the same file,
            // item type and item name as the primary rule.
            this.configuredProject = configuredProject;
            this.catalogs = catalogs;
            this.file = file;
            this.itemType = itemType;
            this.itemName = itemName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="None"/> class.
        /// </summary>
        /// <param name="rule">The rule.</param>
        /// <param name="configuredProject">The configured project.</param>
        internal None(IRule rule, ConfiguredProject configuredProject)
            : this(rule)
        {
            // This check runs after this(rule) has already stored the argument.
            if (rule == null)
            {
                throw new ArgumentNullException("rule");
            }

            if (configuredProject == null)
            {
                throw new ArgumentNullException("configuredProject");
            }

            this.configuredProject = configuredProject;
            this.rule = rule;
            // These are taken from the rule so a fallback binding addresses the same item as the
            // given rule.
            this.file = this.rule.File;
            this.itemType = this.rule.ItemType;
            this.itemName = this.rule.ItemName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="None"/> class.
        /// </summary>
        /// <param name="configuredProject">The configured project.</param>
        /// <param name="catalogs">The catalogs.</param>
        /// <param name="context">The context.</param>
        /// <param name="propertyContext">The property context.</param>
        internal None(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, IProjectPropertiesContext propertyContext)
            : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="None"/> class.
        /// </summary>
        /// <param name="configuredProject">The configured project.</param>
        /// <param name="catalogs">The catalogs.</param>
        internal None(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs)
            : this(configuredProject, catalogs, "Project", null /*file*/, null /*itemType*/, null /*itemName*/)
        {
        }

        /// <summary>
        /// Gets the backing <see cref="IRule"/> for this helper instance.
        /// </summary>
        public IRule Rule
        {
            get
            {
                // This is null when the catalog for the context was missing; the getters still
                // work through the fallback rule.
                return this.rule;
            }
        }

        /// <summary>
        /// Gets the descriptor for the <c>Visible</c> property in the <c>None</c> context.
        /// </summary>
        internal IEvaluatedProperty Visible
        {
          get
          {
            // The fallback becomes the only source when no rule was bound.
            IRule source = rule ?? this.GeneratedFallbackRule;
            if (source == null)
            {
              return null;
            }

            // The cast throws InvalidCastException if the rule returns a property of another kind.
            IEvaluatedProperty property = (IEvaluatedProperty)source.GetProperty(VisibleProperty);

            // A property missing from the bound rule is looked up in the fallback. When source
            // already is the fallback, the same lookup repeats and still yields null.
            if (property == null && this.GeneratedFallbackRule != null)
            {
              property = (IEvaluatedProperty)this.GeneratedFallbackRule.GetProperty(VisibleProperty);
            }

            return property;
          }
        }
        /// <summary>
        /// Gets the descriptor for the <c>DependentUpon</c> property in the <c>None</c> context.
        /// </summary>
        internal IEvaluatedProperty DependentUpon
        {
          get
          {
            // The lookup order is the same as Visible: bound rule, then fallback.
            IRule source = rule ?? this.GeneratedFallbackRule;
            if (source == null)
            {
              return null;
            }

            IEvaluatedProperty property = (IEvaluatedProperty)source.GetProperty(DependentUponProperty);

            if (property == null && this.GeneratedFallbackRule != null)
            {
              property = (IEvaluatedProperty)this.GeneratedFallbackRule.GetProperty(DependentUponProperty);
            }

            return property;
          }
        }
        /// <summary>
        /// Gets the descriptor for the <c>Link</c> property in the <c>None</c> context.
        /// </summary>
        internal IEvaluatedProperty Link
        {
          get
          {
            IRule source = rule ?? this.GeneratedFallbackRule;
            if (source == null)
            {
              return null;
            }

            IEvaluatedProperty property = (IEvaluatedProperty)source.GetProperty(LinkProperty);

            if (property == null && this.GeneratedFallbackRule != null)
            {
              property = (IEvaluatedProperty)this.GeneratedFallbackRule.GetProperty(LinkProperty);
            }

            return property;
          }
        }

        /// <summary>
        /// Gets the schema name this class encapsulates.
        /// </summary>
        internal const string SchemaName = "None";

        /// <summary>
        /// Gets the name of the primary data source item type this class encapsulates.
        /// </summary>
        internal const string PrimaryDataSourceItemType = "None";

        /// <summary>
        /// Gets the unevaluated include value  of the primary data source this class encapsulates.
        /// As the primary data source is project file itself, include path value is empty.
        /// </summary>
        internal const string PrimaryDataSourceLabel = "";

        /// <summary>
        /// Gets the name of the <c>Visible</c> property.
        /// </summary>
        internal const string VisibleProperty = "Visible";

        /// <summary>
        /// Gets the name of the <c>DependentUpon</c> property.
        /// </summary>
        internal const string DependentUponProperty = "DependentUpon";

        /// <summary>
        /// Gets the name of the <c>Link</c> property.
        /// </summary>
        internal const string LinkProperty = "Link";

        private Microsoft.VisualStudio.ProjectSystem.Properties.IRule rule;

        private string file;

        private string itemType;

        private string itemName;

        private ConfiguredProject configuredProject;

        private IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;

        private Microsoft.VisualStudio.ProjectSystem.Properties.IRule fallbackRule;

        /// <summary>
        /// Gets the backing rule to be used when <see cref="rule"/> did not contain a property.
        /// </summary>
        private IRule GeneratedFallbackRule
        {
          get
          {
            // This is a double-checked test. The outer test skips the lock once the field is set,
            // and the inner test stops a second waiting thread from registering and binding again.
            // Without a project the fallback is never attempted.
            if (this.fallbackRule == null && this.configuredProject != null)
            {
              lock (this.locker)
              {
                if (this.fallbackRule == null)
                {
                  this.InitializeFallbackRule();
                }
              }
            }

            // The result is null when there is no project or when binding gave null; in the latter
            // case the next access tries again.
            return this.fallbackRule;
          }
        }

        /// <summary>
        /// Gets the rule using the specified catalog and rule binding parameters.
        /// </summary>
        /// <param name="catalog">The catalog.</param>
        /// <param name="file">The file.</param>
        /// <param name="itemType">Type of the item.</param>
        /// <param name="itemName">Name of the item.</param>
        /// <returns>
        /// <see cref="IRule"/> bound by parameters
        /// </returns>
        private static IRule GetRule(IPropertyPagesCatalog catalog, string file, string itemType, string itemName)
        {
            // This happens when catalogs has no entry for the context.
            if (catalog == null)
            {
                return null;
            }

            // The rule is bound by schema name. A null file, item type and item name bind the
            // project-level context, as the two-argument constructor passes.
            return catalog.BindToContext(SchemaName, file, itemType, itemName);
        }

        /// <summary>
        /// Gets the context file path.
        /// </summary>
        /// <param name="propertiesContext">The properties context.</param>
        /// <returns>Path of the context file</returns>
        private static string GetContextFile(IProjectPropertiesContext propertiesContext)
        {
            if (propertiesContext.IsProjectFile)
            {
                // passing project file path into rule to compiler doesn't contract project file rule context
                // for this reason, we null it out in this case
                return null;
            }
            else
            {
                return propertiesContext.File;
            }
        }

        /// <summary>
        /// Initializes the fallback rule.
        /// </summary>
        private void InitializeFallbackRule()
        {
          // Only the constructors that take a project set this field.
          if (this.configuredProject == null)
          {
            return;
          }

          // Reusing the parsed rule means the XAML is read once for all instances.
          Rule rule = deserializedFallbackRule;

          if (rule == null)
          {
            // The name must match the embedded resource exactly; GetManifestResourceStream returns
            // null when it does not.
            using (Stream ruleStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("XamlRuleToCode:none.xaml"))
            {
              // the SchemaReader.Load* methods ensure consistent schemas when using MEF.  In this case we are
              // loading the schema as a normal file because we are constructing an instance by hand (as a fallback),
              // so we need to give it a unique name.
              foreach (object item in ((IProjectSchemaNode)XamlServices.Load(ruleStream)).GetSchemaObjects(typeof(Rule)))
              {
                // This assumes GetSchemaObjects(typeof(Rule)) yields only Rule objects.
                Rule r = (Rule)item;

                // The match is case-insensitive, and only the first matching rule is taken.
                if (StringComparer.OrdinalIgnoreCase.Equals(r.Name, SchemaName))
                {
                  rule = r;

                  // The rule is renamed before caching, so every later instance and the bind at
                  // the end of this method use this name rather than "None".
                  rule.Name = "6f58be472b21b2ea67a71392a52e6a52b6a0c129c12baad106c592533ca2a139";
                  deserializedFallbackRule = rule;
                  break;
                }
              }
            }
          }

          // register the rule in the memory-only fallback catalog
          this.configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(rule, "FallbackRuleCodeGenerationContext");
          // This must use the same context name as the registration just above, or the catalog
          // will not hold the rule.
          IPropertyPagesCatalog catalog = this.configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");

          // assign the fallback rule via a binding in the fallback catalog
          this.fallbackRule = catalog.BindToContext(rule.Name, this.file, this.itemType, this.itemName);
        }
    }
}
