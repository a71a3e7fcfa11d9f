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
	internal class DebuggerGeneralProperties
	{
		/// <summary>
		/// One parsed copy of the embedded debugger rule per process, shared by all instances.
		/// </summary>
		private static Rule deserializedFallbackRule;

		/// <summary>
		/// Schema name for this instance
		/// </summary>
		internal const string SchemaName = "DebuggerGeneralProperties";


		/// <summary>
		/// Item type that this editor applies to
		/// </summary>
		internal const string PrimaryDataSourceItemType = null;


		/// <summary>
		/// Label for the data source instance used to evaluate values for this editor or
		/// empty string to query for the data source instance.
		/// </summary>
		internal const string PrimaryDataSourceLabel = "";


		/// <summary>
		/// SymbolsPath property.  Symbol Search Path
		/// </summary>
		internal const string SymbolsPathProperty = "SymbolsPath";

		/// <summary>
		/// DebuggerFlavor property.  Debug Type
		/// </summary>
		internal const string DebuggerFlavorProperty = "DebuggerFlavor";

		/// <summary>
		/// ImageClrType property.  Symbol Store Path
		/// </summary>
		internal const string ImageClrTypeProperty = "ImageClrType";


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
		/// Serializes the first creation of fallbackRule for this instance.
		/// </summary>
		private object locker = new object();

		// Constructor used by MEF injection via ExportPropertiesProvider for CPS case
		internal DebuggerGeneralProperties(IRule rule)
		{
			// A null rule sends every getter to the fallback rule alone.
			this.rule = rule;
		}

		// Constructor for cases based upon strictly-typed enumerators where we already have the context information
		// and don't need the rule instance to provide it
		internal DebuggerGeneralProperties(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs,
			string context, string file, string itemType, string itemName)
			: this(GetRule(catalogs.GetValueOrDefault(context), file, itemType, itemName))
		{
			// GetRule has already run in the base call before this check.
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

		// Intended to be used after catalog has been updated and we want a new instance of
		// this type for the new rule instance
		internal DebuggerGeneralProperties(IRule rule, ConfiguredProject configuredProject)
			: this(rule)
		{
			// Runs after this(rule) stored the value. A null rule still throws before the instance
			// can be used.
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
			file = this.rule.File;
			itemType = this.rule.ItemType;
			itemName = this.rule.ItemName;
		}

		// Constructor used by MEF injection (CPS-only support) from ExportPropertyPagesCatalogProvider
		internal DebuggerGeneralProperties(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs,
			string context, IProjectPropertiesContext propertyContext)
			: this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
		{
		}

		// Constructor used by MEF injection (CPS-only support) from ExportFileContextProvider
		internal DebuggerGeneralProperties(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs)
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

		internal IEvaluatedProperty SymbolsPath
        {
            get
            {
                // Falls back to the embedded rule when there is no primary rule. Returns null if
                // neither exists.
                var rule = this.rule ?? GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                var result = rule.GetProperty(SymbolsPathProperty) as IEvaluatedProperty;

                // if property not found and there's a fallback rule, look in the fallback rule
                if (result == null && GeneratedFallbackRule != null)
                {
                    // Used only when the primary rule does not define the property.
                    rule = GeneratedFallbackRule;
                    result = rule.GetProperty(SymbolsPathProperty) as IEvaluatedProperty;
                }

                return result;
            }
        }

		internal IEvaluatedProperty DebuggerFlavor
        {
            get
            {
                var rule = this.rule ?? GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                var result = rule.GetProperty(DebuggerFlavorProperty) as IEvaluatedProperty;

                // if property not found and there's a fallback rule, look in the fallback rule
                if (result == null && GeneratedFallbackRule != null)
                {
                    rule = GeneratedFallbackRule;
                    result = rule.GetProperty(DebuggerFlavorProperty) as IEvaluatedProperty;
                }

                return result;
            }
        }

		internal IEvaluatedProperty ImageClrType
        {
            get
            {
                var rule = this.rule ?? GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                var result = rule.GetProperty(ImageClrTypeProperty) as IEvaluatedProperty;

                // if property not found and there's a fallback rule, look in the fallback rule
                if (result == null && GeneratedFallbackRule != null)
                {
                    rule = GeneratedFallbackRule;
                    result = rule.GetProperty(ImageClrTypeProperty) as IEvaluatedProperty;
                }

                return result;
            }
        }


		private IRule GeneratedFallbackRule
		{
			get
			{
				// Unlocked fast path. With no configured project the fallback is never built and
				// stays null.
				if (fallbackRule == null && configuredProject != null)
				{
					Monitor.Enter(locker);
					try
					{
						// Rechecked under the lock so only one thread initializes it.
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

		private void InitializeFallbackRule()
		{
			if (configuredProject == null)
			{
				return;
			}

			// Local copy so a concurrent publish of the static cannot change the instance used
			// below.
			var localFallbackRule = deserializedFallbackRule;
			if (localFallbackRule == null)
			{
				Stream stream = null;
				var assembly = Assembly.GetExecutingAssembly();
				try
				{
					// This resource name must match the embedded resource, and the file must
					// contain a rule named "DebuggerGeneralProperties" (compared
					// case-insensitively).
					stream = assembly.GetManifestResourceStream("XamlRuleToCode:debugger_general.xaml");
					var rules = XamlServices.Load(stream) as IProjectSchemaNode;
					var schemaCandidates = rules.GetSchemaObjects(typeof(Rule));
                    var schemaEnum = schemaCandidates.GetEnumerator();
					while (localFallbackRule == null && schemaEnum.MoveNext())
					{
						var rule = schemaEnum.Current as Rule;
						if (StringComparer.OrdinalIgnoreCase.Equals(rule.Name, SchemaName))
						{
							localFallbackRule = rule;
							// Renamed so the fallback registers apart from the real schema name.
							// BindToContext below relies on this same name.
							localFallbackRule.Name = "79b75495ef9f06b60c913e14374ff8408d119742ad53d895cc52da7f04fd6490";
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

			// The context string must equal the one passed to GetMemoryOnlyCatalog next.
			configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(
				localFallbackRule,
				"FallbackRuleCodeGenerationContext");

			var fallbackCatalog = configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
			fallbackRule = fallbackCatalog.BindToContext(localFallbackRule.Name, file, itemType, itemName);
		}

		/// <summary>
		/// Known string values of the ImageClrType property. The private constructor keeps the
		/// class from being instantiated.
		/// </summary>
		internal class ImageClrTypeValues
		{
			internal const string Native = "Native";

			internal const string Mixed = "Mixed";

			internal const string Managed = "Managed";

			private ImageClrTypeValues()
			{
			}
		}
	}
}
