/*
 * Gives a member a description that is looked up by key in a resource class and read in the
 * language Localization currently holds, which EnumDescriptionConverter then shows.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Resources;

namespace Cyviria.MostraLog
{
    /// <summary>
    /// A description read from a resource class in the current language.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    internal sealed class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        private readonly ResourceManager resourceManager;
        private readonly string resourceKey;

        public LocalizedDescriptionAttribute(Type resourceType, string resourceKey)
        {
            // The resource type must have a static ResourceManager property; public and non-public
            // ones are both found.
            this.resourceManager = (ResourceManager)resourceType
                .GetProperty("ResourceManager", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .GetValue(null);
            this.resourceKey = resourceKey;
        }

        public override string Description
        {
            // A key with no text in the current language or its fallbacks shows the key itself
            // instead of null.
            get { return resourceManager.GetString(resourceKey, Localization.CurrentLanguage) ?? resourceKey; }
        }
    }
}
