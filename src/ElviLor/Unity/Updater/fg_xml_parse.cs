/*
 * Turns an XML string into dictionaries keyed by the root's child element names; attributes are
 * ignored.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Xml.Linq;

namespace ElviLor.Unity.Updater
{
	public class fg_xml_parse : MonoBehaviour
	{
		public static Dictionary<string, object> ParseXML(string xml)
		{
			XElement xdoc = XElement.Parse(xml);

			Dictionary<string, object> d = new Dictionary<string, object>();
			foreach (XElement e in xdoc.Elements())
			{
				// Parents recurse, leaves keep their text, and a repeated sibling name keeps only
				// its last element.
				d[e.Name.LocalName] = e.HasElements ? ParseXML(e.ToString()) : (object)e.Value;
			}

			return d;
		}
	}
}
