/// <summary>
/// One tilt unit's link through the Bluetooth plugin; VinkelSensor adds the unit's readings.
/// connectStatus holds VinkelApplikation's states 0 to 5.
/// </summary>
public class Sensor
{
	public string sensorAddress = string.Empty;
	public string btName = string.Empty;
	public int connectStatus;
	public bool waitingforresponse;
	public int batterylevel;

	// R "10" talks on socket 1 and M "20" on socket 2, as VinkelApplikation.rxHandler reads them.
	private int socket {
		get { return int.Parse (sensorAddress) / 10; }
	}

	public void connect (string name) {
		btName = name;
		connectStatus = 2;
		EvnelioBluetooth.connect (socket, name, sensorAddress);
	}

	public void disconnect () {
		connectStatus = 4;
		EvnelioBluetooth.disconnect (socket);
	}

	/// <summary>Sets waitingforresponse, so that rxHandler takes the reply.</summary>
	public void sendCommand (string cmd) {
		waitingforresponse = true;
		EvnelioBluetooth.send (socket, cmd);
	}
}
