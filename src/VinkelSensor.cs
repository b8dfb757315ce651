/*
 * Holds one angle unit's latest readings plus the offsets used for zeroing and halving, parses its
 * reply strings, and keeps the 22 newest corrected angle readings for averaging. rxHandler parses
 * only while waitingforresponse is set. It updates Aval, Bval, Rval and the battery level and
 * returns a comma-separated token list ("Y,", "X,", "R,", "B,", "Ok,", "Nok,") that the caller
 * checks; otherwise it returns "NW". Displayed values subtract the zero and half offsets.
 */
using System;
using System.Globalization;
using UnityEngine;

public class VinkelSensor : Sensor
{
    /// <summary>
    /// valid separates filled buffer slots from untouched ones, which hold 0.
    /// </summary>
    private struct Samples
    {
        public float value;
        public bool valid;
    }

	private float Rzero;
	
	public bool laseron;
	
	private float Azero;
	private float Bzero;
	
	private float Ahalf;
	private float Bhalf;
	
	public string pendingmessage = string.Empty;
	
	public float Aval = float.NaN;
	public float Bval = float.NaN;
	public float Rval = float.NaN;

    /// <summary>
    /// Shift buffers with the newest sample at index 0 and the oldest dropped off the end.
    /// </summary>
    private Samples[] Araw = new Samples [22];
    private Samples[] Braw = new Samples [22];
	
	public string myFormatString = "00.00";
	public string myDefaultString = "--.--";
	private int resolution = 2;
	
	/// <summary>
	/// Setting 2 gives two decimals; any other value is stored as 3.
	/// </summary>
	public int decimals
	{
		get
		{ return resolution; }
		
		set
		{
			resolution = value;
			
			if (resolution == 2) {
				myFormatString = "00.00"; 
				myDefaultString = "--.--";
			} else if (resolution == 3) {
				myFormatString = "00.000";
				myDefaultString = "--.---";
			}	else {
				resolution = 3;
				myFormatString = "00.000";
				myDefaultString = "--.---";
			}
		}
	}

	public VinkelSensor(string sensortype) {
		sensorAddress = sensortype;

        for (int i = 0; i < Araw.Length; ++i) { Araw[i].valid = false;  }
        for (int i = 0; i < Braw.Length; ++i) { Braw[i].valid = false; }
	}

	public void setLaserOn() {
		pendingmessage = "S(Laser.On)";
	}
	
	public void setLaserOff() {
		pendingmessage = "S(Laser.Off)";
	}

    /// <summary>
    /// Takes the current readings as offsets. If no reading has arrived yet, the offsets become NaN
    /// and so do the displayed values.
    /// </summary>
    public void zero() {
		Azero = Aval;
		Bzero = Bval;
		Rzero = Rval;
    }

    public void unzero() {
		Azero = 0.0f;
		Bzero = 0.0f;
		Rzero = 0.0f;
    }

	/// <summary>
	/// Replaces, not adds to, the half offset. With Aval 4 and no zero, the first half gives Ahalf
	/// 2 and display 2. A second half then gives Ahalf 1 and display 3.
	/// </summary>
	public void half() {
		Ahalf = getAdisp () / 2;
		Bhalf = getBdisp () / 2;
	}
	
	public void unhalf() {
		Ahalf = 0.0f;
		Bhalf = 0.0f;
	}

	public string getAdispString() {
		return getAdisp ().ToString ("+" + myFormatString + ";-" + myFormatString);
	}

	public string getArawString() {
		return Aval.ToString ("+" + myFormatString + ";-" + myFormatString);
	}

	public string getBrawString() {
		return Bval.ToString ("+" + myFormatString + ";-" + myFormatString);
	}

	public string getBdispString() {
		return getBdisp ().ToString ("+" + myFormatString + ";-" + myFormatString);
	}

	public float getRdisp() {
		return Rval - Rzero;
	}

	public float getRraw() {
		return Rval;
	}
	
	public float getAdisp() {
		return (Aval - Azero - Ahalf);
	}

	public float getAraw() {
		return Aval;
	}
	
	public float getBraw() {
		return (Bval);
	}

	public float getBdisp() {
		return (Bval - Bzero - Bhalf);
	}
	
	public string getBatt() {
		return (batterylevel.ToString());
	}
	
	/// <summary>
	/// Strips leading zeros but keeps at least one character: "007" becomes "7" and "000" becomes
	/// "0".
	/// </summary>
	private string zerotrim(string input) {
		while ((input.IndexOf ('0') == 0) && (input.Length > 1)) {
			input = input.Substring (1);
		}
		
		return input;
	}

    /// <summary>
    /// Averages at most 22 samples, because the loop stops at the buffer length. The divisor is the
    /// number of valid samples among them, so count 0 or no valid sample gives 0/0, which is NaN.
    /// </summary>
    public float getAverageAraw(int count) {

		int i = 0;
		int n = 0;
		float tsum = 0.0f;

		// Example: count 3 with slots 1.0, 2.0 and one invalid slot gives 3.0 / 2 = 1.5.
		for (; i < count; i++) {
            if (i < Araw.Length) { // Make sure that there are values
                if (!float.IsNaN (Araw[i].value) && Araw[i].valid) {
                    tsum += Araw[i].value;
                    n++;
                }
            } else { break; }
		}

		tsum /= n;
		
		EvnelioBluetooth.Debugprint ("JR Average: " + tsum + ", raw: " + Araw[0] + ", count: " + count);
		
		return (tsum);
	}

	/// <summary>
	/// Same as getAverageAraw, over the X-angle buffer.
	/// </summary>
	public float getAverageBraw(int count) {
		
		int i = 0;
		int n = 0;
		float tsum = 0.0f;
		
		for (; i < count; i++) {
            if (i < Braw.Length) { // Make sure that there are values
                if (!float.IsNaN (Braw[i].value) && Braw[i].valid) {
                    tsum += Braw[i].value;
                    n++;
                }
            } else { break; }
		}
		
		tsum /= n;

        EvnelioBluetooth.Debugprint("JR Average: " + tsum + ", raw: " + Braw[0] + ", count: " + count);
		
		return (tsum);
	}

    public string rxHandler(string inputs) {
		
		string msgret = string.Empty;

        if (waitingforresponse) {
			
			waitingforresponse = false;
			
            if (inputs.Contains ("Y=")) { 
				// Reads a fixed 8-character field after "Y=" using float.Parse with the invariant
				// culture, as the unit always sends a dot. A shorter field throws.
				Aval = float.Parse (inputs.Substring (inputs.IndexOf ("Y=") + 2, 8), CultureInfo.InvariantCulture);
				
                // Shifts every slot one place toward the end before the new sample goes in.
                for (int i = (Araw.Length - 1); i > 0; --i) { Araw[i] = Araw[i - 1]; }
                // Stores the displayed angle, with zero and half offsets already subtracted, not
                // Aval.
                Araw[0].value = getAdisp();
                Araw[0].valid = true;
				msgret = msgret + "Y,";
			}
            if (inputs.Contains ("X=")) { 
				Bval = float.Parse (inputs.Substring (inputs.IndexOf ("X=") + 2, 8), CultureInfo.InvariantCulture);

                for (int i = (Braw.Length - 1); i > 0; --i) { Braw[i] = Braw[i - 1]; }
                Braw[0].value = getBdisp();
                Braw[0].valid = true;
				msgret = msgret + "X,";
			}
            if (inputs.Contains ("R=")) { 
				Rval = float.Parse (inputs.Substring (inputs.IndexOf ("R=") + 2, 8), CultureInfo.InvariantCulture);
				msgret = msgret + "R,";
			}
			if (inputs.Contains ("Battery")) {
				// Reads 3 characters at a fixed 17-character offset from "Battery" and parses them
				// as an integer.
				batterylevel = int.Parse (inputs.Substring (inputs.IndexOf ("Battery") + 17, 3));
				msgret = msgret + "B,";
			}
            if (inputs.Contains (":Ok:")) { msgret = msgret + "Ok,"; }
            if (inputs.Contains (":Nok:"))
            {
                EvnelioBluetooth.Debugprint(sensorAddress + " Nok");
                msgret = msgret + "Nok,"; 
            }
            
			return msgret;
		} else {
			// Replies that arrive while not waiting are not parsed, and the caller sends no
			// follow-up request for them.
			return "NW";
		}
	}
}
