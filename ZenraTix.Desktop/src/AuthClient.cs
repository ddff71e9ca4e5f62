/*
 * Talks to the account web API for the desktop client. Each public method builds a small JSON body
 * by string concatenation, sends it through PostAsync or GetAsync, and reads fields from the reply
 * with hand-written string scanners rather than a JSON parser; only the text of a string value is
 * escaped and decoded with JavaScriptSerializer. All requests share one HttpClient and the base
 * URL from Config. Failures reach callers as an AuthException whose kind separates offline, bad
 * input, invalid session and server error, and a few methods turn some of those kinds into a
 * result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZenraTix.Desktop;

internal static class AuthClient
{
	public class RegisterResult
	{
		public string AccessCode;

		public string SessionToken;

		public string UserId;

		public string DisplayName;

		public string CodeMask;
	}

	public class LoginResult
	{
		public string SessionToken;

		public string UserId;

		public string DisplayName;

		public string CodeMask;

		public string Plan;

		public string[] Features;
	}

	public class ValidateResult
	{
		public bool Valid;

		public string UserId;

		public string DisplayName;

		public string CodeMask;

		public string Plan;

		public string[] Features;
	}

	public class CheckoutResult
	{
		public string CheckoutUrl;

		public string OrderId;
	}

	public class PaymentStatusResult
	{
		public string Status;

		public string Plan;
	}

	public class ProfileResult
	{
		public string DisplayName;

		public string CodeMask;

		public string Plan;

		public string[] Features;

		public DateTime CreatedAt;

		public List<TransactionSummary> TransactionHistory;
	}

	public class RegenerateResult
	{
		public string NewAccessCode;

		public string NewSessionToken;
	}

	public class TransactionSummary
	{
		public string OrderId;

		public decimal Amount;

		public string Currency;

		public string Status;

		public DateTime CreatedAt;
	}

	public class UsernameCheckResult
	{
		public bool Available;

		public string Error;
	}

	/// <summary>
	/// One client is shared by every call. A request that runs past 30 seconds throws inside
	/// PostAsync or GetAsync and surfaces as an Offline AuthException.
	/// </summary>
	private static readonly HttpClient _http = new HttpClient
	{
		Timeout = TimeSpan.FromSeconds(30.0)
	};

	/// <summary>
	/// Returns the raw response body on any 2xx status. Every failure becomes an AuthException: 401
	/// or 403 gives InvalidSession, 400 gives InvalidInput carrying the server's "error" text,
	/// other statuses give ServerError, and exceptions from the connection itself give Offline.
	/// </summary>
	private static async Task<string> PostAsync(string endpoint, string jsonBody, string sessionToken = null)
	{
		try
		{
			try
			{
				// This ORs into a process-wide setting on every call. Any exception from it is
				// ignored, so the request still goes ahead.
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
			}
			catch
			{
			}
			// TrimEnd keeps a base URL ending in "/" from producing "//" before an endpoint that
			// starts with "/".
			string url = Config.ApiBaseUrl.TrimEnd('/') + endpoint;
			HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url);
			request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
			if (!string.IsNullOrEmpty(sessionToken))
			{
				request.Headers.Add("Authorization", "Bearer " + sessionToken);
			}
			HttpResponseMessage response = await _http.SendAsync(request);
			string body = await response.Content.ReadAsStringAsync();
			if (response.IsSuccessStatusCode)
			{
				return body;
			}
			if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
			{
				throw new AuthException("Invalid or expired session", AuthErrorKind.InvalidSession);
			}
			if (response.StatusCode == HttpStatusCode.BadRequest)
			{
				// Falls back to a fixed text when the 400 body has no readable "error" string.
				string error = ExtractJsonString(body, "error") ?? "Bad request";
				throw new AuthException(error, AuthErrorKind.InvalidInput);
			}
			throw new AuthException("Server error", AuthErrorKind.ServerError);
		}
		catch (AuthException)
		{
			// Rethrown here so the general handler below does not rewrap it as Offline.
			throw;
		}
		catch (Exception ex)
		{
			throw new AuthException("Connection failed: " + ex.Message, AuthErrorKind.Offline);
		}
	}

	/// <summary>
	/// Works like PostAsync but sends no bearer token and has no InvalidSession case, so a 401 or
	/// 403 here becomes ServerError.
	/// </summary>
	private static async Task<string> GetAsync(string endpoint)
	{
		try
		{
			try
			{
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
			}
			catch
			{
			}
			string requestUri = Config.ApiBaseUrl.TrimEnd('/') + endpoint;
			HttpResponseMessage response = await _http.GetAsync(requestUri);
			string body = await response.Content.ReadAsStringAsync();
			if (response.IsSuccessStatusCode)
			{
				return body;
			}
			if (response.StatusCode == HttpStatusCode.BadRequest)
			{
				string error = ExtractJsonString(body, "error") ?? "Bad request";
				throw new AuthException(error, AuthErrorKind.InvalidInput);
			}
			throw new AuthException("Server error", AuthErrorKind.ServerError);
		}
		catch (AuthException)
		{
			throw;
		}
		catch (Exception ex)
		{
			throw new AuthException("Connection failed: " + ex.Message, AuthErrorKind.Offline);
		}
	}

	/// <summary>
	/// Never throws. Any failure, including a network error, comes back as Available = false with
	/// the exception message in Error.
	/// </summary>
	public static async Task<UsernameCheckResult> CheckUsernameAsync(string username)
	{
		try
		{
			string json = await GetAsync("/api/auth/check-username?username=" + Uri.EscapeDataString(username));
			return new UsernameCheckResult
			{
				// A missing or false "available" reads as false.
				Available = ExtractJsonBool(json, "available"),
				Error = ExtractJsonString(json, "error")
			};
		}
		catch (Exception ex)
		{
			return new UsernameCheckResult
			{
				Available = false,
				Error = ex.Message
			};
		}
	}

	public static async Task<bool> SimulatePaymentAsync(string orderId)
	{
		string jsonBody = "{\"orderId\":\"" + Escape(orderId) + "\"}";
		string json = await PostAsync("/api/payment/simulate", jsonBody);
		return ExtractJsonBool(json, "success");
	}

	/// <summary>
	/// Only spaces are removed, so " abc-1234-x9z0 " becomes "ABC-1234-X9Z0". Other separators are
	/// left in and fail the format check.
	/// </summary>
	private static string NormalizeCode(string raw)
	{
		if (string.IsNullOrEmpty(raw))
		{
			return "";
		}
		return raw.ToUpperInvariant().Replace(" ", "");
	}

	/// <summary>
	/// Needs 13 characters: three letters A to Z, a dash, four digits, a dash, then four letters or
	/// digits. For example, "ABC-1234-X9Z0" passes and "AB1-1234-X9Z0" fails at index 2.
	/// </summary>
	private static bool IsValidCodeFormat(string code)
	{
		if (code.Length != 13)
		{
			return false;
		}
		if (code[3] != '-' || code[8] != '-')
		{
			return false;
		}
		for (int i = 0; i < 3; i++)
		{
			if (code[i] < 'A' || code[i] > 'Z')
			{
				return false;
			}
		}
		for (int j = 4; j < 8; j++)
		{
			if (code[j] < '0' || code[j] > '9')
			{
				return false;
			}
		}
		for (int k = 9; k < 13; k++)
		{
			if ((code[k] < '0' || code[k] > '9') && (code[k] < 'A' || code[k] > 'Z'))
			{
				return false;
			}
		}
		return true;
	}

	public static async Task<RegisterResult> RegisterAsync(string displayName)
	{
		string jsonBody = "{\"displayName\":\"" + Escape(displayName) + "\"}";
		string json = await PostAsync("/api/auth/register", jsonBody);
		RegisterResult registerResult = new RegisterResult();
		registerResult.AccessCode = ExtractJsonString(json, "accessCode");
		registerResult.SessionToken = ExtractJsonString(json, "sessionToken");
		registerResult.UserId = ExtractJsonString(json, "userId");
		registerResult.DisplayName = ExtractJsonString(json, "displayName");
		registerResult.CodeMask = ExtractJsonString(json, "codeMask");
		return registerResult;
	}

	public static async Task<LoginResult> LoginAsync(string rawCode)
	{
		string code = NormalizeCode(rawCode);
		// Rejects a null or malformed code before any request is sent, because NormalizeCode turns
		// null into "" and that fails the length check.
		if (!IsValidCodeFormat(code))
		{
			throw new AuthException("Invalid code format. Expected XXX-0000-XXXX", AuthErrorKind.InvalidCodeFormat);
		}
		string jsonBody = "{\"accessCode\":\"" + Escape(code) + "\"}";
		string json = await PostAsync("/api/auth/login", jsonBody);
		LoginResult loginResult = new LoginResult();
		loginResult.SessionToken = ExtractJsonString(json, "sessionToken");
		loginResult.UserId = ExtractJsonString(json, "userId");
		loginResult.DisplayName = ExtractJsonString(json, "displayName");
		loginResult.CodeMask = ExtractJsonString(json, "codeMask");
		loginResult.Plan = ExtractJsonString(json, "plan");
		// Features comes back as an empty array, not null, when the reply has no "features" list.
		loginResult.Features = ParseStringArray(ExtractJsonArray(json, "features"));
		return loginResult;
	}

	/// <summary>
	/// Only an InvalidSession failure is turned into Valid = false. Offline, input and server
	/// errors still throw, so callers can tell "signed out" apart from "could not check".
	/// </summary>
	public static async Task<ValidateResult> ValidateSessionAsync(string sessionToken)
	{
		try
		{
			string json = await PostAsync("/api/auth/validate", "{}", sessionToken);
			ValidateResult validateResult = new ValidateResult();
			// A 2xx reply without "valid":true also yields Valid = false.
			validateResult.Valid = ExtractJsonBool(json, "valid");
			validateResult.UserId = ExtractJsonString(json, "userId");
			validateResult.DisplayName = ExtractJsonString(json, "displayName");
			validateResult.CodeMask = ExtractJsonString(json, "codeMask");
			validateResult.Plan = ExtractJsonString(json, "plan");
			validateResult.Features = ParseStringArray(ExtractJsonArray(json, "features"));
			return validateResult;
		}
		catch (AuthException ex) when (ex.Kind == AuthErrorKind.InvalidSession)
		{
			return new ValidateResult
			{
				Valid = false
			};
		}
	}

	/// <summary>
	/// Sign-out treats an already invalid session as success. Other failures still propagate.
	/// </summary>
	public static async Task LogoutAsync(string sessionToken)
	{
		try
		{
			await PostAsync("/api/auth/logout", "{}", sessionToken);
		}
		catch (AuthException ex) when (ex.Kind == AuthErrorKind.InvalidSession)
		{
		}
	}

	public static async Task<CheckoutResult> CreateCheckoutAsync(string sessionToken)
	{
		string json = await PostAsync("/api/payment/checkout", "{}", sessionToken);
		CheckoutResult checkoutResult = new CheckoutResult();
		checkoutResult.CheckoutUrl = ExtractJsonString(json, "checkoutUrl");
		checkoutResult.OrderId = ExtractJsonString(json, "orderId");
		return checkoutResult;
	}

	public static async Task<PaymentStatusResult> GetPaymentStatusAsync(string sessionToken, string orderId)
	{
		// Escape turns a null orderId into an empty string, so the request still carries an
		// "orderId" field.
		string jsonBody = "{\"orderId\":\"" + Escape(orderId) + "\"}";
		string json = await PostAsync("/api/payment/status", jsonBody, sessionToken);
		PaymentStatusResult paymentStatusResult = new PaymentStatusResult();
		paymentStatusResult.Status = ExtractJsonString(json, "status");
		paymentStatusResult.Plan = ExtractJsonString(json, "plan");
		return paymentStatusResult;
	}

	public static async Task<ProfileResult> GetProfileAsync(string sessionToken)
	{
		string json = await PostAsync("/api/auth/profile", "{}", sessionToken);
		ProfileResult profileResult = new ProfileResult
		{
			DisplayName = ExtractJsonString(json, "displayName"),
			CodeMask = ExtractJsonString(json, "codeMask"),
			Plan = ExtractJsonString(json, "plan"),
			Features = ParseStringArray(ExtractJsonArray(json, "features"))
		};
		string createdAt = ExtractJsonString(json, "createdAt");
		// TryParse uses the current culture. If "createdAt" is missing or unparsable, CreatedAt
		// keeps DateTime's default value.
		if (DateTime.TryParse(createdAt, out DateTime created))
		{
			profileResult.CreatedAt = created;
		}
		// Always set to a new empty list, so callers get a non-null collection.
		profileResult.TransactionHistory = new List<TransactionSummary>();
		return profileResult;
	}

	public static async Task<RegenerateResult> RegenerateCodeAsync(string sessionToken)
	{
		string json = await PostAsync("/api/auth/regenerate", "{}", sessionToken);
		RegenerateResult regenerateResult = new RegenerateResult();
		regenerateResult.NewAccessCode = ExtractJsonString(json, "newAccessCode");
		regenerateResult.NewSessionToken = ExtractJsonString(json, "newSessionToken");
		return regenerateResult;
	}

	/// <summary>
	/// Escapes the text as the inside of a JSON string, control characters included, and maps null
	/// to "".
	/// </summary>
	private static string Escape(string s)
	{
		if (s == null)
		{
			return "";
		}
		string quoted = new JavaScriptSerializer().Serialize(s);
		return quoted.Substring(1, quoted.Length - 2);
	}

	/// <summary>
	/// Finds the first occurrence of "key":" with no whitespace around the colon, then scans to the
	/// next quote that is not part of an escape and decodes the JSON escapes in between. For
	/// example, {"a":"x\"y"} with key "a" returns x"y. It returns null if the key is absent or the
	/// string never closes.
	/// </summary>
	private static string ExtractJsonString(string json, string key)
	{
		if (json == null)
		{
			return null;
		}
		string pattern = "\"" + key + "\":\"";
		int keyIndex = json.IndexOf(pattern);
		if (keyIndex < 0)
		{
			return null;
		}
		int start = keyIndex + pattern.Length;
		int end = start;
		// A backslash skips the character after it, so an escaped quote stays inside the value
		// instead of ending it, and an escaped backslash before the closing quote does not.
		while (end < json.Length && json[end] != '"')
		{
			end += json[end] == '\\' ? 2 : 1;
		}
		if (end < json.Length)
		{
			return new JavaScriptSerializer().Deserialize<string>("\"" + json.Substring(start, end - start) + "\"");
		}
		return null;
	}

	/// <summary>
	/// True only when the reply contains "key":true once spaces are stripped, so an absent key,
	/// false or null all read as false.
	/// </summary>
	private static bool ExtractJsonBool(string json, string key)
	{
		if (json == null)
		{
			return false;
		}
		return json.Replace(" ", "").Contains("\"" + key + "\":true");
	}

	/// <summary>
	/// Returns the bracketed text from "[" to the first "]" after it. For "features":["a","b"] that
	/// is ["a","b"].
	/// </summary>
	private static string ExtractJsonArray(string json, string key)
	{
		if (json == null)
		{
			return null;
		}
		string pattern = "\"" + key + "\":[";
		int keyIndex = json.IndexOf(pattern);
		if (keyIndex < 0)
		{
			return null;
		}
		// The minus one moves the start back onto the "[" so that it is included in the result.
		int start = keyIndex + pattern.Length - 1;
		int end = json.IndexOf("]", start);
		if (end >= start)
		{
			return json.Substring(start, end - start + 1);
		}
		return null;
	}

	/// <summary>
	/// Turns the bracketed text from ExtractJsonArray into its string items. Null, empty or "[]"
	/// input gives an empty array.
	/// </summary>
	private static string[] ParseStringArray(string arr)
	{
		if (string.IsNullOrEmpty(arr) || arr == "[]")
		{
			return new string[0];
		}
		List<string> list = new List<string>();
		// Splits on the quote-comma-quote between items, so ["a","b"] splits into ["a and b"].
		foreach (string piece in arr.Split(new[] { "\",\"" }, StringSplitOptions.None))
		{
			// Trimming quotes, whitespace and brackets from each piece turns ["a and b"] into a
			// and b. Empty pieces are dropped.
			string item = piece.Trim(new[] { '"', ' ', '\t', '\r', '\n', '[', ']' });
			if (!string.IsNullOrEmpty(item))
			{
				list.Add(item.Replace("\\\"", "\"").Replace("\\\\", "\\"));
			}
		}
		return list.ToArray();
	}
}
