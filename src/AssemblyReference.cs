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
    /// Typed access to the "AssemblyReference" schema for reference items. Each getter checks the
    /// bound rule first, then a fallback rule built from XAML embedded in this assembly. It returns
    /// null when neither rule defines the property.
    /// </summary>
    internal class AssemblyReference
    {
        /// <summary>
        /// This field is static, so one parsed and renamed Rule serves every instance.
        /// </summary>
        private static Rule deserializedFallbackRule;

        /// <summary>
        /// There is one lock per instance, and it guards only this instance's fallbackRule.
        /// </summary>
        private object locker = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyReference"/> class.
        /// </summary>
        /// <param name="rule">The rule.</param>
        internal AssemblyReference(IRule rule)
        {
            // The rule may be null. Built this way alone, the helper has no project, so the
            // fallback is never created and getters return null whenever rule is null.
            this.rule = rule;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyReference"/> class.
        /// </summary>
        /// <param name="configuredProject">The configured project.</param>
        /// <param name="catalogs">The catalogs.</param>
        /// <param name="context">The context.</param>
        /// <param name="file">The file.</param>
        /// <param name="itemType">Type of the item.</param>
        /// <param name="itemName">Name of the item.</param>
        /// <exception cref="System.ArgumentNullException">configuredProject</exception>
        internal AssemblyReference(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, string file, string itemType, string itemName)
        : this(GetRule(catalogs.GetValueOrDefault(context), file, itemType, itemName))
        {
            // The base call has already run GetRule by this point. A context with no catalog in
            // catalogs yields a null rule here.
            if (configuredProject == null)
            {
                throw new ArgumentNullException("configuredProject");
            }

            // These are kept so the fallback binding later targets the same file, item type and
            // item name.
            this.configuredProject = configuredProject;
            this.catalogs = catalogs;
            this.file = file;
            this.itemType = itemType;
            this.itemName = itemName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyReference"/> class.
        /// </summary>
        /// <param name="rule">The rule.</param>
        /// <param name="configuredProject">The configured project.</param>
        internal AssemblyReference(IRule rule, ConfiguredProject configuredProject)
            : this(rule)
        {
            // This is checked after this(rule) has already assigned the field.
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
            // These are copied from the rule so the fallback binds to the same item as the
            // supplied rule.
            this.file = this.rule.File;
            this.itemType = this.rule.ItemType;
            this.itemName = this.rule.ItemName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyReference"/> class.
        /// </summary>
        /// <param name="configuredProject">The configured project.</param>
        /// <param name="catalogs">The catalogs.</param>
        /// <param name="context">The context.</param>
        /// <param name="propertyContext">The property context.</param>
        internal AssemblyReference(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, IProjectPropertiesContext propertyContext)
            : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyReference"/> class.
        /// </summary>
        /// <param name="configuredProject">The configured project.</param>
        /// <param name="catalogs">The catalogs.</param>
        internal AssemblyReference(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs)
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
                // This is null when no catalog matched the context; the getters then use the
                // fallback.
                return this.rule;
            }
        }

        /// <summary>
        /// Gets the descriptor for the <c>Aliases</c> property in the <c>AssemblyReference</c> context.
        /// </summary>
        internal IEvaluatedProperty Aliases
        {
          get
          {
            // With no bound rule, the fallback is the only source.
            IRule source = rule ?? this.GeneratedFallbackRule;
            if (source == null)
            {
              return null;
            }

            // The explicit cast raises InvalidCastException for a property that is not an
            // IEvaluatedProperty.
            IEvaluatedProperty property = (IEvaluatedProperty)source.GetProperty(AliasesProperty);

            // A property missing from the bound rule is requested from the fallback. If source is
            // the fallback already, this repeats the same lookup and yields null again.
            if (property == null && this.GeneratedFallbackRule != null)
            {
              property = (IEvaluatedProperty)this.GeneratedFallbackRule.GetProperty(AliasesProperty);
            }

            return property;
          }
        }
        /// <summary>
        /// Gets the descriptor for the <c>CopyLocal</c> property in the <c>AssemblyReference</c> context.
        /// </summary>
        internal IEvaluatedProperty CopyLocal
        {
          get
          {
            // Every getter from here on follows the Aliases lookup order: bound rule first, then
            // the fallback, with null when neither has the property.
            IRule source = rule ?? this.GeneratedFallbackRule;
            if (source == null)
            {
              return null;
            }

            IEvaluatedProperty property = (IEvaluatedProperty)source.GetProperty(CopyLocalProperty);

            if (property == null && this.GeneratedFallbackRule != null)
            {
              property = (IEvaluatedProperty)this.GeneratedFallbackRule.GetProperty(CopyLocalProperty);
            }

            return property;
          }
        }
        /// <summary>
        /// Gets the descriptor for the <c>EmbedInteropTypes</c> property in the <c>AssemblyReference</c> context.
        /// </summary>
        internal IEvaluatedProperty EmbedInteropTypes
        {
          get
          {
            IRule source = rule ?? this.GeneratedFallbackRule;
            if (source == null)
            {
              return null;
            }

            IEvaluatedProperty property = (IEvaluatedProperty)source.GetProperty(EmbedInteropTypesProperty);

            if (property == null && this.GeneratedFallbackRule != null)
            {
              property = (IEvaluatedProperty)this.GeneratedFallbackRule.GetProperty(EmbedInteropTypesProperty);
            }

            return property;
          }
        }
        /// <summary>
        /// Gets the descriptor for the <c>SpecificVersion</c> property in the <c>AssemblyReference</c> context.
        /// </summary>
        internal IEvaluatedProperty SpecificVersion
        {
          get
          {
            IRule source = rule ?? this.GeneratedFallbackRule;
            if (source == null)
            {
              return null;
            }

            IEvaluatedProperty property = (IEvaluatedProperty)source.GetProperty(SpecificVersionProperty);

            if (property == null && this.GeneratedFallbackRule != null)
            {
              property = (IEvaluatedProperty)this.GeneratedFallbackRule.GetProperty(SpecificVersionProperty);
            }

            return property;
          }
        }
        /// <summary>
        /// Gets the descriptor for the <c>RequiredTargetFramework</c> property in the <c>AssemblyReference</c> context.
        /// </summary>
        internal IEvaluatedProperty RequiredTargetFramework
        {
          get
          {
            IRule source = rule ?? this.GeneratedFallbackRule;
            if (source == null)
            {
              return null;
            }

            IEvaluatedProperty property = (IEvaluatedProperty)source.GetProperty(RequiredTargetFrameworkProperty);

            if (property == null && this.GeneratedFallbackRule != null)
            {
              property = (IEvaluatedProperty)this.GeneratedFallbackRule.GetProperty(RequiredTargetFrameworkProperty);
            }

            return property;
          }
        }
        /// <summary>
        /// Gets the descriptor for the <c>HintPath</c> property in the <c>AssemblyReference</c> context.
        /// </summary>
        internal IEvaluatedProperty HintPath
        {
          get
          {
            IRule source = rule ?? this.GeneratedFallbackRule;
            if (source == null)
            {
              return null;
            }

            IEvaluatedProperty property = (IEvaluatedProperty)source.GetProperty(HintPathProperty);

            if (property == null && this.GeneratedFallbackRule != null)
            {
              property = (IEvaluatedProperty)this.GeneratedFallbackRule.GetProperty(HintPathProperty);
            }

            return property;
          }
        }
        /// <summary>
        /// Gets the descriptor for the <c>SDKName</c> property in the <c>AssemblyReference</c> context.
        /// </summary>
        internal IEvaluatedProperty SDKName
        {
          get
          {
            IRule source = rule ?? this.GeneratedFallbackRule;
            if (source == null)
            {
              return null;
            }

            IEvaluatedProperty property = (IEvaluatedProperty)source.GetProperty(SDKNameProperty);

            if (property == null && this.GeneratedFallbackRule != null)
            {
              property = (IEvaluatedProperty)this.GeneratedFallbackRule.GetProperty(SDKNameProperty);
            }

            return property;
          }
        }
        /// <summary>
        /// Gets the descriptor for the <c>IsWinMDFile</c> property in the <c>AssemblyReference</c> context.
        /// </summary>
        internal IEvaluatedProperty IsWinMDFile
        {
          get
          {
            IRule source = rule ?? this.GeneratedFallbackRule;
            if (source == null)
            {
              return null;
            }

            IEvaluatedProperty property = (IEvaluatedProperty)source.GetProperty(IsWinMDFileProperty);

            if (property == null && this.GeneratedFallbackRule != null)
            {
              property = (IEvaluatedProperty)this.GeneratedFallbackRule.GetProperty(IsWinMDFileProperty);
            }

            return property;
          }
        }

        /// <summary>
        /// Gets the schema name this class encapsulates.
        /// </summary>
        internal const string SchemaName = "AssemblyReference";

        /// <summary>
        /// Gets the name of the primary data source item type this class encapsulates.
        /// </summary>
        internal const string PrimaryDataSourceItemType = "Reference";

        /// <summary>
        /// Gets the unevaluated include value  of the primary data source this class encapsulates.
        /// </summary>
        internal const string PrimaryDataSourceLabel = "";

        /// <summary>
        /// Gets the name of the <c>Aliases</c> property.
        /// </summary>
        internal const string AliasesProperty = "Aliases";

        /// <summary>
        /// Gets the name of the <c>CopyLocal</c> property.
        /// </summary>
        internal const string CopyLocalProperty = "CopyLocal";

        /// <summary>
        /// Gets the name of the <c>EmbedInteropTypes</c> property.
        /// </summary>
        internal const string EmbedInteropTypesProperty = "EmbedInteropTypes";

        /// <summary>
        /// Gets the name of the <c>SpecificVersion</c> property.
        /// </summary>
        internal const string SpecificVersionProperty = "SpecificVersion";

        /// <summary>
        /// Gets the name of the <c>RequiredTargetFramework</c> property.
        /// </summary>
        internal const string RequiredTargetFrameworkProperty = "RequiredTargetFramework";

        /// <summary>
        /// Gets the name of the <c>HintPath</c> property.
        /// </summary>
        internal const string HintPathProperty = "HintPath";

        /// <summary>
        /// Gets the name of the <c>SDKName</c> property.
        /// </summary>
        internal const string SDKNameProperty = "SDKName";

        /// <summary>
        /// Gets the name of the <c>IsWinMDFile</c> property.
        /// </summary>
        internal const string IsWinMDFileProperty = "IsWinMDFile";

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
            // This is double-checked locking. The outer test avoids locking once the rule exists,
            // and the inner test keeps a thread that waited on the lock from registering and
            // binding a second time.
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

            // This stays null without a project. If binding returned null, the next access retries
            // initialization.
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
            // A null catalog comes from a context key that is absent in catalogs.
            if (catalog == null)
            {
                return null;
            }

            // The rule is bound by the schema name "AssemblyReference", not by the item type
            // "Reference". A null file, item type and item name select the project-level context.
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
          // Only the constructors taking a project set this field.
          if (this.configuredProject == null)
          {
            return;
          }

          // A cached rule skips reading and parsing the resource again.
          Rule rule = deserializedFallbackRule;

          if (rule == null)
          {
            // The resource name must match exactly; a missing resource makes
            // GetManifestResourceStream return null.
            using (Stream ruleStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("XamlRuleToCode:assemblyreference.xaml"))
            {
              // the SchemaReader.Load* methods ensure consistent schemas when using MEF.  In this case we are
              // loading the schema as a normal file because we are constructing an instance by hand (as a fallback),
              // so we need to give it a unique name.
              foreach (object item in ((IProjectSchemaNode)XamlServices.Load(ruleStream)).GetSchemaObjects(typeof(Rule)))
              {
                // This assumes GetSchemaObjects(typeof(Rule)) yields only Rule objects.
                Rule r = (Rule)item;

                // The comparison is ordinal and case-insensitive, and the first match ends the
                // loop.
                if (StringComparer.OrdinalIgnoreCase.Equals(r.Name, SchemaName))
                {
                  rule = r;

                  // The rule is renamed before caching, so later instances and the final bind all
                  // use this name instead of "AssemblyReference".
                  rule.Name = "46607c380d2bce01a966b82cc1adb40377b515be2b520ca5b9fd6e7fe4577370";
                  // The rule is cached only after the rename, so instances reading the cache get
                  // the renamed object.
                  deserializedFallbackRule = rule;
                  break;
                }
              }
            }
          }

          // register the rule in the memory-only fallback catalog
          this.configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(rule, "FallbackRuleCodeGenerationContext");
          // The context name must equal the one used for AddRuleDefinition above, or the rule is
          // not in this catalog and the bind below cannot find it.
          IPropertyPagesCatalog catalog = this.configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");

          // assign the fallback rule via a binding in the fallback catalog
          this.fallbackRule = catalog.BindToContext(rule.Name, this.file, this.itemType, this.itemName);
        }
    }
}
