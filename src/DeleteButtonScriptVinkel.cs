using UnityEngine;

/// <summary>The delete button in a list row: a tap hands the row's id to OnPressedDelete.</summary>
public class DeleteButtonScriptVinkel : MonoBehaviour
{
	public delegate void PressCallback (int id);
	public PressCallback OnPressedDelete;
	public int rowid;

	void OnClick ()
	{
		if (OnPressedDelete != null) { OnPressedDelete (rowid); }
	}
}
