/*
 * Adds IXmlSerializable to Dictionary so that XmlSerializer can store it. Each entry is written as
 * an item element holding a key element and a value element, and each of those is serialized with
 * its own XmlSerializer for TKey or TValue. WriteXml writes only the items, because the serializer
 * writes the enclosing element. ReadXml reads that enclosing element as well, so the two methods
 * must keep the same item/key/value layout.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using log4net;

namespace Solbelia.ZWaveCommander
{
	/// <summary>
	/// Class to persist Generic Dictionarys to XML since 
	/// default Dictionary is not serializable.
	/// </summary>
	[XmlRoot("dictionary")]
	public class SerializableDictionary<TKey, TValue>
		: Dictionary<TKey, TValue>, IXmlSerializable
	{
		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader reader)
		{
			XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
			XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

			// An empty element such as <dictionary/> has no end tag. After Read steps past it
			// there is nothing left to consume, and reading on would move into the following
			// sibling.
			bool wasEmpty = reader.IsEmptyElement;
			reader.Read();

			if (wasEmpty)
				return;

			while (reader.NodeType != XmlNodeType.EndElement)
			{
				reader.ReadStartElement("item");

				reader.ReadStartElement("key");
				TKey key = (TKey)keySerializer.Deserialize(reader);
				reader.ReadEndElement();

				reader.ReadStartElement("value");
				TValue value = (TValue)valueSerializer.Deserialize(reader);
				reader.ReadEndElement();

				// Dictionary.Add throws on a key already present, so XML holding a duplicate key
				// fails the whole read.
				this.Add(key, value);

				reader.ReadEndElement();
				// MoveToContent skips whitespace, so the loop test sees either the next item start
				// tag or the enclosing end tag.
				reader.MoveToContent();
			}
			// Consumes the enclosing end tag, which leaves the caller's reader positioned just
			// after the dictionary.
			reader.ReadEndElement();
		}
		
		public void WriteXml(XmlWriter writer)
		{
			XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
			XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));


			foreach (TKey key in this.Keys)
			{
				writer.WriteStartElement("item");

				writer.WriteStartElement("key");
				keySerializer.Serialize(writer, key);
				writer.WriteEndElement();

				writer.WriteStartElement("value");
				TValue value = this[key];
				valueSerializer.Serialize(writer, value);
				writer.WriteEndElement();

				writer.WriteEndElement();
			}
		}
	}
}
