/*
 * Marks a class as a plugin with a unique id and a module id, both fixed by the constructor and
 * read-only afterward.
 */
using System;

namespace Galsavio.Communication.Center.Core.Plugin
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public string PluginUniqueId { get; private set; }
        public string ModuleId { get; private set; }

        public PluginAttribute(string UniqueId, string moduleId)
        {
            PluginUniqueId = UniqueId;
            ModuleId = moduleId;
        }
    }
}
