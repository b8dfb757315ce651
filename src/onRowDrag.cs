using UnityEngine;

/// <summary>On a list row: dragging it moves target by the drag's vertical part, scrolling the list.</summary>
public class onRowDrag : MonoBehaviour
{
	public Transform target;

	void OnDrag (Vector2 delta)
	{
		Vector3 position = target.localPosition;
		position.y += delta.y;
		target.localPosition = position;
	}
}
