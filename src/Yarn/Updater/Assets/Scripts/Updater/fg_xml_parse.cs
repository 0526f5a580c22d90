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


			return d;
		}
	}
}
