/*
 * Gives typed access to the properties of the ConfigurationGeneral schema for one configured
 * project. A constructor binds a rule from a property-pages catalog for a given context, file,
 * item type and item name. If the catalog has no entry for that context, the bound rule is null.
 * Each getter asks the bound rule for one property name. If that rule is missing or lacks the
 * property, the getter asks a fallback rule instead. The fallback rule is built on first need from
 * an embedded XAML definition, parsed once into a static cache, registered with the project's
 * services and bound to the same file and item context; no fallback exists when no configured
 * project was supplied.
 */
namespace BelraTor
{
    using Microsoft.VisualStudio.ProjectSystem;
    using Microsoft.VisualStudio.ProjectSystem.Properties;
    using System.Collections.Immutable;
    using System.Threading;
    
    /// <summary>
    /// Only the constructors set the rule and context fields. The one field that changes after
    /// construction is fallbackRule, which is created lazily.
    /// </summary>
    internal class ConfigurationGeneral
    {
        /// <summary>
        /// Holds the rule definition parsed from the embedded XAML and is shared by every instance.
        /// It stays null until a parse finds a rule matching SchemaName, so a search that found
        /// nothing is repeated by the next instance that needs a fallback.
        /// </summary>
        private static Microsoft.Build.Framework.XamlTypes.Rule deserializedFallbackRule;
        
        /// <summary>
        /// Holds the rule bound from the caller's catalog. It is null when no catalog exists for
        /// the requested context; in that case every getter goes straight to the fallback rule.
        /// </summary>
        private IRule rule;
        
        /// <summary>
        /// Stores part of the binding context so the fallback rule binds to the same file, item
        /// type and item name as the primary rule. A null file here stands for the project file
        /// itself.
        /// </summary>
        private string file;
        
        private string itemType;
        
        private string itemName;
        
        /// <summary>
        /// Supplies the services used to build the fallback rule. It is null only after the
        /// single-argument constructor, which turns the fallback path off entirely.
        /// </summary>
        private ConfiguredProject configuredProject;
        
        private IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;
        
        /// <summary>
        /// Binds the primary rule from the catalog and also picks the matching rule out of the
        /// embedded XAML, where the comparison ignores case.
        /// </summary>
        internal const string SchemaName = "ConfigurationGeneral";
        
        internal const string PrimaryDataSourceItemType = null;
        
        internal const string PrimaryDataSourceLabel = "Configuration";
        
        /// <summary>
        /// Each Property constant from here down is the exact name that the getter of the same name
        /// passes to GetProperty. Changing a constant's value changes which property that getter
        /// reads.
        /// </summary>
        internal const string ApplicationIconProperty = "ApplicationIcon";
        
        internal const string ProjectTypeGuidsProperty = "ProjectTypeGuids";
        
        internal const string ProjectGuidProperty = "ProjectGuid";
        
        internal const string TargetFrameworkMonikerProperty = "TargetFrameworkMoniker";
        
        internal const string TargetFrameworkIdentifierProperty = "TargetFrameworkIdentifier";
        
        internal const string TargetFrameworkVersionProperty = "TargetFrameworkVersion";
        
        internal const string TargetFrameworkProfileProperty = "TargetFrameworkProfile";
        
        internal const string TargetPathProperty = "TargetPath";
        
        internal const string DocumentationFileProperty = "DocumentationFile";
        
        internal const string AssemblyNameProperty = "AssemblyName";
        
        internal const string NameProperty = "Name";
        
        internal const string RootNamespaceProperty = "RootNamespace";
        
        internal const string OutputNameProperty = "OutputName";
        
        internal const string OutputPathProperty = "OutputPath";
        
        internal const string OutputTypeProperty = "OutputType";
        
        internal const string AvailablePlatformsProperty = "AvailablePlatforms";
        
        internal const string OptimizeProperty = "Optimize";
        
        internal const string MSBuildProjectDirectoryProperty = "MSBuildProjectDirectory";
        
        internal const string DefaultPlatformProperty = "DefaultPlatform";
        
        internal const string PackageActionProperty = "PackageAction";
        
        internal const string DefaultContentTypeProperty = "DefaultContentType";
        
        internal const string DebuggerSymbolsPathProperty = "DebuggerSymbolsPath";
        
        internal const string TargetPlatformWinMDLocationProperty = "TargetPlatformWinMDLocation";
        
        internal const string SDKReferenceDirectoryRootProperty = "SDKReferenceDirectoryRoot";
        
        internal const string SDKReferenceRegistryRootProperty = "SDKReferenceRegistryRoot";
        
        internal const string TargetPlatformIdentifierProperty = "TargetPlatformIdentifier";
        
        internal const string TargetPlatformVersionProperty = "TargetPlatformVersion";
        
        internal const string WindowsAppContainerProperty = "WindowsAppContainer";
        
        internal const string WinMDAssemblyProperty = "WinMDAssembly";
        
        internal const string TargetRuntimeProperty = "TargetRuntime";
        
        internal const string AssemblySearchPathsProperty = "AssemblySearchPaths";
        
        internal const string WinRTReferenceTabsProperty = "WinRTReferenceTabs";
        
        internal const string AssemblyReferenceTabsProperty = "AssemblyReferenceTabs";
        
        internal const string SuppressOutOfDateMessageOnBuildProperty = "SuppressOutOfDateMessageOnBuild";
        
        internal const string ShowAllFilesProperty = "ShowAllFiles";
        
        internal const string AutoRefreshProperty = "AutoRefresh";
        
        /// <summary>
        /// Holds this instance's fallback rule, created under locker. It stays null when no
        /// configured project exists or when binding returned null.
        /// </summary>
        private IRule fallbackRule;
        
        /// <summary>
        /// Guards the creation of fallbackRule. The lock is per instance, so it only serializes
        /// concurrent getters on the same object.
        /// </summary>
        private object locker = new object();
        
        /// <summary>
        /// Stores only the rule. With no configured project the fallback path is off, so a null
        /// rule passed here makes every getter return null.
        /// </summary>
        internal ConfigurationGeneral(IRule rule)
        {
            this.rule = rule;
        }
        
        /// <summary>
        /// Binds the rule in the chained call before this body runs. GetValueOrDefault yields null
        /// for a context missing from catalogs, and GetRule then returns null instead of throwing,
        /// which leaves the getters to rely on the fallback.
        /// </summary>
        internal ConfigurationGeneral(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, string file, string itemType, string itemName) : 
                this(GetRule(catalogs.GetValueOrDefault(context), file, itemType, itemName))
        {
            // Runs after the chained constructor, so the catalog binding has already been
            // attempted even when this check throws.
            if ((configuredProject == null))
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
        /// Takes a rule that is already bound and copies its File, ItemType and ItemName, so a
        /// later fallback rule binds to the same context as the given rule.
        /// </summary>
        internal ConfigurationGeneral(IRule rule, ConfiguredProject configuredProject) : 
                this(rule)
        {
            // this(rule) has already stored the rule, but a null rule is rejected here because the
            // lines below read its File, ItemType and ItemName.
            if ((rule == null))
            {
                throw new System.ArgumentNullException("rule");
            }
            if ((configuredProject == null))
            {
                throw new System.ArgumentNullException("configuredProject");
            }
            this.configuredProject = configuredProject;
            this.rule = rule;
            file = this.rule.File;
            itemType = this.rule.ItemType;
            itemName = this.rule.ItemName;
        }
        
        /// <summary>
        /// Derives the file from the properties context: GetContextFile yields null for the project
        /// file itself and the item's file otherwise. Item type and item name pass through
        /// unchanged. A null propertyContext throws NullReferenceException inside GetContextFile.
        /// </summary>
        internal ConfigurationGeneral(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, IProjectPropertiesContext propertyContext) : 
                this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }
        
        /// <summary>
        /// Gives a project-level view, bound under the "Project" catalog context with a null file,
        /// item type and item name.
        /// </summary>
        internal ConfigurationGeneral(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs) : 
                this(configuredProject, catalogs, "Project", null, null, null)
        {
        }
        
        /// <summary>
        /// Returns the primary rule as it came from a constructor. It may be null, and it never
        /// exposes the fallback rule.
        /// </summary>
        public IRule Rule
        {
            get
            {
                return this.rule;
            }
        }
        
        /// <summary>
        /// Every getter below uses the same lookup shown here and differs only in the property name
        /// constant. Each access queries the rules again, and no property object is cached.
        /// </summary>
        internal IEvaluatedProperty ApplicationIcon
        {
            get
            {
                // Starts from the bound rule; when that is null, the fallback becomes the only
                // source.
                IRule rule = this.rule;
                if ((rule == null))
                {
                    rule = this.GeneratedFallbackRule;
                }
                // Both rules are absent, as after the single-argument constructor with a null
                // rule, so the getter returns null instead of throwing.
                if ((rule == null))
                {
                    return null;
                }
                // Uses an explicit cast, so a returned property object that is not an
                // IEvaluatedProperty raises InvalidCastException. A missing property passes
                // through as null.
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(ApplicationIconProperty);
                // Gives a second chance: when the first rule has no such property, the name is
                // read again from the fallback. Reading GeneratedFallbackRule can trigger the
                // fallback's lazy creation at this point.
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(ApplicationIconProperty);
                }
                // Is null only when neither rule defines ApplicationIcon.
                return result;
            }
        }
        
        /// <summary>
        /// Reads ProjectTypeGuids from the bound rule, or from the fallback when the bound rule is
        /// null or has no such property.
        /// </summary>
        internal IEvaluatedProperty ProjectTypeGuids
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(ProjectTypeGuidsProperty);
                // Trace: if the bound rule exists but returns null and a fallback exists, the
                // result comes from the fallback. If the bound rule is null, the line above
                // already read the fallback, and this block reads it again with the same name.
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(ProjectTypeGuidsProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads ProjectGuid with the same two-rule lookup and returns the property object, not its
        /// value string.
        /// </summary>
        internal IEvaluatedProperty ProjectGuid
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(ProjectGuidProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(ProjectGuidProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads TargetFrameworkMoniker, falling back to the generated rule for the same file and
        /// item context.
        /// </summary>
        internal IEvaluatedProperty TargetFrameworkMoniker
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(TargetFrameworkMonikerProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(TargetFrameworkMonikerProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads TargetFrameworkIdentifier through the bound rule first and the fallback second.
        /// The result is null only if both lack it.
        /// </summary>
        internal IEvaluatedProperty TargetFrameworkIdentifier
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(TargetFrameworkIdentifierProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(TargetFrameworkIdentifierProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads TargetFrameworkVersion with the same lookup order as the getters above.
        /// </summary>
        internal IEvaluatedProperty TargetFrameworkVersion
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(TargetFrameworkVersionProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(TargetFrameworkVersionProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads TargetFrameworkProfile; a null bound rule sends the lookup straight to the
        /// fallback.
        /// </summary>
        internal IEvaluatedProperty TargetFrameworkProfile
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(TargetFrameworkProfileProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(TargetFrameworkProfileProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads TargetPath with the two-rule lookup; when built with an item context, both rules
        /// are bound to that item.
        /// </summary>
        internal IEvaluatedProperty TargetPath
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(TargetPathProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(TargetPathProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads DocumentationFile from the bound rule or, when the bound rule lacks it, from the
        /// fallback.
        /// </summary>
        internal IEvaluatedProperty DocumentationFile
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(DocumentationFileProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(DocumentationFileProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads AssemblyName with the two-rule lookup.
        /// </summary>
        internal IEvaluatedProperty AssemblyName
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(AssemblyNameProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(AssemblyNameProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads the property whose name is exactly "Name", via NameProperty, with the same lookup.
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(NameProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(NameProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads RootNamespace, preferring the bound rule over the fallback.
        /// </summary>
        internal IEvaluatedProperty RootNamespace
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(RootNamespaceProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(RootNamespaceProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads OutputName with the two-rule lookup.
        /// </summary>
        internal IEvaluatedProperty OutputName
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(OutputNameProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(OutputNameProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads OutputPath with the two-rule lookup; a null result means neither rule defines it.
        /// </summary>
        internal IEvaluatedProperty OutputPath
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(OutputPathProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(OutputPathProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads OutputType as a property object. The literal values for it are collected in
        /// OutputTypeValues just below.
        /// </summary>
        internal IEvaluatedProperty OutputType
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(OutputTypeProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(OutputTypeProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Names the literal values of OutputType as constants. The private constructor prevents
        /// anyone from creating instances.
        /// </summary>
        internal class OutputTypeValues
        {
            
            internal const string Library = "Library";
            
            internal const string exe = "exe";
            
            internal const string winexe = "winexe";
            
            internal const string AppContainerExe = "AppContainerExe";
            
            internal const string WinMDObj = "WinMDObj";
            
            private OutputTypeValues()
            {
            }
        }
        
        /// <summary>
        /// Reads AvailablePlatforms with the two-rule lookup.
        /// </summary>
        internal IEvaluatedProperty AvailablePlatforms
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(AvailablePlatformsProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(AvailablePlatformsProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads Optimize with the same lookup and returns the property object rather than a
        /// Boolean.
        /// </summary>
        internal IEvaluatedProperty Optimize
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(OptimizeProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(OptimizeProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads MSBuildProjectDirectory, preferring the bound rule over the fallback.
        /// </summary>
        internal IEvaluatedProperty MSBuildProjectDirectory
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(MSBuildProjectDirectoryProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(MSBuildProjectDirectoryProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads DefaultPlatform with the two-rule lookup.
        /// </summary>
        internal IEvaluatedProperty DefaultPlatform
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(DefaultPlatformProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(DefaultPlatformProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads PackageAction; when only the single-argument constructor was used, only the given
        /// rule is consulted.
        /// </summary>
        internal IEvaluatedProperty PackageAction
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(PackageActionProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(PackageActionProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads DefaultContentType with the two-rule lookup.
        /// </summary>
        internal IEvaluatedProperty DefaultContentType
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(DefaultContentTypeProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(DefaultContentTypeProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads DebuggerSymbolsPath, preferring the bound rule over the fallback.
        /// </summary>
        internal IEvaluatedProperty DebuggerSymbolsPath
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(DebuggerSymbolsPathProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(DebuggerSymbolsPathProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads TargetPlatformWinMDLocation with the two-rule lookup.
        /// </summary>
        internal IEvaluatedProperty TargetPlatformWinMDLocation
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(TargetPlatformWinMDLocationProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(TargetPlatformWinMDLocationProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads SDKReferenceDirectoryRoot with the two-rule lookup.
        /// </summary>
        internal IEvaluatedProperty SDKReferenceDirectoryRoot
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(SDKReferenceDirectoryRootProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(SDKReferenceDirectoryRootProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads SDKReferenceRegistryRoot, falling back to the generated rule when the bound rule
        /// has no such property.
        /// </summary>
        internal IEvaluatedProperty SDKReferenceRegistryRoot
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(SDKReferenceRegistryRootProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(SDKReferenceRegistryRootProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads TargetPlatformIdentifier with the two-rule lookup.
        /// </summary>
        internal IEvaluatedProperty TargetPlatformIdentifier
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(TargetPlatformIdentifierProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(TargetPlatformIdentifierProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads TargetPlatformVersion with the two-rule lookup.
        /// </summary>
        internal IEvaluatedProperty TargetPlatformVersion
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(TargetPlatformVersionProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(TargetPlatformVersionProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads WindowsAppContainer and returns the property object, not a parsed flag.
        /// </summary>
        internal IEvaluatedProperty WindowsAppContainer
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(WindowsAppContainerProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(WindowsAppContainerProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads WinMDAssembly with the two-rule lookup.
        /// </summary>
        internal IEvaluatedProperty WinMDAssembly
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(WinMDAssemblyProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(WinMDAssemblyProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads TargetRuntime as a property object. The literal values for it are collected in
        /// TargetRuntimeValues just below.
        /// </summary>
        internal IEvaluatedProperty TargetRuntime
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(TargetRuntimeProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(TargetRuntimeProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Names the literal values of TargetRuntime as constants. The private constructor prevents
        /// anyone from creating instances.
        /// </summary>
        internal class TargetRuntimeValues
        {
            
            internal const string Managed = "Managed";
            
            internal const string Native = "Native";
            
            internal const string AppHost = "AppHost";
            
            private TargetRuntimeValues()
            {
            }
        }
        
        /// <summary>
        /// Reads AssemblySearchPaths with the two-rule lookup.
        /// </summary>
        internal IEvaluatedProperty AssemblySearchPaths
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(AssemblySearchPathsProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(AssemblySearchPathsProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads WinRTReferenceTabs, preferring the bound rule over the fallback.
        /// </summary>
        internal IEvaluatedProperty WinRTReferenceTabs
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(WinRTReferenceTabsProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(WinRTReferenceTabsProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads AssemblyReferenceTabs with the two-rule lookup.
        /// </summary>
        internal IEvaluatedProperty AssemblyReferenceTabs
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(AssemblyReferenceTabsProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(AssemblyReferenceTabsProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads SuppressOutOfDateMessageOnBuild with the two-rule lookup.
        /// </summary>
        internal IEvaluatedProperty SuppressOutOfDateMessageOnBuild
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(SuppressOutOfDateMessageOnBuildProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(SuppressOutOfDateMessageOnBuildProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads ShowAllFiles with the two-rule lookup.
        /// </summary>
        internal IEvaluatedProperty ShowAllFiles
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(ShowAllFilesProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(ShowAllFilesProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Reads AutoRefresh, the last of the schema getters, with the same lookup as all the
        /// others.
        /// </summary>
        internal IEvaluatedProperty AutoRefresh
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
                IEvaluatedProperty result = (IEvaluatedProperty)rule.GetProperty(AutoRefreshProperty);
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null)))
                {
                    rule = this.GeneratedFallbackRule;
                    result = (IEvaluatedProperty)rule.GetProperty(AutoRefreshProperty);
                }
                return result;
            }
        }
        
        /// <summary>
        /// Creates the fallback rule lazily with double-checked locking: the unlocked test skips
        /// the lock once the field is set, and the locked test keeps a waiting thread from
        /// initializing again. If InitializeFallbackRule leaves the field null, each later read
        /// repeats the attempt.
        /// </summary>
        private IRule GeneratedFallbackRule
        {
            get
            {
                // Without a configured project there are no services to register a rule with, so
                // null is returned without taking the lock.
                if (((this.fallbackRule == null) 
                            && (this.configuredProject != null)))
                {
                    // Pairs Monitor.Enter with Monitor.Exit in finally, which behaves like a lock
                    // statement and releases the lock even when initialization throws.
                    System.Threading.Monitor.Enter(this.locker);
                    try
                    {
                        // Checks again under the lock because another thread may have finished
                        // initialization while this one waited.
                        if ((this.fallbackRule == null))
                        {
                            this.InitializeFallbackRule();
                        }
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(this.locker);
                    }
                }
                return this.fallbackRule;
            }
        }
        
        /// <summary>
        /// Binds the ConfigurationGeneral schema for the given file and item. A null catalog, which
        /// comes from a missing context key, yields a null rule instead of an exception.
        /// </summary>
        private static IRule GetRule(IPropertyPagesCatalog catalog, string file, string itemType, string itemName)
        {
            if ((catalog == null))
            {
                return null;
            }
            return catalog.BindToContext(SchemaName, file, itemType, itemName);
        }
        
        /// <summary>
        /// Uses a null file to stand for the project file, so a project-file context maps to null
        /// and any other context maps to its own file.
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
        /// Builds this instance's fallback rule in three steps. It obtains the XAML rule
        /// definition, parsing it only when the static cache is empty. It registers the definition
        /// under a fixed context name, then binds it through the memory-only catalog for that same
        /// context.
        /// </summary>
        private void InitializeFallbackRule()
        {
            // Also guarded by the caller; this check stops the method from dereferencing a null
            // project.
            if ((this.configuredProject == null))
            {
                return;
            }
            // Reuses the definition parsed by any earlier instance, because this static field is
            // shared across instances.
            Microsoft.Build.Framework.XamlTypes.Rule result = ConfigurationGeneral.deserializedFallbackRule;
            if ((result == null))
            {
                System.IO.Stream stream = null;
                // Reads the XAML definition from an embedded resource in the assembly that
                // contains this class.
                System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                try
                {
                    // Opens the embedded resource by name. GetManifestResourceStream returns null
                    // when no resource has that name.
                    stream = executingAssembly.GetManifestResourceStream("XamlRuleToCode:general.xaml");
                    // Loads the XAML into an object graph, treats its root as a project schema
                    // node and enumerates only the Rule objects under it.
                    System.Collections.Generic.IEnumerator<object> enumerator = ((Microsoft.Build.Framework.XamlTypes.IProjectSchemaNode)(System.Xaml.XamlServices.Load(stream))).GetSchemaObjects(typeof(Microsoft.Build.Framework.XamlTypes.Rule)).GetEnumerator();
                    // Stops at the first match and ignores later rules with the same name. If none
                    // matches, result stays null and the static cache stays empty.
                    while (((result == null) 
                                && enumerator.MoveNext()))
                    {
                        Microsoft.Build.Framework.XamlTypes.Rule candidate = ((Microsoft.Build.Framework.XamlTypes.Rule)(enumerator.Current));
                        // Compares with ordinal rules while ignoring case, so a rule named
                        // "configurationgeneral" in the XAML also matches.
                        if (System.StringComparer.OrdinalIgnoreCase.Equals(candidate.Name, SchemaName))
                        {
                            result = candidate;
                            // Gives the matched rule a different fixed name before caching and
                            // registration. The bind at the end looks the rule up by result.Name,
                            // so the cached object, the registered definition and the bind all use
                            // this new name rather than SchemaName.
                            result.Name = "1e40896957954bd0bac04da01a1e12921653dee0a5ce55965fecd30018190850";
                            // Caches only on a match. The renamed object itself is what is shared,
                            // so every instance registers and binds the same definition.
                            ConfigurationGeneral.deserializedFallbackRule = result;
                        }
                    }
                }
                finally
                {
                    // The stream is null when no resource was found or when the code threw before
                    // assigning it. Disposal runs whether parsing succeeded or not.
                    if ((stream != null))
                    {
                        stream.Dispose();
                    }
                }
            }
            // Registers the definition under the fixed context name. This runs on every
            // initialization, including when the definition came from the cache.
            this.configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(result, "FallbackRuleCodeGenerationContext");
            // Gets the memory-only catalog for the same context name used in the registration just
            // above.
            IPropertyPagesCatalog catalogSnapshot = this.configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // Binds by the renamed rule name with this instance's file, item type and item name,
            // so the fallback reads from the same file or item as the primary rule. A null result
            // leaves fallbackRule null, and the next getter access tries again.
            this.fallbackRule = catalogSnapshot.BindToContext(result.Name, this.file, this.itemType, this.itemName);
        }
    }
}
