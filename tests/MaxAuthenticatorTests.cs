/*
 * Checks MaxAuthenticator against the stub sign-in client and the AES stub. Each test is built
 * against fresh global state. The constructor destroys the static NIAuthenticator singleton and
 * resets the Accounts table so that admin holds Read and Write. It also installs a new
 * ExternalHostApp on localhost:8080, marked as outside WIF with a running web server, and logs its
 * recreate events. The tests then call the wrapper and compare its view with the shared
 * NIAuthenticator.Instance. This covers session reuse and rebuilding, permission refresh, request
 * targeting and encryption.
 */
using ni.auth.client;
using NationalInstruments.SystemApi;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;
namespace NationalInstruments.Config.MAX.Tests
{
	public class MaxAuthenticatorTests
	{
		/// <summary>
		/// The tab-separated fields are domain, subdomain flag, path, secure flag, expiry, name and
		/// value. An expiry of 0 leaves Expires unset in the stub parser.
		/// </summary>
		private const string NetscapeCookie = "localhost\tFALSE\t/\tFALSE\t0\tsession\tabc";
		private readonly Uri _target = new Uri("http://localhost:8080/");
		private readonly List<string> _hostEvents = new List<string>();
		/// <summary>
		/// Field initializers run before the constructor body, so this wrapper exists before
		/// ExternalHostApp.Current is replaced below.
		/// </summary>
		private readonly MaxAuthenticator _authenticator = new MaxAuthenticator(new AesAuthenticator());
		public MaxAuthenticatorTests()
		{
			// The singleton is static and outlives earlier tests, and the stub's CreateInstance
			// throws while one exists, so it is destroyed first.
			NIAuthenticator.Destroy();
			NIAuthenticator.Accounts.Clear();
			NIAuthenticator.Accounts["admin"] = new string[] { "Read", "Write" };
			ExternalHostApp.Current = new ExternalHostApp();
			ExternalHostApp.Current.LastWorkingTargetHostUri = this._target;
			ExternalHostApp.Current.IsHostedOutsideWIF = true;
			ExternalHostApp.Current.SysApiFramework = new SysApiFramework { IsWebServerKnown = true, IsWebServerRunning = true };
			ExternalHostApp.Current.NIAuthRecreating += (sender, e) => this._hostEvents.Add("recreating");
			ExternalHostApp.Current.NIAuthRecreated += (sender, e) => this._hostEvents.Add("recreated");
		}
		/// <summary>
		/// Confirms that the singleton holds everything given to ChangeCredentials, including the
		/// salt and key bytes decoded from the base64 arguments.
		/// </summary>
		private static void AssertRestoredSession(Uri host, string password)
		{
			NIAuthenticator session = NIAuthenticator.Instance;
			Assert.Equal(host, session.Host);
			Assert.Equal("admin", session.Username);
			Assert.Equal(password, session.Password);
			Assert.Equal("session=abc", session.SessionCookie.ToString());
			Assert.Equal(new byte[] { 1, 2 }, session.Salt);
			Assert.Equal(new byte[] { 3, 4 }, session.Key);
		}
		[Fact]
		public void AdoptsTheHostSessionInsideTheFramework()
		{
			// Inside the framework the wrapper is expected to throw NotSupportedException for
			// HostUri until a session exists. After that, it reports the existing singleton's
			// host, user and permissions.
			ExternalHostApp.Current.IsHostedOutsideWIF = false;
			Assert.Throws<NotSupportedException>(() => this._authenticator.HostUri);
			NIAuthenticator.CreateInstance(this._target, NetscapeCookie, true, "admin", "secret", null, null);
			NIAuthenticator.Instance.UpdatePermissions();
			Assert.Equal(this._target, this._authenticator.HostUri);
			Assert.Equal("admin", this._authenticator.Username);
			Assert.True(this._authenticator.HasPermission("Write"));
		}
		[Fact]
		public void ChangeCredentialsRestoresTheSessionKeepsItWhileCredentialsMatchAndFallsBackToAnonymous()
		{
			// A bare session already exists here, and ChangeCredentials is expected to replace it,
			// with the host told before and after the rebuild.
			NIAuthenticator.CreateInstance(this._target);
			this._authenticator.ChangeCredentials("admin", "secret", NetscapeCookie, "AQI=", "AwQ=");
			Assert.Equal(new string[] { "recreating", "recreated" }, this._hostEvents);
			AssertRestoredSession(this._target, "secret");
			Assert.True(this._authenticator.HasPermission("Write"));
			NIAuthenticator session = NIAuthenticator.Instance;
			NIAuthenticator.Accounts["admin"] = new string[] { "Read" };
			// A username that differs only in case, with the same password, cookie, salt and key,
			// keeps the same instance. Permissions are still refreshed, so the removed Write is
			// gone.
			this._authenticator.ChangeCredentials("ADMIN", "secret", NetscapeCookie, "AQI=", "AwQ=");
			Assert.Same(session, NIAuthenticator.Instance);
			Assert.False(this._authenticator.HasPermission("Write"));
			// The password comparison is case-sensitive: "Secret" against "secret" forces a new
			// instance.
			this._authenticator.ChangeCredentials("admin", "Secret", NetscapeCookie, "AQI=", "AwQ=");
			Assert.NotSame(session, NIAuthenticator.Instance);
			Assert.Equal("Secret", this._authenticator.Password);
			session = NIAuthenticator.Instance;
			// A changed cookie value (abc to ABC) also forces a new instance.
			this._authenticator.ChangeCredentials("admin", "Secret", NetscapeCookie.Replace("abc", "ABC"), "AQI=", "AwQ=");
			Assert.NotSame(session, NIAuthenticator.Instance);
			// With a plain name=value cookie and no salt or key, the wrapper is expected to end up
			// anonymous on the same host with no permissions.
			this._authenticator.ChangeCredentials("admin", "secret", "session=abc", null, null);
			Assert.Null(this._authenticator.Username);
			Assert.Equal(this._target, this._authenticator.HostUri);
			Assert.False(this._authenticator.HasPermission("Read"));
		}
		[Fact]
		public void UpdateHostUriRebuildsTheSessionOnTheNewTarget()
		{
			// No session exists beforehand, so ChangeCredentials has to create one.
			this._authenticator.ChangeCredentials("admin", "secret", NetscapeCookie, "AQI=", "AwQ=");
			Uri second = new Uri("http://localhost:9090/");
			ExternalHostApp.Current.LastWorkingTargetHostUri = second;
			// The rebuilt session should sit on port 9090 with the same user, password, cookie,
			// salt and key.
			this._authenticator.UpdateHostUri();
			Assert.Equal(second, this._authenticator.HostUri);
			AssertRestoredSession(second, "secret");
		}
		[Fact]
		public void PermissionsAreAskedOfARunningWebServerAndReportedWhenTheSetChanges()
		{
			List<MaxPermissionsChangedEventArgs> changes = new List<MaxPermissionsChangedEventArgs>();
			// Asking again from the handler finds the update still in progress, which must not escape.
			this._authenticator.PermissionsChanged += (sender, e) =>
			{
				changes.Add(e);
				this._authenticator.BeginUpdatePermissions();
			};
			// Neither an unknown web server nor a stopped one should yield permissions or raise
			// the event.
			ExternalHostApp.Current.SysApiFramework.IsWebServerKnown = false;
			this._authenticator.ChangeCredentials("admin", "secret", NetscapeCookie, null, null);
			ExternalHostApp.Current.SysApiFramework.IsWebServerKnown = true;
			ExternalHostApp.Current.SysApiFramework.IsWebServerRunning = false;
			this._authenticator.BeginUpdatePermissions();
			Assert.Empty(changes);
			Assert.False(this._authenticator.HasPermission("Read"));
			ExternalHostApp.Current.SysApiFramework.IsWebServerRunning = true;
			// Once the server is running, the update loads Read and Write and raises the first
			// change, from an empty set. HasPermission matches names ignoring case, and a null
			// name throws ArgumentNullException.
			this._authenticator.BeginUpdatePermissions();
			Assert.True(this._authenticator.HasPermission("wRITE"));
			Assert.Throws<ArgumentNullException>(() => this._authenticator.HasPermission(null));
			// Write and Read is the same set in another order, so no event is expected. The later
			// update to Write alone raises the second event, which is why the count is 2 and
			// changes[1].OldPermissions still lists Read, Write in the order first loaded.
			NIAuthenticator.Accounts["admin"] = new string[] { "Write", "Read" };
			this._authenticator.BeginUpdatePermissions();
			NIAuthenticator.Accounts["admin"] = new string[] { "Write" };
			this._authenticator.BeginUpdatePermissions();
			Assert.Equal(2, changes.Count);
			Assert.Empty(changes[0].OldPermissions);
			Assert.Equal(new Permission[] { new Permission("Read"), new Permission("Write") }, changes[1].OldPermissions);
			Assert.Equal(new Permission[] { new Permission("Write") }, changes[1].NewPermissions);
		}
		[Fact]
		public void WebRequestsGoOnlyToTheHostAndCarryTheSessionCookie()
		{
			this._authenticator.ChangeCredentials("admin", "secret", NetscapeCookie, null, null);
			HttpWebRequest request = (HttpWebRequest)this._authenticator.CreateWebRequest("/nisysapi/server");
			Assert.Equal(new Uri("http://localhost:8080/nisysapi/server"), request.RequestUri);
			Assert.Equal("session=abc", request.CookieContainer.GetCookieHeader(request.RequestUri));
			// An absolute URI on the same host and port is accepted even in upper case, and it
			// still carries the cookie.
			request = (HttpWebRequest)this._authenticator.CreateWebRequest(new Uri("HTTP://LOCALHOST:8080/login"));
			Assert.Equal("session=abc", request.CookieContainer.GetCookieHeader(request.RequestUri));
			// Any other host or port, here 9090, is refused with InvalidOperationException instead
			// of being sent the session cookie.
			Assert.Throws<InvalidOperationException>(() => this._authenticator.CreateWebRequest(new Uri("http://localhost:9090/login")));
		}
		[Fact]
		public async Task EncryptionGoesThroughTheWrappedSystemAuthenticator()
		{
			TaskCompletionSource<byte[]> opened = new TaskCompletionSource<byte[]>();
			// The Begin/End callback runs on a task continuation, so a TaskCompletionSource turns
			// it into something awaitable.
			this._authenticator.BeginOpenEncryptKey(result => opened.SetResult(this._authenticator.EndOpenEncryptKey(result)), null);
			byte[] key = await opened.Task;
			// While the key is open, the wrapper's EncryptKey is expected to be the wrapped
			// authenticator's key.
			Assert.Equal(key, this._authenticator.EncryptKey);
			byte[] data = Encoding.UTF8.GetBytes("calibration");
			byte[] cipherText = this._authenticator.Encrypt(key, data);
			// The stub's output starts with a random IV, so the ciphertext never equals the plain
			// data.
			Assert.NotEqual(data, cipherText);
			Assert.Equal(data, this._authenticator.Decrypt(key, cipherText));
			TaskCompletionSource<bool> closed = new TaskCompletionSource<bool>();
			this._authenticator.BeginCloseEncryptKey(result =>
			{
				this._authenticator.EndCloseEncryptKey(result);
				closed.SetResult(true);
			}, null);
			await closed.Task;
			// Closing clears the wrapped key, and the wrapper reports null.
			Assert.Null(this._authenticator.EncryptKey);
		}
	}
}
