/*
 * Wraps a process-wide NIAuthenticator session for a target host and keeps a cached copy of its
 * permission list, exposing credentials, permission checks and authenticated web requests, while
 * encryption calls go straight to the IAuthenticator given to the constructor. The session is
 * taken lazily from NIAuthenticator.Instance on first use and rebuilt by CreateNIAuthInstance when
 * credentials change or the host moves to ExternalHostApp.Current.LastWorkingTargetHostUri. Each
 * session assigned through CurrentAuthenticator has its PermissionsChanged event wired to
 * Authenticator_PermissionsChanged, which compares the new list with the cache and raises this
 * class's own PermissionsChanged when they differ or none were known yet. BeginUpdatePermissions
 * asks the session to refresh its permissions.
 */
using ni.auth.client;
using NationalInstruments.SystemApi;
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
namespace NationalInstruments.Config.MAX
{
	public class MaxAuthenticator : IAuthenticator
	{
		public Uri HostUri
		{
			get
			{
				return this.CurrentAuthenticator.Host;
			}
		}
		/// <summary>
		/// Rebuilds the session when the host has moved, carrying over username, password, cookie,
		/// salt and key; the cookie goes as its ToString text with isNetscapeFormat false, and salt
		/// and key as Base64. Reading CurrentAuthenticator first triggers lazy initialization,
		/// which throws NotSupportedException if no instance exists and the app is not hosted
		/// outside WIF.
		/// </summary>
		internal void UpdateHostUri()
		{
			if (this.CurrentAuthenticator.Host != ExternalHostApp.Current.LastWorkingTargetHostUri)
			{
				string username = this.CurrentAuthenticator.Username;
				string password = this.CurrentAuthenticator.Password;
				string cookieString = (this.CurrentAuthenticator.SessionCookie == null) ? string.Empty : this.CurrentAuthenticator.SessionCookie.ToString();
				string base64Salt = (this.CurrentAuthenticator.Salt == null) ? null : Convert.ToBase64String(this.CurrentAuthenticator.Salt);
				string base64Key = (this.CurrentAuthenticator.Key == null) ? null : Convert.ToBase64String(this.CurrentAuthenticator.Key);
				this.CreateNIAuthInstance(username, password, cookieString, false, base64Salt, base64Key);
			}
		}
		public string Username
		{
			get
			{
				return this.CurrentAuthenticator.Username;
			}
		}
		public string Password
		{
			get
			{
				return this.CurrentAuthenticator.Password;
			}
		}
		/// <summary>
		/// True once a session has been assigned; unlike most members it does not trigger lazy
		/// initialization.
		/// </summary>
		public bool IsReadyForUse
		{
			get
			{
				return this._currentNIAuthenticator != null;
			}
		}
		/// <summary>
		/// A new session is built only when username, password or cookie differ from the current
		/// ones; salt and key alone are not compared. Permissions are refreshed in either case.
		/// </summary>
		internal void ChangeCredentials(string username, string password, string netscapeCookieString, string base64Salt, string base64Key)
		{
			if (!this.CredentialsMatchCurrent(username, password, netscapeCookieString))
			{
				this.CreateNIAuthInstance(username, password, netscapeCookieString, true, base64Salt, base64Key);
				// Kept because CredentialsMatchCurrent compares against this raw string rather
				// than the session's cookie object.
				this._currentCookieString = netscapeCookieString;
			}
			this.BeginUpdatePermissions();
		}
		/// <summary>
		/// Returns false when no session exists, so the first call always creates one.
		/// </summary>
		private bool CredentialsMatchCurrent(string username, string password, string netscapeCookie)
		{
			// The user name is compared case-insensitively; password and cookie are case-sensitive,
			// so a change of letter case in either builds a new session.
			return this._currentNIAuthenticator != null && string.Equals(this._currentNIAuthenticator.Username, username, StringComparison.InvariantCultureIgnoreCase) && string.Equals(this._currentNIAuthenticator.Password, password, StringComparison.Ordinal) && string.Equals(this._currentCookieString, netscapeCookie, StringComparison.Ordinal);
		}
		/// <summary>
		/// The getter lazily attaches to the existing NIAuthenticator.Instance; the setter
		/// subscribes to the new session's PermissionsChanged before storing it.
		/// </summary>
		private NIAuthenticator CurrentAuthenticator
		{
			get
			{
				this.EnsureInitialized();
				return this._currentNIAuthenticator;
			}
			set
			{
				value.PermissionsChanged += this.Authenticator_PermissionsChanged;
				this._currentNIAuthenticator = value;
			}
		}
		private void EnsureInitialized()
		{
			// When hosted outside WIF nothing is attached, so the field can stay null and
			// CurrentAuthenticator then returns null.
			if (this._currentNIAuthenticator == null && !ExternalHostApp.Current.IsHostedOutsideWIF)
			{
				if (NIAuthenticator.Instance == null)
				{
					throw new NotSupportedException("Attempted to use the NIAuthenticator before it was initialized.");
				}
				// The permission cache is seeded from the instance's current list and marked
				// known, so HasPermission works before any change event arrives.
				this._permissions = new List<Permission>(NIAuthenticator.Instance.Permissions);
				this.PermissionsAreKnown = true;
				this.CurrentAuthenticator = NIAuthenticator.Instance;
			}
		}
		/// <summary>
		/// Tears down any existing global instance, notifying the host before and after. A full
		/// session is tried only when both username and cookie are non-empty; if that creation
		/// throws, the exception is dropped and a bare instance for the host without credentials is
		/// created instead.
		/// </summary>
		private void CreateNIAuthInstance(string username, string password, string cookieString, bool isNetscapeFormat, string base64Salt, string base64Key)
		{
			if (NIAuthenticator.Instance != null)
			{
				ExternalHostApp.Current.OnNIAuthRecreating();
				NIAuthenticator.Destroy();
			}
			if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(cookieString))
			{
				try
				{
					NIAuthenticator.CreateInstance(ExternalHostApp.Current.LastWorkingTargetHostUri, cookieString, isNetscapeFormat, username, password, base64Salt, base64Key);
					this.CurrentAuthenticator = NIAuthenticator.Instance;
				}
				catch (Exception)
				{
				}
			}
			if (NIAuthenticator.Instance == null)
			{
				NIAuthenticator.CreateInstance(ExternalHostApp.Current.LastWorkingTargetHostUri);
				this.CurrentAuthenticator = NIAuthenticator.Instance;
			}
			ExternalHostApp.Current.OnNIAuthRecreated();
		}
		public bool PermissionsAreKnown
		{
			get
			{
				this.EnsureInitialized();
				return this._permissionsAreKnown;
			}
			private set
			{
				this._permissionsAreKnown = value;
			}
		}
		/// <summary>
		/// Matching is case-insensitive on the permission name, e.g. "Admin" matches a permission
		/// named "admin"; the result is false whenever permissions are not yet known.
		/// </summary>
		public bool HasPermission(string permissionString)
		{
			if (permissionString == null)
			{
				throw new ArgumentNullException("permissionString");
			}
			if (this.PermissionsAreKnown)
			{
				foreach (Permission permission in this._permissions)
				{
					if (permissionString.Equals(permission.Name, StringComparison.InvariantCultureIgnoreCase))
					{
						return true;
					}
				}
			}
			return false;
		}
		public void BeginUpdatePermissions()
		{
			// Skips the refresh unless the system web server is both known and running.
			if (!ExternalHostApp.Current.SysApiFramework.IsWebServerKnown || !ExternalHostApp.Current.SysApiFramework.IsWebServerRunning)
			{
				return;
			}
			// An operation already in progress or a cookie error is ignored; other exceptions
			// propagate to the caller.
			try
			{
				this.CurrentAuthenticator.UpdatePermissions();
			}
			catch (NIAuthenticator.OperationInProgressException)
			{
			}
			catch (CookieException)
			{
			}
		}
		public event MaxPermissionsChangedEventHandler PermissionsChanged;
		/// <summary>
		/// Both lists are copied to arrays before the event is raised.
		/// </summary>
		protected void OnPermissionsChanged(List<Permission> oldPermissions, List<Permission> newPermissions)
		{
			if (this.PermissionsChanged != null)
			{
				this.PermissionsChanged(this, new MaxPermissionsChangedEventArgs(oldPermissions.ToArray(), newPermissions.ToArray()));
			}
		}
		/// <summary>
		/// Two one-directional Contains scans detect a set difference: any new item missing from
		/// the cache, or any cached item missing from the new list. Order and duplicates are
		/// ignored, e.g. cache [A,B] against new [B,A,A] passes both scans and counts as unchanged.
		/// Contains relies on Permission's equality.
		/// </summary>
		private void Authenticator_PermissionsChanged(object sender, PermissionsChangedEventArgs args)
		{
			bool changed = false;
			List<Permission> newPermissions = new List<Permission>(args.Permissions);
			if (this.PermissionsAreKnown)
			{
				foreach (Permission permission in newPermissions)
				{
					if (!this._permissions.Contains(permission))
					{
						changed = true;
						break;
					}
				}
				if (!changed)
				{
					foreach (Permission permission in this._permissions)
					{
						if (!newPermissions.Contains(permission))
						{
							changed = true;
							break;
						}
					}
				}
			}
			else
			{
				// The first event while permissions are unknown always counts as a change.
				changed = true;
				this.PermissionsAreKnown = true;
			}
			if (changed)
			{
				// The old list is null only if nothing was ever cached; an empty list is reported
				// in its place.
				List<Permission> oldPermissions = (this._permissions == null) ? new List<Permission>() : this._permissions;
				this._permissions = newPermissions;
				this.OnPermissionsChanged(oldPermissions, newPermissions);
			}
		}
		public WebRequest CreateWebRequest(Uri uri)
		{
			// Only scheme, host and port are compared, case-insensitively, so any path on the host
			// is accepted.
			if (Uri.Compare(uri, this.HostUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.InvariantCultureIgnoreCase) != 0)
			{
				throw new InvalidOperationException("Cannot create the authenticated web request. The scheme, server, and port must match the authenticator's HostUri");
			}
			return this.CurrentAuthenticator.CreateWebRequest(uri);
		}
		/// <summary>
		/// No host check is needed here, since the URI is built from HostUri by replacing only its
		/// path.
		/// </summary>
		public WebRequest CreateWebRequest(string resourcePath)
		{
			UriBuilder uriBuilder = new UriBuilder(this.HostUri);
			uriBuilder.Path = resourcePath;
			return this.CurrentAuthenticator.CreateWebRequest(uriBuilder.Uri);
        }
        /// <summary>
        /// Encryption members delegate unchanged to the wrapped IAuthenticator and never touch the
        /// session.
        /// </summary>
        public byte[] EncryptKey
        {
            get
            {
                return _wrappedSysapiAuthenticator.EncryptKey;
            }
        }
        public byte[] Decrypt(byte[] key, byte[] cipherText)
        {
            return _wrappedSysapiAuthenticator.Decrypt(key, cipherText);
        }
        public byte[] Encrypt(byte[] key, byte[] data)
        {
            return _wrappedSysapiAuthenticator.Encrypt(key, data);
        }
        /// <summary>
        /// Follows the Begin/End asynchronous pattern; the IAsyncResult handed to the callback is
        /// passed to EndOpenEncryptKey.
        /// </summary>
        public void BeginOpenEncryptKey(AsyncCallback callback, object state)
        {
            _wrappedSysapiAuthenticator.BeginOpenEncryptKey(callback, state);
        }
        public byte[] EndOpenEncryptKey(IAsyncResult result)
        {
            return _wrappedSysapiAuthenticator.EndOpenEncryptKey(result);
        }
        public void BeginCloseEncryptKey(AsyncCallback callback, object state)
        {
            _wrappedSysapiAuthenticator.BeginCloseEncryptKey(callback, state);
        }
        public void EndCloseEncryptKey(IAsyncResult result)
        {
            _wrappedSysapiAuthenticator.EndCloseEncryptKey(result);
        }
		private IAuthenticator _wrappedSysapiAuthenticator;
		private NIAuthenticator _currentNIAuthenticator;
		private string _currentCookieString;
		private List<Permission> _permissions;
		private bool _permissionsAreKnown;
		/// <summary>
		/// Stores the wrapped authenticator only; no session is attached until first use.
		/// </summary>
		internal MaxAuthenticator(IAuthenticator sysapiAuthenticator)
		{
            this._wrappedSysapiAuthenticator = sysapiAuthenticator;
		}
        #region Encryption
        private static bool _encryptionMembersInitialized = false;
        private static PropertyInfo _encryptKeyInfo;
        private static MethodInfo _encryptInfo;
        private static MethodInfo _decryptInfo;
        private static MethodInfo _beginOpenInfo;
        private static MethodInfo _endOpenInfo;
        private static MethodInfo _beginCloseInfo;
        private static MethodInfo _endCloseInfo;
        #endregion
	}
}
