/*
 * Walks a MaxAuthenticator that wraps an AesAuthenticator through one session from the command
 * line and prints each result. It first fills the shared ExternalHostApp.Current with the target
 * URI, the outside-WIF flag and a web server marked as known and running, and it seeds the account
 * table. Only then does it build the authenticator and sign in. After that it checks permissions,
 * builds a request, moves to the second target, and opens, uses and closes an encryption key.
 */
using ni.auth.client;
using NationalInstruments.SystemApi;
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
namespace NationalInstruments.Config.MAX.Example
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			// Five positional arguments are needed; with fewer, the usage text goes to stderr and
			// the process exits with code 2.
			if (args.Length < 5)
			{
				Console.Error.WriteLine("usage: TARGET_URI SECOND_TARGET_URI USER PASSWORD NETSCAPE_COOKIE_LINE [PERMISSION...]");
				Environment.Exit(2);
			}
			// Every argument after the fifth names a permission for the user; for example, "a b
			// admin pw cookie Read Write" grants Read and Write.
			string[] granted = args.Skip(5).ToArray();
			ExternalHostApp.Current = new ExternalHostApp();
			ExternalHostApp.Current.LastWorkingTargetHostUri = new Uri(args[0]);
			ExternalHostApp.Current.IsHostedOutsideWIF = true;
			ExternalHostApp.Current.SysApiFramework = new SysApiFramework { IsWebServerKnown = true, IsWebServerRunning = true };
			// The stub's UpdatePermissions looks the username up in this table, so the user gets
			// exactly the names listed here.
			NIAuthenticator.Accounts[args[2]] = granted;
			MaxAuthenticator authenticator = new MaxAuthenticator(new AesAuthenticator());
			authenticator.PermissionsChanged += (sender, e) => Console.WriteLine("PermissionsChanged: [" + Names(e.OldPermissions) + "] -> [" + Names(e.NewPermissions) + "]");
			authenticator.ChangeCredentials(args[2], args[3], args[4], null, null);
			Console.WriteLine("User: " + (authenticator.Username ?? "(anonymous)"));
			Console.WriteLine("HostUri: " + authenticator.HostUri);
			// The extra name is never put in the table, so its line should print False unless it
			// was also passed as an argument.
			foreach (string name in granted.Append("NotGranted"))
			{
				Console.WriteLine("HasPermission(" + name + "): " + authenticator.HasPermission(name));
			}
			HttpWebRequest request = (HttpWebRequest)authenticator.CreateWebRequest("/nisysapi/server");
			Console.WriteLine("Request: " + request.RequestUri + " Cookie: " + request.CookieContainer.GetCookieHeader(request.RequestUri));
			// Setting the new target does not by itself move the session; UpdateHostUri is what
			// rebuilds it there, and the tests expect the same credentials to be kept.
			ExternalHostApp.Current.LastWorkingTargetHostUri = new Uri(args[1]);
			authenticator.UpdateHostUri();
			Console.WriteLine("After UpdateHostUri: " + authenticator.HostUri + " User: " + (authenticator.Username ?? "(anonymous)"));
			TaskCompletionSource<byte[]> opened = new TaskCompletionSource<byte[]>();
			// The callback runs on a task continuation, so the TaskCompletionSource carries the
			// key back and Result blocks Main until the key is open.
			authenticator.BeginOpenEncryptKey(result => opened.SetResult(authenticator.EndOpenEncryptKey(result)), null);
			byte[] key = opened.Task.Result;
			// The same key must be used both ways: the stub's Encrypt puts the random 16-byte IV
			// in front of the ciphertext, and Decrypt reads it back from there.
			byte[] cipherText = authenticator.Encrypt(key, Encoding.UTF8.GetBytes("calibration data"));
			Console.WriteLine("Decrypted: " + Encoding.UTF8.GetString(authenticator.Decrypt(key, cipherText)));
			TaskCompletionSource<bool> closed = new TaskCompletionSource<bool>();
			authenticator.BeginCloseEncryptKey(result =>
			{
				authenticator.EndCloseEncryptKey(result);
				closed.SetResult(true);
			}, null);
			closed.Task.Wait();
			// Prints True once closing has cleared the wrapped key.
			Console.WriteLine("Encrypt key closed: " + (authenticator.EncryptKey == null));
		}
		/// <summary>
		/// Joins the names with a comma and a space; for example, Read and Write give "Read,
		/// Write", and an empty array gives an empty string.
		/// </summary>
		private static string Names(Permission[] permissions)
		{
			return string.Join(", ", permissions.Select(permission => permission.Name));
		}
	}
}
