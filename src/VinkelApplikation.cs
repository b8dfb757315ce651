/*
 * Connects to two angle sensor units through the EvnelioBluetooth plugin, polls them for angles
 * and battery level, and records averaged measurement points. Every plugin message arrives as a
 * string in rxHandler. It updates connection state, hands sensor replies to R or M, and after each
 * reply calls sendNextMessage, so a new request follows each answered one. Connecting and
 * disconnecting go through connectionRoutine, which acts on one unit per run and is started again
 * by later plugin events. startPointCapture arms a counter that M's angle replies count down; at
 * zero an averaged row is appended to measlist, which savetextfile and savetextfileiOS turn into
 * tab-separated text.
 */
using UnityEngine;
using System.Collections;
using System;
using System.IO;
using System.Collections.Generic;

public class VinkelApplikation : MonoBehaviour {

	public delegate void BluetoothCallback();
	/// <summary>
	/// Set by the constructor, so it refers to the most recently constructed instance.
	/// </summary>
	public static VinkelApplikation instance { get; private set; }
	public BluetoothCallback OnConnectionChanged { get; set; }
	public BluetoothCallback OnFoundUnit { get; set; }

	public delegate void BluetoothErrorCallback( bool available, bool enabled);
	public BluetoothErrorCallback OnBluetoothError { get; set; }

	public delegate void SamplingCallback(string data);
	public SamplingCallback OnSamplingFinished { get; set; }

	public delegate void DiscoveryCallback();
	public DiscoveryCallback OnDiscoveryChanged { get; set; }

	/// <summary>
	/// R has address "10" and is tied to tdname1 and socket 1; M has address "20" and is tied to
	/// tdname2 and socket 2.
	/// </summary>
	public VinkelSensor R;
	public VinkelSensor M;

	public bool td1connected;
	public bool td2connected;
	public bool measuring;
	/// <summary>
	/// Number of M angle replies still to collect for the current point capture; 0 means no capture
	/// is running.
	/// </summary>
	public int sampling;
	private int noOfSamples;
	/// <summary>
	/// Position 0 to 3 in the poll cycle that sendNextMessagex walks through.
	/// </summary>
	private int loopstate;
	/// <summary>
	/// Holds one of the state constants below; sendNextMessagex sends only while it equals
	/// connecting.
	/// </summary>
	private int comState;
	public bool isZeroed;
	public bool isHalfed;
	public bool psd;
	public bool discovering;
	/// <summary>
	/// Remembers across a pause whether the loop was running, because stopSensorLoop clears
	/// measuring.
	/// </summary>
	private bool stateHolderForMeasuringBoolean;
	/// <summary>
	/// Wanted unit name for R (tdname2 for M). Empty means that unit should be disconnected, and
	/// connectionRoutine works toward that.
	/// </summary>
	public string tdname1 = string.Empty;
	public string tdname2 = string.Empty;
	public bool referensexists = true;
	/// <summary>
	/// Semicolon-joined unit names found since the last startDiscovery.
	/// </summary>
	private string availableSensors = string.Empty;
	private string waitingToConnect = string.Empty;
	/// <summary>
	/// One tab-separated row per captured point, without the point number, which the save methods
	/// add.
	/// </summary>
	public string[] measlist = new string[0];

    // States
    private const int disconnected = 0;
    /// <summary>
    /// R.connectStatus and M.connectStatus are assigned and compared with these same constants.
    /// </summary>
    private const int bonding = 1;
    private const int connecting = 2;
    private const int isconnected = 3;
    private const int disconnecting = 4;
    private const int unbonding = 5;

	public VinkelApplikation() {
		EvnelioBluetooth.Debugprint("VinkelApplikation constructor");
		instance = this; 
		R = new VinkelSensor("10");
		M = new VinkelSensor("20");
	}

	/// <summary>
	/// Records the wanted unit and lets connectionRoutine do the actual connect. Always returns
	/// true. A name matching neither prefix changes no slot but still runs the manager.
	/// </summary>
	public bool connectSensor(string name) {
        if (discovering) { EvnelioBluetooth.cancelDiscovery(); }
		
        // Names containing "MEAX-0985-" go to the R slot and "MEAX-0984-" to the M slot.
        if (name.Contains ("MEAX-0985-")) {
			tdname1 = name;
			EvnelioBluetooth.Debugprint("Setting preffered sensor 1" + name);
		}
        else if (name.Contains("MEAX-0984-"))
        {
			tdname2 = name;
			EvnelioBluetooth.Debugprint("Setting preffered sensor 2" + name);
		}

		connectionManager ();

		return true;
	}

	/// <summary>
	/// Clears the slot whose stored name equals the argument, and connectionRoutine then
	/// disconnects that unit. An unknown name clears nothing. Always returns true.
	/// </summary>
	public bool disconnectSensor(string name) {
		if (name == tdname1) { tdname1 = string.Empty; }
		else if (name == tdname2) { tdname2 = string.Empty; }
		
		connectionManager ();
		
		return true;
	}

	/// <summary>
	/// Each call starts a new coroutine, so several routines can run at once over the same shared
	/// state.
	/// </summary>
	private void connectionManager() {
		StartCoroutine (connectionRoutine ());
	}
    
	/// <summary>
	/// Each pass handles only the first matching case, in the order R connect, R disconnect, M
	/// connect, M disconnect, then waits 1 s. After issuing one connect or disconnect the routine
	/// ends; the later "connected socket" or failure message calls connectionManager again to
	/// handle the next unit.
	/// </summary>
	private IEnumerator connectionRoutine () {
		bool continuetrying = true;
		
		EvnelioBluetooth.Debugprint("Entering connectionRoutine");
		EvnelioBluetooth.Debugprint("tdname1:" + tdname1 + " is " + (R.connectStatus) + " tdname2:" + tdname2 + " is " + (M.connectStatus));
		EvnelioBluetooth.Debugprint("discovering:" + discovering.ToString() + " continuetrying:" + continuetrying.ToString() + " rwait:" + R.waitingforresponse.ToString() + " mwait:" + M.waitingforresponse.ToString());
		
		while (continuetrying) {
			// While discovery runs, continuetrying stays true, so the routine re-checks every
			// second until discovery ends.
			if (!discovering) {
				continuetrying = false;
				if (tdname1 != string.Empty && R.connectStatus == disconnected) {
					if (!R.waitingforresponse) {
						EvnelioBluetooth.cancelDiscovery();
						R.connect(tdname1);
						EvnelioBluetooth.Debugprint("continuetrying = false");
					} else {
						// A unit still marked as waiting is cleared and retried one second later,
						// so the second pass issues the connect.
						R.waitingforresponse = false;
						continuetrying = true;
						EvnelioBluetooth.Debugprint("continuetrying = true");
					}
				} else if (tdname1 == string.Empty && R.connectStatus == isconnected) {
					if (!R.waitingforresponse) {
						R.disconnect();
						EvnelioBluetooth.Debugprint("continuetrying = false");
					} else {
						// The flag is not cleared here, so the routine keeps polling until a reply
						// clears waitingforresponse.
						continuetrying = true;
						EvnelioBluetooth.Debugprint("continuetrying = true");
					}
				} else if (tdname2 != string.Empty && M.connectStatus == disconnected) {
					if (!M.waitingforresponse) {
						EvnelioBluetooth.cancelDiscovery();
						M.connect(tdname2);
						EvnelioBluetooth.Debugprint("continuetrying = false");
					} else {
						M.waitingforresponse = false;
						continuetrying = true;
						EvnelioBluetooth.Debugprint("continuetrying = true");
					}
				} else if (tdname2 == string.Empty && M.connectStatus == isconnected) {
					if (!M.waitingforresponse) {
						M.disconnect();
						EvnelioBluetooth.Debugprint("continuetrying = false");
					} else {
						continuetrying = true;
						EvnelioBluetooth.Debugprint("continuetrying = true");
					}
				}
			}
			yield return new WaitForSeconds(1f);
		}
	}

	/// <summary>
	/// Clears the previous result list before the plugin starts a new search; names then accumulate
	/// through "found bt:" messages.
	/// </summary>
	public bool startDiscovery() {
		availableSensors = string.Empty;
        return EvnelioBluetooth.startDiscovery();
	}

    /// <summary>
    /// Builds logfileYYYYMMDD_HHMMSS.txt from the local time, with every part except the year
    /// zero-padded to two digits.
    /// </summary>
    public string getFilename() {
       return "logfile" + System.DateTime.Now.Year.ToString() + System.DateTime.Now.Month.ToString("00")  + System.DateTime.Now.Day.ToString("00")  + "_" + System.DateTime.Now.Hour.ToString("00")  + System.DateTime.Now.Minute.ToString("00") + System.DateTime.Now.Second.ToString("00") + ".txt";
    }

	/// <summary>
	/// Writes measlist under the derived log directory and returns the file path, or "fail" if
	/// writing throws.
	/// </summary>
	public string savetextfile() {

        StreamWriter sr;

        // Only the directory part of this path is used. It is resolved upward from
        // persistentDataPath, and getFilename replaces the file name.
        string myfile = "/../../../../Download/MEAXloggar/logfile.txt";
        string mystring = Application.persistentDataPath + myfile;
        string myold_dir = Path.GetDirectoryName(mystring);

		// CreateDirectory does nothing when the directory already exists.
		Directory.CreateDirectory(myold_dir);

        string filename = myold_dir + "/" + getFilename();
		EvnelioBluetooth.Debugprint("logging name " + filename);
		
        try {
            // The using closes the file also when a write fails.
            using (sr = new StreamWriter (filename)) {
            sr.WriteLine("point#\ttime\tABS/REL\tαR\tβR\tα(M-R)\tβ(M-R)");

            for (int i = 0;i < measlist.Length;i++) {
                // Rows get a 1-based point number in front and a trailing tab.
                sr.WriteLine ((i + 1).ToString() + "\t" + measlist [i] + "\t");
            }

			sr.Close();
            }

		} catch (Exception e) {
			EvnelioBluetooth.Debugprint("logging failed " + e.Message);
			
			return "fail";
		}

		return filename;
	}

	/// <summary>
	/// Builds the same table as savetextfile with CRLF line ends, but returns the text itself
	/// instead of a path; "fail" on an exception.
	/// </summary>
	public string savetextfileiOS() {

		string sr = string.Empty;
		try {

			sr = "point#\ttime\tABS/REL\tαR\tβR\tα(M-R)\tβ(M-R)\r\n";
			for (int i = 0;i < measlist.Length;i++) {
				sr = sr + (i + 1) + "\t" + measlist[i] + "\t" + "\r\n";
			}
		} catch (Exception e) {
			EvnelioBluetooth.Debugprint("logging failed " + e.Message);
			return "fail";
		}
		
		return (sr);
	}

	/// <summary>
	/// Refuses a new capture while one is counting down. noOfSamples keeps the original count for
	/// averaging, which covers at most the 22 buffered samples.
	/// </summary>
	public bool startPointCapture(int samples) {
		if (sampling > 0) { return false; }

		sampling = samples;
		noOfSamples = samples;

		return true;
	}

    /// <summary>
    /// Takes each sensor's current readings as offsets, so the displayed and buffered angles start
    /// from zero. Any half offset stays in place.
    /// </summary>
    public void zero() {
		M.zero ();
		R.zero ();
		isZeroed = true;
    }

    /// <summary>
    /// Removes both the zero and the half offsets, because a half is taken relative to the zeroed
    /// display.
    /// </summary>
    public void unzero() {
		M.unzero ();
		R.unzero ();
		isZeroed = false;
		
		// Also implicitly unset possible half
		M.unhalf ();
		R.unhalf ();
		isHalfed = false;
    }

    /// <summary>
    /// Each sensor stores half of its current displayed angle as an offset, so the display shows
    /// half the value it had.
    /// </summary>
    public void half() {
		M.half ();
		R.half ();
		isHalfed = true;
    }

	public void unhalf() {
		M.unhalf ();
		R.unhalf ();
		isHalfed = false;
	}

	public string getRelativeAstring() {
		// M's displayed angle minus R's, signed. With format "00.00", 3.14159 gives "+03.14", -1.5
		// gives "-01.50" and 0 gives "+00.00".
		return (M.getAdisp () - R.getAdisp ()).ToString ("+" + M.myFormatString + ";-" + M.myFormatString);
	}

	public string getRelativeBstring() {
		return (M.getBdisp () - R.getBdisp ()).ToString ("+" + M.myFormatString + ";-" + M.myFormatString);
	}

	public string[] getAvailableSensors() {
		// An empty list gives an empty array rather than one empty name.
		if (availableSensors.Length < 1) { return new string[0]; }
		return availableSensors.Split (';');
	}

	public bool startSensorLoop() {
		// comState is set before sending, because sendNextMessagex does nothing in any other
		// state. Always returns true.
		comState = connecting;
		sendNextMessage ();
		measuring = true;

		return measuring;
	}

	public bool stopSensorLoop() {
		// Only stops a running loop. Once comState is disconnected, the next reply sends no
		// follow-up request, so polling stops. Returns false if the loop was not running.
		if (comState == connecting) {
			measuring = false;
			comState = disconnected;

			return true;
		}
		return false;
	}
	
	// Needs co-routines - Is called from UI-script only because the EvnelioBluetooth plugin can not use coroutines
	IEnumerator delayedRequestBluetooth() {
		yield return new WaitForSeconds(1f);
		EvnelioBluetooth.requestBluetooth ();
	}
	
	IEnumerator delayedConnectedCallback() {
		// Waits one second, then fires the connection callback if one is registered.
		yield return new WaitForSeconds(1f);
		if (OnConnectionChanged != null) { OnConnectionChanged(); }
	}

	/// <summary>
	/// Sorts each plugin message by substring. The first matching branch wins, so the order of the
	/// checks decides how a message is handled. Sensor replies are recognised by the "&lt;0:" or
	/// "&lt;00:" prefix followed by the unit address.
	/// </summary>
	public void rxHandler(string inputs) {
		EvnelioBluetooth.Debugprint ("Vinkelapp rxhandler: " + inputs + ", Radr: " + R.sensorAddress + ", Madr: " + M.sensorAddress);

		// Parse the result unconditionally
		if (inputs.Contains("<0:" + R.sensorAddress + ":") || inputs.Contains("<00:" + R.sensorAddress + ":")) {
			EvnelioBluetooth.Debugprint("It is R!!!");

			// Get the next message!
			string res = R.rxHandler (inputs);

			// "NW" means R was not waiting for this reply, so no follow-up request is sent.
			if (res.Contains("NW")) { return; }

			sendNextMessage ();
		} else if (inputs.Contains("<0:" + M.sensorAddress + ":") || inputs.Contains("<00:" + M.sensorAddress + ":")) {
			EvnelioBluetooth.Debugprint("It is M!!!");
			
			// Get the next message!
			string res = M.rxHandler (inputs);

			// Check the sampling value
			if (res.Contains("Y,") && sampling > 0) {
				
				sampling--;
				
				if (sampling < 1) {
                    // Averages are taken over the newest noOfSamples buffered entries of each
                    // sensor. The difference columns are M minus R.
                    float Ang1Ref = M.getAverageAraw(noOfSamples);
                    float Ang2Ref = M.getAverageBraw(noOfSamples);
                    float Ang1Mov = R.getAverageAraw(noOfSamples);
                    float Ang2Mov = R.getAverageBraw(noOfSamples);

                    // The array grows by one copied slot per point, and the new row goes in the
                    // last slot.
                    string[] updateList = new string[measlist.Length + 1];

                    for (int i = 0; i < measlist.Length; i++) { updateList[i] = measlist[i]; }

                    if (R.connectStatus == isconnected) {
                        if (isZeroed) {
                            updateList[measlist.Length] = DateTime.Now.ToShortTimeString() + "\tREL\t" + Ang1Mov.ToString("+" + M.myFormatString + ";-" + M.myFormatString)
                                + "\t" + Ang2Mov.ToString("+" + M.myFormatString + ";-" + M.myFormatString)
                                + "\t" + (Ang1Ref - Ang1Mov).ToString("+" + M.myFormatString + ";-" + M.myFormatString)
                                + "\t" + (Ang2Ref - Ang2Mov).ToString("+" + M.myFormatString + ";-" + M.myFormatString);
                        } else {
                            updateList[measlist.Length] = DateTime.Now.ToShortTimeString() + "\tABS\t" + Ang1Mov.ToString("+" + M.myFormatString + ";-" + M.myFormatString)
                                + "\t" + Ang2Mov.ToString("+" + M.myFormatString + ";-" + M.myFormatString)
                                + "\t" + (Ang1Ref - Ang1Mov).ToString("+" + M.myFormatString + ";-" + M.myFormatString)
                                + "\t" + (Ang2Ref - Ang2Mov).ToString("+" + M.myFormatString + ";-" + M.myFormatString);
                        }
                    } else {
                        // Without R, R's columns get the placeholder and M's averages fill the
                        // difference columns.
                        if (isZeroed) {
                            updateList[measlist.Length] = DateTime.Now.ToShortTimeString() + "\tREL\t" + M.myDefaultString + "\t" + M.myDefaultString
                                + "\t" + Ang1Ref.ToString("+" + M.myFormatString + ";-" + M.myFormatString)
                                + "\t" + Ang2Ref.ToString("+" + M.myFormatString + ";-" + M.myFormatString);
                        } else {
                            updateList[measlist.Length] = DateTime.Now.ToShortTimeString() + "\tABS\t" + M.myDefaultString + "\t" + M.myDefaultString
                                + "\t" + Ang1Ref.ToString("+" + M.myFormatString + ";-" + M.myFormatString)
                                + "\t" + Ang2Ref.ToString("+" + M.myFormatString + ";-" + M.myFormatString);
                        }
                    }

                    measlist = updateList;

                    // The callback receives only the newly added row.
                    if (OnSamplingFinished != null) { OnSamplingFinished(measlist[measlist.Length - 1]); }
				}
			}

			if (res.Contains("NW")) { return; }
			
			sendNextMessage ();
		} else if (inputs.Contains ("found bt:")) {
			EvnelioBluetooth.Debugprint("bt found: " + inputs);
			if (inputs.Contains("MEAX-0984") || inputs.Contains("MEAX-0985")) {
				if (availableSensors.Length < 1) {
					// Takes a fixed 15 characters after "found bt:"; a message with fewer
					// characters there throws. A unit reported twice is listed twice.
					availableSensors = availableSensors + inputs.Substring(inputs.IndexOf("found bt:") + 9, 15);
				} else {
					availableSensors = availableSensors + ";" + inputs.Substring(inputs.IndexOf("found bt:") + 9, 15);
				}
			}
			
			// Fires for every found device, matching or not.
			if (OnFoundUnit != null) { OnFoundUnit(); }
		} else if (inputs.Contains ("bonded bt:")) {
			EvnelioBluetooth.Debugprint("bt bonded: " + inputs + ", waiting:" + waitingToConnect);
			connectionManager();
		} else if (inputs.Contains ("disconnected bt:")) {
			EvnelioBluetooth.Debugprint("JR bt disconnected: " + inputs);
			
			// A unit is matched by its stored btName. Names of length 0 or 1 are skipped so an
			// empty name cannot match.
			if (R.btName.Length > 1 && inputs.Contains(R.btName)) {
				EvnelioBluetooth.Debugprint("JR R disconnected: " + inputs + "Rbtname: " + R.btName);
				R.btName = string.Empty;
				R.connectStatus = disconnected;
				R.waitingforresponse = false;
				td1connected = false;
				
				// Reported as an error only when the unit is still wanted; the connectionManager
				// call below then reconnects it.
				if (tdname1 != string.Empty) { if (OnBluetoothError != null) { OnBluetoothError(true, true); } }
			} else if (M.btName.Length > 1 && inputs.Contains(M.btName)) {
				EvnelioBluetooth.Debugprint("JR M disconnected: " + inputs + "Mbtname: " + M.btName);
				M.btName = string.Empty;
				M.connectStatus = disconnected;
				M.waitingforresponse = false;
				td2connected = false;
				if (tdname2 != string.Empty) { if (OnBluetoothError != null) { OnBluetoothError(true, true); } }
			} else {
				EvnelioBluetooth.Debugprint("JR OTHER disconnected: " + inputs);
			}
			
			if (OnConnectionChanged != null) { OnConnectionChanged(); }
			
			connectionManager ();
		} else if (inputs.Contains ("connected socket")) {
			EvnelioBluetooth.Debugprint("connected socket: " + inputs);
			
			// Socket 1 belongs to R, socket 2 to M.
			if (inputs.Contains ("connected socket 1")) {
				R.connectStatus = isconnected;
				td1connected = true;

				EvnelioBluetooth.Debugprint("Mbtname: " + M.btName + "Rbtname: " + R.btName);

				if (OnConnectionChanged != null) { OnConnectionChanged(); }
				
				connectionManager ();
			} else if (inputs.Contains ("connected socket 2")) {
				M.connectStatus = isconnected;
				td2connected = true;
				
				EvnelioBluetooth.Debugprint("Mbtname: " + M.btName + "Rbtname: " + R.btName);

				if (OnConnectionChanged != null) { OnConnectionChanged(); }
				
				connectionManager ();
			}
			
			// Both units connected starts the poll chain, but only if startSensorLoop has set
			// comState to connecting.
			if (M.connectStatus == isconnected && R.connectStatus == isconnected) { 
				EvnelioBluetooth.Debugprint("Both connected");
				sendNextMessage ();
			}
		} else if (inputs.Contains("connect failed socket")) {
			EvnelioBluetooth.Debugprint("connect failed socket : " + inputs);
			
			if (inputs.Contains ("connect failed socket 1")) {
				// Marking the unit disconnected lets the following connectionRoutine try it again
				// while its name is still wanted.
				R.connectStatus = disconnected;

				R.btName = string.Empty;
			} else if (inputs.Contains ("connect failed socket 2")) {
				M.connectStatus = disconnected;

				M.btName = string.Empty;
			}
			
			if (OnConnectionChanged != null) { OnConnectionChanged(); }
			
			connectionManager ();
		}

		// Discovery
		else if (inputs.Contains("discovery started")) {
			// connectionRoutine stays idle while discovering is true.
			discovering = true;
			if (OnDiscoveryChanged != null) { OnDiscoveryChanged(); }
		} else if (inputs.Contains("discovery finished")) {
			discovering = false;
			if (OnDiscoveryChanged != null) { OnDiscoveryChanged(); }
			

		} else if (inputs.Contains("Error: Bluetooth adapter not available")) {
			if (OnBluetoothError != null) { OnBluetoothError(false, false); }
			
			EvnelioBluetooth.Debugprint("Error: Bluetooth adapter not available");
		} else if (inputs.Contains("Error: Bluetooth not enabled")) {
			EvnelioBluetooth.Debugprint("Error: Bluetooth not enabled");
			EvnelioBluetooth.requestBluetooth();
		} else if (inputs.Contains("Bluetooth enabled")) {
			EvnelioBluetooth.Debugprint("Bluetooth initiated. Starting autoconnect.");
		} else if (inputs.Contains("BT state: on")) {
			EvnelioBluetooth.Debugprint("Bluetooth on. Starting init.");
            // name here is the GameObject's name, the same value Start passes to
            // initCommunication.
            EvnelioBluetooth.createBTInstance(name);
            
        } else if (inputs.Contains("BT state: off")) {
			EvnelioBluetooth.Debugprint("Bluetooth off.");
			if (OnBluetoothError != null) { OnBluetoothError(false, false); }
		} else if (inputs.Contains ("timeout")) {
			// Timeouts and unknown messages both re-run the connection manager.
			connectionManager();
			
		} else {
			EvnelioBluetooth.Debugprint("JR Unknown sender. Message: " + inputs);
			connectionManager ();
		}
	}
	
	private IEnumerator delayedmessagesend() {
		// Sends the next request after 0.25 s.
		yield return new WaitForSeconds(0.25f);
		sendNextMessagex ();
	}

	private bool sendNextMessage() {
		return sendNextMessagex();
	}

	/// <summary>
	/// Sends only while comState is connecting, the value startSensorLoop sets. stopSensorLoop resets
	/// it, so the request chain ends after the reply in flight. Queued pending messages go first, M
	/// before R. After that the poll cycles through loopstate 0 to 3 as R angles, M angles, R
	/// battery, M battery. A step whose unit is not connected falls through to the next one.
	/// </summary>
	private bool sendNextMessagex() {
		
		EvnelioBluetooth.Debugprint("JR comState: " + comState + "loopState: " + loopstate);
		
		// Check if there are pending messages in the sensors
		switch (comState) {
		case connecting:
		{
			// M's pending command goes before R's. Each one is cleared after sending, so it goes
			// out once.
			if (M.pendingmessage != string.Empty) {
				M.sendCommand (M.pendingmessage);
				M.pendingmessage = string.Empty;
				return true;
			} else if (R.pendingmessage != string.Empty) {
				R.sendCommand (R.pendingmessage);
				R.pendingmessage = string.Empty;
				return true;
				// When done with pending messages - Enter the measure-loop
            } else 
            {
                if (loopstate == 0)
                {
                    // loopstate advances before the connection check, so a step whose unit is
                    // absent falls into the next if. With only M connected, a call at loopstate 0
                    // skips R and sends M's angle request, leaving loopstate at 2.
                    loopstate = 1;
                    if (td1connected)
                    {
                        R.sendCommand("G(YX)");
                        return true;
                    }
                }
            
                if (loopstate == 1)
                {
                    loopstate = 2;
                    if (td2connected)
                    {
                        M.sendCommand("G(YX)");
                        return true;
                    }
                }
            
                if (loopstate == 2)
                {
                    loopstate = 3;
                    // The 70 release came with firmware after 2935, the reason for the two commands are that R=-msg is fired with battery.percent, look at the unit rxhandler 
                    if (td1connected)
                    {
                        // Units whose name contains "MEAX-0986-" also get G(R).
                        if (tdname1.Contains("MEAX-0986-"))
                            R.sendCommand("G(Battery.Percent);G(R)");
                        else
                            R.sendCommand("G(Battery.Percent)");
                        return true;
                    }
                }

                if (loopstate > 2)
                {
                    // The cycle wraps here. If M is absent, R's angle request is sent instead so
                    // the chain keeps going.
                    loopstate = 0;

                    if (td2connected)
                    {
                        if (tdname2.Contains("MEAX-0987-"))
                            M.sendCommand("G(Battery.Percent);G(R)");
                        else
                            M.sendCommand("G(Battery.Percent)");
                    }
                    else if (td1connected)
		            {                
                        R.sendCommand("G(YX)");
		            }
                }

                // Returns true even when neither unit is connected and nothing was sent.
                return true;
            }
        }
		}
		return false;
	}

	public bool initCommunication(string name) {
		EvnelioBluetooth.Debugprint ("setup callback: " + name);
		EvnelioBluetooth.createBTInstance (name);

		return true;
	}

    void Awake() {
		EvnelioBluetooth.Debugprint("JR VinkelApplikation application awake");
		
	}

	void OnDestroy() {
		EvnelioBluetooth.Debugprint ("JR VinkelApplikation application destroy()");

		stopSensorLoop ();
	}

	void OnApplicationPause(bool pauseStatus) {
		if (pauseStatus) {
			EvnelioBluetooth.Debugprint("JR VinkelApplikation application pause");

			// Saved before stopping, because stopSensorLoop clears measuring.
			stateHolderForMeasuringBoolean = measuring;

			stopSensorLoop();

		} else {
			EvnelioBluetooth.Debugprint("JR VinkelApplikation application resume");
			
			// The loop restarts only if it was running when the app was paused.
			if (stateHolderForMeasuringBoolean) { startSensorLoop(); }
		}
	}

	void OnApplicationQuit() {
		EvnelioBluetooth.Debugprint ("JR VinkelApplikation application quit()");
		stopSensorLoop ();
	}

	void OnDisable() {
		EvnelioBluetooth.Debugprint("JR VinkelApplikation application disable()");
		stopSensorLoop ();
	}

	// Use this for initialization
	void Start () {
		EvnelioBluetooth.Debugprint ("JR Start() VinkelApplikation ");
		// Passes the GameObject's name to the plugin setup.
		initCommunication (name);
	}
	
	// Update is called once per frame
	void Update () {
	}
}
