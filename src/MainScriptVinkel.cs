/*
 * Drives the interface of one Unity screen: a measurement panel, a sliding list panel and a
 * sliding settings panel, all fed from the shared VinkelApplikation instance. Start subscribes to
 * that instance's events, so connection, discovery, sampling and error notices arrive through the
 * On… handlers, and Update copies fresh readout strings into the labels every frame. Button
 * handlers pass work to the application and then swap which buttons are visible. The
 * buttonsenabled flag and the shared DarkMaskShowing flag gate most taps while an overlay or the
 * settings panel is up. Measurement rows live in myApplication.measlist, and each change rebuilds
 * the grid through updateList and addRow.
 */
using UnityEngine;
using System.Collections;

public class MainScriptVinkel : MonoBehaviour
{

	public VinkelApplikation myApplication;
	public UILabel versionlabel;
	private static readonly string version = "VERSION 1.0.2";
	/// <summary>
	/// Worked out once, when the class is initialised, as width over height, and every layout width
	/// in this class is screenRatio * 640. For example, a 1136×640 screen gives 1.775, so 1.775 *
	/// 640 = 1136.
	/// </summary>
	private static float screenRatio = (float) Screen.width / Screen.height;

	private bool logging = false;
	private string filename;
	private System.IO.StreamWriter sw;

	public GameObject MainPanel;
	public GameObject SettingsPanel;
	public GameObject ListPanel;
	public GameObject ZeroButton;
	public GameObject UnzeroButton;
	public GameObject HalfButton;
	public GameObject WaitAnimation;
	public GameObject btSearchAnimation;
	public GameObject btConnectAnimation1;
	public GameObject btConnectAnimation2;
	public GameObject btConnectAnimation3;
	public GameObject btConnectAnimation4;
	public GameObject btConnectAnimation5;

	public GameObject ListButton;
	public GameObject MeasButton;
	public GameObject SearchButton;
	public GameObject BackToMeasButton;
	public GameObject ShareButton;
	public GameObject ScrollPanel;

	public UILabel RalphaValue;
	public UILabel RbetaValue ;
	public UILabel MRalphaValue;
	public UILabel MRbetaValue ;
	public GameObject RalphaSymbol ;
	public GameObject RbetaSymbol;
	public UILabel RLabel ;
	public GameObject RunitSymbol;
	public GameObject MRalphaSymbol ;
	public GameObject MRbetaSymbol;
	public UILabel MRLabel ;
	public UILabel MRaListLabel;
	public UILabel MRbListLabel ;
	public GameObject MRunitSymbol ;

	public GameObject DarkBackground;
	public GameObject DarkMask;
	/// <summary>
	/// One flag serves both the dark mask and the delete confirmation, so while either is showing,
	/// the fade-in of the other does nothing.
	/// </summary>
	bool DarkMaskShowing;

	public GameObject DeleteConfirmation;
	public GameObject Found1;
	public GameObject Found2;
	public GameObject Found3;
	public GameObject Found4;
	public GameObject Found5;
	public UILabel F1Label;
	public UILabel F2Label;
	public UILabel F3Label;
	public UILabel F4Label;
	public UILabel F5Label;

	/// <summary>
	/// Readout strings that Update rebuilds every frame and then copies into the MR and R value
	/// labels.
	/// </summary>
	public string MA = "MA";
	public string MB = "MB";
	public string RA = "RA";
	public string RB = "RB";
	public GameObject TheGrid;
	public GameObject listrowprefaben;
	/// <summary>
	/// Count of rows added since the grid was last rebuilt. It also becomes the next row's rowid
	/// and name suffix, so after updateList the ids match the indexes in measlist.
	/// </summary>
	public int nextId = 0;
	private bool showingsettings;
	private bool showingList;
	/// <summary>
	/// Latest result of getAvailableSensors, and only OnFoundUnit fills it.
	/// </summary>
	private string[] founddevices = new string[0];

	/// <summary>
	/// Master gate for most tap handlers. It is cleared when an overlay fades in or settings open,
	/// and set again by the fade-outs and by OnConnectionChanged.
	/// </summary>
	private bool buttonsenabled = true;
	/// <summary>
	/// Value that M.connectStatus must equal before measure, save, zero, unzero or half may act.
	/// </summary>
	private const int isconnected = 3;

	public GameObject Resolution01;
	public GameObject Resolution001;

	/// <summary>
	/// The tapped button gets sprite -35 and the other gets -36, and both M and R get the same
	/// decimals. Only M's value is saved, and Start copies it into R too.
	/// </summary>
	public void onResolutionClick (GameObject choise)
	{
		EvnelioBluetooth.Debugprint ("Pressed " + choise.name);

		if (choise.Equals (Resolution01)) {
			Resolution01.GetComponent<UISprite> ().spriteName = string.Format ("l201_settings-35");
			Resolution001.GetComponent<UISprite> ().spriteName = string.Format ("l201_settings-36");
			myApplication.M.decimals = 2;
			myApplication.R.decimals = 2;
		} else if (choise.Equals (Resolution001)) {
			Resolution01.GetComponent<UISprite> ().spriteName = string.Format ("l201_settings-36");
			Resolution001.GetComponent<UISprite> ().spriteName = string.Format ("l201_settings-35");
			myApplication.M.decimals = 3;
			myApplication.R.decimals = 3;
		}
		PlayerPrefs.SetInt ("resolution", myApplication.M.decimals); ///save resolution to disk
	}


	public void OnConnectionChanged ()
	{
		StartCoroutine (fadeOutDarkMask ());
		Found1.GetComponent<BoxCollider> ().enabled = true;
		Found2.GetComponent<BoxCollider> ().enabled = true;
		Found3.GetComponent<BoxCollider> ().enabled = true;
		Found4.GetComponent<BoxCollider> ().enabled = true;
		Found5.GetComponent<BoxCollider> ().enabled = true;
		// With a sensor connected, buttons come back only if settings are closed, so a connection
		// event cannot unlock taps behind the settings panel.
		if (myApplication.td1connected || myApplication.td2connected) {
			buttonsenabled = !showingsettings;
		} else {
			//else it should be disabled and set to zero
			buttonsenabled = false;
			
			// With nothing connected, zero and half are undone and the buttons go back to the
			// single Zero button, matching what UnZeroButtonOnClick leaves.
			myApplication.unzero ();
			myApplication.unhalf ();
			ZeroButton.SetActive (true);
			UnzeroButton.SetActive (false);
			HalfButton.SetActive (false);
		}
		// A row counts as connected if its label equals either connected name. The connect
		// animation is turned off only when the sprite actually flips, so a row whose state did
		// not change keeps its animation running.
		if ((F1Label.text == myApplication.tdname1 && myApplication.td1connected) || (F1Label.text == myApplication.tdname2 && myApplication.td2connected)) {
			if (Found1.GetComponent<UISprite> ().spriteName != string.Format ("l201_settings-35")) {
				Found1.GetComponent<UISprite> ().spriteName = string.Format ("l201_settings-35");
				btConnectAnimation1.SetActive (false);
			}
		} else {
			if (Found1.GetComponent<UISprite> ().spriteName != string.Format ("l201_settings-36")) {
				Found1.GetComponent<UISprite> ().spriteName = string.Format ("l201_settings-36");
				btConnectAnimation1.SetActive (false);
			}
		}

		if ((F2Label.text == myApplication.tdname1 && myApplication.td1connected) || (F2Label.text == myApplication.tdname2 && myApplication.td2connected)) {
			if (Found2.GetComponent<UISprite> ().spriteName != string.Format ("l201_settings-35")) {
				Found2.GetComponent<UISprite> ().spriteName = string.Format ("l201_settings-35");
				btConnectAnimation2.SetActive (false);
			}
		} else {
			if (Found2.GetComponent<UISprite> ().spriteName != string.Format ("l201_settings-36")) {
				Found2.GetComponent<UISprite> ().spriteName = string.Format ("l201_settings-36");
				btConnectAnimation2.SetActive (false);
			}
		}

		if ((F3Label.text == myApplication.tdname1 && myApplication.td1connected) || (F3Label.text == myApplication.tdname2 && myApplication.td2connected)) {
			if (Found3.GetComponent<UISprite> ().spriteName != string.Format ("l201_settings-35")) {
				Found3.GetComponent<UISprite> ().spriteName = string.Format ("l201_settings-35");
				btConnectAnimation3.SetActive (false);
			}
		} else {
			if (Found3.GetComponent<UISprite> ().spriteName != string.Format ("l201_settings-36")) {
				Found3.GetComponent<UISprite> ().spriteName = string.Format ("l201_settings-36");
				btConnectAnimation3.SetActive (false);
			}
		}

		if ((F4Label.text == myApplication.tdname1 && myApplication.td1connected) || (F4Label.text == myApplication.tdname2 && myApplication.td2connected)) {
			if (Found4.GetComponent<UISprite> ().spriteName != string.Format ("l201_settings-35")) {
				Found4.GetComponent<UISprite> ().spriteName = string.Format ("l201_settings-35");
				btConnectAnimation4.SetActive (false);
			}
		} else {
			if (Found4.GetComponent<UISprite> ().spriteName != string.Format ("l201_settings-36")) {
				Found4.GetComponent<UISprite> ().spriteName = string.Format ("l201_settings-36");
				btConnectAnimation4.SetActive (false);
			}
		}

		if ((F5Label.text == myApplication.tdname1 && myApplication.td1connected) || (F5Label.text == myApplication.tdname2 && myApplication.td2connected)) {
			if (Found5.GetComponent<UISprite> ().spriteName != string.Format ("l201_settings-35")) {
				Found5.GetComponent<UISprite> ().spriteName = string.Format ("l201_settings-35");
				btConnectAnimation5.SetActive (false);
			}
		} else {
			if (Found5.GetComponent<UISprite> ().spriteName != string.Format ("l201_settings-36")) {
				Found5.GetComponent<UISprite> ().spriteName = string.Format ("l201_settings-36");
				btConnectAnimation5.SetActive (false);
			}
		}
	}

	public void OnFoundUnit ()
	{
		//discovered device, write it to case Found1-5
		founddevices = myApplication.getAvailableSensors ();
		// Shows one row for each found device, up to five. With more than five, only the first
		// five appear. Labels of hidden rows keep their old text.
		switch (founddevices.Length) {
		case 0:
			Found1.SetActive (false);
			Found2.SetActive (false);
			Found3.SetActive (false);
			Found4.SetActive (false);
			Found5.SetActive (false);
			break;
		case 1:
			F1Label.text = founddevices [0];
			Found1.SetActive (true);
			Found2.SetActive (false);
			Found3.SetActive (false);
			Found4.SetActive (false);
			Found5.SetActive (false);
			break;
		case 2:
			F1Label.text = founddevices [0];
			F2Label.text = founddevices [1];
			Found1.SetActive (true);
			Found2.SetActive (true);
			Found3.SetActive (false);
			Found4.SetActive (false);
			Found5.SetActive (false);
			break;
		case 3:
			F1Label.text = founddevices [0];
			F2Label.text = founddevices [1];
			F3Label.text = founddevices [2];
			Found1.SetActive (true);
			Found2.SetActive (true);
			Found3.SetActive (true);
			Found4.SetActive (false);
			Found5.SetActive (false);
			break;
		case 4:
			F1Label.text = founddevices [0];
			F2Label.text = founddevices [1];
			F3Label.text = founddevices [2];
			F4Label.text = founddevices [3];
			Found1.SetActive (true);
			Found2.SetActive (true);
			Found3.SetActive (true);
			Found4.SetActive (true);
			Found5.SetActive (false);
			break;
		default:
			F1Label.text = founddevices [0];
			F2Label.text = founddevices [1];
			F3Label.text = founddevices [2];
			F4Label.text = founddevices [3];
			F5Label.text = founddevices [4];
			Found1.SetActive (true);
			Found2.SetActive (true);
			Found3.SetActive (true);
			Found4.SetActive (true);
			Found5.SetActive (true);
			break;
		}
	}

	public void OnAnimFinishedHandler ()
	{
		EvnelioBluetooth.Debugprint ("anim finished");
	}

	/// <summary>
	/// Called when discovery state changes. The search animation stops only once discovering is
	/// false.
	/// </summary>
	public void OnDiscoveryChanged ()
	{
		if (!myApplication.discovering) {
			btSearchAnimation.SetActive (false);
		}
	}

	/// <summary>
	/// Both parameters are ignored, and any Bluetooth error simply raises the dark mask.
	/// </summary>
	public void OnBluetoothError (bool available, bool active)
	{
		StartCoroutine (fadeInDarkMask ());
	}

	/// <summary>
	/// Ends a capture started by MeasButtonOnClick: adds the result row, lays out the grid, and
	/// brings back the Measure button that was hidden while sampling.
	/// </summary>
	public void OnSamplingFinished (string data)
	{
		addRow (data);
		TheGrid.GetComponent<UIGrid> ().Reposition ();
		MeasButton.SetActive (true);
		WaitAnimation.SetActive (false);
	}

	/// <summary>
	/// When not connected, this shows the warning mask instead. Otherwise it asks the application
	/// to write the file and shares it as a "file:" URI, where a return of "fail" means no file.
	/// </summary>
	public void SaveButtonOnClick ()
	{
		if (buttonsenabled) {
			if (myApplication.M.connectStatus != isconnected) {
				buttonsenabled = false;
				StartCoroutine (fadeInDarkMask ());
			} else {
				string filepath = myApplication.savetextfile ();
				// savetextfile signals failure with the literal "fail", not with null.
				if (filepath != "fail") {
					EvnelioBluetooth.MakeShare ("file:" + filepath);
				} else {
					EvnelioBluetooth.MakeToast ("FAIL");
				}
			}
		}
	}

	/// <summary>
	/// Empties measlist and then rebuilds the grid, so every row object is destroyed, before the
	/// confirmation fades away.
	/// </summary>
	public void ConfirmDeleteButtonClick ()
	{
		myApplication.measlist = new string[0];
		updateList ();
		StartCoroutine (fadeOutDelConf ());
	}

	public void AbortDeleteButtonClick ()
	{
		StartCoroutine (fadeOutDelConf ());
	}

	/// <summary>
	/// Only opens the confirmation dialog. The list is emptied by ConfirmDeleteButtonClick.
	/// </summary>
	public void DeleteAllButtonOnClick ()
	{
		if (buttonsenabled) {
			StartCoroutine (fadeInDelConf ());
		}
	}

	/// <summary>
	/// Tapping a found row toggles it: it disconnects if its label matches either connected name,
	/// and connects otherwise. The connect animation for that row starts at once.
	/// </summary>
	public void onConnectClick (GameObject device)
	{
		EvnelioBluetooth.Debugprint ("Pressed " + device.name);

		if (device.Equals (Found1)) {
			if (myApplication.tdname1 == F1Label.text || myApplication.tdname2 == F1Label.text) {
				myApplication.disconnectSensor (F1Label.text);
			} else {
				myApplication.connectSensor (F1Label.text);
			}
			btConnectAnimation1.SetActive (true);
			// All five rows stop taking taps until OnConnectionChanged turns their colliders back
			// on, so only one connect or disconnect is in flight at a time.
			Found1.GetComponent<BoxCollider> ().enabled = false;
			Found2.GetComponent<BoxCollider> ().enabled = false;
			Found3.GetComponent<BoxCollider> ().enabled = false;
			Found4.GetComponent<BoxCollider> ().enabled = false;
			Found5.GetComponent<BoxCollider> ().enabled = false;
		} else if (device.Equals (Found2)) {
			if (myApplication.tdname1 == F2Label.text || myApplication.tdname2 == F2Label.text) {
				myApplication.disconnectSensor (F2Label.text);
			} else {
				myApplication.connectSensor (F2Label.text);
			}
			btConnectAnimation2.SetActive (true);
			Found1.GetComponent<BoxCollider> ().enabled = false;
			Found2.GetComponent<BoxCollider> ().enabled = false;
			Found3.GetComponent<BoxCollider> ().enabled = false;
			Found4.GetComponent<BoxCollider> ().enabled = false;
			Found5.GetComponent<BoxCollider> ().enabled = false;
		} else if (device.Equals (Found3)) {
			if (myApplication.tdname1 == F3Label.text || myApplication.tdname2 == F3Label.text) {
				myApplication.disconnectSensor (F3Label.text);
			} else {
				myApplication.connectSensor (F3Label.text);
			}
			btConnectAnimation3.SetActive (true);
			Found1.GetComponent<BoxCollider> ().enabled = false;
			Found2.GetComponent<BoxCollider> ().enabled = false;
			Found3.GetComponent<BoxCollider> ().enabled = false;
			Found4.GetComponent<BoxCollider> ().enabled = false;
			Found5.GetComponent<BoxCollider> ().enabled = false;
		} else if (device.Equals (Found4)) {
			if (myApplication.tdname1 == F4Label.text || myApplication.tdname2 == F4Label.text) {
				myApplication.disconnectSensor (F4Label.text);
			} else {
				myApplication.connectSensor (F4Label.text);
			}
			btConnectAnimation4.SetActive (true);
			Found1.GetComponent<BoxCollider> ().enabled = false;
			Found2.GetComponent<BoxCollider> ().enabled = false;
			Found3.GetComponent<BoxCollider> ().enabled = false;
			Found4.GetComponent<BoxCollider> ().enabled = false;
			Found5.GetComponent<BoxCollider> ().enabled = false;
		} else if (device.Equals (Found5)) {
			if (myApplication.tdname1 == F5Label.text || myApplication.tdname2 == F5Label.text) {
				myApplication.disconnectSensor (F5Label.text);
			} else {
				myApplication.connectSensor (F5Label.text);
			}
			btConnectAnimation5.SetActive (true);
			Found1.GetComponent<BoxCollider> ().enabled = false;
			Found2.GetComponent<BoxCollider> ().enabled = false;
			Found3.GetComponent<BoxCollider> ().enabled = false;
			Found4.GetComponent<BoxCollider> ().enabled = false;
			Found5.GetComponent<BoxCollider> ().enabled = false;
		}
	}

	/// <summary>
	/// This repeats the close branch of ListButtonOnClick, so the next tap on the list button opens
	/// the list again.
	/// </summary>
	public void BackToMeasButtonOnClick ()
	{

		if (buttonsenabled) {
			showingList = false;
			Vector3 from = MainPanel.transform.localPosition;
			MainPanel.GetComponent<TweenPosition> ().from = from;
			from.y = 0;
			MainPanel.GetComponent<TweenPosition> ().to = from;
			MainPanel.GetComponent<TweenPosition> ().Reset ();
			MainPanel.GetComponent<TweenPosition> ().enabled = true;


			from = ListPanel.transform.localPosition;
			ListPanel.GetComponent<TweenPosition> ().from = from;
			from.y = 0;
			ListPanel.GetComponent<TweenPosition> ().to = from;
			ListPanel.GetComponent<TweenPosition> ().Reset ();
			ListPanel.GetComponent<TweenPosition> ().enabled = true;



			from = ListButton.transform.localRotation.eulerAngles;
			ListButton.GetComponent<TweenRotation> ().from = from;
			from.z = 0;
			ListButton.GetComponent<TweenRotation> ().to = from;
			ListButton.GetComponent<TweenRotation> ().Reset ();
			ListButton.GetComponent<TweenRotation> ().enabled = true;


			// The list button always tweens from y -350 to -290 here, not from where it is now, so
			// that it mirrors the open branch of ListButtonOnClick.
			from = ListButton.transform.localPosition;
			from.y = -350;
			ListButton.GetComponent<TweenPosition> ().from = from;
			from.y = -290;
			ListButton.GetComponent<TweenPosition> ().to = from;
			ListButton.GetComponent<TweenPosition> ().Reset ();
			ListButton.GetComponent<TweenPosition> ().enabled = true;

			myApplication.startSensorLoop ();
		}
	}

	/// <summary>
	/// Starts a capture and hides the Measure button until OnSamplingFinished shows it again, so a
	/// second capture can't start meanwhile.
	/// </summary>
	public void MeasButtonOnClick ()
	{
		if (buttonsenabled) {
			if (myApplication.M.connectStatus != isconnected) {
				StartCoroutine (fadeInDarkMask ());
			} else {
				WaitAnimation.SetActive (true);
				myApplication.startPointCapture (30);
				MeasButton.SetActive (false);
			}
		}
	}

	/// <summary>
	/// Toggles the settings panel. Opening it blocks taps, hides every readout label and stops the
	/// sensor loop. Closing it slides the panel back to x 0, redraws the labels for the current
	/// connections, cancels discovery and restarts the loop.
	/// </summary>
	public void SettingsButtonOnClick ()
	{
		EvnelioBluetooth.Debugprint ("pressed settings");

		if (showingsettings == true) {
			showingsettings = false;
			buttonsenabled = true;
			Vector3 from = SettingsPanel.transform.localPosition;
			SettingsPanel.GetComponent<TweenPosition> ().from = from;
			from.x = 0;
			SettingsPanel.GetComponent<TweenPosition> ().to = from;
			SettingsPanel.GetComponent<TweenPosition> ().Reset ();
			SettingsPanel.GetComponent<TweenPosition> ().enabled = true;

			ShowLabels ();
			EvnelioBluetooth.cancelDiscovery ();
			myApplication.startSensorLoop ();
		} else {
			showingsettings = true;
			buttonsenabled = false;
			Vector3 from = SettingsPanel.transform.localPosition;
			SettingsPanel.GetComponent<TweenPosition> ().from = from;
			// The panel slides to the full layout width minus 126. For example, 1136 − 126 = 1010
			// on a 1136×640 screen.
			from.x = screenRatio * 640 - 126;
			SettingsPanel.GetComponent<TweenPosition> ().to = from;
			SettingsPanel.GetComponent<TweenPosition> ().Reset ();
			SettingsPanel.GetComponent<TweenPosition> ().enabled = true;

			HideLabels ();
			myApplication.stopSensorLoop ();
		}
	}

	/// <summary>
	/// Hides all five found rows before a new scan, so only devices reported after this by
	/// OnFoundUnit are listed.
	/// </summary>
	public void SearchButtonOnClick ()
	{
		//refresh the device list
		Found1.SetActive (false);
		Found2.SetActive (false);
		Found3.SetActive (false);
		Found4.SetActive (false);
		Found5.SetActive (false);
		EvnelioBluetooth.Debugprint ("enter startdisc");
		myApplication.startDiscovery ();
		EvnelioBluetooth.Debugprint ("exit startdisc");
		btSearchAnimation.SetActive (true);
	}

	/// <summary>
	/// Each slide sets the tween's from value to the current position and then resets and
	/// re-enables it, so a tap in the middle of a slide starts from wherever the panel is.
	/// </summary>
	public void ListButtonOnClick ()
	{
		if (buttonsenabled) {
			if (showingList == true) {
				showingList = false;
				Vector3 from = MainPanel.transform.localPosition;
				MainPanel.GetComponent<TweenPosition> ().from = from;
				from.y = 0;
				MainPanel.GetComponent<TweenPosition> ().to = from;
				MainPanel.GetComponent<TweenPosition> ().Reset ();
				MainPanel.GetComponent<TweenPosition> ().enabled = true;


				from = ListPanel.transform.localPosition;
				ListPanel.GetComponent<TweenPosition> ().from = from;
				from.y = 0;
				ListPanel.GetComponent<TweenPosition> ().to = from;
				ListPanel.GetComponent<TweenPosition> ().Reset ();
				ListPanel.GetComponent<TweenPosition> ().enabled = true;



				from = ListButton.transform.localRotation.eulerAngles;
				ListButton.GetComponent<TweenRotation> ().from = from;
				from.z = 0;
				ListButton.GetComponent<TweenRotation> ().to = from;
				ListButton.GetComponent<TweenRotation> ().Reset ();
				ListButton.GetComponent<TweenRotation> ().enabled = true;


				from = ListButton.transform.localPosition;
				from.y = -350;
				ListButton.GetComponent<TweenPosition> ().from = from;
				from.y = -290;
				ListButton.GetComponent<TweenPosition> ().to = from;
				ListButton.GetComponent<TweenPosition> ().Reset ();
				ListButton.GetComponent<TweenPosition> ().enabled = true;

				myApplication.startSensorLoop ();
			} else {
				showingList = true;
				Vector3 from = MainPanel.transform.localPosition;
				MainPanel.GetComponent<TweenPosition> ().from = from;
				// Opening moves both panels up by the same 638 units, turns the list button 180
				// degrees and lowers it to y -350. The sensor loop is stopped while the list is
				// shown.
				from.y = 638;
				MainPanel.GetComponent<TweenPosition> ().to = from;
				MainPanel.GetComponent<TweenPosition> ().Reset ();
				MainPanel.GetComponent<TweenPosition> ().enabled = true;


				from = ListPanel.transform.localPosition;
				ListPanel.GetComponent<TweenPosition> ().from = from;
				from.y = 638;
				ListPanel.GetComponent<TweenPosition> ().to = from;
				ListPanel.GetComponent<TweenPosition> ().Reset ();
				ListPanel.GetComponent<TweenPosition> ().enabled = true;

				myApplication.stopSensorLoop ();

				from = ListButton.transform.localRotation.eulerAngles;
				ListButton.GetComponent<TweenRotation> ().from = from;
				from.z = 180;
				ListButton.GetComponent<TweenRotation> ().to = from;
				ListButton.GetComponent<TweenRotation> ().Reset ();
				ListButton.GetComponent<TweenRotation> ().enabled = true;


				from = ListButton.transform.localPosition;
				ListButton.GetComponent<TweenPosition> ().from = from;
				from.y = -350;
				ListButton.GetComponent<TweenPosition> ().to = from;
				ListButton.GetComponent<TweenPosition> ().Reset ();
				ListButton.GetComponent<TweenPosition> ().enabled = true;
			}
		}
	}

	public void ListButtonOnFinished ()
	{
	}

	public void BackToMeasButtonOnFinished ()
	{
	}

	/// <summary>
	/// Zeroing brings in Unzero and Half in place of Zero. Half stays available only until it is
	/// used once.
	/// </summary>
	public void ZeroButtonOnClick ()
	{
		if (buttonsenabled) {
			if (myApplication.M.connectStatus != isconnected) {
				StartCoroutine (fadeInDarkMask ());
			} else {
				myApplication.zero ();
				ZeroButton.SetActive (false);
				UnzeroButton.SetActive (true);
				HalfButton.SetActive (true);
			}
		}
	}

	/// <summary>
	/// Undoes both zero and half together, and puts back the single Zero button.
	/// </summary>
	public void UnZeroButtonOnClick ()
	{
		if (buttonsenabled) {
			if (myApplication.M.connectStatus != isconnected) {
				StartCoroutine (fadeInDarkMask ());
			} else {
				myApplication.unzero ();
				myApplication.unhalf ();
				ZeroButton.SetActive (true);
				UnzeroButton.SetActive (false);
				HalfButton.SetActive (false);
			}
		}
	}

	/// <summary>
	/// Unlike Zero and UnZero, this clears buttonsenabled itself before raising the mask when not
	/// connected.
	/// </summary>
	public void HalfButtonOnClick ()
	{
		if (buttonsenabled) {
			if (myApplication.M.connectStatus != isconnected) {
				buttonsenabled = false;
				StartCoroutine (fadeInDarkMask ());
			} else {
				myApplication.half ();
				HalfButton.SetActive (false);
			}
		}
	}

	/// <summary>
	/// Copies every entry except the one at index id into an array one shorter, then rebuilds all
	/// rows. For example, with three entries and id 1, the new array holds old entries 0 and 2, and
	/// the rows are renumbered 0 and 1.
	/// </summary>
	public void removerowclick (int id)
	{
		if (buttonsenabled) {
			EvnelioBluetooth.Debugprint ("delete " + id);
			int j = 0;
			EvnelioBluetooth.Debugprint ("listlength " + myApplication.measlist.Length);
			// The new array is sized on the assumption that id is a valid index, so exactly one
			// entry is skipped.
			string[] tmplist = new string[myApplication.measlist.Length - 1];
			for (int i = 0; i < myApplication.measlist.Length; i++) {
				EvnelioBluetooth.Debugprint ("copy? " + i);
				if (i != id) {
					EvnelioBluetooth.Debugprint ("yes, copy " + i + " to " + j);
					tmplist [j++] = myApplication.measlist [i];
				} else {
					EvnelioBluetooth.Debugprint ("no,  don't copy " + i);
				}
			}
			myApplication.measlist = tmplist;
			updateList ();
		}
	}

	/// <summary>
	/// Lays out the readouts after settings close. When both are connected, the MR column goes to
	/// the right-hand offset and the R column is shown. With only td2connected, MR moves to x 65,
	/// the dark background is hidden and the R labels stay as HideLabels left them. Every other
	/// case, including td1 alone, uses the two-column layout.
	/// </summary>
	void ShowLabels ()
	{
		// Right-hand offset is a quarter of the width without its 128 margin, plus 64. For
		// example, (1136 − 128) / 4 + 64 = 316.
		if (myApplication.td1connected && myApplication.td2connected) {
			EvnelioBluetooth.Debugprint ("M and R are connected");
			//draw only MA MB on right side
			MRalphaValue.GetComponent < UIAnchor> ().pixelOffset.x = (screenRatio * 640 - 128) / 4 + 64;
			MRbetaValue.GetComponent < UIAnchor> ().pixelOffset.x = (screenRatio * 640 - 128) / 4 + 64;
			MRalphaSymbol.GetComponent<UIAnchor> ().pixelOffset.x = (screenRatio * 640 - 128) / 4 + 64;
			MRbetaSymbol.GetComponent<UIAnchor> ().pixelOffset.x = (screenRatio * 640 - 128) / 4 + 64;
			MRLabel.GetComponent < UIAnchor> ().pixelOffset.x = (screenRatio * 640 - 128) / 4 + 64;
			MRunitSymbol.GetComponent<UIAnchor> ().pixelOffset.x = (screenRatio * 640 - 128) / 4 + 64;


			RalphaValue.enabled = true;
			RbetaValue.enabled = true;
			RalphaSymbol.GetComponent<UISprite> ().enabled = true;
			RbetaSymbol.GetComponent<UISprite> ().enabled = true;
			RLabel.enabled = true;
			RunitSymbol.GetComponent<UISprite> ().enabled = true;
			DarkBackground.GetComponent<UISprite> ().enabled = true;
			MRalphaValue.enabled = true;
			MRbetaValue.enabled = true;
			MRalphaSymbol.GetComponent<UISprite> ().enabled = true;
			MRbetaSymbol.GetComponent<UISprite> ().enabled = true;
			MRLabel.text = "M-R";
			MRaListLabel.text = "\u03B1 M-R";
			MRbListLabel.text = "\u03B2 M-R";
			MRLabel.enabled = true;
			MRunitSymbol.GetComponent<UISprite> ().enabled = true;
		} else if (myApplication.td2connected) {
			EvnelioBluetooth.Debugprint ("M is connected");
			//Draw only MA MB on left side
			MRalphaValue.GetComponent < UIAnchor> ().pixelOffset.x = 65;
			// Left-side position, used when only td2 is connected.
			MRbetaValue.GetComponent < UIAnchor> ().pixelOffset.x = 65;
			MRalphaSymbol.GetComponent<UIAnchor> ().pixelOffset.x = 65;
			MRbetaSymbol.GetComponent<UIAnchor> ().pixelOffset.x = 65;
			MRLabel.GetComponent < UIAnchor> ().pixelOffset.x = 65;
			MRunitSymbol.GetComponent<UIAnchor> ().pixelOffset.x = 65;

			DarkBackground.GetComponent<UISprite> ().enabled = false;
			MRalphaValue.enabled = true;
			MRbetaValue.enabled = true;
			MRalphaSymbol.GetComponent<UISprite> ().enabled = true;
			MRbetaSymbol.GetComponent<UISprite> ().enabled = true;
			MRLabel.text = "M";
			MRaListLabel.text = "\u03B1 M";
			MRbListLabel.text = "\u03B2 M";
			MRLabel.enabled = true;
			MRunitSymbol.GetComponent<UISprite> ().enabled = true;
		} else {
			// Same layout and texts as the two-sensor branch, so the empty readouts still show
			// both columns.
			EvnelioBluetooth.Debugprint ("no sensors connected");
			//Draw MA MB and RA RB on all rows
			MRalphaValue.GetComponent < UIAnchor> ().pixelOffset.x = (screenRatio * 640 - 128) / 4 + 64;
			MRbetaValue.GetComponent < UIAnchor> ().pixelOffset.x = (screenRatio * 640 - 128) / 4 + 64;
			MRalphaSymbol.GetComponent<UIAnchor> ().pixelOffset.x = (screenRatio * 640 - 128) / 4 + 64;
			MRbetaSymbol.GetComponent<UIAnchor> ().pixelOffset.x = (screenRatio * 640 - 128) / 4 + 64;
			MRLabel.GetComponent < UIAnchor> ().pixelOffset.x = (screenRatio * 640 - 128) / 4 + 64;
			MRunitSymbol.GetComponent<UIAnchor> ().pixelOffset.x = (screenRatio * 640 - 128) / 4 + 64;

			RalphaValue.enabled = true;
			RbetaValue.enabled = true;
			RalphaSymbol.GetComponent<UISprite> ().enabled = true;
			RbetaSymbol.GetComponent<UISprite> ().enabled = true;
			RLabel.enabled = true;
			RunitSymbol.GetComponent<UISprite> ().enabled = true;


			DarkBackground.GetComponent<UISprite> ().enabled = true;
			MRalphaValue.enabled = true;
			MRbetaValue.enabled = true;
			MRalphaSymbol.GetComponent<UISprite> ().enabled = true;
			MRbetaSymbol.GetComponent<UISprite> ().enabled = true;
			MRLabel.text = "M-R";
			MRaListLabel.text = "\u03B1 M-R";
			MRbListLabel.text = "\u03B2 M-R";
			MRLabel.enabled = true;
			MRunitSymbol.GetComponent<UISprite> ().enabled = true;
		}
	}

	/// <summary>
	/// Turns off every readout label and symbol while the settings panel covers them. ShowLabels
	/// turns back on only what the current connections need.
	/// </summary>
	void HideLabels ()
	{
		EvnelioBluetooth.Debugprint ("1");
		RalphaValue.enabled = false;
		RbetaValue.enabled = false;
		RalphaSymbol.GetComponent<UISprite> ().enabled = false;
		RbetaSymbol.GetComponent<UISprite> ().enabled = false;
		RLabel.enabled = false;
		RunitSymbol.GetComponent<UISprite> ().enabled = false;

		EvnelioBluetooth.Debugprint ("2");

		MRalphaValue.enabled = false;
		MRbetaValue.enabled = false;
		MRalphaSymbol.GetComponent<UISprite> ().enabled = false;
		MRbetaSymbol.GetComponent<UISprite> ().enabled = false;
		MRLabel.enabled = false;
		MRunitSymbol.GetComponent<UISprite> ().enabled = false;
		EvnelioBluetooth.Debugprint ("3");
	}




	/// <summary>
	/// Lays the grid out again a tenth of a second later. Rows passed to Destroy in updateList are
	/// only removed at the end of the frame, so the immediate Reposition still sees them.
	/// </summary>
	IEnumerator delayedGridReposition ()
	{
		yield return new WaitForSeconds (.1f);
		TheGrid.GetComponent<UIGrid> ().Reposition ();
	}


	/// <summary>
	/// Builds one grid row from a tab-separated string. The first label in the prefab gets the
	/// 1-based row number, and the later labels get the fields in order. For example, "12.3\t4.5"
	/// on row id 0 gives "1", "12.3", "4.5".
	/// </summary>
	void addRow (string rowdata)
	{
		int j = 0;
		bool firsttext = false;
		string[] data = rowdata.Split ('\t');

		NGUITools.AddChild (TheGrid, listrowprefaben);
		// Each earlier row was renamed newButtonN below, so the only object still carrying the
		// clone name is the row just added.
		GameObject child = GameObject.Find ("listrowprefab(Clone)"); 
		UILabel[] tl = child.GetComponentsInChildren<UILabel> ();

		// The delete button reports its rowid back to removerowclick, which treats it as an index
		// into measlist.
		child.GetComponentInChildren<DeleteButtonScriptVinkel> ().OnPressedDelete += new DeleteButtonScriptVinkel.PressCallback (removerowclick);
		child.GetComponentInChildren<DeleteButtonScriptVinkel> ().rowid = nextId;

		foreach (UILabel t in tl) {
			if (firsttext) {
				t.text = data [j++];
			} else {
				t.text = (nextId + 1).ToString ();
				firsttext = true;
			}
		}
		child.name = "newButton" + nextId++;
		// Row width is the full layout width. The collider is 128 narrower, 114 high, and centred
		// at half that width. For example, with 1136 the collider size is (1008, 114, 1) and the
		// centre is (504, 0, 1).
		child.GetComponent<UISprite>().width = (int) (screenRatio * 640);
		child.GetComponent<onRowDrag> ().target = ScrollPanel.transform;
		EvnelioBluetooth.Debugprint ((screenRatio * 640).ToString());
		Vector3 tmpvec = new Vector3 ((int)(screenRatio * 640) - 128, 114, 1);
		child.GetComponent<BoxCollider> ().size = tmpvec;
		tmpvec = new Vector3 (((int)(screenRatio * 640) - 128) / 2, 0, 1);
		child.GetComponent<BoxCollider> ().center = tmpvec;
	}

	/// <summary>
	/// Destroys the rows newButton0 to newButton(nextId−1), resets nextId and re-adds every
	/// measlist entry, so row ids again match array indexes.
	/// </summary>
	void updateList ()
	{

		for (int i = 0; i < nextId; i++) {
			GameObject g = GameObject.Find ("newButton" + i.ToString ());
			if (g != null) {
				Destroy (g);
			}
		}
		nextId = 0;
		EvnelioBluetooth.Debugprint ("length " + myApplication.measlist.Length);
		for (int j = 0; j < myApplication.measlist.Length; j++) {
			addRow (myApplication.measlist [j]);
		}
		TheGrid.GetComponent<UIGrid> ().Reposition ();
		StartCoroutine (delayedGridReposition ());
	}

	/// <summary>
	/// Taps come back at once, before the fade ends. The mask is hidden and the flag cleared only
	/// after the 0.2-second fade finishes.
	/// </summary>
	private IEnumerator fadeOutDarkMask ()
	{
		buttonsenabled = true;
		if (DarkMaskShowing) {
			float duration = 0.2f;
			TweenAlpha.Begin (DarkMask, duration, 0);
			yield return new WaitForSeconds (duration);
			NGUITools.SetActive (DarkMask, false);
			DarkMaskShowing = false;
		}
	}

	/// <summary>
	/// Blocks taps and shows the confirmation, then waits one frame before starting the alpha tween
	/// on the newly activated object.
	/// </summary>
	private IEnumerator fadeInDelConf ()
	{
		if (DarkMaskShowing == false) {
			buttonsenabled = false;
			float duration = 0.2f;
			NGUITools.SetActive (DeleteConfirmation, true);
			yield return null;
			TweenAlpha.Begin (DeleteConfirmation, duration, 1.0f);
			DarkMaskShowing = true;
		}
	}

	/// <summary>
	/// Same steps as fadeOutDarkMask, applied to the delete confirmation. It clears the same shared
	/// flag.
	/// </summary>
	private IEnumerator fadeOutDelConf ()
	{
		buttonsenabled = true;
		if (DarkMaskShowing) {
			float duration = 0.2f;
			TweenAlpha.Begin (DeleteConfirmation, duration, 0);
			yield return new WaitForSeconds (duration);
			NGUITools.SetActive (DeleteConfirmation, false);
			DarkMaskShowing = false;
		}
	}

	/// <summary>
	/// Does nothing if either overlay is already showing, so repeated warnings don't restart the
	/// fade.
	/// </summary>
	private IEnumerator fadeInDarkMask ()
	{
		if (DarkMaskShowing == false) {
			buttonsenabled = false;
			float duration = 0.2f;
			NGUITools.SetActive (DarkMask, true);
			yield return null;
			TweenAlpha.Begin (DarkMask, duration, 1.0f);
			DarkMaskShowing = true;
		}
	}

	/// <summary>
	/// Lets the warning mask be dismissed from the interface. This is also what OnConnectionChanged
	/// does on each connection change.
	/// </summary>
	public void dismissWarning ()
	{
		StartCoroutine (fadeOutDarkMask ());
	}

	void Start ()
	{
		EvnelioBluetooth.Debugprint ("test start()");

		ListButton.SetActive (true);
		ListPanel.SetActive (true);

		// The inspector value of myApplication is replaced by the shared instance before any
		// events are subscribed.
		myApplication = VinkelApplikation.instance;
		myApplication.OnConnectionChanged += OnConnectionChanged;
		myApplication.OnFoundUnit += OnFoundUnit;
		myApplication.OnSamplingFinished += OnSamplingFinished;
		myApplication.OnDiscoveryChanged += OnDiscoveryChanged;
		myApplication.OnBluetoothError += OnBluetoothError;

		// Starting layout puts MR to the right of centre and R to the left. For example, with 1136
		// the offsets are +316 and −(1008)/4 + 64 = −188.
		MRalphaValue.GetComponent<UIAnchor> ().pixelOffset.x = (screenRatio * 640 - 128) / 4 + 64;
		MRbetaValue.GetComponent<UIAnchor> ().pixelOffset.x = (screenRatio * 640 - 128) / 4 + 64;
		MRalphaSymbol.GetComponent<UIAnchor> ().pixelOffset.x = (screenRatio * 640 - 128) / 4 + 64;
		MRbetaSymbol.GetComponent<UIAnchor> ().pixelOffset.x = (screenRatio * 640 - 128) / 4 + 64;
		MRLabel.GetComponent<UIAnchor> ().pixelOffset.x = (screenRatio * 640 - 128) / 4 + 64;
		MRunitSymbol.GetComponent<UIAnchor> ().pixelOffset.x = (screenRatio * 640 - 128) / 4 + 64;


		RalphaValue.GetComponent<UIAnchor> ().pixelOffset.x = -(screenRatio * 640 - 128) / 4 + 64;
		RbetaValue.GetComponent<UIAnchor> ().pixelOffset.x = -(screenRatio * 640 - 128) / 4 + 64;
		RalphaSymbol.GetComponent<UIAnchor> ().pixelOffset.x = -(screenRatio * 640 - 128) / 4 + 64;
		RbetaSymbol.GetComponent<UIAnchor> ().pixelOffset.x = -(screenRatio * 640 - 128) / 4 + 64;
		RLabel.GetComponent<UIAnchor> ().pixelOffset.x = -(screenRatio * 640 - 128) / 4 + 64;
		RunitSymbol.GetComponent<UIAnchor> ().pixelOffset.x = -(screenRatio * 640 - 128) / 4 + 64;

		ShareButton.GetComponent<UISprite> ().spriteName = string.Format ("buttons-17");
		ShareButton.GetComponent<UIImageButton> ().normalSprite = string.Format ("buttons-17");
		ShareButton.GetComponent<UIImageButton> ().pressedSprite = string.Format ("buttons-18");

		versionlabel.text = version;
		EvnelioBluetooth.Debugprint ("instance: " + myApplication);

		// PlayerPrefs.GetInt returns 0 when the key was never saved, so on first launch the decimals
		// setter turns it into 3 and the else branch highlights the 0.001 button.
		myApplication.M.decimals = PlayerPrefs.GetInt ("resolution");
		// R always takes the same resolution as M, and this repeats what onResolutionClick does.
		myApplication.R.decimals = myApplication.M.decimals;
		// Any stored value other than 2 highlights the 0.001 button.
		if (myApplication.M.decimals == 2) {
			//Set button highlighting to match the stored setting
			Resolution01.GetComponent<UISprite> ().spriteName = string.Format ("l201_settings-35");
		} else {
			Resolution001.GetComponent<UISprite> ().spriteName = string.Format ("l201_settings-35");
		}
	}




	// Use this for initialization
	void Awake ()
	{
		EvnelioBluetooth.Debugprint ("test awake()");
		// Keeps the screen from dimming while this scene runs.
		Screen.sleepTimeout = SleepTimeout.NeverSleep;
	}

	void OnDestroy ()
	{
		EvnelioBluetooth.Debugprint ("test destroy()");
	}

	void OnDisable ()
	{
		EvnelioBluetooth.Debugprint ("test disable()");
	}

	// Update is called once per frame
	void Update ()
	{
		// When both are connected, MR shows the relative values and R its own. With only
		// td2connected, MR shows M's own values and R shows dashes. Every other case, including
		// td1 alone, shows dashes everywhere.
		if (myApplication.td1connected && myApplication.td2connected) {
			MA = myApplication.getRelativeAstring ();
			MB = myApplication.getRelativeBstring ();
			RA = myApplication.R.getAdispString ();
			RB = myApplication.R.getBdispString ();
		} else if (myApplication.td2connected) {
			MA = myApplication.M.getAdispString ();
			MB = myApplication.M.getBdispString ();
			RA = " --.---  ";
			RB = " --.---  ";
		} else {
			MA = " --.---  ";
			MB = " --.---  ";
			RA = " --.---  ";
			RB = " --.---  ";
		}



		// Any string longer than seven characters is replaced with dashes so it can't overflow the
		// label. For example, "123.4567" has 8 characters and is replaced.
		if (MA.Length > 7) {
			MA = " --.---  ";
		}
		if (MB.Length > 7) {
			MB = " --.---  ";
		}
		if (RA.Length > 7) {
			RA = " --.---  ";
		}
		if (RB.Length > 7) {
			RB = " --.---  ";
		}
		MRalphaValue.text = MA;
		MRbetaValue.text = MB;
		RalphaValue.text = RA;
		RbetaValue.text = RB;
	}
}
