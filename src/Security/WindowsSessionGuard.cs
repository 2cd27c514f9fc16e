/*
 * Calls the supplied action when Windows reports a session lock, logoff, console or remote
 * disconnect, or a suspend.
 */
using Microsoft.Win32;

namespace SkolskaNaplata.Security;
public sealed class WindowsSessionGuard : IDisposable
{
	private readonly Action _endSession;

	/// <summary>
	/// The constructor subscribes to the static SystemEvents, which then keep this instance
	/// referenced until Dispose removes both handlers.
	/// </summary>
	public WindowsSessionGuard(Action endSession){_endSession=endSession;SystemEvents.SessionSwitch+=OnSessionSwitch;SystemEvents.PowerModeChanged+=OnPowerModeChanged;}
	public static bool EndsSession(SessionSwitchReason reason)=>reason is SessionSwitchReason.SessionLock or SessionSwitchReason.SessionLogoff or SessionSwitchReason.ConsoleDisconnect or SessionSwitchReason.RemoteDisconnect;
	private void OnSessionSwitch(object sender,SessionSwitchEventArgs e){if(EndsSession(e.Reason))_endSession();}
	private void OnPowerModeChanged(object sender,PowerModeChangedEventArgs e){if(e.Mode==PowerModes.Suspend)_endSession();}
	public void Dispose(){SystemEvents.SessionSwitch-=OnSessionSwitch;SystemEvents.PowerModeChanged-=OnPowerModeChanged;}
}
