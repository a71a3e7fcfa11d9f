/*
 * Wraps a project-system rule bound to the ResolvedProjectReference schema and exposes its named
 * properties as IEvaluatedProperty values. The constructors either take a rule that is already
 * bound, or pick a property-pages catalog by context name and bind the rule from it, keeping the
 * file, item type and item name they used. Each property getter asks the primary rule first. When
 * that rule is null or lacks the property, the getter falls back to a rule loaded lazily from an
 * embedded XAML resource, registered with the configured project and bound to the same file and
 * item. The parsed XAML rule is cached in a static field for all instances, while the bound
 * fallback rule is cached per instance under a lock.
 */
namespace BelraTor
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Xaml;
    using Microsoft.VisualStudio.ProjectSystem.Properties;

    /// <summary>
    /// Holds up to two rule sources: the primary rule, and a fallback rule that can only be built
    /// when a configured project was supplied.
    /// </summary>
    internal class ResolvedProjectReference
    {
        /// <summary>
        /// Parsed from the embedded resource and reused across instances; once set,
        /// InitializeFallbackRule skips reading the stream. It holds the renamed rule, so later
        /// binds use the replacement name.
        /// </summary>
        private static global::Microsoft.Build.Framework.XamlTypes.Rule deserializedFallbackRule;        
        
        /// <summary>
        /// Schema name passed to BindToContext for the primary rule, and also the name matched
        /// case-insensitively against the rules in the embedded XAML when choosing the fallback.
        /// </summary>
        internal const string SchemaName = "ResolvedProjectReference";
        internal const string PrimaryDataSourceItemType = "ProjectReference";
        internal const string PrimaryDataSourceLabel = "";
        /// <summary>
        /// Each property-name constant is the key its getter passes to GetProperty on both the
        /// primary and the fallback rule; changing one changes which rule property is read.
        /// </summary>
        internal const string AliasesProperty = "Aliases";
        internal const string CopyLocalProperty = "CopyLocal";
        internal const string CultureProperty = "Culture";
        internal const string DescriptionProperty = "Description";
        internal const string EmbedInteropTypesProperty = "EmbedInteropTypes";
        internal const string FileTypeProperty = "FileType";
        internal const string IdentityProperty = "Identity";
        internal const string ResolvedPathProperty = "ResolvedPath";
        internal const string RuntimeVersionProperty = "RuntimeVersion";
        internal const string SpecificVersionProperty = "SpecificVersion";
        internal const string StrongNameProperty = "StrongName";
        internal const string VersionProperty = "Version";
        internal const string RequiredTargetFrameworkProperty = "RequiredTargetFramework";
        internal const string HintPathProperty = "HintPath";
        internal const string SDKIdentityProperty = "SDKIdentity";
        internal const string IsWinMDFileProperty = "IsWinMDFile";
        internal const string WinMDFileProperty = "WinMDFile";
        internal const string OriginalItemSpecProperty = "OriginalItemSpec";
        internal const string FusionNameProperty = "FusionName";
        internal const string NameProperty = "Name";

        /// <summary>
        /// Primary rule; null when the catalog for the requested context is absent, in which case
        /// every getter goes straight to the fallback.
        /// </summary>
        private IRule rule;
        /// <summary>
        /// Binding coordinates kept so the fallback rule is bound to the same item as the primary
        /// one. A null file is what GetContextFile yields for the project file, and what the
        /// catalogs-only constructor passes.
        /// </summary>
        private string file;
        private string itemType;
        private string itemName;
        /// <summary>
        /// Needed for the fallback path: while it is null, GeneratedFallbackRule returns null and
        /// InitializeFallbackRule returns at once.
        /// </summary>
        private Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject;
        /// <summary>
        /// Lock object for the one-time binding of fallbackRule within this instance.
        /// </summary>
        private object locker = new object();
        /// <summary>
        /// Catalogs keyed by context name, as given to the constructor that picks one with
        /// GetValueOrDefault.
        /// </summary>
        private System.Collections.Immutable.IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;

        /// <summary>
        /// Per-instance fallback rule, bound on first need by GeneratedFallbackRule and kept
        /// afterward.
        /// </summary>
        private IRule fallbackRule;
        
        /// <summary>
        /// Wraps an existing rule only. With no configured project the fallback is never built, so
        /// getters return null whenever this rule is null or lacks the property.
        /// </summary>
        internal ResolvedProjectReference(IRule rule)
        {
            this.rule = rule;
        }
        
        /// <summary>
        /// Looks up the catalog for context (null when the key is absent), binds the
        /// ResolvedProjectReference schema from it through the chained constructor, then stores the
        /// binding coordinates for a later fallback bind. The chained call runs first, so GetRule
        /// is evaluated before configuredProject is checked.
        /// </summary>
        internal ResolvedProjectReference(Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, System.Collections.Immutable.IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, string file, string itemType, string itemName)
            : this(GetRule(catalogs.GetValueOrDefault(context), file, itemType, itemName))
        {
            if (configuredProject == null)
            {
                throw new System.ArgumentNullException("configuredProject");
            }
            this.configuredProject = configuredProject;
            this.catalogs = catalogs;
            this.file = file;
            this.itemType = itemType;
            this.itemName = itemName;
        }

        /// <summary>
        /// Uses a rule the caller already bound and copies its File, ItemType and ItemName, so a
        /// later fallback bind targets the same item. Both arguments must be non-null.
        /// </summary>
        internal ResolvedProjectReference(IRule rule, Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject)
            : this(rule)
        {
            if (rule == null)
            {
                throw new System.ArgumentNullException("rule");
            }
            if (configuredProject == null)
            {
                throw new System.ArgumentNullException("configuredProject");
            }
            this.configuredProject = configuredProject;

            // Sets the same rule the chained constructor stored; the reads that follow rely on it
            // being non-null, which the check above ensures.
            this.rule = rule;
            this.file = this.rule.File;
            this.itemType = this.rule.ItemType;
            this.itemName = this.rule.ItemName;
        }
        
        /// <summary>
        /// Takes the binding coordinates from a properties context: the file becomes null for the
        /// project file, and the item type and name come straight from the context.
        /// </summary>
        internal ResolvedProjectReference(Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, System.Collections.Immutable.IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, IProjectPropertiesContext propertyContext)
            : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }
        
        /// <summary>
        /// Binds at project scope, using the catalog stored under "Project" with a null file, item
        /// type and item name.
        /// </summary>
        internal ResolvedProjectReference(Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, System.Collections.Immutable.IImmutableDictionary<string, IPropertyPagesCatalog> catalogs)
            : this(configuredProject, catalogs, "Project", null, null, null)
        {
        }
        
        /// <summary>
        /// Returns the primary rule only, never the fallback, so it can be null even when the
        /// getters return values.
        /// </summary>
        public IRule Rule
        {
            get
            {
                return this.rule;
            }
        }
        
        /// <summary>
        /// Resolution order used by every getter: use the primary rule, or the fallback when the
        /// primary is null, and return null if neither exists. If the chosen rule lacks the
        /// property and a fallback exists, ask the fallback. Example: primary null and fallback
        /// lacking Aliases leads to the fallback being queried twice and null being returned.
        /// </summary>
        internal IEvaluatedProperty Aliases
        {
            get
            {
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = this.GeneratedFallbackRule;
                }
                if ((rule == null))
                {
                    return null;
                }
                // A null result passes through the cast and reaches the fallback check. A property
                // that exists but is not an IEvaluatedProperty makes the cast throw
                // InvalidCastException.
                IEvaluatedProperty property = ((IEvaluatedProperty)(rule.GetProperty(AliasesProperty)));
                // Reading GeneratedFallbackRule here can trigger the one-time load and bind even
                // when the primary rule exists.
                if (((property == null) 
                            && ((this.GeneratedFallbackRule == null) == false)))
                {
                    rule = this.GeneratedFallbackRule;
                    property = ((IEvaluatedProperty)(rule.GetProperty(AliasesProperty)));
                }
                return property;
            }
        }
        
        /// <summary>
        /// Reads CopyLocal with the same primary-then-fallback order; it is null only when no rule
        /// exists or neither rule defines the property.
        /// </summary>
        internal IEvaluatedProperty CopyLocal
        {
            get
            {
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = this.GeneratedFallbackRule;
                }
                if ((rule == null))
                {
                    return null;
                }
                IEvaluatedProperty property = ((IEvaluatedProperty)(rule.GetProperty(CopyLocalProperty)));
                if (((property == null) 
                            && ((this.GeneratedFallbackRule == null) == false)))
                {
                    rule = this.GeneratedFallbackRule;
                    property = ((IEvaluatedProperty)(rule.GetProperty(CopyLocalProperty)));
                }
                return property;
            }
        }
        
        /// <summary>
        /// Culture is resolved the same way; a primary rule that defines it means the fallback is
        /// consulted only to see whether it exists.
        /// </summary>
        internal IEvaluatedProperty Culture
        {
            get
            {
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = this.GeneratedFallbackRule;
                }
                if ((rule == null))
                {
                    return null;
                }
                IEvaluatedProperty property = ((IEvaluatedProperty)(rule.GetProperty(CultureProperty)));
                if (((property == null) 
                            && ((this.GeneratedFallbackRule == null) == false)))
                {
                    rule = this.GeneratedFallbackRule;
                    property = ((IEvaluatedProperty)(rule.GetProperty(CultureProperty)));
                }
                return property;
            }
        }
        
        /// <summary>
        /// Description follows the same two-step lookup, so the value may come from the fallback
        /// even when a primary rule is bound.
        /// </summary>
        internal IEvaluatedProperty Description
        {
            get
            {
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = this.GeneratedFallbackRule;
                }
                if ((rule == null))
                {
                    return null;
                }
                IEvaluatedProperty property = ((IEvaluatedProperty)(rule.GetProperty(DescriptionProperty)));
                if (((property == null) 
                            && ((this.GeneratedFallbackRule == null) == false)))
                {
                    rule = this.GeneratedFallbackRule;
                    property = ((IEvaluatedProperty)(rule.GetProperty(DescriptionProperty)));
                }
                return property;
            }
        }
        
        /// <summary>
        /// EmbedInteropTypes is looked up under its constant in the primary rule, then in the
        /// fallback when that lookup gives null.
        /// </summary>
        internal IEvaluatedProperty EmbedInteropTypes
        {
            get
            {
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = this.GeneratedFallbackRule;
                }
                if ((rule == null))
                {
                    return null;
                }
                IEvaluatedProperty property = ((IEvaluatedProperty)(rule.GetProperty(EmbedInteropTypesProperty)));
                if (((property == null) 
                            && ((this.GeneratedFallbackRule == null) == false)))
                {
                    rule = this.GeneratedFallbackRule;
                    property = ((IEvaluatedProperty)(rule.GetProperty(EmbedInteropTypesProperty)));
                }
                return property;
            }
        }
        
        /// <summary>
        /// FileType is resolved by the same order; the FileTypeValues constants below list the
        /// values this property can be compared against.
        /// </summary>
        internal IEvaluatedProperty FileType
        {
            get
            {
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = this.GeneratedFallbackRule;
                }
                if ((rule == null))
                {
                    return null;
                }
                IEvaluatedProperty property = ((IEvaluatedProperty)(rule.GetProperty(FileTypeProperty)));
                if (((property == null) 
                            && ((this.GeneratedFallbackRule == null) == false)))
                {
                    rule = this.GeneratedFallbackRule;
                    property = ((IEvaluatedProperty)(rule.GetProperty(FileTypeProperty)));
                }
                return property;
            }
        }
        
        /// <summary>
        /// Identity uses the same lookup; with no configured project, only the primary rule is ever
        /// asked.
        /// </summary>
        internal IEvaluatedProperty Identity
        {
            get
            {
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = this.GeneratedFallbackRule;
                }
                if ((rule == null))
                {
                    return null;
                }
                IEvaluatedProperty property = ((IEvaluatedProperty)(rule.GetProperty(IdentityProperty)));
                if (((property == null) 
                            && ((this.GeneratedFallbackRule == null) == false)))
                {
                    rule = this.GeneratedFallbackRule;
                    property = ((IEvaluatedProperty)(rule.GetProperty(IdentityProperty)));
                }
                return property;
            }
        }
        
        /// <summary>
        /// ResolvedPath is read from the primary rule first; if that rule is null or lacks it, the
        /// lazily bound fallback is used.
        /// </summary>
        internal IEvaluatedProperty ResolvedPath
        {
            get
            {
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = this.GeneratedFallbackRule;
                }
                if ((rule == null))
                {
                    return null;
                }
                IEvaluatedProperty property = ((IEvaluatedProperty)(rule.GetProperty(ResolvedPathProperty)));
                if (((property == null) 
                            && ((this.GeneratedFallbackRule == null) == false)))
                {
                    rule = this.GeneratedFallbackRule;
                    property = ((IEvaluatedProperty)(rule.GetProperty(ResolvedPathProperty)));
                }
                return property;
            }
        }
        
        /// <summary>
        /// RuntimeVersion follows the shared order; the first access on an instance may load the
        /// embedded resource.
        /// </summary>
        internal IEvaluatedProperty RuntimeVersion
        {
            get
            {
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = this.GeneratedFallbackRule;
                }
                if ((rule == null))
                {
                    return null;
                }
                IEvaluatedProperty property = ((IEvaluatedProperty)(rule.GetProperty(RuntimeVersionProperty)));
                if (((property == null) 
                            && ((this.GeneratedFallbackRule == null) == false)))
                {
                    rule = this.GeneratedFallbackRule;
                    property = ((IEvaluatedProperty)(rule.GetProperty(RuntimeVersionProperty)));
                }
                return property;
            }
        }
        
        /// <summary>
        /// SpecificVersion is resolved like the others, returning null when neither rule defines
        /// it.
        /// </summary>
        internal IEvaluatedProperty SpecificVersion
        {
            get
            {
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = this.GeneratedFallbackRule;
                }
                if ((rule == null))
                {
                    return null;
                }
                IEvaluatedProperty property = ((IEvaluatedProperty)(rule.GetProperty(SpecificVersionProperty)));
                if (((property == null) 
                            && ((this.GeneratedFallbackRule == null) == false)))
                {
                    rule = this.GeneratedFallbackRule;
                    property = ((IEvaluatedProperty)(rule.GetProperty(SpecificVersionProperty)));
                }
                return property;
            }
        }
        
        /// <summary>
        /// StrongName is looked up in the primary rule, then the fallback, under the
        /// StrongNameProperty key.
        /// </summary>
        internal IEvaluatedProperty StrongName
        {
            get
            {
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = this.GeneratedFallbackRule;
                }
                if ((rule == null))
                {
                    return null;
                }
                IEvaluatedProperty property = ((IEvaluatedProperty)(rule.GetProperty(StrongNameProperty)));
                if (((property == null) 
                            && ((this.GeneratedFallbackRule == null) == false)))
                {
                    rule = this.GeneratedFallbackRule;
                    property = ((IEvaluatedProperty)(rule.GetProperty(StrongNameProperty)));
                }
                return property;
            }
        }
        
        /// <summary>
        /// Version uses the same resolution; the returned object comes from whichever rule answered
        /// first.
        /// </summary>
        internal IEvaluatedProperty Version
        {
            get
            {
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = this.GeneratedFallbackRule;
                }
                if ((rule == null))
                {
                    return null;
                }
                IEvaluatedProperty property = ((IEvaluatedProperty)(rule.GetProperty(VersionProperty)));
                if (((property == null) 
                            && ((this.GeneratedFallbackRule == null) == false)))
                {
                    rule = this.GeneratedFallbackRule;
                    property = ((IEvaluatedProperty)(rule.GetProperty(VersionProperty)));
                }
                return property;
            }
        }
        
        /// <summary>
        /// RequiredTargetFramework is resolved through the primary rule and then the fallback,
        /// using its constant as the key.
        /// </summary>
        internal IEvaluatedProperty RequiredTargetFramework
        {
            get
            {
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = this.GeneratedFallbackRule;
                }
                if ((rule == null))
                {
                    return null;
                }
                IEvaluatedProperty property = ((IEvaluatedProperty)(rule.GetProperty(RequiredTargetFrameworkProperty)));
                if (((property == null) 
                            && ((this.GeneratedFallbackRule == null) == false)))
                {
                    rule = this.GeneratedFallbackRule;
                    property = ((IEvaluatedProperty)(rule.GetProperty(RequiredTargetFrameworkProperty)));
                }
                return property;
            }
        }
        
        /// <summary>
        /// HintPath follows the shared order; a null primary rule sends the lookup straight to the
        /// fallback.
        /// </summary>
        internal IEvaluatedProperty HintPath
        {
            get
            {
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = this.GeneratedFallbackRule;
                }
                if ((rule == null))
                {
                    return null;
                }
                IEvaluatedProperty property = ((IEvaluatedProperty)(rule.GetProperty(HintPathProperty)));
                if (((property == null) 
                            && ((this.GeneratedFallbackRule == null) == false)))
                {
                    rule = this.GeneratedFallbackRule;
                    property = ((IEvaluatedProperty)(rule.GetProperty(HintPathProperty)));
                }
                return property;
            }
        }
        
        /// <summary>
        /// SDKIdentity is read with the same two-step lookup under SDKIdentityProperty.
        /// </summary>
        internal IEvaluatedProperty SDKIdentity
        {
            get
            {
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = this.GeneratedFallbackRule;
                }
                if ((rule == null))
                {
                    return null;
                }
                IEvaluatedProperty property = ((IEvaluatedProperty)(rule.GetProperty(SDKIdentityProperty)));
                if (((property == null) 
                            && ((this.GeneratedFallbackRule == null) == false)))
                {
                    rule = this.GeneratedFallbackRule;
                    property = ((IEvaluatedProperty)(rule.GetProperty(SDKIdentityProperty)));
                }
                return property;
            }
        }
        
        /// <summary>
        /// IsWinMDFile is resolved the same way, as an evaluated property rather than a parsed
        /// boolean.
        /// </summary>
        internal IEvaluatedProperty IsWinMDFile
        {
            get
            {
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = this.GeneratedFallbackRule;
                }
                if ((rule == null))
                {
                    return null;
                }
                IEvaluatedProperty property = ((IEvaluatedProperty)(rule.GetProperty(IsWinMDFileProperty)));
                if (((property == null) 
                            && ((this.GeneratedFallbackRule == null) == false)))
                {
                    rule = this.GeneratedFallbackRule;
                    property = ((IEvaluatedProperty)(rule.GetProperty(IsWinMDFileProperty)));
                }
                return property;
            }
        }
        
        /// <summary>
        /// WinMDFile uses the shared order under its own key, separate from IsWinMDFile.
        /// </summary>
        internal IEvaluatedProperty WinMDFile
        {
            get
            {
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = this.GeneratedFallbackRule;
                }
                if ((rule == null))
                {
                    return null;
                }
                IEvaluatedProperty property = ((IEvaluatedProperty)(rule.GetProperty(WinMDFileProperty)));
                if (((property == null) 
                            && ((this.GeneratedFallbackRule == null) == false)))
                {
                    rule = this.GeneratedFallbackRule;
                    property = ((IEvaluatedProperty)(rule.GetProperty(WinMDFileProperty)));
                }
                return property;
            }
        }
        
        /// <summary>
        /// OriginalItemSpec is looked up in the primary rule, then in the fallback when missing.
        /// </summary>
        internal IEvaluatedProperty OriginalItemSpec
        {
            get
            {
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = this.GeneratedFallbackRule;
                }
                if ((rule == null))
                {
                    return null;
                }
                IEvaluatedProperty property = ((IEvaluatedProperty)(rule.GetProperty(OriginalItemSpecProperty)));
                if (((property == null) 
                            && ((this.GeneratedFallbackRule == null) == false)))
                {
                    rule = this.GeneratedFallbackRule;
                    property = ((IEvaluatedProperty)(rule.GetProperty(OriginalItemSpecProperty)));
                }
                return property;
            }
        }
        
        /// <summary>
        /// FusionName is resolved by the same primary-then-fallback lookup.
        /// </summary>
        internal IEvaluatedProperty FusionName
        {
            get
            {
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = this.GeneratedFallbackRule;
                }
                if ((rule == null))
                {
                    return null;
                }
                IEvaluatedProperty property = ((IEvaluatedProperty)(rule.GetProperty(FusionNameProperty)));
                if (((property == null) 
                            && ((this.GeneratedFallbackRule == null) == false)))
                {
                    rule = this.GeneratedFallbackRule;
                    property = ((IEvaluatedProperty)(rule.GetProperty(FusionNameProperty)));
                }
                return property;
            }
        }
        
        /// <summary>
        /// Name is read under the "Name" key; this is the rule property, not the rule's own schema
        /// name.
        /// </summary>
        internal IEvaluatedProperty Name
        {
            get
            {
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = this.GeneratedFallbackRule;
                }
                if ((rule == null))
                {
                    return null;
                }
                IEvaluatedProperty property = ((IEvaluatedProperty)(rule.GetProperty(NameProperty)));
                if (((property == null) 
                            && ((this.GeneratedFallbackRule == null) == false)))
                {
                    rule = this.GeneratedFallbackRule;
                    property = ((IEvaluatedProperty)(rule.GetProperty(NameProperty)));
                }
                return property;
            }
        }

        /// <summary>
        /// Builds the fallback rule lazily with a double null test. The unlocked test avoids taking
        /// the lock once a rule is bound, and the test inside the lock stops a thread that waited
        /// from binding a second time. Returns null without locking when there is no configured
        /// project.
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

                // If initialization left the field null, the next access tries the bind again.
                return this.fallbackRule;
            }
        }

        /// <summary>
        /// Returns null for a missing catalog so the chained constructor can still run; otherwise
        /// binds the SchemaName schema to the given file and item.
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
        /// Maps the project file to a null file argument and passes any other context's File
        /// through. Example: a context with IsProjectFile true and File set yields null.
        /// </summary>
        private static string GetContextFile(IProjectPropertiesContext propertiesContext)
        {
            if ((propertiesContext.IsProjectFile == true))
            {
                return null;
            }
            return propertiesContext.File;
        }

        /// <summary>
        /// Reads the rule definition from the resource only while the static cache is empty. It
        /// then registers the definition with the configured project under a fixed context name,
        /// and binds it from that context's memory-only catalog using this instance's file and
        /// item.
        /// </summary>
        private void InitializeFallbackRule()
        {
            // Also checked by the caller; keeps configuredProject from being dereferenced below.
            if (this.configuredProject == null)
            {
                return;
            }

            global::Microsoft.Build.Framework.XamlTypes.Rule rule = deserializedFallbackRule;
            if (rule == null)
            {
                System.IO.Stream stream = null;
                // The resource is read from the assembly that contains this class.
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                
                try
                {
                    // The XAML root is cast to a schema node, and the cast throws if the loaded
                    // object is of another type.
                    stream = assembly.GetManifestResourceStream("XamlRuleToCode:ResolvedProjectReference.xaml");
                    global::Microsoft.Build.Framework.XamlTypes.IProjectSchemaNode schemaNode = ((global::Microsoft.Build.Framework.XamlTypes.IProjectSchemaNode)(XamlServices.Load(stream)));
                    // Scans only the Rule objects and takes the first whose Name equals SchemaName
                    // ignoring case, so "resolvedprojectreference" would also match.
                    foreach (object node in schemaNode.GetSchemaObjects(typeof(global::Microsoft.Build.Framework.XamlTypes.Rule)))
                    {
                        global::Microsoft.Build.Framework.XamlTypes.Rule namedRule = ((global::Microsoft.Build.Framework.XamlTypes.Rule)(node));
                        if (StringComparer.OrdinalIgnoreCase.Equals(namedRule.Name, SchemaName))
                        {
                            rule = namedRule;
                            // Renames the rule before caching, so it is registered and bound under
                            // this fixed name rather than SchemaName; BindToContext below reads
                            // rule.Name from the same object.
                            rule.Name = "25315285f893c33cb5d5aa1acab1b2899ea2fa1676fb9730da3b9007b3b2af18";
                            // Cached only when a match is found; otherwise the resource is read
                            // again on the next initialization.
                            deserializedFallbackRule = rule;
                            break;
                        }
                    }
                }
                finally
                {
                    // Disposes the stream whether parsing succeeded or threw; stream stays null if
                    // the exception came before it was assigned.
                    if ((stream != null))
                    {
                        stream.Dispose();
                    }
                }
            }
            
            // The context name given here must match the one used to fetch the memory-only catalog
            // on the next line, or the definition would not be found there.
            this.configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(rule, "FallbackRuleCodeGenerationContext");
            IPropertyPagesCatalog catalog = this.configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // Binds by the renamed rule name with the same coordinates as the primary rule, so
            // both rules describe one item.
            this.fallbackRule = catalog.BindToContext(rule.Name, this.file, this.itemType, this.itemName);
        }

        /// <summary>
        /// String values for the FileType property; the private constructor stops instances from
        /// being created.
        /// </summary>
        internal class FileTypeValues
        {
            internal const string Assembly = "Assembly";
            internal const string ActiveX = "ActiveX";
            /// <summary>
            /// The value contains a space, so comparisons need the full "Native Assembly" string.
            /// </summary>
            internal const string NativeAssembly = "Native Assembly";

            private FileTypeValues()
            {
            }
        }
    }
}
