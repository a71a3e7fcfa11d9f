/*
 * Wraps a property-page rule for the "ResolvedSdkReference" schema and exposes eight of its
 * properties as evaluated properties. A constructor gets the primary rule in one of two ways: it
 * is passed in directly, or it is bound from the catalog registered for a context name, using a
 * file, item type and item name. Each getter reads the property from that primary rule. When the
 * rule or the property is missing, it reads from a fallback rule, which is built lazily from a
 * XAML resource embedded in the executing assembly. The fallback needs a ConfiguredProject, so an
 * instance built from a bare IRule never falls back.
 */
namespace BelraTor
{
    using global::System;
    using global::System.Collections.Immutable;
    using global::System.Linq;
    using global::System.Text;
    using global::Microsoft.VisualStudio.ProjectSystem;
    using global::Microsoft.VisualStudio.ProjectSystem.Properties;
    internal class ResolvedSdkReference
    {
        /// <summary>
        /// Schema name passed to BindToContext for the primary rule. It is also matched, ignoring
        /// case, against the rules in the embedded XAML when the fallback is built.
        /// </summary>
        internal const string SchemaName = "ResolvedSdkReference";
        internal const string PrimaryDataSourceItemType = "SDKReference";
        internal const string PrimaryDataSourceLabel = "";
        /// <summary>
        /// Names passed to GetProperty by the getters below; the same name is looked up in both the
        /// primary and the fallback rule.
        /// </summary>
        internal const string AppXLocationProperty = "AppXLocation";
        internal const string OriginalItemSpecProperty = "OriginalItemSpec";
        internal const string DisplayNameProperty = "DisplayName";
        internal const string FrameworkIdentityProperty = "FrameworkIdentity";
        internal const string CopyPayloadProperty = "CopyPayload";
        internal const string ExpandContentProperty = "ExpandContent";
        internal const string ExpandReferenceAssembliesProperty = "ExpandReferenceAssemblies";
        internal const string CopyLocalExpandedReferenceAssembliesProperty = "CopyLocalExpandedReferenceAssemblies";
        /// <summary>
        /// Primary rule. It is null when the context has no catalog or the catalog returned no
        /// rule, and then every getter goes straight to the fallback rule.
        /// </summary>
        private IRule rule;
        /// <summary>
        /// Binding target reused when the fallback rule is bound, so both rules describe the same
        /// file and item; null file, item type and item name bind at project level.
        /// </summary>
        private string file;
        private string itemType;
        private string itemName;
        /// <summary>
        /// Null only when the instance was built from a bare IRule; GeneratedFallbackRule then
        /// returns null and no fallback is tried.
        /// </summary>
        private ConfiguredProject configuredProject;
        private IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;
        /// <summary>
        /// Fallback rule for this instance, assigned by InitializeFallbackRule while locker is
        /// held.
        /// </summary>
        private IRule fallbackRule;
        /// <summary>
        /// Guards fallback initialization for this instance only.
        /// </summary>
        private object locker = new object();
        /// <summary>
        /// Stores the rule without checks; here configuredProject stays null, so a null rule makes
        /// every getter return null.
        /// </summary>
        internal ResolvedSdkReference(IRule rule)
        {
            this.rule = rule;
        }
        /// <summary>
        /// Binds the primary rule through the catalog stored under context; if the dictionary has
        /// no entry for that context, GetRule receives null and the primary rule is null. The
        /// chained call runs before the null check below, so the catalog lookup happens even when
        /// configuredProject is null.
        /// </summary>
        internal ResolvedSdkReference(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, string file, string itemType, string itemName) : this(GetRule(catalogs.GetValueOrDefault(context), file, itemType, itemName))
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
        /// Takes the binding target from the supplied rule, so a later fallback binds to the same
        /// file, item type and item name; the catalogs field stays null on this path.
        /// </summary>
        internal ResolvedSdkReference(IRule rule, ConfiguredProject configuredProject) : this(rule)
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
        /// GetContextFile turns a project-file context into a null file, so such a context binds at
        /// project level, as the two-argument constructor does.
        /// </summary>
        internal ResolvedSdkReference(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, IProjectPropertiesContext propertyContext) : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }
        /// <summary>
        /// Project-level binding: the "Project" catalog with null file, item type and item name.
        /// </summary>
        internal ResolvedSdkReference(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs) : this(configuredProject, catalogs, "Project", null, null, null)
        {
        }
        /// <summary>
        /// Returns only the primary rule, which may be null; the fallback rule is never exposed
        /// here.
        /// </summary>
        public IRule Rule
        {
            get
            {
                return this.rule;
            }
        }
        /// <summary>
        /// Lookup order is the primary rule, then the fallback rule. For example, if the primary
        /// rule exists but has no AppXLocation and a project is present, the first GetProperty
        /// gives null and the second asks the fallback rule. The result is null only when neither
        /// rule yields the property; the explicit cast throws if a rule returns a property that is
        /// not an IEvaluatedProperty.
        /// </summary>
        internal IEvaluatedProperty AppXLocation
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
                // When the primary rule was null, rule already holds the fallback here, so the
                // retry below repeats the same lookup on the same rule.
                IEvaluatedProperty property = (IEvaluatedProperty)rule.GetProperty(AppXLocationProperty);
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = (IEvaluatedProperty)rule.GetProperty(AppXLocationProperty);
                }
                return property;
            }
        }
        /// <summary>
        /// Same primary-then-fallback lookup as AppXLocation, applied to OriginalItemSpec.
        /// </summary>
        internal IEvaluatedProperty OriginalItemSpec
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
                IEvaluatedProperty property = (IEvaluatedProperty)rule.GetProperty(OriginalItemSpecProperty);
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = (IEvaluatedProperty)rule.GetProperty(OriginalItemSpecProperty);
                }
                return property;
            }
        }
        internal IEvaluatedProperty DisplayName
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
                IEvaluatedProperty property = (IEvaluatedProperty)rule.GetProperty(DisplayNameProperty);
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = (IEvaluatedProperty)rule.GetProperty(DisplayNameProperty);
                }
                return property;
            }
        }
        internal IEvaluatedProperty FrameworkIdentity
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
                IEvaluatedProperty property = (IEvaluatedProperty)rule.GetProperty(FrameworkIdentityProperty);
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = (IEvaluatedProperty)rule.GetProperty(FrameworkIdentityProperty);
                }
                return property;
            }
        }
        /// <summary>
        /// Same primary-then-fallback lookup, applied to CopyPayload; each getter resolves the
        /// fallback separately, but it is built only once per instance.
        /// </summary>
        internal IEvaluatedProperty CopyPayload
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
                IEvaluatedProperty property = (IEvaluatedProperty)rule.GetProperty(CopyPayloadProperty);
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = (IEvaluatedProperty)rule.GetProperty(CopyPayloadProperty);
                }
                return property;
            }
        }
        internal IEvaluatedProperty ExpandContent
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
                IEvaluatedProperty property = (IEvaluatedProperty)rule.GetProperty(ExpandContentProperty);
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = (IEvaluatedProperty)rule.GetProperty(ExpandContentProperty);
                }
                return property;
            }
        }
        internal IEvaluatedProperty ExpandReferenceAssemblies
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
                IEvaluatedProperty property = (IEvaluatedProperty)rule.GetProperty(ExpandReferenceAssembliesProperty);
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = (IEvaluatedProperty)rule.GetProperty(ExpandReferenceAssembliesProperty);
                }
                return property;
            }
        }
        internal IEvaluatedProperty CopyLocalExpandedReferenceAssemblies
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
                IEvaluatedProperty property = (IEvaluatedProperty)rule.GetProperty(CopyLocalExpandedReferenceAssembliesProperty);
                if (property == null && this.GeneratedFallbackRule != null)
                {
                    rule = this.GeneratedFallbackRule;
                    property = (IEvaluatedProperty)rule.GetProperty(CopyLocalExpandedReferenceAssembliesProperty);
                }
                return property;
            }
        }
        /// <summary>
        /// Double-checked lazy initialization: the unlocked test skips the lock once the rule
        /// exists, and the second test under the lock keeps a thread that waited from building it
        /// again. If binding yields null, fallbackRule stays null and the next access runs
        /// initialization again.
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
        /// Returns null for a missing catalog instead of throwing, which is how an instance can end
        /// up without a primary rule.
        /// </summary>
        private static IRule GetRule(IPropertyPagesCatalog catalog, string file, string itemType, string itemName)
        {
            if (catalog == null)
            {
                return null;
            }
            return catalog.BindToContext(SchemaName, file, itemType, itemName);
        }
        /// <summary>
        /// A project-file context yields a null file, so binding targets the project rather than a
        /// named file.
        /// </summary>
        private static string GetContextFile(IProjectPropertiesContext propertiesContext)
        {
            if (propertiesContext.IsProjectFile)
            {
                return null;
            }
            return propertiesContext.File;
        }
        /// <summary>
        /// Builds the fallback rule in three steps. It parses the schema from the embedded resource
        /// or reuses the static copy, registers it as an additional rule definition, and then binds
        /// it through the memory-only catalog of that same context name.
        /// </summary>
        private void InitializeFallbackRule()
        {
            if (this.configuredProject == null)
            {
                return;
            }
            // The static cache is shared by every instance of this class; once it is set, later
            // initializations skip parsing and reuse the already renamed rule.
            Microsoft.Build.Framework.XamlTypes.Rule rule = deserializedFallbackRule;
            if (rule == null)
            {
                global::System.IO.Stream stream = null;
                global::System.Reflection.Assembly executingAssembly = global::System.Reflection.Assembly.GetExecutingAssembly();
                try
                {
                    // Loads the embedded XAML and scans its Rule schema objects for the one whose
                    // name equals SchemaName, ignoring case; the first match ends the loop.
                    stream = executingAssembly.GetManifestResourceStream("XamlRuleToCode:resolvedsdkreference.xaml");
                    foreach (Microsoft.Build.Framework.XamlTypes.Rule candidateRule in ((Microsoft.Build.Framework.XamlTypes.IProjectSchemaNode)global::System.Xaml.XamlServices.Load(stream)).GetSchemaObjects(typeof(Microsoft.Build.Framework.XamlTypes.Rule)))
                    {
                        if (global::System.StringComparer.OrdinalIgnoreCase.Equals(candidateRule.Name, SchemaName))
                        {
                            rule = candidateRule;
                            // The rule is renamed before it is cached, and the binding below uses
                            // rule.Name, so the fallback is bound under this replaced name rather
                            // than SchemaName.
                            rule.Name = "87f324f252ba7731771efb853ca7176b275abeaedb5a16dd0242de4922ef3147";
                            deserializedFallbackRule = rule;
                            break;
                        }
                    }
                }
                finally
                {
                    // Runs in the finally block, so the stream is disposed even when XAML loading
                    // or the scan throws.
                    if (stream != null)
                    {
                        stream.Dispose();
                    }
                }
            }
            // The definition is registered under the same context name that is then used to fetch
            // the memory-only catalog, and that catalog binds the rule by its name.
            this.configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(rule, "FallbackRuleCodeGenerationContext");
            IPropertyPagesCatalog fallbackCatalog = this.configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // Binds with this instance's file, item type and item name, so fallback values
            // describe the same target as the primary rule.
            this.fallbackRule = fallbackCatalog.BindToContext(rule.Name, this.file, this.itemType, this.itemName);
        }
        /// <summary>
        /// Process-wide cache of the parsed and renamed rule; it stays null until a load finds a
        /// matching rule.
        /// </summary>
        private static Microsoft.Build.Framework.XamlTypes.Rule deserializedFallbackRule;
    }
}
