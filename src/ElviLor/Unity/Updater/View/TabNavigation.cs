using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ElviLor.Unity.Updater.View
{
	public class TabNavigation : MonoBehaviour
	{
		public void SimulateTab()
		{
			// FindIndex returns -1 when nothing is selected, so -1 + 1 picks the first child.
			Selectable[] selectables = GetComponentsInChildren<Selectable>();
			GameObject selected = EventSystem.current.currentSelectedGameObject;
			int index = Array.FindIndex(selectables, s => s.gameObject == selected);

			selectables[(index + 1) % selectables.Length].Select();
		}
	}
}
