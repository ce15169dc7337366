/*
 * Carries the permission arrays from before and after a change to
 * MaxPermissionsChangedEventHandler subscribers. Both arrays are stored as passed, without
 * copying.
 */
using ni.auth.client;
using System;
namespace NationalInstruments.Config.MAX
{
	public delegate void MaxPermissionsChangedEventHandler(object sender, MaxPermissionsChangedEventArgs e);
	public class MaxPermissionsChangedEventArgs : EventArgs
	{
		public MaxPermissionsChangedEventArgs(Permission[] oldPermissions, Permission[] newPermissions)
		{
			this.OldPermissions = oldPermissions;
			this.NewPermissions = newPermissions;
		}
		public Permission[] OldPermissions { get; private set; }
		public Permission[] NewPermissions { get; private set; }
	}
}
