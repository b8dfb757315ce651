// The start: does the engine's part for the app's one scene and takes typed taps. It creates the
// scene's objects as the engine would load them, runs the frames on the engine's clock and reads
// lines from standard input: `OBJECT MESSAGE [ARG]` taps, `wait SECONDS` lets time pass. After each
// line it prints what the screen shows. See README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

public static class Host
{
	public const float FrameTime = 0.02f;
	public static VinkelApplikation app;
	public static MainScriptVinkel main;
	static readonly Dictionary<string, GameObject> objects = new Dictionary<string, GameObject> ();

	public static void Main ()
	{
		Load ();
		Console.WriteLine (Show ());
		string line;
		while ((line = Console.ReadLine ()) != null) {
			Run (line);
			Console.WriteLine (Show ());
		}
		Engine.Quit ();
	}

	/// <summary>Creates what the scene holds and sets MainScriptVinkel's fields, as the editor would.</summary>
	public static void Load ()
	{
		objects.Clear ();
		app = Make ("VinkelApplikation").AddComponent<VinkelApplikation> ();
		main = Make ("Main").AddComponent<MainScriptVinkel> ();
		foreach (FieldInfo field in typeof (MainScriptVinkel).GetFields ()) {
			if (field.FieldType == typeof (GameObject) && field.Name != "listrowprefaben") {
				field.SetValue (main, Make (field.Name));
			} else if (field.FieldType == typeof (UILabel)) {
				field.SetValue (main, Make (field.Name).AddComponent<UILabel> ());
			}
		}
		Give<UISprite> ("Resolution01 Resolution001 Found1 Found2 Found3 Found4 Found5 ShareButton DarkBackground DarkMask DeleteConfirmation RalphaSymbol RbetaSymbol RunitSymbol MRalphaSymbol MRbetaSymbol MRunitSymbol");
		Give<UIAnchor> ("RalphaSymbol RbetaSymbol RunitSymbol MRalphaSymbol MRbetaSymbol MRunitSymbol RalphaValue RbetaValue RLabel MRalphaValue MRbetaValue MRLabel");
		Give<BoxCollider> ("Found1 Found2 Found3 Found4 Found5");
		Give<TweenPosition> ("MainPanel ListPanel SettingsPanel ListButton");
		Give<TweenRotation> ("ListButton");
		Give<UIImageButton> ("ShareButton");
		Give<UIGrid> ("TheGrid");
		for (int i = 1; i <= 5; i++) {
			objects ["F" + i + "Label"].transform.parent = objects ["Found" + i].transform;
			objects ["Found" + i].GetComponent<UISprite> ().spriteName = "l201_settings-36";
			objects ["Found" + i].SetActive (false);
		}
		objects ["TheGrid"].transform.parent = objects ["ScrollPanel"].transform;
		objects ["Resolution01"].GetComponent<UISprite> ().spriteName = "l201_settings-36";
		objects ["Resolution001"].GetComponent<UISprite> ().spriteName = "l201_settings-36";
		objects ["DarkMask"].SetActive (false);
		objects ["DeleteConfirmation"].SetActive (false);

		// The row prefab is an asset, outside the scene: under an inactive holder, Find never sees it.
		GameObject assets = new GameObject ("Assets");
		assets.SetActive (false);
		GameObject row = new GameObject ("listrowprefab");
		row.transform.parent = assets.transform;
		row.AddComponent<UISprite> ();
		row.AddComponent<BoxCollider> ();
		row.AddComponent<onRowDrag> ();
		for (int i = 0; i < 8; i++) {
			GameObject child = new GameObject (i < 7 ? "Label" + i : "DeleteButton");
			child.transform.parent = row.transform;
			if (i < 7) { child.AddComponent<UILabel> (); } else { child.AddComponent<DeleteButtonScriptVinkel> (); }
		}
		main.listrowprefaben = row;
		Frames (0.1f);
	}

	static GameObject Make (string name)
	{
		return objects [name] = new GameObject (name);
	}

	static void Give<T> (string names) where T : Component, new()
	{
		foreach (string name in names.Split (' ')) {
			UITweener tween = objects [name].AddComponent<T> () as UITweener;
			if (tween != null) { tween.enabled = false; }
		}
	}

	/// <summary>Carries out one typed line, then lets a short time pass.</summary>
	public static void Run (string line)
	{
		string[] words = line.Trim ().Split (new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
		if (words.Length > 1 && words [0] == "wait") {
			Frames (float.Parse (words [1], CultureInfo.InvariantCulture));
		} else if (words.Length > 1) {
			GameObject target = Lookup (words [0]);
			object arg = words.Length > 2 ? Arg (words [2]) : null;
			// The tapped object is the argument where that is an object: the UI kit sends no tap to a
			// hidden one, or to one whose collider is off.
			GameObject tapped = arg as GameObject ?? target;
			BoxCollider collider = tapped == null ? null : tapped.GetComponent<BoxCollider> ();
			if (target == null || !tapped.activeInHierarchy || (collider != null && !collider.enabled)) {
				Console.WriteLine ("no tap on " + (target == null ? words [0] : tapped.name));
			} else {
				target.BroadcastMessage (words [1], arg);
			}
		}
		Frames (0.5f);
	}

	public static void Frames (float seconds)
	{
		for (int i = (int) Math.Round (seconds / FrameTime); i > 0; i--) { Engine.Step (FrameTime); }
	}

	static GameObject Lookup (string name)
	{
		GameObject go;
		return objects.TryGetValue (name, out go) ? go : GameObject.Find (name);
	}

	/// <summary>An object of that name, else an int, a float, true/false, "X,Y" for a Vector2, else the text.</summary>
	static object Arg (string text)
	{
		int i;
		float f;
		bool b;
		string[] xy = text.Split (',');
		GameObject go = Lookup (text);
		if (go != null) { return go; }
		if (int.TryParse (text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) { return i; }
		if (float.TryParse (text, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) { return f; }
		if (bool.TryParse (text, out b)) { return b; }
		if (xy.Length == 2 && float.TryParse (xy [0], NumberStyles.Float, CultureInfo.InvariantCulture, out f)) {
			return new Vector2 (f, float.Parse (xy [1], CultureInfo.InvariantCulture));
		}
		return text;
	}

	/// <summary>What the screen shows.</summary>
	public static string Show ()
	{
		string text = main.MRLabel.text + " " + main.MRalphaValue.text + " " + main.MRbetaValue.text
			+ " | R " + main.RalphaValue.text + " " + main.RbetaValue.text + " | " + main.versionlabel.text;
		foreach (string name in new string[] { "Resolution01", "Resolution001" }) {
			if (Highlighted (objects [name])) { text += " | " + name; }
		}
		for (int i = 1; i <= 5; i++) {
			GameObject row = objects ["Found" + i];
			if (row.activeSelf) { text += "\n" + row.name + " " + objects ["F" + i + "Label"].GetComponent<UILabel> ().text + (Highlighted (row) ? " (connected)" : ""); }
		}
		foreach (Transform row in objects ["TheGrid"].transform) {
			text += "\n" + row.gameObject.name + ":";
			foreach (UILabel label in row.gameObject.GetComponentsInChildren<UILabel> ()) { text += " " + label.text; }
		}
		if (objects ["DarkMask"].activeSelf) { text += "\nwarning"; }
		if (objects ["DeleteConfirmation"].activeSelf) { text += "\ndelete dialog"; }
		return text;
	}

	public static bool Highlighted (GameObject go)
	{
		return go.GetComponent<UISprite> ().spriteName == "l201_settings-35";
	}
}
