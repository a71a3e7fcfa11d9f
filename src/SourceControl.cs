/*
 * Wraps a property-page rule for the "SourceControl" schema and exposes its four source-control
 * properties as evaluated properties. The primary rule is either passed in directly or bound from
 * the catalog of a chosen context, using a file, item type and item name. Each getter asks the
 * primary rule first and then a fallback rule. The fallback is built on first need from the
 * embedded scc.xaml resource, registered as an additional rule definition, and bound through a
 * memory-only catalog. Without a ConfiguredProject there is no fallback, so an instance made from
 * a bare IRule reads only that rule.
 */
namespace BelraTor
{
    using global::System;
    using global::System.Collections.Immutable;
    using global::System.Linq;
    using global::System.Text;
    using global::Microsoft.VisualStudio.ProjectSystem;
    using global::Microsoft.VisualStudio.ProjectSystem.Properties;
    internal class SourceControl
    {
        /// <summary>
        /// Used both to bind the primary rule and to pick the matching rule, ignoring case, out of
        /// the embedded XAML.
        /// </summary>
        internal const string SchemaName = "SourceControl";
        internal const string PrimaryDataSourceItemType = null;
        internal const string PrimaryDataSourceLabel = "Globals";
        internal const string SccProjectNameProperty = "SccProjectName";
        internal const string SccProviderProperty = "SccProvider";
        internal const string SccAuxPathProperty = "SccAuxPath";
        internal const string SccLocalPathProperty = "SccLocalPath";
        /// <summary>
        /// Primary rule; when it is null, every getter reads from the fallback rule alone.
        /// </summary>
        private IRule rule;
        /// <summary>
        /// Binding target shared by the primary and fallback rules; null values mean project level.
        /// </summary>
        private string file;
        private string itemType;
        private string itemName;
        /// <summary>
        /// Null only for the bare-IRule constructor, which disables the fallback.
        /// </summary>
        private ConfiguredProject configuredProject;
        private IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;
        /// <summary>
        /// Assigned once per instance while locker is held.
        /// </summary>
        private IRule fallbackRule;
        private object locker = new object();
        internal SourceControl(IRule rule)
        {
            this.rule = rule;
        }
        /// <summary>
        /// Binds through the catalog stored under context; an absent entry gives a null primary
        /// rule. The lookup runs before the configuredProject null check, because the chained call
        /// executes first.
        /// </summary>
        internal SourceControl(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, string file, string itemType, string itemName) : this(GetRule(catalogs.GetValueOrDefault(context), file, itemType, itemName))
        {
            if (configuredProject == null)
            {
                throw new ArgumentNullException("configuredProject");
            }
            this.configuredProject = configuredProject;
            this.catalogs = catalogs;
            this.file = file;
            this.itemType = itemType;
            this.itemName = itemName;
        }
        /// <summary>
        /// The file, item type and item name come from the supplied rule, so the fallback binds to
        /// the same target; catalogs stays null here.
        /// </summary>
        internal SourceControl(IRule rule, ConfiguredProject configuredProject) : this(rule)
        {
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
            this.file = this.rule.File;
            this.itemType = this.rule.ItemType;
            this.itemName = this.rule.ItemName;
        }
        /// <summary>
        /// A project-file context becomes a null file and therefore a project-level binding.
        /// </summary>
        internal SourceControl(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, IProjectPropertiesContext propertyContext) : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }
        /// <summary>
        /// Project-level binding through the "Project" catalog.
        /// </summary>
        internal SourceControl(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs) : this(configuredProject, catalogs, "Project", null, null, null)
        {
        }
        /// <summary>
        /// Exposes only the primary rule, possibly null.
        /// </summary>
        public IRule Rule
        {
            get
            {
                return this.rule;
            }
        }
        /// <summary>
        /// Asks the primary rule, then the fallback rule if the property is missing. It returns
        /// null only when both fail or neither rule exists, and the cast throws for a property that
        /// is not an IEvaluatedProperty.
        /// </summary>
        internal IEvaluatedProperty SccProjectName
        {
            get
            {
                IRule rule = this.rule;
                if (rule == null)
                {
                    rule = this.GeneratedFallbackRule;
                }
                if (rule == null)
                {
                    return null;
                }
                // If the primary rule was null, rule is already the fallback, so the retry below
                // asks the same rule again.
                IEvaluatedProperty property = (IEvaluatedProperty)rule.GetProperty(SccProjectNameProperty);
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = (IEvaluatedProperty)rule.GetProperty(SccProjectNameProperty);
                }
                return property;
            }
        }
        /// <summary>
        /// Same primary-then-fallback lookup, applied to SccProvider.
        /// </summary>
        internal IEvaluatedProperty SccProvider
        {
            get
            {
                IRule rule = this.rule;
                if (rule == null)
                {
                    rule = this.GeneratedFallbackRule;
                }
                if (rule == null)
                {
                    return null;
                }
                IEvaluatedProperty property = (IEvaluatedProperty)rule.GetProperty(SccProviderProperty);
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = (IEvaluatedProperty)rule.GetProperty(SccProviderProperty);
                }
                return property;
            }
        }
        /// <summary>
        /// Same primary-then-fallback lookup, applied to SccAuxPath.
        /// </summary>
        internal IEvaluatedProperty SccAuxPath
        {
            get
            {
                IRule rule = this.rule;
                if (rule == null)
                {
                    rule = this.GeneratedFallbackRule;
                }
                if (rule == null)
                {
                    return null;
                }
                IEvaluatedProperty property = (IEvaluatedProperty)rule.GetProperty(SccAuxPathProperty);
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = (IEvaluatedProperty)rule.GetProperty(SccAuxPathProperty);
                }
                return property;
            }
        }
        /// <summary>
        /// Same primary-then-fallback lookup, applied to SccLocalPath.
        /// </summary>
        internal IEvaluatedProperty SccLocalPath
        {
            get
            {
                IRule rule = this.rule;
                if (rule == null)
                {
                    rule = this.GeneratedFallbackRule;
                }
                if (rule == null)
                {
                    return null;
                }
                IEvaluatedProperty property = (IEvaluatedProperty)rule.GetProperty(SccLocalPathProperty);
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = (IEvaluatedProperty)rule.GetProperty(SccLocalPathProperty);
                }
                return property;
            }
        }
        /// <summary>
        /// Double-checked lazy initialization. A thread that waited on the lock sees the rule
        /// already set and skips building it, while a null binding result leaves the field unset
        /// for a later retry.
        /// </summary>
        private IRule GeneratedFallbackRule
        {
            get
            {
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
                return this.fallbackRule;
            }
        }
        /// <summary>
        /// A missing catalog yields a null rule instead of an exception.
        /// </summary>
        private static IRule GetRule(IPropertyPagesCatalog catalog, string file, string itemType, string itemName)
        {
            if (catalog == null)
            {
                return null;
            }
            return catalog.BindToContext(SchemaName, file, itemType, itemName);
        }
        private static string GetContextFile(IProjectPropertiesContext propertiesContext)
        {
            if (propertiesContext.IsProjectFile)
            {
                return null;
            }
            return propertiesContext.File;
        }
        /// <summary>
        /// Parses the schema from the scc.xaml resource unless it is already cached, registers it,
        /// and binds it through the memory-only catalog of the same context name.
        /// </summary>
        private void InitializeFallbackRule()
        {
            if (this.configuredProject == null)
            {
                return;
            }
            // The static cache is shared across instances; once set, parsing is skipped and the
            // already renamed rule is reused.
            Microsoft.Build.Framework.XamlTypes.Rule rule = deserializedFallbackRule;
            if (rule == null)
            {
                global::System.IO.Stream stream = null;
                global::System.Reflection.Assembly executingAssembly = global::System.Reflection.Assembly.GetExecutingAssembly();
                try
                {
                    stream = executingAssembly.GetManifestResourceStream("XamlRuleToCode:scc.xaml");
                    foreach (Microsoft.Build.Framework.XamlTypes.Rule candidateRule in ((Microsoft.Build.Framework.XamlTypes.IProjectSchemaNode)global::System.Xaml.XamlServices.Load(stream)).GetSchemaObjects(typeof(Microsoft.Build.Framework.XamlTypes.Rule)))
                    {
                        if (global::System.StringComparer.OrdinalIgnoreCase.Equals(candidateRule.Name, SchemaName))
                        {
                            rule = candidateRule;
                            // Renamed before caching; the binding below uses rule.Name, so the
                            // fallback is bound under this name, not SchemaName.
                            rule.Name = "04bd2cf3833ff35053f38dc463f0bef0224c87d1410620c2b620d9a541594193";
                            deserializedFallbackRule = rule;
                            break;
                        }
                    }
                }
                finally
                {
                    // Disposal sits in the finally block, so it happens even if loading throws.
                    if (stream != null)
                    {
                        stream.Dispose();
                    }
                }
            }
            // Registered under the context name that is then used to fetch the memory-only
            // catalog.
            this.configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(rule, "FallbackRuleCodeGenerationContext");
            IPropertyPagesCatalog fallbackCatalog = this.configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // Binds with this instance's target, so fallback values describe the same file and
            // item as the primary rule.
            this.fallbackRule = fallbackCatalog.BindToContext(rule.Name, this.file, this.itemType, this.itemName);
        }
        /// <summary>
        /// Process-wide parsed and renamed rule, null until a load finds a match.
        /// </summary>
        private static Microsoft.Build.Framework.XamlTypes.Rule deserializedFallbackRule;
    }
}
