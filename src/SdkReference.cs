using System;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xaml;
using Microsoft.Build.Framework.XamlTypes;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Properties;

namespace BelraTor
{
    /// <summary>
    /// Provides typed access to the MEF exports for the Property Page and/or Project Designer GUI.
    /// </summary>
	internal class SdkReference
	{
		/// <summary>
		/// Shared by every instance of this class: the embedded rule is parsed once per process and
		/// reused for each project that needs a fallback.
		/// </summary>
		private static Rule deserializedFallbackRule;

		/// <summary>
		/// Schema name for this instance
		/// </summary>
		internal const string SchemaName = "SdkReference";


		/// <summary>
		/// Item type that this editor applies to
		/// </summary>
		internal const string PrimaryDataSourceItemType = "SDKReference";


		/// <summary>
		/// Label for the data source instance used to evaluate values for this editor or
		/// empty string to query for the data source instance.
		/// </summary>
		internal const string PrimaryDataSourceLabel = "";


		/// <summary>
		/// SDKRootFolder property.  SDK Root Folder
		/// </summary>
		internal const string SDKRootFolderProperty = "SDKRootFolder";

		/// <summary>
		/// AppXLocation property.  Name of AppX File
		/// </summary>
		internal const string AppXLocationProperty = "AppXLocation";

		/// <summary>
		/// FrameworkIdentity property.  Framework Identity
		/// </summary>
		internal const string FrameworkIdentityProperty = "FrameworkIdentity";

		/// <summary>
		/// CopyPayload property.  Copy Payload
		/// </summary>
		internal const string CopyPayloadProperty = "CopyPayload";

		/// <summary>
		/// CopyPayloadToSubDirectory property.  Copy Payload To Sub-Directory
		/// </summary>
		internal const string CopyPayloadToSubDirectoryProperty = "CopyPayloadToSubDirectory";

		/// <summary>
		/// ExpandContent property.  Hint Path
		/// </summary>
		internal const string ExpandContentProperty = "ExpandContent";

		/// <summary>
		/// ExpandReferenceAssemblies property.  Expand Reference Assemblies
		/// </summary>
		internal const string ExpandReferenceAssembliesProperty = "ExpandReferenceAssemblies";

		/// <summary>
		/// CopyLocalExpandedReferenceAssemblies property.  Copy Local Expanded Reference Assemblies
		/// </summary>
		internal const string CopyLocalExpandedReferenceAssembliesProperty = "CopyLocalExpandedReferenceAssemblies";


		/// <summary>
		/// Rule instance used to evaluate values for this editor or null to query for the rule isntance
		/// </summary>
		private IRule rule;

		/// <summary>
		/// File value to use for querying a rule instance in the case rule == null
		/// </summary>
		private string file;

		/// <summary>
		/// ItemType value to use for querying a rule instance in the case rule == null
		/// </summary>
		private string itemType;

		/// <summary>
		/// ItemName value to use for querying a rule instance in the case rule == null
		/// </summary>
		private string itemName;

		/// <summary>
		/// Configured project to query additional rule info in case of rule == null
		/// </summary>
		private ConfiguredProject configuredProject;

		/// <summary>
		/// Property conatalogs to use when quering a rule instance in the case rule == null
		/// </summary>
		private IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;

		/// <summary>
		/// Hard-coded rule instance that is used as a final fallback in case no values are available
		/// in the configuration or the global property sheet
		/// </summary>
		private IRule fallbackRule;
		/// <summary>
		/// Guards the first build of fallbackRule so concurrent property reads do not register and
		/// bind the fallback rule twice for this instance.
		/// </summary>
		private object locker = new object();

		// Constructor used by MEF injection via ExportPropertiesProvider for CPS case
		internal SdkReference(IRule rule)
		{
			// May be null, in which case every property getter goes straight to the fallback rule,
			// or returns null when there is no configured project.
			this.rule = rule;
		}

		// Constructor for cases based upon strictly-typed enumerators where we already have the context information
		// and don't need the rule instance to provide it
		internal SdkReference(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs,
			string context, string file, string itemType, string itemName)
			: this(GetRule(catalogs.GetValueOrDefault(context), file, itemType, itemName))
		{
			// The base call has already run GetRule by now, so a missing catalog for the context
			// still fails here, and only because configuredProject is null.
			if (configuredProject == null)
			{
				throw new ArgumentNullException("configuredProject");
			}

			// These values are kept so the fallback rule can later be bound to the same file, item
			// type and item name as the primary rule.
			this.configuredProject = configuredProject;
			this.catalogs = catalogs;
			this.file = file;
			this.itemType = itemType;
			this.itemName = itemName;
		}

		// Intended to be used after catalog has been updated and we want a new instance of
		// this type for the new rule instance
		internal SdkReference(IRule rule, ConfiguredProject configuredProject)
			: this(rule)
		{
			// This check runs after this(rule) has already stored the value, but the throw still
			// stops the instance from being used.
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
			// File, item type and item name are taken from the rule itself so the fallback rule
			// binds to the same item.
			file = this.rule.File;
			itemType = this.rule.ItemType;
			itemName = this.rule.ItemName;
		}

		// Constructor used by MEF injection (CPS-only support) from ExportPropertyPagesCatalogProvider
		internal SdkReference(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs,
			string context, IProjectPropertiesContext propertyContext)
			: this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
		{
		}

		// Constructor used by MEF injection (CPS-only support) from ExportFileContextProvider
		internal SdkReference(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs)
			: this(configuredProject, catalogs, "Project", null, null, null)
		{
		}

		/// <summary>
		/// Gets the rule used to evaluate property values.
		/// </summary>
		public IRule Rule
		{
			get { return rule; }
		}

		internal IEvaluatedProperty SDKRootFolder
        {
            get
            {
                // With no primary rule, the fallback rule is used directly. If that is null too,
                // the result is null instead of an exception.
                var rule = this.rule ?? GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                var result = rule.GetProperty(SDKRootFolderProperty) as IEvaluatedProperty;

                // if property not found and there's a fallback rule, look in the fallback rule
                if (result == null && GeneratedFallbackRule != null)
                {
                    // Reached when the primary rule lacks the property. When the primary rule was
                    // already the fallback, the same lookup simply runs again and returns null.
                    rule = GeneratedFallbackRule;
                    result = rule.GetProperty(SDKRootFolderProperty) as IEvaluatedProperty;
                }

                return result;
            }
        }

		internal IEvaluatedProperty AppXLocation
        {
            get
            {
                var rule = this.rule ?? GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                var result = rule.GetProperty(AppXLocationProperty) as IEvaluatedProperty;

                // if property not found and there's a fallback rule, look in the fallback rule
                if (result == null && GeneratedFallbackRule != null)
                {
                    rule = GeneratedFallbackRule;
                    result = rule.GetProperty(AppXLocationProperty) as IEvaluatedProperty;
                }

                return result;
            }
        }

		internal IEvaluatedProperty FrameworkIdentity
        {
            get
            {
                var rule = this.rule ?? GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                var result = rule.GetProperty(FrameworkIdentityProperty) as IEvaluatedProperty;

                // if property not found and there's a fallback rule, look in the fallback rule
                if (result == null && GeneratedFallbackRule != null)
                {
                    rule = GeneratedFallbackRule;
                    result = rule.GetProperty(FrameworkIdentityProperty) as IEvaluatedProperty;
                }

                return result;
            }
        }

		internal IEvaluatedProperty CopyPayload
        {
            get
            {
                var rule = this.rule ?? GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                var result = rule.GetProperty(CopyPayloadProperty) as IEvaluatedProperty;

                // if property not found and there's a fallback rule, look in the fallback rule
                if (result == null && GeneratedFallbackRule != null)
                {
                    rule = GeneratedFallbackRule;
                    result = rule.GetProperty(CopyPayloadProperty) as IEvaluatedProperty;
                }

                return result;
            }
        }

		internal IEvaluatedProperty CopyPayloadToSubDirectory
        {
            get
            {
                var rule = this.rule ?? GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                var result = rule.GetProperty(CopyPayloadToSubDirectoryProperty) as IEvaluatedProperty;

                // if property not found and there's a fallback rule, look in the fallback rule
                if (result == null && GeneratedFallbackRule != null)
                {
                    rule = GeneratedFallbackRule;
                    result = rule.GetProperty(CopyPayloadToSubDirectoryProperty) as IEvaluatedProperty;
                }

                return result;
            }
        }

		internal IEvaluatedProperty ExpandContent
        {
            get
            {
                var rule = this.rule ?? GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                var result = rule.GetProperty(ExpandContentProperty) as IEvaluatedProperty;

                // if property not found and there's a fallback rule, look in the fallback rule
                if (result == null && GeneratedFallbackRule != null)
                {
                    rule = GeneratedFallbackRule;
                    result = rule.GetProperty(ExpandContentProperty) as IEvaluatedProperty;
                }

                return result;
            }
        }

		internal IEvaluatedProperty ExpandReferenceAssemblies
        {
            get
            {
                var rule = this.rule ?? GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                var result = rule.GetProperty(ExpandReferenceAssembliesProperty) as IEvaluatedProperty;

                // if property not found and there's a fallback rule, look in the fallback rule
                if (result == null && GeneratedFallbackRule != null)
                {
                    rule = GeneratedFallbackRule;
                    result = rule.GetProperty(ExpandReferenceAssembliesProperty) as IEvaluatedProperty;
                }

                return result;
            }
        }

		internal IEvaluatedProperty CopyLocalExpandedReferenceAssemblies
        {
            get
            {
                var rule = this.rule ?? GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                var result = rule.GetProperty(CopyLocalExpandedReferenceAssembliesProperty) as IEvaluatedProperty;

                // if property not found and there's a fallback rule, look in the fallback rule
                if (result == null && GeneratedFallbackRule != null)
                {
                    rule = GeneratedFallbackRule;
                    result = rule.GetProperty(CopyLocalExpandedReferenceAssembliesProperty) as IEvaluatedProperty;
                }

                return result;
            }
        }


		private IRule GeneratedFallbackRule
		{
			get
			{
				// Double-checked locking: this unlocked test skips the monitor once the rule
				// exists. Without a configured project there is nothing to register the rule with,
				// so it stays null and the lock is never taken.
				if (fallbackRule == null && configuredProject != null)
				{
					Monitor.Enter(locker);
					try
					{
						// Checked again under the lock because another thread may have built the
						// rule while this one waited.
						if (fallbackRule == null)
						{
							InitializeFallbackRule();
						}
					}
					finally
					{
						Monitor.Exit(locker);
					}
				}

				return fallbackRule;
			}
		}

		/// <summary>
		/// Returns null when the context has no catalog. Callers then fall back to the embedded
		/// rule.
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
			// The project file itself is addressed by a null file, not by its path.
			if (propertiesContext.IsProjectFile)
			{
				return null;
			}

			return propertiesContext.File;
		}

		private void InitializeFallbackRule()
		{
			if (configuredProject == null)
			{
				return;
			}

			// Read once into a local so the rest of the method works on one instance even if
			// another thread publishes the static at the same time.
			var localFallbackRule = deserializedFallbackRule;
			if (localFallbackRule == null)
			{
				Stream stream = null;
				var assembly = Assembly.GetExecutingAssembly();
				try
				{
					stream = assembly.GetManifestResourceStream("XamlRuleToCode:sdkreference.xaml");
					// Only rules whose name matches SchemaName case-insensitively are used. The
					// loop stops at the first match.
					var rules = XamlServices.Load(stream) as IProjectSchemaNode;
					var schemaCandidates = rules.GetSchemaObjects(typeof(Rule));
                    var schemaEnum = schemaCandidates.GetEnumerator();
					while (localFallbackRule == null && schemaEnum.MoveNext())
					{
						var rule = schemaEnum.Current as Rule;
						if (StringComparer.OrdinalIgnoreCase.Equals(rule.Name, SchemaName))
						{
							localFallbackRule = rule;
							// The matched rule is renamed before it is registered, so the
							// fallback's name differs from the schema name bound by GetRule. The
							// new name must match the one passed to BindToContext below.
							localFallbackRule.Name = "0bd6d5d28e338f9eb6eed41fb39c441f4f462ff7d650c063af9356af7d1fdf2b";
							// Cached only after a match, so a resource with no matching rule is
							// reloaded and searched again on the next attempt.
							deserializedFallbackRule = localFallbackRule;
						}
					}
				}
				finally
				{
					if (stream != null)
					{
						stream.Dispose();
					}
				}
			}

			// Registers the rule under the "FallbackRuleCodeGenerationContext" context. The
			// memory-only catalog fetched next must use the same context string, or binding will
			// not find the rule.
			configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(
				localFallbackRule,
				"FallbackRuleCodeGenerationContext");

			var fallbackCatalog = configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
			// Binding uses the stored file, item type and item name, so fallback values apply to
			// the same item as the primary rule.
			fallbackRule = fallbackCatalog.BindToContext(localFallbackRule.Name, file, itemType, itemName);
		}
	}
}
