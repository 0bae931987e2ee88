/*
 * Extension helpers that read XML attributes and element text, returning null or a caller default
 * when the node is missing and otherwise converting the text through the type's TypeConverter.
 */
using System;
using System.ComponentModel;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace ConfigLib
{
	static class XElementExtensions {
		/// <summary>
		/// Convenience method for retriving the value of an XAttribute given an XName
		/// </summary>
		/// <param name="element">The element on which to invoke the Attribute method</param>
		/// <param name="name">The name of the attribute to retrive</param>
		/// <returns>The value of the attribute, if the attribute exists, otherwise null</returns>
		public static string AttributeValue(this XElement element, XName name) {
			var attribute = element.Attribute (name);
			// A present but empty attribute returns the empty string, not null.
			return attribute == null ? null : attribute.Value;
		}

		/// <summary>
		/// Convenience method for retrieving the value of an XAttribute given an XName
		/// Unlike AttributeValue, this will either return the parsed value of an element (for value types) or the default value of the type asked for.
		/// </summary>
		/// <typeparam name="T">The desired type</typeparam>
		/// <param name="element">The element on which to invoke the attribute</param>
		/// <param name="name">The name of the attribute to retrive</param>
		/// <returns>The value of the attribute as specified type, if the attribute exists, otherwise the default value of the specified type.</returns>
		public static T AttributeValue<T>(this XElement element, XName name) {
			var attribute = element.Attribute (name);
			// A missing attribute yields default(T), e.g. 0 for int, but a present one is
			// converted with no catch, so unparsable text propagates the converter's exception.
			if (attribute == null)
				return default(T);
			var converter = TypeDescriptor.GetConverter (typeof(T));
			if (converter.CanConvertFrom (typeof(string))) {
				return (T)converter.ConvertFrom (attribute.Value);
			} else {
				// Converters that can't read strings get ConvertTo with the raw text.
				return (T)converter.ConvertTo (attribute.Value, typeof(T));
			}
		}

		public static T ValueOrDefault<T>(this XElement element, T def) {
			// Only a null element falls back to def; an element whose text is empty still goes
			// through the converter.
			if (element == null)
				return def;
			var value = element.Value;
			var converter = TypeDescriptor.GetConverter (typeof(T));
			if (converter.CanConvertFrom (typeof(string))) {
				return (T)converter.ConvertFrom (value);
			} else {
				return (T)converter.ConvertTo (value, typeof(T));
			}
		}
	}
}
