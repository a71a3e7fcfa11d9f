// Stands in for Visual Studio's project system (CPS): the property interfaces that BelraTor calls.
namespace Microsoft.VisualStudio.ProjectSystem.Properties
{
    using System.Threading.Tasks;

    /// <summary>
    /// A rule bound to the project, or to one of its items.
    /// </summary>
    public interface IRule
    {
        string File { get; }

        string ItemType { get; }

        string ItemName { get; }

        /// <summary>
        /// Null when the rule declares no property of that name.
        /// </summary>
        IProperty GetProperty(string propertyName);
    }

    public interface IProperty
    {
        string Name { get; }
    }

    public interface IEvaluatedProperty : IProperty
    {
        Task<string> GetEvaluatedValueAtEndAsync();
    }

    /// <summary>
    /// The rules of one context, ready to be bound.
    /// </summary>
    public interface IPropertyPagesCatalog
    {
        /// <summary>
        /// Null when the catalog holds no rule of that name.
        /// </summary>
        IRule BindToContext(string schemaName, string file, string itemType, string itemName);
    }

    /// <summary>
    /// Where a set of properties lives: the project, or one item of it.
    /// </summary>
    public interface IProjectPropertiesContext
    {
        bool IsProjectFile { get; }

        string File { get; }

        string ItemType { get; }

        string ItemName { get; }
    }
}
