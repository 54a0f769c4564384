/*
 * Decides at startup whether the player may run, by checking a signed offline token bound to this
 * machine and otherwise falling back to a seven-day trial, and calls the licence server to bind or
 * unbind a key. All persistent data is one LicenseState that LoadState decrypts from the user's
 * application data folder with DPAPI and SaveState encrypts again. Methods that need it reload it
 * each time instead of caching it. A token is three dot-separated base64url segments, and its
 * RSA-SHA256 signature is checked against the embedded public key before the payload is read.
 * MachineId is a hash computed once per process and is sent in requests and matched against
 * tokens.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace BrivoLio.Windows
{
internal static class LicenseService
{
	// JALVEZA_LICENSE_API, when set, points the app at another licence server.
	private static readonly string ApiBase = (Environment.GetEnvironmentVariable("JALVEZA_LICENSE_API") ?? "https://license-server.example");
	private const int TrialDays = 7;
	/// <summary>
	/// 259200 seconds is three days; once that long has passed since LastOnline, a valid token also
	/// triggers a silent re-activation.
	/// </summary>
	private const int TokenRefreshSeconds = 259200;
	private const string Product = "brivolio-windows";
	/// <summary>
	/// Base64url modulus and exponent of the public key; the code only uses them to verify
	/// signatures.
	/// </summary>
	private const string PublicModulus = "5T91gbf9LaIivNnbNyWGRmnsiz86Xl2o5UlruH7EcpwkDdsxMd13w-U8pCcrPxpcVbPXmtqpBWqOFGwfhvne4Sf4etkInuy6nk9I-Fd2ChiCo4xMlSrnWdkC99oQwmLmQHZQWrkZENhC98RDfEW2M37ie-njYGDgk_XyXht-UbHWeMpC8mx1l0DS36lhHNGbBq4p73O6WwGSRUGMYV9D43gnHqg9yqgpMMHi1UsXC03cZ9ciAcd9EaMcPVueNt4DXdXNEKQKHP8jUg6H7m-oGBvzMhpJVNymySaqWFTqZsg5Bf4lTelwyO0gia-4gY5ZiGJ2ONinpumRguVBbgm0NQ";
	private const string PublicExponent = "AQAB";
	/// <summary>
	/// Held for the length of one file read or one file write.
	/// </summary>
	private static readonly object StateLock = new object();
	private static string _machineId;
	static LicenseService()
	{
		// 避免老旧 .NET / Mono 上被 HTTP 库的部分默认协议设置卡住（防御性处理）
		ServicePointManager.Expect100Continue = false;
		// OR-ing adds TLS 1.2 and keeps any protocols that are already enabled.
		ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
	}
	public static string PurchaseUrl
	{
		get { return ApiBase + "/#pricing"; }
	}
	public static string MachineId
	{
		// Computed on first use and then cached for the rest of the process.
		get { if ((_machineId == null)) { _machineId = ComputeMachineId(); } return _machineId; }
	}
	// 程序启动时调用：决定是否允许进入播放器
	public static LicenseCheckResult EvaluateAtStartup()
	{
		LicenseState state = LoadState();
		long now = UnixNow();
		// Example: a TrialStart of 0, or one more than 86400 seconds ahead of now, is set to now,
		// which gives a full seven days again.
		if (((state.TrialStart <= 0) || (state.TrialStart > (now + 86400))))
		{
			// 首次运行、时间被调慢、或状态被篡改 —— 重置试用起点
			state.TrialStart = now;
		}
		// A token issued for another machine id would fail validation anyway, so it is dropped and
		// the current id is stored.
		if ((!string.Equals(state.MachineId, MachineId, StringComparison.OrdinalIgnoreCase)))
		{
			state.MachineId = MachineId;
			state.Token = null;
		}
		TokenPayload payload;
		if (ValidateToken(state.Token, out payload))
		{
			// Start does not wait for the refresh; it goes ahead on the existing token, and a
			// refresh runs only when a key is stored.
			if (((now - state.LastOnline) > TokenRefreshSeconds) && (!string.IsNullOrEmpty(state.LicenseKey)))
			{
				RefreshInBackground();
			}
			SaveState(state);
			return new LicenseCheckResult{ AllowStart = true, Licensed = true, TrialDaysLeft = 0, Message = "已授权" };
		}
		// 未授权：看试用是否还剩天数
		SaveState(state);
		int left = TrialDaysLeft(state, now);
		if ((left > 0))
		{
			return new LicenseCheckResult{ AllowStart = true, Licensed = false, TrialDaysLeft = left, Message = ("试用中，剩余 " + left + " 天") };
		}
		// Separates a user who never activated from one who has a key but no longer has a valid
		// token.
		string message = (string.IsNullOrEmpty(state.LicenseKey) ? "试用已结束，请输入授权码激活。" : "授权已过期，请联网重新激活。");
		return new LicenseCheckResult{ AllowStart = false, Licensed = false, TrialDaysLeft = 0, Message = message };
	}
	// 显示在界面上的简短授权状态
	public static string ShortStatus()
	{
		LicenseState state = LoadState();
		TokenPayload payload;
		if (ValidateToken(state.Token, out payload))
		{
			return "已授权";
		}
		int left = TrialDaysLeft(state, UnixNow());
		if ((left <= 0))
		{
			return "未激活";
		}
		return ("试用剩 " + left + " 天");
	}
	// 可选的详细描述
	public static string StatusDescription()
	{
		LicenseState state = LoadState();
		TokenPayload payload;
		if (ValidateToken(state.Token, out payload))
		{
			return "已授权 · 离线有效期至 " + FromUnix(payload.ExpiresAt).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
		}
		int left = TrialDaysLeft(state, UnixNow());
		if ((left > 0))
		{
			return ("试用中 · 剩余 " + left + " 天");
		}
		return "未激活 · 试用已结束";
	}
	public static string MaskedKey()
	{
		string key = GetStoredKey();
		if (string.IsNullOrEmpty(key))
		{
			return "未绑定授权码";
		}
		// Keys of eight characters or fewer are shown as they are. Longer keys keep only their
		// last four characters, e.g. QL-ABCD-EFGH-IJKL-MNOP becomes QL-****-****-****-MNOP.
		if ((key.Length <= 8))
		{
			return key;
		}
		string tail = key.Substring((key.Length - 4));
		return ("QL-****-****-****-" + tail);
	}
	public static string GetStoredKey()
	{
		return (LoadState().LicenseKey ?? string.Empty);
	}
	// 把用户输入规范化为 QL-XXXX-XXXX-XXXX-XXXX
	public static string NormalizeKey(string input)
	{
		if ((input == null))
		{
			return null;
		}
		StringBuilder sb = new StringBuilder(input.ToUpperInvariant().Length);
		foreach (char c in input.ToUpperInvariant())
		{
			// Only ASCII letters and digits are kept, so dashes, spaces and other separators in
			// the input are dropped.
			if (c >= 'A' && c <= 'Z' || c >= '0' && c <= '9')
			{
				sb.Append(c);
			}
		}
		string raw = sb.ToString();
		// 18 is "QL" plus sixteen characters. Example: "ql abcd-efgh ijkl mnop" becomes raw
		// QLABCDEFGHIJKLMNOP and then QL-ABCD-EFGH-IJKL-MNOP.
		if (((raw.Length != 18) || (!raw.StartsWith("QL", StringComparison.Ordinal))))
		{
			return null;
		}
		return string.Format("QL-{0}-{1}-{2}-{3}", raw.Substring(2, 4), raw.Substring(6, 4), raw.Substring(10, 4), raw.Substring(14, 4));
	}
	public static async Task<ActivationResult> ActivateAsync(string inputKey)
	{
		string key = NormalizeKey(inputKey);
		if ((key == null))
		{
			return new ActivationResult{ Ok = false, Message = "授权码格式不正确，应为 QL-XXXX-XXXX-XXXX-XXXX。" };
		}
		try
		{
			using (HttpClient client = CreateClient())
			{
				ActivateRequest req = new ActivateRequest{ LicenseKey = key, MachineId = MachineId, DeviceName = SafeDeviceName() };
				string body = Serialize<ActivateRequest>(req);
				using (StringContent content = new StringContent(body, Encoding.UTF8, "application/json"))
				{
					using (HttpResponseMessage response = await client.PostAsync((ApiBase + "/api/activate"), content).ConfigureAwait(false))
					{
						string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
						ActivateResponse result = null;
						try
						{
							result = Deserialize<ActivateResponse>(text);
						}
						catch (Exception)
						{
						}
						// Success needs both ok and a non-empty token; anything else goes to the
						// error path below.
						if ((((result != null) && result.Ok) && (!string.IsNullOrEmpty(result.Token))))
						{
							TokenPayload payload;
							// Passing false skips the stored-key comparison, because the stored
							// key may be an older one that this call is about to replace.
							if ((!ValidateToken(result.Token, out payload, false)))
							{
								return new ActivationResult{ Ok = false, Message = "授权服务器返回的数据无效，请稍后重试。" };
							}
							// State is reloaded here so that fields saved elsewhere, such as
							// TrialStart, are kept when the new token is written.
							LicenseState state = LoadState();
							state.LicenseKey = key;
							state.Token = result.Token;
							state.MachineId = MachineId;
							state.LastOnline = UnixNow();
							SaveState(state);
							return new ActivationResult{ Ok = true, Message = "激活成功", Token = result.Token, ExpiresAt = payload.ExpiresAt };
						}
						// The server's own message is preferred, then a message mapped from its
						// error code, then one mapped from the HTTP status.
						string message = ((result == null) ? null : result.Message);
						if (string.IsNullOrEmpty(message))
						{
							message = ErrorMessage(((result == null) ? null : result.Error), ((int)response.StatusCode));
						}
						return new ActivationResult{ Ok = false, Message = message };
					}
				}
			}
		}
		catch (TaskCanceledException)
		{
			// HttpClient reports its 12-second timeout as TaskCanceledException, so this case is
			// caught before the general handler.
			return new ActivationResult{ Ok = false, Message = "连接授权服务器超时，请检查网络或代理后重试。" };
		}
		catch (Exception e)
		{
			return new ActivationResult{ Ok = false, Message = ("无法连接授权服务器，请检查网络或代理后重试。\n" + e.Message) };
		}
	}
	public static async Task<ActivationResult> DeactivateAsync()
	{
		LicenseState state = LoadState();
		string key = state.LicenseKey;
		if (string.IsNullOrEmpty(key))
		{
			return new ActivationResult{ Ok = false, Message = "当前设备没有绑定授权码。" };
		}
		try
		{
			using (HttpClient client = CreateClient())
			{
				// Deactivation sends the key and the machine id without a device name.
				ActivateRequest req = new ActivateRequest{ LicenseKey = key, MachineId = MachineId };
				string body = Serialize<ActivateRequest>(req);
				using (StringContent content = new StringContent(body, Encoding.UTF8, "application/json"))
				{
					using (HttpResponseMessage response = await client.PostAsync((ApiBase + "/api/deactivate"), content).ConfigureAwait(false))
					{
						string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
						ActivateResponse result = null;
						try
						{
							result = Deserialize<ActivateResponse>(text);
						}
						catch (Exception)
						{
						}
						// Local key and token are cleared only when the server confirms;
						// TrialStart is left as it is.
						if (((result != null) && result.Ok))
						{
							state.LicenseKey = null;
							state.Token = null;
							SaveState(state);
							return new ActivationResult{ Ok = true, Message = "已解除本机绑定。" };
						}
						string message = ((result == null) ? null : result.Message);
						if (string.IsNullOrEmpty(message))
						{
							message = ErrorMessage(((result == null) ? null : result.Error), ((int)response.StatusCode));
						}
						return new ActivationResult{ Ok = false, Message = message };
					}
				}
			}
		}
		catch (Exception e)
		{
			return new ActivationResult{ Ok = false, Message = ("无法连接授权服务器，请检查网络或代理后重试。\n" + e.Message) };
		}
	}
	private static void RefreshInBackground()
	{
		LicenseState stored = LoadState();
		if (string.IsNullOrEmpty(stored.LicenseKey))
		{
			return;
		}
		string key = stored.LicenseKey;
		// The task is never awaited. ActivateAsync already turns failures into results, and on
		// success it saves the new token and LastOnline.
		Task.Run(async delegate()
		{
			try
			{
				await ActivateAsync(key).ConfigureAwait(false);
			}
			catch (Exception)

			{
			}
		});
	}
	private static HttpClient CreateClient()
	{
		HttpClientHandler handler = new HttpClientHandler();
		// 走用户配置的网络代理（与播放器的直连/代理设置保持一致）
		ProxySettings.Configure(handler);
		HttpClient client = new HttpClient(handler);
		// The 12-second limit covers each whole request, including reading the response.
		client.Timeout = TimeSpan.FromSeconds(12);
		return client;
	}
	/// <summary>
	/// Known error codes are checked first; the HTTP status is used only when the code is missing
	/// or not recognised.
	/// </summary>
	private static string ErrorMessage(string error, int statusCode)
	{
		if ((error == "bad_key"))
		{
			return "授权码格式不正确。";
		}
		if ((error == "not_found"))
		{
			return "授权码不存在，请核对后重试。";
		}
		if ((error == "revoked") || (error == "disabled"))
		{
			return "授权码已被停用，请联系客服。";
		}
		if ((error == "wrong_product"))
		{
			return "该授权码不适用于此产品。";
		}
		if ((error == "device_limit"))
		{
			return "该授权码已绑定到其他设备，请先在旧设备上解除绑定。";
		}
		if ((error == "bad_machine"))
		{
			return "设备标识无效，请联系客服。";
		}
		if ((statusCode == 409))
		{
			return "该授权码已绑定到其他设备，请先在旧设备上解除绑定。";
		}
		if ((statusCode == 404))
		{
			return "授权码不存在，请核对后重试。";
		}
		if ((statusCode == 403))
		{
			return "授权码不可用，请联系客服。";
		}
		return "激活失败，请稍后重试。";
	}
	// 校验 Token 的签名、有效期、机器码、产品条款
	private static bool ValidateToken(string token, out TokenPayload payload)
	{
		return ValidateToken(token, out payload, true);
	}
	/// <summary>
	/// Checks run in order: shape, signature, then payload fields. Any exception, such as bad
	/// base64 or malformed JSON, returns false.
	/// </summary>
	private static bool ValidateToken(string token, out TokenPayload payload, bool requireStoredKeyMatch)
	{
		payload = null;
		if (string.IsNullOrEmpty(token))
		{
			return false;
		}
		string[] parts = token.Split('.');
		if ((parts.Length != 3))
		{
			return false;
		}
		try
		{
			byte[] signature = Base64UrlDecode(parts[2]);
			// The signature covers the first two segments joined by a dot, taken as UTF-8 bytes.
			byte[] payloadBytes = Encoding.UTF8.GetBytes((parts[0] + ("." + parts[1])));
			RSAParameters rsaParams = new RSAParameters{ Modulus = Base64UrlDecode(PublicModulus), Exponent = Base64UrlDecode(PublicExponent) };
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
			{
				rsa.ImportParameters(rsaParams);
				using (SHA256 hash = SHA256.Create())
				{
					if ((!rsa.VerifyData(payloadBytes, hash, signature)))
					{
						return false;
					}
				}
			}
			string json = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
			payload = Deserialize<TokenPayload>(json);
			if ((payload == null))
			{
				return false;
			}
			long now = UnixNow();
			// A token that expires within 300 seconds counts as already expired.
			if ((payload.ExpiresAt <= (now + 300)))
			{
				return false;
			}
			if ((!string.Equals(payload.MachineId, MachineId, StringComparison.OrdinalIgnoreCase)))
			{
				return false;
			}
			// A payload product of "any" is accepted as well as this product's own name.
			if (((payload.Product != Product) && (payload.Product != "any")))
			{
				return false;
			}
			// The payload key is compared only when both it and the stored key are non-empty; a
			// mismatch rejects the token.
			if (requireStoredKeyMatch && (!string.IsNullOrEmpty(payload.LicenseKey)))
			{
				LicenseState store = LoadState();
				if (((!string.IsNullOrEmpty(store.LicenseKey)) && (!string.Equals(store.LicenseKey, payload.LicenseKey, StringComparison.OrdinalIgnoreCase))))
				{
					return false;
				}
			}
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}
	/// <summary>
	/// Example: started 3.5 days ago gives elapsed 3 and 4 days left. Past the seventh day the
	/// result is 0. A start in the future rounds toward zero or goes negative, and the result is
	/// capped at 7.
	/// </summary>
	private static int TrialDaysLeft(LicenseState state, long now)
	{
		if ((state.TrialStart <= 0))
		{
			return TrialDays;
		}
		long elapsedDays = ((now - state.TrialStart) / 86400);
		int left = (TrialDays - ((int)elapsedDays));
		if ((left < 0))
		{
			left = 0;
		}
		if ((left > TrialDays))
		{
			left = TrialDays;
		}
		return left;
	}
	/// <summary>
	/// Any failure, such as a missing file, data that cannot be decrypted or bad JSON, returns an
	/// empty state, which startup treats as a first run.
	/// </summary>
	private static LicenseState LoadState()
	{
		lock (StateLock) {
		try
		{
			string path = StatePath();
			if ((!System.IO.File.Exists(path)))
			{
				return new LicenseState();
			}
			byte[] cipher = System.IO.File.ReadAllBytes(path);
			byte[] plain = ProtectedData.Unprotect(cipher, Entropy(), DataProtectionScope.CurrentUser);
			return (Deserialize<LicenseState>(Encoding.UTF8.GetString(plain)) ?? new LicenseState());
		}
		catch (Exception)
		{
			return new LicenseState();
		}
	}
	}
	private static void SaveState(LicenseState state)
	{
		lock (StateLock) {
		try
		{
			string path = StatePath();
			string dir = System.IO.Path.GetDirectoryName(path);
			if ((!System.IO.Directory.Exists(dir)))
			{
				System.IO.Directory.CreateDirectory(dir);
			}
			byte[] plain = Encoding.UTF8.GetBytes(Serialize<LicenseState>(state));
			byte[] cipher = ProtectedData.Protect(plain, Entropy(), DataProtectionScope.CurrentUser);
			// Errors are ignored, so callers cannot tell whether the state was saved.
			System.IO.File.WriteAllBytes(path, cipher);
		}
		catch (Exception)

		{
		}
	}
	}

	// ==== 内部实现 ====
	private static string StatePath()
	{
		string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
		return System.IO.Path.Combine(System.IO.Path.Combine(appData, "JalveZa"), "license.dat");
	}
	/// <summary>
	/// Protect and Unprotect must get the same entropy, or existing files no longer decrypt.
	/// </summary>
	private static byte[] Entropy()
	{
		return Encoding.UTF8.GetBytes("JalveZa.License.v1");
	}
	private static string Serialize<T>(T value)
	{
		System.Runtime.Serialization.Json.DataContractJsonSerializer serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T));
		using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) {
			serializer.WriteObject(ms, value);
			return Encoding.UTF8.GetString(ms.ToArray());
		}
	}
	private static T Deserialize<T>(string json) where T : class
	{
		System.Runtime.Serialization.Json.DataContractJsonSerializer serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T));
		using (System.IO.MemoryStream ms = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(json))) {
			// A result of the wrong type becomes null instead of throwing; malformed JSON still
			// throws.
			return (serializer.ReadObject(ms) as T);
		}
	}
	private static byte[] Base64UrlDecode(string value)
	{
		// Maps the URL alphabet back to standard base64 and restores padding: a length mod 4 of 2
		// gets "==", 3 gets "=".
		string s = value.Replace('-', '+').Replace('_', '/');
		switch ((s.Length % 4)) {
			case 2:
				s = (s + "==");
				break;
			case 3:
				s = (s + "=");
				break;
		}
		return Convert.FromBase64String(s);
	}
	private static long UnixNow()
	{
		// Truncated to whole seconds.
		return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
	}
	private static DateTime FromUnix(long value)
	{
		return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(value);
	}
	private static string SafeDeviceName()
	{
		try {
			string name = (Environment.MachineName + " / " + Environment.UserName);
			// Capped at 80 characters before it is sent to the server.
			return ((name.Length > 80) ? name.Substring(0, 80) : name);
		}
		catch (Exception) {
			return "Windows PC";
		}
	}
	// 机器码：MachineGuid + 系统盘卷序列号的 SHA-256，
	// 两者都取不到时退化为主机名+用户名。
	[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize, out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemNameBuffer, int fileSystemNameSize);
	/// <summary>
	/// The result is 64 lowercase hex characters. The volume serial enters as eight uppercase hex
	/// digits, with "|" between the two parts. Any change to this input changes the id, and every
	/// stored token stops matching.
	/// </summary>
	private static string ComputeMachineId()
	{
		string machineGuid = string.Empty;
		try {
			string guid = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography", "MachineGuid", null) as string;
			machineGuid = (guid ?? string.Empty);
		}
		catch (Exception) {
		}
		string volumeId = string.Empty;
		try {
			string root = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
			uint serial;
			uint maxLen;
			uint flags;
			StringBuilder volumeName = new StringBuilder(256);
			StringBuilder fsName = new StringBuilder(256);
			if (GetVolumeInformation(root, volumeName, volumeName.Capacity, out serial, out maxLen, out flags, fsName, fsName.Capacity))
			{
				volumeId = serial.ToString("X8");
			}
		}
		catch (Exception) {
		}
		string raw = (machineGuid + "|" + volumeId);
		// The host and user fallback is used only when both sources are empty; if one is found,
		// the other enters as an empty string.
		if (((machineGuid.Length == 0) && (volumeId.Length == 0)))
		{
			raw = (Environment.MachineName + "|" + Environment.UserName);
		}
		using (SHA256 sha = SHA256.Create()) {
			byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
			StringBuilder sb = new StringBuilder(digest.Length * 2);
			foreach (byte b in digest) {
				sb.Append(b.ToString("x2"));
			}
			return sb.ToString();
		}
	}
}
}
