/*
 * Wraps the launcher_core native library for hardware ID, save and package encryption, SHA-256
 * hashing and comparison, launcher API request and path encoding, and response decoding and
 * validation. String-returning imports hand back a pointer the library allocates. Each of these is
 * private and reached only through a wrapper that passes the pointer to PtrToStringAndFree, which
 * copies it into a managed string and returns it to free_string. On a zero pointer, some wrappers
 * return null, some substitute fixed text, and the request builders throw. Int-returning imports
 * are exposed directly, passed through, or compared with 1.
 */
using System.Runtime.InteropServices;

namespace BelbeFen
{
	internal static class NativeMethods
	{
		/// <summary>
		/// DllImport resolves this bare name through the platform's normal library probing, so the
		/// native file must be findable when the first call is made.
		/// </summary>
		private const string Lib = "launcher_core";

		/// <summary>
		/// Returns a native-allocated string; only GetHwid calls it, so the pointer is always
		/// freed.
		/// </summary>
		[DllImport(Lib, EntryPoint = "get_hwid")]
		private static extern nint get_hwid_native();

		/// <summary>
		/// Returns its int status straight to callers; what each value means is decided on the
		/// native side.
		/// </summary>
		[DllImport(Lib, EntryPoint = "check_environment")]
		internal static extern int CheckEnvironment();

		/// <summary>
		/// Each LPUTF8Str argument is marshalled as a null-terminated UTF-8 copy for the duration
		/// of the call, so non-ASCII paths and text reach native code intact.
		/// </summary>
		[DllImport(Lib, EntryPoint = "encrypt_save")]
		internal static extern int EncryptSave(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string path,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string data,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string hwid);

		[DllImport(Lib, EntryPoint = "decrypt_load")]
		private static extern nint decrypt_load_native(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string path,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string hwid);

		/// <summary>
		/// Must receive each non-zero pointer returned by the string-returning imports exactly
		/// once; PtrToStringAndFree is its only caller.
		/// </summary>
		[DllImport(Lib, EntryPoint = "free_string")]
		private static extern void free_string_native(nint ptr);

		[DllImport(Lib, EntryPoint = "sha256_file")]
		private static extern nint sha256_file_native([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

		[DllImport(Lib, EntryPoint = "sha256_text")]
		private static extern nint sha256_text_native([MarshalAs(UnmanagedType.LPUTF8Str)] string text);

		[DllImport(Lib, EntryPoint = "constant_time_equals")]
		private static extern int constant_time_equals_native(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string left,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string right);

		[DllImport(Lib, EntryPoint = "verify_file_sha256")]
		private static extern int verify_file_sha256_native(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string path,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string expected);

		[DllImport(Lib, EntryPoint = "validate_bgpkg")]
		private static extern int validate_bgpkg_native(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string path,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string keyBase64,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string expectedSha256,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string expectedEntry,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string expectedSlug,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string expectedVersion);

		[DllImport(Lib, EntryPoint = "decrypt_bgpkg_files")]
		private static extern nint decrypt_bgpkg_files_native(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string path,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string keyBase64,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string expectedSha256,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string expectedEntry,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string expectedSlug,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string expectedVersion);

		[DllImport(Lib, EntryPoint = "extract_bgpkg_to_dir")]
		private static extern nint extract_bgpkg_to_dir_native(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string path,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string keyBase64,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string expectedSha256,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string expectedEntry,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string expectedSlug,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string expectedVersion,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string outputDir);

		[DllImport(Lib, EntryPoint = "generate_session_secret")]
		private static extern nint generate_session_secret_native();

		[DllImport(Lib, EntryPoint = "encrypt_log_line")]
		private static extern nint encrypt_log_line_native(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string plaintext);

		[DllImport(Lib, EntryPoint = "build_launcher_login_request")]
		private static extern nint build_launcher_login_request_native(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string email,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string password,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string hwid,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string deviceName);

		[DllImport(Lib, EntryPoint = "build_launcher_heartbeat_request")]
		private static extern nint build_launcher_heartbeat_request_native(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string sessionToken,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string hwid);

		[DllImport(Lib, EntryPoint = "build_launcher_library_path")]
		private static extern nint build_launcher_library_path_native(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string hwid);

		[DllImport(Lib, EntryPoint = "build_launcher_start_game_request")]
		private static extern nint build_launcher_start_game_request_native(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string sessionToken,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string hwid,
			int gameId);

		[DllImport(Lib, EntryPoint = "build_launcher_gift_mapping_request")]
		private static extern nint build_launcher_gift_mapping_request_native(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string sessionToken,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string hwid,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string gameSlug,
			int schemaVersion,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string schemaId,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string mappingJson,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string checksum);

		[DllImport(Lib, EntryPoint = "build_launcher_gift_mapping_path")]
		private static extern nint build_launcher_gift_mapping_path_native(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string hwid,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string gameSlug);

		[DllImport(Lib, EntryPoint = "build_launcher_log_upload_request")]
		private static extern nint build_launcher_log_upload_request_native(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string sessionToken,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string hwid,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string logsJson);

		[DllImport(Lib, EntryPoint = "decode_launcher_api_response")]
		private static extern nint decode_launcher_api_response_native(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string rawJson);

		/// <summary>
		/// These validators are public and return the native int untouched, leaving callers to
		/// interpret the codes.
		/// </summary>
		[DllImport(Lib, EntryPoint = "validate_launcher_session_data")]
		internal static extern int ValidateLauncherSessionData(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string dataJson);

		[DllImport(Lib, EntryPoint = "validate_launcher_library_data")]
		internal static extern int ValidateLauncherLibraryData(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string dataJson);

		[DllImport(Lib, EntryPoint = "validate_launcher_start_game_data")]
		internal static extern int ValidateLauncherStartGameData(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string dataJson);

		[DllImport(Lib, EntryPoint = "validate_launcher_gift_mapping_data")]
		internal static extern int ValidateLauncherGiftMappingData(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string dataJson);

		[DllImport(Lib, EntryPoint = "validate_launcher_version_data")]
		internal static extern int ValidateLauncherVersionData(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string dataJson);

		/// <summary>
		/// Takes the running version and the version JSON and returns a native classification code.
		/// </summary>
		[DllImport(Lib, EntryPoint = "classify_launcher_update")]
		internal static extern int ClassifyLauncherUpdate(
			[MarshalAs(UnmanagedType.LPUTF8Str)] string currentVersion,
			[MarshalAs(UnmanagedType.LPUTF8Str)] string dataJson);

		internal static string GetHwid()
		{
			// A zero pointer becomes the literal UNKNOWN_HWID, so callers always get a non-null
			// string, and that placeholder then flows into every hwid parameter it is passed to.
			return PtrToStringAndFree(get_hwid_native()) ?? "UNKNOWN_HWID";
		}

		internal static string DecryptLoad(string path, string hwid)
		{
			// Returns null when the native call yields no string, unlike the wrappers that
			// substitute text or throw, so callers must check for null.
			return PtrToStringAndFree(decrypt_load_native(path, hwid));
		}

		internal static string Sha256File(string path)
		{
			// Both hash wrappers likewise return null on native failure.
			return PtrToStringAndFree(sha256_file_native(path));
		}

		internal static string Sha256Text(string text)
		{
			return PtrToStringAndFree(sha256_text_native(text));
		}

		internal static bool ConstantTimeEquals(string left, string right)
		{
			// Only an exact 1 counts as equal; 0, negative values or any other code give false.
			return constant_time_equals_native(left, right) == 1;
		}

		internal static bool VerifyFileSha256(string path, string expected)
		{
			// The same rule applies here: any result other than 1, including a native error code,
			// reads as a failed check.
			return verify_file_sha256_native(path, expected) == 1;
		}

		internal static int ValidateBgpkg(
			string path,
			string keyBase64,
			string expectedSha256,
			string expectedEntry,
			string expectedSlug,
			string expectedVersion)
		{
			// Passes the native code through without interpretation.
			return validate_bgpkg_native(path, keyBase64, expectedSha256, expectedEntry, expectedSlug, expectedVersion);
		}

		internal static string DecryptBgpkgFiles(
			string path,
			string keyBase64,
			string expectedSha256,
			string expectedEntry,
			string expectedSlug,
			string expectedVersion)
		{
			// A zero pointer yields a JSON object with ok false and an error message, so callers
			// parse one shape for both success and failure.
			return PtrToStringAndFree(decrypt_bgpkg_files_native(
				path,
				keyBase64,
				expectedSha256,
				expectedEntry,
				expectedSlug,
				expectedVersion)) ?? "{\"ok\":false,\"error\":\"native package decrypt failed\"}";
		}

		internal static string ExtractBgpkgToDirectory(
			string path,
			string keyBase64,
			string expectedSha256,
			string expectedEntry,
			string expectedSlug,
			string expectedVersion,
			string outputDir)
		{
			// Uses the same fallback pattern as DecryptBgpkgFiles, with its own error text.
			return PtrToStringAndFree(extract_bgpkg_to_dir_native(
				path,
				keyBase64,
				expectedSha256,
				expectedEntry,
				expectedSlug,
				expectedVersion,
				outputDir)) ?? "{\"ok\":false,\"error\":\"native package extraction failed\"}";
		}

		internal static string GenerateSessionSecret()
		{
			// A missing secret throws instead of returning null, so callers receive either a
			// string or an exception.
			return PtrToStringAndFree(generate_session_secret_native())
				?? throw new System.InvalidOperationException("Native session secret generation failed.");
		}

		internal static string EncryptLogLine(string plaintext)
		{
			// Returns null on native failure, as DecryptLoad does.
			return PtrToStringAndFree(encrypt_log_line_native(plaintext));
		}

		internal static string BuildLauncherLoginRequest(string email, string password, string hwid, string deviceName)
		{
			// Each request and path builder throws InvalidOperationException on a zero pointer, so
			// callers never receive null from these.
			return PtrToStringAndFree(build_launcher_login_request_native(email, password, hwid, deviceName))
				?? throw new System.InvalidOperationException("Native launcher login request encoding failed.");
		}

		internal static string BuildLauncherHeartbeatRequest(string sessionToken, string hwid)
		{
			return PtrToStringAndFree(build_launcher_heartbeat_request_native(sessionToken, hwid))
				?? throw new System.InvalidOperationException("Native launcher heartbeat request encoding failed.");
		}

		internal static string BuildLauncherLibraryPath(string hwid)
		{
			return PtrToStringAndFree(build_launcher_library_path_native(hwid))
				?? throw new System.InvalidOperationException("Native launcher library path encoding failed.");
		}

		internal static string BuildLauncherStartGameRequest(string sessionToken, string hwid, int gameId)
		{
			return PtrToStringAndFree(build_launcher_start_game_request_native(sessionToken, hwid, gameId))
				?? throw new System.InvalidOperationException("Native launcher start request encoding failed.");
		}

		internal static string BuildLauncherGiftMappingRequest(
			string sessionToken,
			string hwid,
			string gameSlug,
			int schemaVersion,
			string schemaId,
			string mappingJson,
			string checksum)
		{
			return PtrToStringAndFree(build_launcher_gift_mapping_request_native(
				sessionToken,
				hwid,
				gameSlug,
				schemaVersion,
				schemaId,
				mappingJson,
				checksum)) ?? throw new System.InvalidOperationException("Native launcher gift mapping request encoding failed.");
		}

		internal static string BuildLauncherGiftMappingPath(string hwid, string gameSlug)
		{
			return PtrToStringAndFree(build_launcher_gift_mapping_path_native(hwid, gameSlug))
				?? throw new System.InvalidOperationException("Native launcher gift mapping path encoding failed.");
		}

		internal static string BuildLauncherLogUploadRequest(string sessionToken, string hwid, string logsJson)
		{
			// Only the token and hwid are coalesced to empty strings; logsJson is passed as given,
			// so a null there reaches native code as a null pointer.
			return PtrToStringAndFree(build_launcher_log_upload_request_native(sessionToken ?? string.Empty, hwid ?? string.Empty, logsJson))
				?? throw new System.InvalidOperationException("Native launcher log upload request encoding failed.");
		}

		internal static string DecodeLauncherApiResponse(string rawJson)
		{
			// Like the package wrappers, this falls back to an ok:false JSON object rather than
			// null.
			return PtrToStringAndFree(decode_launcher_api_response_native(rawJson))
				?? "{\"ok\":false,\"error\":\"native response decode failed\"}";
		}

		private static string? PtrToStringAndFree(nint ptr)
		{
			// A zero pointer means the native side produced no string, and nothing is freed in
			// that case.
			if (ptr == nint.Zero)
			{
				return null;
			}

			try
			{
				// Reads bytes up to the first null terminator and decodes them as UTF-8 into a new
				// managed string, so the native buffer is no longer needed once this returns.
				return Marshal.PtrToStringUTF8(ptr);
			}
			finally
			{
				// Freeing in finally releases the buffer even if conversion throws; the pointer
				// must not be used after this point.
				free_string_native(ptr);
			}
		}
	}
}
