using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

/// <summary>
/// Starts the app as the start does, with a units file and a data folder of its own in a temporary
/// folder, and quits it at the end.
/// </summary>
public abstract class AppTest : IDisposable
{
	protected const string M = "MEAX-0984-00001";
	protected const string R = "MEAX-0985-00002";
	protected const string Both = "adapter on\n" + M + " 1.25 -0.50 80\n" + R + " 0.25 0.10 95\n";
	protected readonly string dir = Directory.CreateTempSubdirectory ("vinkel").FullName;
	protected StringWriter log = new StringWriter ();
	protected StringWriter shown = new StringWriter ();

	protected AppTest ()
	{
		Environment.SetEnvironmentVariable ("VINKEL_DATA", Path.Combine (dir, "data"));
		Environment.SetEnvironmentVariable ("VINKEL_UNITS", Path.Combine (dir, "units.txt"));
		Console.SetError (log);
		Console.SetOut (shown);
		Units (Both);
		Host.Load ();
	}

	protected static VinkelApplikation app {
		get { return Host.app; }
	}

	protected static MainScriptVinkel main {
		get { return Host.main; }
	}

	protected void Units (string text)
	{
		File.WriteAllText (Path.Combine (dir, "units.txt"), text);
	}

	protected static void Restart ()
	{
		Engine.Quit ();
		Host.Load ();
	}

	protected static void Run (params string[] lines)
	{
		foreach (string line in lines) { Host.Run (line); }
	}

	/// <summary>Opens settings, searches, taps the rows of the named units and closes settings unless told not to.</summary>
	protected static void Connect (bool close, params string[] names)
	{
		Run ("Main SettingsButtonOnClick", "Main SearchButtonOnClick", "wait 3");
		foreach (string name in names) { Run ("Main onConnectClick Found" + (Array.IndexOf (Labels (), name) + 1), "wait 1.5"); }
		if (close) { Run ("Main SettingsButtonOnClick"); }
	}

	protected static string[] Labels ()
	{
		return new UILabel[] { main.F1Label, main.F2Label, main.F3Label, main.F4Label, main.F5Label }.Select (l => l.text).ToArray ();
	}

	protected static bool Warning {
		get { return main.DarkMask.activeSelf; }
	}

	/// <summary>The rows of the list as their labels' texts.</summary>
	protected static List<string> Rows ()
	{
		List<string> rows = new List<string> ();
		foreach (Transform row in main.TheGrid.transform) {
			rows.Add (string.Join (" ", row.gameObject.GetComponentsInChildren<UILabel> ().Select (l => l.text)));
		}
		return rows;
	}

	/// <summary>The units' replies that reached the app since the log was last cleared, as "ADDR:COMMAND".</summary>
	protected List<string> Replies ()
	{
		const string mark = "Vinkelapp rxhandler: <0:";
		return log.ToString ().Split ('\n').Where (l => l.StartsWith (mark)).Select (l => l.Substring (mark.Length, l.IndexOf (')') + 1 - mark.Length)).ToList ();
	}

	protected void ClearLog ()
	{
		log.GetStringBuilder ().Clear ();
	}

	public void Dispose ()
	{
		Engine.Quit ();
		Directory.Delete (dir, true);
	}
}
