/*
 * Serializable file lists, each entry a name and a byte size, filled by Unity's JsonUtility when a
 * product manifest's files field is parsed.
 */
using System;
using UnityEngine;
using ElviLor.Unity.Updater.Control;

namespace ElviLor.Unity.Updater.Data
{	
	[System.Serializable]
	public class fg_files
	{
		public fg_file[] files;		
	}

	[System.Serializable]
	public class fg_file
	{
		public string	name 		= "";
		public ulong 	size 		= 0;

		public fg_file(string name = "", ulong size = 0)
		{
			this.name = name;
			this.size = size;
		}

	}
}
