// Stands in for Visual Studio's project system (CPS): one item of a project file, with its
// metadata.
namespace Microsoft.VisualStudio.ProjectSystem.Properties
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Linq;

    internal class ProjectItem : IProjectPropertiesContext
    {
        internal ProjectItem(string projectFile, XElement item)
        {
            this.File = projectFile;
            this.ItemType = item.Name.LocalName;
            this.ItemName = (string)item.Attribute("Include");
            foreach (XElement metadata in item.Elements())
            {
                this.Metadata[metadata.Name.LocalName] = metadata.Value;
            }
        }

        /// <summary>
        /// Items are read from the project file itself.
        /// </summary>
        public bool IsProjectFile => true;

        public string File { get; }

        public string ItemType { get; }

        public string ItemName { get; }

        internal Dictionary<string, string> Metadata { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
