/*
 * Checks the rules under the user tasks, partly on VinkelSensor objects built directly and fed
 * reply strings through rxHandler, partly through the same Run, Units and Connect helpers as the
 * task facts. Theories cover decimals, a poll with one unit absent, actions refused without M and
 * one-unit readings; the other facts trace poll order, connection retries and row renumbering.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>The rules, branches and error paths that the user's tasks rest on.</summary>
public class RuleTests : AppTest
{
	[Fact]
	public void SensorRxHandler_TakesOnlyAnAwaitedReply_AndTagsEachFieldItReads ()
	{
		VinkelSensor sensor = new VinkelSensor ("10");
		string angles = "<0:10:G(YX):Y=+01.2500:X=-00.5000:Ok:>";
		// A reply that arrives while no response is awaited returns "NW" and sets nothing, so Aval
		// stays NaN.
		Assert.Equal ("NW", sensor.rxHandler (angles));
		Assert.True (float.IsNaN (sensor.Aval));
		sensor.waitingforresponse = true;
		// Each field read adds its tag, and the accepted reply clears the wait, so the same reply
		// is refused again.
		Assert.Equal ("Y,X,Ok,", sensor.rxHandler (angles));
		Assert.Equal ((1.25f, -0.5f), (sensor.Aval, sensor.Bval));
		Assert.Equal ("NW", sensor.rxHandler (angles));
		sensor.waitingforresponse = true;
		// "=075" gives battery 75 and tag B, R gives Rval 10.5, and Nok is tagged as read; an
		// empty body returns "".
		Assert.Equal ("R,B,Nok,", sensor.rxHandler ("<0:10:G(Battery.Percent)=075:R=+10.5000:Nok:>"));
		Assert.Equal ((10.5f, 75), (sensor.Rval, sensor.batterylevel));
		sensor.waitingforresponse = true;
		Assert.Equal ("", sensor.rxHandler ("<0:10:>"));
		// A phone whose culture writes a comma reads the unit's dot the same.
		CultureInfo comma = (CultureInfo) CultureInfo.InvariantCulture.Clone ();
		comma.NumberFormat.NumberDecimalSeparator = ",";
		comma.NumberFormat.NumberGroupSeparator = ".";
		CultureInfo.CurrentCulture = comma;
		sensor.waitingforresponse = true;
		sensor.rxHandler (angles);
		// The culture is restored before asserting so that a failed check cannot leave the comma
		// culture set.
		CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
		Assert.Equal ((1.25f, -0.5f), (sensor.Aval, sensor.Bval));
	}

	/// <summary>
	/// Only 2 is kept; any other value, here 0 or 5, becomes 3, and the value is shown with a sign
	/// and two integer digits.
	/// </summary>
	[Theory]
	[InlineData (2, 2, "+01.23")]
	[InlineData (3, 3, "+01.234")]
	[InlineData (0, 3, "+01.234")]
	[InlineData (5, 3, "+01.234")]
	public void Decimals_AreTwoOrElseThree (int asked, int kept, string shown)
	{
		VinkelSensor sensor = new VinkelSensor ("20");
		sensor.decimals = asked;
		sensor.Aval = 1.2341f;
		Assert.Equal ((kept, shown), (sensor.decimals, sensor.getAdispString ()));
	}

	[Fact]
	public void Averages_TakeAtMostTheNewest22Samples_WithTheZeroOfTheirTime ()
	{
		VinkelSensor sensor = new VinkelSensor ("20");
		for (int i = 1; i <= 30; i++) {
			sensor.waitingforresponse = true;
			sensor.rxHandler ("<0:20:G(YX):Y=+" + i.ToString ("00.0000") + ":X=-" + i.ToString ("00.0000") + ":Ok:>");
		}
		// Samples 1 to 30 were sent, but only the newest 22 (9 to 30) are averaged: (9 + 30) / 2 =
		// 19.5, and the newest two B values give (-29 - 30) / 2 = -29.5.
		Assert.Equal (19.5f, sensor.getAverageAraw (30));
		Assert.Equal (-29.5f, sensor.getAverageBraw (2));
		// A request for zero samples gives NaN, while a sensor with one sample returns that sample
		// for any larger count.
		Assert.True (float.IsNaN (sensor.getAverageAraw (0)));
		VinkelSensor fresh = new VinkelSensor ("10");
		fresh.waitingforresponse = true;
		fresh.rxHandler ("<0:10:G(YX):Y=+02.0000:X=-01.0000:Ok:>");
		Assert.Equal ((2f, -1f), (fresh.getAverageAraw (30), fresh.getAverageBraw (30)));
		sensor.zero ();
		sensor.waitingforresponse = true;
		sensor.rxHandler ("<0:20:G(YX):Y=+31.0000:X=-31.0000:Ok:>");
		// Traced: 15.5 is (30 + 1) / 2, the sample 30 taken with no zero and 31 less the zero of
		// 30 set by zero().
		Assert.Equal (15.5f, sensor.getAverageAraw (2));
	}

	[Fact]
	public void Poll_SendsPendingMessagesFirst_MBeforeR ()
	{
		Connect (false, M, R);
		app.M.pendingmessage = "S(Laser.On)";
		app.R.pendingmessage = "S(Laser.Off)";
		ClearLog ();
		Run ("Main SettingsButtonOnClick");
		// Pending messages go out first, M's (20) before R's (10), and only then does the poll's
		// own order start.
		Assert.Equal (new[] { "20:S(Laser.On)", "10:S(Laser.Off)", "10:G(YX)", "20:G(YX)", "10:G(Battery.Percent)", "20:G(Battery.Percent)", "10:G(YX)" }, Replies ().Take (7));
	}

	[Theory]
	[InlineData (M, "20:G(YX) 20:G(Battery.Percent) 20:G(YX) 20:G(Battery.Percent)")]
	[InlineData (R, "10:G(YX) 10:G(Battery.Percent) 10:G(YX) 10:G(YX)")]
	public void Poll_SkipsTheStepsOfAnAbsentUnit_AndStopsWithTheLoop (string unit, string replies)
	{
		Connect (false, unit);
		ClearLog ();
		Run ("Main SettingsButtonOnClick");
		// The two expected lists differ in their fourth request: a battery query for M alone, an
		// angle query for R alone.
		Assert.Equal (replies.Split (' '), Replies ().Take (4));
		// The second settings click stops the loop, after which a second passes with no request.
		Run ("Main SettingsButtonOnClick");
		ClearLog ();
		Run ("wait 1");
		Assert.Empty (Replies ());
	}

	[Fact]
	public void ConnectionRoutine_WaitsWhileDiscoveryRuns_AndTakesRBeforeM ()
	{
		// A click made while discovery runs does not connect M until the wait lets discovery end.
		Run ("Main SettingsButtonOnClick", "Main SearchButtonOnClick", "wait 0.5", "Main onConnectClick Found1");
		Assert.Equal (0, app.M.connectStatus);
		Run ("wait 2");
		Assert.Equal (3, app.M.connectStatus);
		Run ("Main onConnectClick Found1", "wait 1");
		app.tdname1 = R;
		Run ("Main onConnectClick Found1");
		// R reaches status 2 while M is still 0; both reach 3 within 2.5 seconds.
		Assert.Equal ((2, 0), (app.R.connectStatus, app.M.connectStatus));
		Run ("wait 2.5");
		Assert.Equal ((3, 3), (app.R.connectStatus, app.M.connectStatus));
	}

	[Fact]
	public void ConnectionRoutine_RetriesAFailedConnect ()
	{
		Run ("Main SettingsButtonOnClick", "Main SearchButtonOnClick", "wait 3");
		Units ("adapter on\n");
		// With no unit listed, the connect fails and is logged; once both units are back, M
		// connects and is highlighted without another click.
		Run ("Main onConnectClick Found1", "wait 3");
		Assert.Contains ("rxhandler: connect failed socket 2", log.ToString ());
		Assert.NotEqual (3, app.M.connectStatus);
		Units (Both);
		Run ("wait 2");
		Assert.Equal (3, app.M.connectStatus);
		Assert.True (Host.Highlighted (main.Found1));
	}

	[Fact]
	public void ConnectionRoutine_WarnsOfAUnitLostWhileWanted_AndReconnectsIt ()
	{
		Connect (true, M);
		// Both units vanish while connected, which raises the warning and clears td2connected; M
		// reconnects once they are listed again.
		Units ("adapter on\n");
		Run ("wait 0.1");
		Assert.True (Warning);
		Assert.False (app.td2connected);
		Units (Both);
		Run ("wait 2");
		Assert.Equal (3, app.M.connectStatus);
	}

	[Theory]
	[InlineData ("ZeroButtonOnClick")]
	[InlineData ("UnZeroButtonOnClick")]
	[InlineData ("HalfButtonOnClick")]
	[InlineData ("MeasButtonOnClick")]
	[InlineData ("SaveButtonOnClick")]
	public void ActionsNeedingM_AreRefusedWithTheWarning (string handler)
	{
		Connect (true, R);
		Run ("Main " + handler);
		Assert.True (Warning);
		// With only R connected, each handler leaves zero, half and sampling unset, keeps Meas
		// visible and shares nothing.
		Assert.False (app.isZeroed || app.isHalfed || app.sampling > 0);
		Assert.True (main.MeasButton.activeSelf);
		Assert.DoesNotContain ("share:", shown.ToString ());
	}

	[Theory]
	[InlineData (M, "M", "+01.250", " --.---  ")]
	[InlineData (R, "M-R", " --.---  ", " --.---  ")]
	public void Readings_OfOneUnit_ShowMAloneOrPlaceholders (string unit, string label, string mAlpha, string rAlpha)
	{
		Connect (true, unit);
		// M alone is shown raw under the label M; R alone keeps the label M-R with padded
		// placeholders.
		Assert.Equal ((label, mAlpha, rAlpha), (main.MRLabel.text, main.MRalphaValue.text, main.RalphaValue.text));
	}

	[Fact]
	public void Measure_WithoutR_IsRelativeAfterZero_WithPlaceholdersForR ()
	{
		Connect (true, M);
		Run ("Main ZeroButtonOnClick", "Main MeasButtonOnClick", "wait 4");
		// After a zero, the row is REL and R's columns hold unpadded placeholders.
		Assert.EndsWith ("\tREL\t--.---\t--.---\t+00.000\t+00.000", app.measlist.Single ());
	}

	[Fact]
	public void RemoveRow_RenumbersTheRest_SoALaterDeleteTakesTheRightRow ()
	{
		app.measlist = new[] { "a\tABS\t1\t2\t3\t4", "b\tABS\t1\t2\t3\t4", "c\tABS\t1\t2\t3\t4" };
		// Removing row 1 drops b and renumbers c to 2, so newButton1 now deletes c.
		Run ("Main removerowclick 1");
		Assert.Equal (new[] { "1 a ABS 1 2 3 4", "2 c ABS 1 2 3 4" }, Rows ());
		Run ("newButton1 OnClick");
		Assert.Equal (new[] { "1 a ABS 1 2 3 4" }, Rows ());
	}

	[Fact]
	public void Save_ThatCannotWrite_ShowsTheFailToast ()
	{
		Connect (true, M);
		// The log folder is there, but no file can be made in it.
		Directory.CreateDirectory (Path.Combine (dir, "data", "Download"));
		// The log folder is a link to /proc, so the save fails, shows the FAIL toast and shares
		// nothing.
		Directory.CreateSymbolicLink (Path.Combine (dir, "data", "Download", "MEAXloggar"), "/proc");
		Run ("Main SaveButtonOnClick");
		Assert.Contains ("toast: FAIL", shown.ToString ());
		Assert.DoesNotContain ("share:", shown.ToString ());
	}
}
