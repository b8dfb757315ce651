// Stand-in for the phone's Bluetooth plugin and the tilt units it reaches. The adapter's state and
// the units in range come from the units file (setting VINKEL_UNITS, default "units.txt"), read
// afresh at each discovery, connect and command, so that editing it while the app runs tilts a unit,
// drains it or takes it out of range:
//   adapter on            (or off, or absent; on when the line is missing)
//   NAME ALPHA BETA BATTERY
// Every answer goes to rxHandler on the object named in createBTInstance, through the engine's
// plugin queue.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public static class EvnelioBluetooth
{
	const float discoveryStep = 1f;
	const float connectTime = 1f;
	static readonly string[] known = { "G(YX)", "G(Battery.Percent)", "S(Laser.On)", "S(Laser.Off)" };

	static string receiver = string.Empty;
	static string lastState;
	static int discovery;
	static int discoveries;
	// Per socket: the unit's name and the address of the sensor it serves.
	static readonly Dictionary<int, string[]> links = new Dictionary<int, string[]> ();

	static string UnitsFile {
		get { return Environment.GetEnvironmentVariable ("VINKEL_UNITS") ?? "units.txt"; }
	}

	public static void Debugprint (string text)
	{
		Console.Error.WriteLine (text);
	}

	public static void MakeToast (string text)
	{
		Console.WriteLine ("toast: " + text);
	}

	public static void MakeShare (string text)
	{
		Console.WriteLine ("share: " + text);
	}

	/// <summary>Sends the message to rxHandler after delay; run, when given, is the discovery it belongs to.</summary>
	static void Answer (string message, float delay = 0f, int run = 0)
	{
		string to = receiver;
		Engine.Post (delay, delegate {
			if (run != 0) {
				if (run != discovery) { return; }
				if (message == "discovery finished") { discovery = 0; }
			}
			GameObject go = GameObject.Find (to);
			if (go != null) { go.SendMessage ("rxHandler", message); }
		});
	}

	/// <summary>Reads the units file: the adapter's state, and the units in range while it is on.</summary>
	static string Read (out Dictionary<string, string[]> units)
	{
		string state = "on";
		units = new Dictionary<string, string[]> ();
		foreach (string line in File.Exists (UnitsFile) ? File.ReadAllLines (UnitsFile) : new string[0]) {
			string[] f = line.Split ((char[]) null, StringSplitOptions.RemoveEmptyEntries);
			if (f.Length == 2 && f [0] == "adapter") { state = f [1]; }
			if (f.Length == 4) { units [f [0]] = f; }
		}
		if (lastState != null && state != lastState && state != "absent") { Answer ("BT state: " + state); }
		lastState = state;
		if (state != "on") { units.Clear (); }
		return state;
	}

	public static void createBTInstance (string objectName)
	{
		Dictionary<string, string[]> units;
		receiver = objectName;
		lastState = null;
		links.Clear ();
		string state = Read (out units);
		Answer (state == "on" ? "Bluetooth enabled" : state == "off" ? "Error: Bluetooth not enabled" : "Error: Bluetooth adapter not available");
	}

	/// <summary>The user allows it: an adapter that is off is turned on.</summary>
	public static void requestBluetooth ()
	{
		Dictionary<string, string[]> units;
		if (Read (out units) == "off") {
			string[] lines = File.ReadAllLines (UnitsFile);
			for (int i = 0; i < lines.Length; i++) {
				if (lines [i].Trim ().StartsWith ("adapter")) { lines [i] = "adapter on"; }
			}
			File.WriteAllLines (UnitsFile, lines);
			Read (out units);
		}
	}

	/// <summary>"discovery started", then each unit in range, then "discovery finished".</summary>
	public static bool startDiscovery ()
	{
		Dictionary<string, string[]> units;
		Read (out units);
		int run = ++discoveries;
		discovery = run;
		Answer ("discovery started");
		float delay = 0f;
		foreach (string name in units.Keys) { Answer ("found bt:" + name, delay += discoveryStep, run); }
		Answer ("discovery finished", delay + discoveryStep, run);
		return true;
	}

	public static void cancelDiscovery ()
	{
		if (discovery != 0) {
			discovery = 0;
			Answer ("discovery finished");
		}
	}

	public static void connect (int socket, string name, string address)
	{
		Dictionary<string, string[]> units;
		Read (out units);
		if (units.ContainsKey (name)) {
			links [socket] = new string[] { name, address };
			Answer ("connected socket " + socket, connectTime);
		} else {
			Answer ("connect failed socket " + socket, connectTime);
		}
	}

	public static void disconnect (int socket)
	{
		string[] link;
		if (links.TryGetValue (socket, out link)) {
			links.Remove (socket);
			Answer ("disconnected bt:" + link [0]);
		}
	}

	/// <summary>
	/// The unit answers "&lt;0:ADDR:COMMAND" with its tilt as Y= and X= for G(YX), its battery level
	/// 17 characters after "Battery" for G(Battery.Percent), and ":Ok:" for a command it knows. A
	/// unit out of range answers nothing and is reported disconnected.
	/// </summary>
	public static void send (int socket, string command)
	{
		string[] link;
		string[] unit;
		Dictionary<string, string[]> units;
		if (!links.TryGetValue (socket, out link)) { return; }
		Read (out units);
		if (!units.TryGetValue (link [0], out unit)) {
			disconnect (socket);
			return;
		}
		string reply = "<0:" + link [1] + ":" + command;
		if (command == "G(YX)") { reply += ":Y=" + Tilt (unit [1]) + ":X=" + Tilt (unit [2]); }
		if (command == "G(Battery.Percent)") { reply += "=" + int.Parse (unit [3]).ToString ("000"); }
		Answer (reply + (Array.IndexOf (known, command) >= 0 ? ":Ok:>" : ":Nok:>"));
	}

	static string Tilt (string degrees)
	{
		return float.Parse (degrees, CultureInfo.InvariantCulture).ToString ("+00.0000;-00.0000", CultureInfo.InvariantCulture);
	}
}
