// Stand-in for the Silverlight XAML parser, as far as Application.LoadComponent uses it: object
// elements of the default namespace (this assembly's System.Windows types) and of clr-namespace
// mappings, attributes set as properties, x:Name, x:Key entries of a resource dictionary, property
// elements such as Grid.DataContext, element text such as a Color's "#FF336699", and a child element
// of an object element set as its Content.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Xml.Linq;

namespace System.Windows
{
    internal static class XamlLoader
    {
        private static readonly XNamespace xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

        public static void Fill(object target, XElement element, Dictionary<string, object> names)
        {
            foreach (XAttribute attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                if (attribute.Name == xaml + "Name")
                {
                    names[attribute.Value] = target;
                }
                else if (attribute.Name.Namespace != xaml)
                {
                    PropertyInfo property = target.GetType().GetProperty(attribute.Name.LocalName);
                    property.SetValue(target, FromText(attribute.Value, property.PropertyType));
                }
            }

            foreach (XElement child in element.Elements())
            {
                string name = child.Name.LocalName;
                if (name.Contains('.'))
                {
                    PropertyInfo property = target.GetType().GetProperty(name.Substring(name.IndexOf('.') + 1));
                    IDictionary dictionary = property.GetValue(target) as IDictionary;
                    foreach (XElement item in child.Elements())
                    {
                        if (dictionary != null)
                        {
                            dictionary.Add(item.Attribute(xaml + "Key").Value, Create(item, names));
                        }
                        else
                        {
                            property.SetValue(target, Create(item, names));
                        }
                    }
                }
                else
                {
                    // Always the Content property, where Silverlight's parser uses each type's
                    // declared content property, such as Children for a Grid.
                    target.GetType().GetProperty("Content").SetValue(target, Create(child, names));
                }
            }
        }

        private static object Create(XElement element, Dictionary<string, object> names)
        {
            Type type = TypeOf(element.Name);
            if (!element.HasElements && element.Value.Trim().Length > 0)
            {
                return FromText(element.Value.Trim(), type);
            }

            object value = Activator.CreateInstance(type);
            Fill(value, element, names);
            return value;
        }

        private static Type TypeOf(XName name)
        {
            string mapping = name.NamespaceName;
            if (!mapping.StartsWith("clr-namespace:"))
            {
                // The default namespace is matched by type name in this assembly whatever its URI,
                // where Silverlight maps only its presentation namespace.
                return typeof(XamlLoader).Assembly.GetTypes().Single(t => t.IsPublic && t.Name == name.LocalName);
            }

            string[] parts = mapping.Substring("clr-namespace:".Length).Split(new[] { ";assembly=" }, StringSplitOptions.None);
            return Assembly.Load(new AssemblyName(parts[1])).GetType(parts[0] + "." + name.LocalName, true);
        }

        private static object FromText(string text, Type type)
        {
            if (type == typeof(Color))
            {
                return Color.Parse(text);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }
            // Markup extensions such as {StaticResource}, which Silverlight resolves, reach
            // Convert.ChangeType here as plain text.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
