/*
 * Extracts the text content of a markup fragment: ParseXml wraps the input in a root element,
 * parses it with this object as the event handler, and concatenates the character data it receives
 * while ignoring every other event.
 */
using System;
using MelmeTro;

namespace MelmeTro.Support
{	
	internal sealed class XmlInputHandler : ConnectorBase
	{
		private String value = "";

		public String ParseXml(String input)
		{
			// The field is reset on each call and filled by FireCharacters during Parse, so one
			// instance serves one parse at a time.
			value = "";		
			try
			{
				ProfileXmlReader parser = new ProfileXmlReader(this, this);			
				parser.Parse("<xmlInput>" + input + "</xmlInput>");						
			}
			catch(System.Exception)
			{
				// Input that fails to parse is returned exactly as given, not partly extracted.
				value = input;
			}			
			return value;
		}

		public void FireCharacters(byte[] chars)
		{
		    value += ByteDecoder.Decode(chars);
		}

		public void FireComment(String text)
		{
		}

		public void FireEndElement(String tag, String uri, String qName, bool isEmpty)
		{
		}

		public void FireEndPrefixMapping(String prefix)
		{
		}

		public void FireError(int code, String message) 
		{
		}

		public void FireEvalEntity(String name, String [] values)
		{
		}

		public void FireIgnorableWhitespace(String text)
		{
		}
		
		public void FireMeta(String text)
		{
		}

		public void FirePI(String text)
		{
		}

		public void FireSpecialSection(String sectionTag, String text)
		{
		}

		public void FireStartElement(String tag, String uri, String qName, bool isEmpty)
		{
		}

		public void FireStartPrefixMapping(String prefix, String uri)
		{
		}
	}
}
