// Stand-in for the NGUI UI kit: the classes and members that the app's scripts call, doing what the
// kit does for them on the engine stand-in.
using UnityEngine;

public class UIWidget : MonoBehaviour
{
	public float alpha = 1f;
}

public class UILabel : UIWidget
{
	public string text = string.Empty;
}

public class UISprite : UIWidget
{
	public string spriteName = string.Empty;
	public int width;
}

public class UIAnchor : MonoBehaviour
{
	public Vector2 pixelOffset;
}

public class UIImageButton : MonoBehaviour
{
	public string normalSprite;
	public string pressedSprite;
}

/// <summary>Lays its active children out in a column, one cell apart.</summary>
public class UIGrid : MonoBehaviour
{
	public float cellHeight = 200f;

	public void Reposition ()
	{
		int i = 0;
		foreach (Transform child in transform) {
			if (child.gameObject.activeSelf) { child.localPosition = new Vector3 (0, -cellHeight * i++, 0); }
		}
	}
}

/// <summary>While enabled, moves its value from `from` to `to` over duration, then disables itself.</summary>
public abstract class UITweener : MonoBehaviour
{
	public float duration = 1f;
	float factor;

	public void Reset ()
	{
		factor = 0f;
	}

	void Update ()
	{
		factor = duration > 0f ? System.Math.Min (1f, factor + Time.deltaTime / duration) : 1f;
		Sample (factor);
		if (factor >= 1f) { enabled = false; }
	}

	protected abstract void Sample (float f);
}

public class TweenPosition : UITweener
{
	public Vector3 from;
	public Vector3 to;

	protected override void Sample (float f)
	{
		transform.localPosition = Vector3.Lerp (from, to, f);
	}
}

public class TweenRotation : UITweener
{
	public Vector3 from;
	public Vector3 to;

	protected override void Sample (float f)
	{
		transform.localRotation = new Quaternion { eulerAngles = Vector3.Lerp (from, to, f) };
	}
}

public class TweenAlpha : UITweener
{
	public float from;
	public float to;

	protected override void Sample (float f)
	{
		foreach (UIWidget w in gameObject.GetComponentsInChildren<UIWidget> ()) { w.alpha = from + (to - from) * f; }
	}

	/// <summary>Fades the object's widgets from their alpha to the given one over duration.</summary>
	public static TweenAlpha Begin (GameObject go, float duration, float alpha)
	{
		TweenAlpha tween = go.GetComponent<TweenAlpha> () ?? go.AddComponent<TweenAlpha> ();
		UIWidget widget = go.GetComponentInChildren<UIWidget> ();
		tween.from = widget != null ? widget.alpha : 1f;
		tween.to = alpha;
		tween.duration = duration;
		tween.Reset ();
		tween.enabled = true;
		return tween;
	}
}

public static class NGUITools
{
	/// <summary>Instantiates the prefab under the parent.</summary>
	public static GameObject AddChild (GameObject parent, GameObject prefab)
	{
		GameObject go = Object.Instantiate (prefab);
		go.transform.parent = parent.transform;
		return go;
	}

	public static void SetActive (GameObject go, bool state)
	{
		go.SetActive (state);
	}
}
