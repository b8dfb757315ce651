/*
 * Runs one xUnit fact for each user task, driving the app only through Run commands of the form
 * "object method argument" or "wait seconds", through the unit lines written by Units, and through
 * Restart. Each fact then reads the outcome from app, main's widgets, the log and the shown text.
 * Many expected values depend on timed waits, so changing a poll or sampling period shows up here
 * as a wrong count or reading.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// One test for each thing a user does with the app, run through the start's objects and frames.
/// </summary>
public class JobTests : AppTest
{
	[Fact]
	public void Start_InitialisesBluetoothAndShowsVersionAndStoredResolution ()
	{
		Assert.Contains ("Vinkelapp rxhandler: Bluetooth enabled", log.ToString ());
		Assert.Equal (SleepTimeout.NeverSleep, Screen.sleepTimeout);
		// Traced: 1920/1080·640 ≈ 1137.78, less 128 is 1009.78, a quarter is 252.44, plus 64 gives
		// about 316.44, compared to three decimal places.
		Assert.Equal ((1920f / 1080f * 640 - 128) / 4 + 64, main.MRalphaValue.GetComponent<UIAnchor> ().pixelOffset.x, 3);
		Assert.Equal ("VERSION 1.0.2", main.versionlabel.text);
		// Three decimals on both units, with Resolution001 highlighted and Resolution01 not, is
		// the state at a start before any resolution is picked.
		Assert.Equal (3, app.M.decimals);
		Assert.Equal (3, app.R.decimals);
		Assert.True (Host.Highlighted (main.Resolution001));
		Assert.False (Host.Highlighted (main.Resolution01));
	}

	[Fact]
	public void BluetoothState_WarnsWhenAbsentOrOff_AndTurnsAnOffAdapterOn ()
	{
		// The first Units line gives the adapter state; each later line names a unit followed by
		// two angles and a battery figure, as the reading facts below show.
		Units ("adapter absent\n");
		Restart ();
		Assert.True (Warning);
		Run ("Main dismissWarning");
		Assert.False (Warning);

		Units ("adapter off\n" + M + " 1 1 50\n");
		Restart ();
		// An adapter that is off at start is switched on, so units.txt now begins with "adapter
		// on", and the state line must be logged at or before the last "Bluetooth enabled" line.
		Assert.StartsWith ("adapter on", File.ReadAllText (Path.Combine (dir, "units.txt")));
		string messages = log.ToString ();
		Assert.InRange (messages.IndexOf ("rxhandler: BT state: on"), 0, messages.LastIndexOf ("rxhandler: Bluetooth enabled"));
		Assert.False (Warning);

		// The adapter goes off without a restart, so the warning comes only from the next search.
		Units ("adapter off\n");
		Run ("Main SearchButtonOnClick");
		Assert.True (Warning);
	}

	[Fact]
	public void Search_FillsAtMostFiveRowsWithUnitsOfTheTwoPrefixes ()
	{
		// Of seven units, OTHER fits neither prefix and is skipped, and only the first five MEAX
		// units in listed order fill rows, so 00006 is left out.
		Units ("OTHER-0984-0000 1 1 50\nMEAX-0984-00001 1 1 50\nMEAX-0985-00002 1 1 50\nMEAX-0984-00003 1 1 50\nMEAX-0985-00004 1 1 50\nMEAX-0984-00005 1 1 50\nMEAX-0984-00006 1 1 50\n");
		Run ("Main SettingsButtonOnClick", "Main SearchButtonOnClick");
		Assert.False (main.MRalphaValue.enabled);
		Assert.False (app.measuring);
		Assert.True (main.btSearchAnimation.activeSelf);
		// Eight seconds lets the search end, which hides the animation and shows all five rows.
		Run ("wait 8");
		Assert.Equal (new[] { "MEAX-0984-00001", "MEAX-0985-00002", "MEAX-0984-00003", "MEAX-0985-00004", "MEAX-0984-00005" }, Labels ());
		Assert.True (main.Found5.activeSelf);
		Assert.False (main.btSearchAnimation.activeSelf);
	}

	[Fact]
	public void ConnectAndDisconnect_HighlightTheRow_AndClearZeroWhenNoneIsLeft ()
	{
		// Connecting M leaves it at connectStatus 3 with Found1 highlighted; a second click on
		// Found1 from settings brings it back to 0, and with no unit left the zero is cleared.
		Connect (true, M);
		Assert.Equal (3, app.M.connectStatus);
		Assert.True (Host.Highlighted (main.Found1));
		Assert.True (main.Found2.GetComponent<BoxCollider> ().enabled);
		Run ("Main ZeroButtonOnClick");
		Assert.True (app.isZeroed);
		Run ("Main SettingsButtonOnClick", "Main onConnectClick Found1");
		Assert.Equal (0, app.M.connectStatus);
		Assert.False (Host.Highlighted (main.Found1));
		Assert.True (main.Found2.GetComponent<BoxCollider> ().enabled);
		Assert.False (app.isZeroed);
		Assert.True (main.ZeroButton.activeSelf);
	}

	[Fact]
	public void LiveReadings_ShowMMinusRAndR_AndFollowTheTilt ()
	{
		Connect (true, M, R);
		// Traced: M reads 1.25 and -0.5, R reads 0.25 and 0.1, so M-R is 1.25 - 0.25 = +01.000 and
		// -0.5 - 0.1 = -00.600.
		Assert.Equal (("M-R", "+01.000", "-00.600"), (main.MRLabel.text, main.MRalphaValue.text, main.MRbetaValue.text));
		Assert.Equal (("+00.250", "+00.100"), (main.RalphaValue.text, main.RbetaValue.text));
		Assert.Equal (80, app.M.batterylevel);
		// M moves to 2.25, so after half a second M-R alpha reads 2.25 - 0.25 = +02.000, and M's
		// battery follows from 80 to 70.
		Units ("adapter on\n" + M + " 2.25 -0.50 70\n" + R + " 0.25 0.10 95\n");
		Run ("wait 0.5");
		Assert.Equal ("+02.000", main.MRalphaValue.text);
		Assert.Equal (70, app.M.batterylevel);
	}

	[Fact]
	public void ZeroHalfUnzero_ShowTheTiltRelativeToTheZero ()
	{
		Connect (true, M);
		// Zeroing at 1.25 shows +00.000, hides Zero and shows Unzero and Half.
		Run ("Main ZeroButtonOnClick");
		Assert.Equal ("+00.000", main.MRalphaValue.text);
		Assert.Equal ((false, true, true), (main.ZeroButton.activeSelf, main.UnzeroButton.activeSelf, main.HalfButton.activeSelf));
		Units ("adapter on\n" + M + " 2.25 -0.50 80\n");
		Run ("wait 0.5");
		// Traced: 2.25 less the zero of 1.25 is +01.000; halving gives +00.500 and hides Half;
		// unzeroing shows the raw +02.250.
		Assert.Equal ("+01.000", main.MRalphaValue.text);
		Run ("Main HalfButtonOnClick");
		Assert.Equal ("+00.500", main.MRalphaValue.text);
		Assert.False (main.HalfButton.activeSelf);
		Run ("Main UnZeroButtonOnClick");
		Assert.Equal ("+02.250", main.MRalphaValue.text);
		Assert.Equal ((true, false, false), (main.ZeroButton.activeSelf, main.UnzeroButton.activeSelf, main.HalfButton.activeSelf));
	}

	[Fact]
	public void Measure_AveragesARowIntoTheList ()
	{
		Connect (true, M, R);
		Run ("Main MeasButtonOnClick");
		// The Meas button stays hidden while the sample is taken and returns after four seconds
		// with one row added.
		Assert.False (main.MeasButton.activeSelf);
		Run ("wait 4");
		Assert.Single (app.measlist);
		// The row ends with ABS and then R alpha, R beta, M-R alpha and M-R beta, and it is listed
		// as its number followed by its fields with tabs turned into spaces.
		Assert.EndsWith ("\tABS\t+00.250\t+00.100\t+01.000\t-00.600", app.measlist [0]);
		Assert.Equal ("1 " + app.measlist [0].Replace ('\t', ' '), Rows ().Single ());
		Assert.True (main.MeasButton.activeSelf);
	}

	[Fact]
	public void ListPanel_SlidesStopsAndRestartsTheLoop_AndRowsScroll ()
	{
		Connect (true, M);
		// Two measurements give grid rows 200 apart; opening the list slides it to 638 within a
		// second and stops the measuring loop.
		Run ("Main MeasButtonOnClick", "wait 4", "Main MeasButtonOnClick", "wait 4", "Main ListButtonOnClick", "wait 1");
		Assert.Equal (638, main.ListPanel.transform.localPosition.y);
		Assert.False (app.measuring);
		Assert.Equal (new[] { 0f, -200f }, main.TheGrid.transform.Cast<Transform> ().Select (t => t.localPosition.y));
		// Dragging a row by 0,40 scrolls the whole panel to 40.
		Run ("newButton1 OnDrag 0,40");
		Assert.Equal (40, main.ScrollPanel.transform.localPosition.y);
		// Going back slides the list to 0 and restarts the loop; opening the list again leaves
		// MainPanel at 638.
		Run ("Main BackToMeasButtonOnClick", "wait 1");
		Assert.Equal (0, main.ListPanel.transform.localPosition.y);
		Assert.True (app.measuring);
		Run ("Main ListButtonOnClick", "wait 1");
		Assert.Equal (638, main.MainPanel.transform.localPosition.y);
	}

	[Fact]
	public void Delete_RemovesARowOrAllAfterConfirmation ()
	{
		Connect (true, M);
		Run ("Main MeasButtonOnClick", "wait 4", "Main MeasButtonOnClick", "wait 4");
		string second = app.measlist [1];
		// Deleting row 0 leaves the second row, now numbered 1.
		Run ("newButton0 OnClick");
		Assert.Equal (new[] { second }, app.measlist);
		Assert.Equal ("1 " + second.Replace ('\t', ' '), Rows ().Single ());
		Run ("Main DeleteAllButtonOnClick");
		Assert.True (main.DeleteConfirmation.activeSelf);
		// Aborting closes the confirmation and keeps the row; only a confirmed delete empties both
		// the list and the rows.
		Run ("Main AbortDeleteButtonClick");
		Assert.False (main.DeleteConfirmation.activeSelf);
		Assert.Single (Rows ());
		Run ("Main DeleteAllButtonOnClick", "Main ConfirmDeleteButtonClick");
		Assert.Empty (app.measlist);
		Assert.Empty (Rows ());
	}

	[Fact]
	public void Save_WritesTheLogAndSharesIt ()
	{
		Connect (true, M);
		Run ("Main MeasButtonOnClick", "wait 4", "Main SaveButtonOnClick");
		// The path is whatever follows the 12 characters of "share: file:" on the single share
		// line.
		string path = shown.ToString ().Split ('\n').Single (l => l.StartsWith ("share: file:")).Substring (12).Trim ();
		Assert.Equal (Path.Combine (dir, "data", "Download", "MEAXloggar"), Path.GetDirectoryName (Path.GetFullPath (path)));
		// The file sits in data/Download/MEAXloggar under dir and is named logfile, eight digits,
		// an underscore, six digits and .txt.
		Assert.Matches ("^logfile\\d{8}_\\d{6}\\.txt$", Path.GetFileName (path));
		string text = File.ReadAllText (path);
		// The file holds a tab-separated header, then each row as its number, a tab, the stored
		// row and a trailing tab.
		Assert.Equal ("point#\ttime\tABS/REL\tαR\tβR\tα(M-R)\tβ(M-R)\n1\t" + app.measlist [0] + "\t\n", text);
		// savetextfileiOS returns the same text apart from CRLF line ends.
		Assert.Equal (text, app.savetextfileiOS ().Replace ("\r\n", "\n"));
	}

	[Fact]
	public void Resolution_SetsBothUnitsAndIsReadBackAtTheNextStart ()
	{
		// Picking Resolution01 sets two decimals on both units and moves the highlight, and a
		// restart keeps the choice.
		Run ("Main onResolutionClick Resolution01");
		Assert.Equal ((2, 2), (app.M.decimals, app.R.decimals));
		Assert.True (Host.Highlighted (main.Resolution01));
		Assert.False (Host.Highlighted (main.Resolution001));
		Restart ();
		Assert.Equal ((2, 2), (app.M.decimals, app.R.decimals));
		Assert.True (Host.Highlighted (main.Resolution01));
	}

	[Fact]
	public void Laser_IsSentAheadOfTheNextPoll ()
	{
		Connect (true, M);
		ClearLog ();
		// M is addressed as 20, so its laser command must be among the first two requests sent
		// within 0.1 seconds.
		app.M.setLaserOn ();
		Run ("wait 0.1");
		Assert.Contains ("20:S(Laser.On)", Replies ().Take (2));
		app.M.setLaserOff ();
		Run ("wait 0.1");
		Assert.Contains ("20:S(Laser.Off)", Replies ());
	}

	[Fact]
	public void PauseAndQuit_StopTheLoop_AndResumeRestartsItOnlyIfItRan ()
	{
		Connect (true, M);
		// Pausing stops the loop, so no requests go out for a second; resuming restarts it and
		// requests resume.
		Run ("VinkelApplikation OnApplicationPause true");
		Assert.False (app.measuring);
		ClearLog ();
		Run ("wait 1");
		Assert.Empty (Replies ());
		Run ("VinkelApplikation OnApplicationPause false");
		Assert.True (app.measuring);
		Assert.NotEmpty (Replies ());
		// With the loop already stopped from settings, pausing and resuming leave it stopped.
		Run ("Main SettingsButtonOnClick", "VinkelApplikation OnApplicationPause true", "VinkelApplikation OnApplicationPause false");
		Assert.False (app.measuring);
		Run ("Main SettingsButtonOnClick");
		VinkelApplikation quitting = app;
		// The instance read is the one running before the quit, which must leave its loop stopped.
		Engine.Quit ();
		Assert.False (quitting.measuring);
	}
}
