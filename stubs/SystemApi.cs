// Stand-in for NationalInstruments.SystemApi, the system API, which can't be had here: the encryption members
// of IAuthenticator that MaxAuthenticator calls, a small AES implementation of them, and the framework's view
// of the target's web server, which the host sets.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
namespace NationalInstruments.SystemApi
{
	public interface IAuthenticator
	{
		byte[] EncryptKey { get; }
		byte[] Decrypt(byte[] key, byte[] cipherText);
		byte[] Encrypt(byte[] key, byte[] data);
		void BeginOpenEncryptKey(AsyncCallback callback, object state);
		byte[] EndOpenEncryptKey(IAsyncResult result);
		void BeginCloseEncryptKey(AsyncCallback callback, object state);
		void EndCloseEncryptKey(IAsyncResult result);
	}
	public class AesAuthenticator : IAuthenticator
	{
		private byte[] _encryptKey;
		public byte[] EncryptKey
		{
			get
			{
				return this._encryptKey;
			}
		}
		public byte[] Encrypt(byte[] key, byte[] data)
		{
			using (Aes aes = Aes.Create())
			{
				aes.Key = key;
				return aes.IV.Concat(aes.EncryptCbc(data, aes.IV)).ToArray();
			}
		}
		public byte[] Decrypt(byte[] key, byte[] cipherText)
		{
			using (Aes aes = Aes.Create())
			{
				aes.Key = key;
				return aes.DecryptCbc(cipherText[16..], cipherText[..16]);
			}
		}
		public void BeginOpenEncryptKey(AsyncCallback callback, object state)
		{
			Complete(Task.Factory.StartNew(s => this._encryptKey = RandomNumberGenerator.GetBytes(32), state), callback);
		}
		public byte[] EndOpenEncryptKey(IAsyncResult result)
		{
			return ((Task<byte[]>)result).Result;
		}
		public void BeginCloseEncryptKey(AsyncCallback callback, object state)
		{
			Complete(Task.Factory.StartNew(s => { this._encryptKey = null; }, state), callback);
		}
		public void EndCloseEncryptKey(IAsyncResult result)
		{
			((Task)result).Wait();
		}
		private static void Complete(Task task, AsyncCallback callback)
		{
			if (callback != null)
			{
				task.ContinueWith(done => callback(done));
			}
		}
	}
	public class SysApiFramework
	{
		public bool IsWebServerKnown { get; set; }
		public bool IsWebServerRunning { get; set; }
	}
}
