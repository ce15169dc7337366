/*
 * Holds process-wide host settings in the static Current slot: the last working target URI, the
 * outside-WIF flag and the web-server state. It also raises events around rebuilding the auth
 * session; the tests record these.
 */
using NationalInstruments.SystemApi;
using System;
namespace NationalInstruments.Config.MAX
{
	public class ExternalHostApp
	{
		public static ExternalHostApp Current { get; set; }
		public Uri LastWorkingTargetHostUri { get; set; }
		public bool IsHostedOutsideWIF { get; set; }
		public SysApiFramework SysApiFramework { get; set; }
		public event EventHandler NIAuthRecreating;
		public event EventHandler NIAuthRecreated;
		internal void OnNIAuthRecreating()
		{
			if (this.NIAuthRecreating != null)
			{
				this.NIAuthRecreating(this, EventArgs.Empty);
			}
		}
		internal void OnNIAuthRecreated()
		{
			if (this.NIAuthRecreated != null)
			{
				this.NIAuthRecreated(this, EventArgs.Empty);
			}
		}
	}
}
