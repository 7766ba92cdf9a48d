/*
 * Markup extension exposing the executing assembly's name and version through static properties.
 * Each construction refreshes them, and ProvideValue returns the instance itself.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

namespace MUC.Common
{
    public class AssemblySettings : MarkupExtension
    {
        public AssemblySettings()
        {
            Title = Assembly.GetExecutingAssembly().GetName().Name;
            Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
        public static string Title { get; private set; }
        public static string Version { get; private set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
