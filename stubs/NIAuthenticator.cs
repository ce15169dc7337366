// Stand-in for ni.auth.client, the sign-in client of a target's web server, which can't be had here.
// It holds the one global session in memory; the static Accounts table plays the server's user accounts.
using System;
using System.Collections.Generic;
using System.Net;
namespace ni.auth.client
{
	public class Permission
	{
		public Permission(string name)
		{
			this.Name = name;
		}
		public string Name { get; private set; }
		public override bool Equals(object obj)
		{
			Permission other = obj as Permission;
			return other != null && other.Name == this.Name;
		}
		public override int GetHashCode()
		{
			return this.Name.GetHashCode();
		}
	}
	public class PermissionsChangedEventArgs : EventArgs
	{
		public PermissionsChangedEventArgs(Permission[] permissions)
		{
			this.Permissions = permissions;
		}
		public Permission[] Permissions { get; private set; }
	}
	public class NIAuthenticator
	{
		public delegate void PermissionsChangedEventHandler(object sender, PermissionsChangedEventArgs args);
		public class OperationInProgressException : Exception
		{
		}
		public static readonly Dictionary<string, string[]> Accounts = new Dictionary<string, string[]>();
		public static NIAuthenticator Instance { get; private set; }
		public Uri Host { get; private set; }
		public string Username { get; private set; }
		public string Password { get; private set; }
		public Cookie SessionCookie { get; private set; }
		public byte[] Salt { get; private set; }
		public byte[] Key { get; private set; }
		public Permission[] Permissions { get; private set; }
		public event PermissionsChangedEventHandler PermissionsChanged;
		private bool _updating;
		private NIAuthenticator(Uri host)
		{
			this.Host = host;
			this.Permissions = new Permission[0];
		}
		public static void CreateInstance(Uri host)
		{
			SetInstance(new NIAuthenticator(host));
		}
		public static void CreateInstance(Uri host, string cookieString, bool isNetscapeFormat, string username, string password, string base64Salt, string base64Key)
		{
			NIAuthenticator session = new NIAuthenticator(host);
			session.SessionCookie = ParseCookie(cookieString, isNetscapeFormat);
			session.Username = username;
			session.Password = password;
			session.Salt = (base64Salt == null) ? null : Convert.FromBase64String(base64Salt);
			session.Key = (base64Key == null) ? null : Convert.FromBase64String(base64Key);
			SetInstance(session);
		}
		public static void Destroy()
		{
			Instance = null;
		}
		private static void SetInstance(NIAuthenticator session)
		{
			if (Instance != null)
			{
				throw new InvalidOperationException("An NIAuthenticator already exists; destroy it first.");
			}
			Instance = session;
		}
		private static Cookie ParseCookie(string cookieString, bool isNetscapeFormat)
		{
			if (!isNetscapeFormat)
			{
				int equals = cookieString.IndexOf('=');
				if (equals < 1)
				{
					throw new FormatException("A cookie must be name=value.");
				}
				return new Cookie(cookieString.Substring(0, equals), cookieString.Substring(equals + 1));
			}
			string[] fields = cookieString.Split('\t');
			if (fields.Length != 7)
			{
				throw new FormatException("A Netscape cookie line has seven tab-separated fields.");
			}
			Cookie cookie = new Cookie(fields[5], fields[6], fields[2], fields[0]);
			cookie.Secure = fields[3] == "TRUE";
			long expiry = long.Parse(fields[4]);
			if (expiry != 0)
			{
				cookie.Expires = DateTimeOffset.FromUnixTimeSeconds(expiry).UtcDateTime;
			}
			return cookie;
		}
		public void UpdatePermissions()
		{
			if (this._updating)
			{
				throw new OperationInProgressException();
			}
			this._updating = true;
			try
			{
				string[] names;
				this.Permissions = (this.Username != null && Accounts.TryGetValue(this.Username, out names)) ? Array.ConvertAll(names, name => new Permission(name)) : new Permission[0];
				if (this.PermissionsChanged != null)
				{
					this.PermissionsChanged(this, new PermissionsChangedEventArgs(this.Permissions));
				}
			}
			finally
			{
				this._updating = false;
			}
		}
		public WebRequest CreateWebRequest(Uri uri)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
			request.CookieContainer = new CookieContainer();
			if (this.SessionCookie != null)
			{
				request.CookieContainer.Add(uri, this.SessionCookie);
			}
			return request;
		}
	}
}
