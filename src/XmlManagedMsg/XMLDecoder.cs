using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace XmlManagedMsg
{
    /// <summary>
    /// Base of the replies that the CommServe, the handlers and the database contexts return. An
    /// error code of 0 means success.
    /// </summary>
    public class ProcessingInfoBase
    {
        public int errorCode;
        public string errorMessage;
    }

    /// <summary>
    /// Reads and writes messages as XML. The root element is &lt;Prefix&gt;_&lt;Class&gt; (AppMsg.X is App_X),
    /// every member that is set is a child element (members may also come as attributes), and
    /// the items of a list are repeated elements of the member's name.
    /// </summary>
    public static class XMLDecoder
    {
        public static string RootName(Type type)
        {
            string prefix = type.Namespace.EndsWith("Msg") ? type.Namespace.Substring(0, type.Namespace.Length - 3) : type.Namespace;
            return prefix + "_" + type.Name;
        }

        // Control characters (such as the U+0012 separators in entity names) travel as character references.
        private static readonly XmlWriterSettings writerSettings = new XmlWriterSettings { CheckCharacters = false, OmitXmlDeclaration = true };
        private static readonly XmlReaderSettings readerSettings = new XmlReaderSettings { CheckCharacters = false };

        public static string WriteXml(object message)
        {
            var text = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(text, writerSettings))
            {
                Write(RootName(message.GetType()), message).WriteTo(writer);
            }
            return text.ToString();
        }

        public static XElement Parse(string xml)
        {
            using XmlReader reader = XmlReader.Create(new StringReader(xml), readerSettings);
            return XElement.Load(reader);
        }

        /// <summary>
        /// Fills the given message from the XML text and returns it.
        /// </summary>
        public static object ReadXml(string xml, object message)
        {
            return Read(Parse(xml), message.GetType(), message);
        }

        private static bool IsScalar(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid);
        }

        private static XElement Write(string name, object value)
        {
            if (IsScalar(value.GetType()))
            {
                return new XElement(name, value is DateTime time ? time.ToString("o") : Convert.ToString(value, CultureInfo.InvariantCulture));
            }

            var element = new XElement(name);
            foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object member = field.GetValue(value);
                if (member is IList list)
                {
                    foreach (object item in list)
                    {
                        if (item != null) element.Add(Write(field.Name, item));
                    }
                }
                else if (member != null)
                {
                    element.Add(Write(field.Name, member));
                }
            }
            return element;
        }

        private static object Parse(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(Guid)) return Guid.Parse(text);
            if (type == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static void Set(object target, FieldInfo field, Func<Type, object> read)
        {
            Type type = field.FieldType;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)(field.GetValue(target) ?? Activator.CreateInstance(type));
                list.Add(read(type.GetGenericArguments()[0]));
                field.SetValue(target, list);
            }
            else
            {
                field.SetValue(target, read(type));
            }
        }

        private static object Read(XElement element, Type type, object target)
        {
            if (IsScalar(type))
            {
                return Parse(element.Value, type);
            }

            object result = target ?? Activator.CreateInstance(type);
            foreach (XAttribute attribute in element.Attributes())
            {
                FieldInfo field = type.GetField(attribute.Name.LocalName);
                if (field != null) Set(result, field, t => Parse(attribute.Value, t));
            }
            foreach (XElement child in element.Elements())
            {
                FieldInfo field = type.GetField(child.Name.LocalName);
                // An empty element (a JSON null turned into XML) leaves the member unset.
                if (field == null || (child.IsEmpty && !child.HasAttributes)) continue;
                Set(result, field, t => Read(child, t, null));
            }
            return result;
        }
    }
}
