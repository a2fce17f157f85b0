/*
 * Loads the native TLS library when the class is first used. It binds the library's exported
 * functions to delegate fields by reflection and exposes thin static wrappers over contexts, SSL
 * objects, memory BIOs, handshakes and error reporting. CreateServerContext builds a server
 * context from PEM certificate and key files and records it under host names. The context
 * registered for "*", or else the first one registered, becomes the default that NewSsl creates
 * SSL objects from. During a handshake, the server-name callback looks up the name the client sent
 * in the same host map and switches the SSL object to the matching context.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using NativePlatform;

namespace App.Ssl.Interop
{
	internal class OpenSslNative
	{
		/// <summary>
		/// Maps a host name to the server context registered for it, compared exactly and
		/// case-sensitively; one context may sit under several names. CreateServerContext fills it,
		/// and OnServerName and SetHostContext read it.
		/// </summary>
		private static ConcurrentDictionary<string, IntPtr> hostContexts;

		/// <summary>
		/// Temporary RSA keys are generated once in the static constructor and handed out by
		/// OnTmpRsaKey when the requested length matches.
		/// </summary>
		private static IntPtr rsaKey512;

		private static IntPtr rsaKey1024;

		private static IntPtr rsaKey2048;

		/// <summary>
		/// Context that NewSsl builds every new SSL object from; stays zero until
		/// CreateServerContext has registered at least one non-empty host name.
		/// </summary>
		private static IntPtr defaultContext;

		/// <summary>
		/// Public exponent passed to RSA_generate_key, cast to IntPtr to fit the native parameter
		/// type.
		/// </summary>
		private const int RsaExponent = 65537;

		[MarshalAs(UnmanagedType.FunctionPtr)]
		private static TmpRsaKeyCallback tmpRsaKeyCallback;

		private static object[] locks;

		[MarshalAs(UnmanagedType.FunctionPtr)]
		private static ThreadIdCallback threadIdCallback;

		[MarshalAs(UnmanagedType.FunctionPtr)]
		private static LockingCallback lockingCallback;

		/// <summary>
		/// Kept in a static field so the delegate stays reachable while native code holds the
		/// function pointer made from it in SetServerNameCallback.
		/// </summary>
		[MarshalAs(UnmanagedType.FunctionPtr)]
		private static HostnameCallback hostnameCallback;

		private static SetCipherListFn _m__SSL_CTX_set_cipher_list;

		private static SetSessionFn setSessionFn;

		private static RsaKeyFactoryFn _m__RSA_generate_key;

		private static InitFn _m__SSL_library_init;

		private static LoadErrorStringsFn _m__SSL_load_error_strings;

		private static Tls10MethodFn _m__TLSv1_method;

		private static Tls11MethodFn _m__TLSv1_1_method;

		private static Tls12MethodFn _m__TLSv1_2_method;

		private static Sslv3MethodFn _m__SSLv3_method;

		private static TlsAnyMethodFn _m__TLS_method;

		private static NewContextFn _m__SSL_CTX_new;

		private static FreeContextFn _m__SSL_CTX_free;

		private static UseCertificateFn _m__SSL_CTX_use_certificate_file;

		private static UsePrivateKeyFn _m__SSL_CTX_use_PrivateKey_file;

		private static LoadVerifyLocationsFn _m__SSL_CTX_load_verify_locations;

		private static SetVerifyDepthFn _m__SSL_CTX_set_verify_depth;

		[MarshalAs(UnmanagedType.FunctionPtr)]
		private static SetVerifyCallbackFn setVerifyCallbackFn;

		private static CheckPrivateKeyFn _m__SSL_CTX_check_private_key;

		private static SetSessionIdContextFn _m__SSL_CTX_set_session_id_context;

		[MarshalAs(UnmanagedType.FunctionPtr)]
		private static NewObjectFn _m__SSL_new;

		private static SetOptionsFn setOptionsFn;

		private static ShutdownContextFn shutdownContextFn;

		private static SetCtxFlagFn setCtxFlagFn;

		private static ContextCtrlFn contextCtrlFn;

		private static ShutdownSslFn _m__SSL_shutdown;

		private static FreeSslFn _m__SSL_free;

		/// <summary>
		/// Releases an SSL object; InitLibrary points it at the bound SSL_free, and DisposeSsl
		/// calls it after shutdown.
		/// </summary>
		internal static Action<IntPtr> SessionReleaser;

		private static ReadRawFn _m__SSL_read;

		private static WriteRawFn _m__SSL_write;

		private static GetSslErrorFn _m__SSL_get_error;

		private static GetErrorCodeFn _m__ERR_get_error;

		private static ErrorStringFn _m__ERR_error_string_n;

		private static FreeSslFn freeSslFn;

		private static SslFreeFn sslFreeFn;

		private static CryptoLockCountFn _m__CRYPTO_num_locks;

		private static CallbackCtrlFn _m__SSL_CTX_callback_ctrl;

		private static SetTlsExtCallbackFn setTlsExtCallbackFn;

		private static SetSslContextFn _m__SSL_set_SSL_CTX;

		[MarshalAs(UnmanagedType.FunctionPtr)]
		private static GetSslContextFn _m__SSL_get_SSL_CTX;

		private static GetServerNameFn _m__SSL_get_servername;

		private static CreateFn createFn;

		private static GetIntFn getIntFn;

		private static NewObjectFn _m__BIO_new;

		private static NewMethodFn _m__BIO_s_mem;

		private static SetMemEofReturnFn _m__BIO_set_mem_eof_return;

		private static SetCtxCtrlFn setCtxCtrlFn;

		private static InitCryptoFn _m__OpenSSL_add_all_algorithms;

		private static InitSslFn _m__OpenSSL_add_ssl_algorithms;

		private static CleanupFn _m__ERR_clear_error;

		private static SetAcceptStateFn _m__SSL_set_accept_state;

		private static SetBioPairFn _m__SSL_set_bio;

		private static GetSslHandleFn getSslHandleFn;

		private static GetSslNextFn getSslNextFn;

		private static ReadSslNativeFn readSslNativeFn;

		private static CtrlPendingFn _m__BIO_ctrl_pending;

		[MarshalAs(UnmanagedType.FunctionPtr)]
		private static ReadBytesFn _m__BIO_read;

		private static WriteBytesFn _m__BIO_write;

		[MarshalAs(UnmanagedType.FunctionPtr)]
		private static DoHandshakeFn _m__SSL_do_handshake;

		[MarshalAs(UnmanagedType.FunctionPtr)]
		private static ShutdownSslFn shutdownSslFn;

		/// <summary>
		/// Runs once, on first use of the class, and the order matters. InitLibrary must bind the
		/// delegates before any native call, and library and algorithm setup come before key
		/// generation. The error queue is emptied so later GetErrorCode calls do not return codes
		/// left from startup. InitLocks reads CRYPTO_num_locks, so it too must follow InitLibrary.
		/// </summary>
		static OpenSslNative()
		{
			hostContexts = new ConcurrentDictionary<string, IntPtr>();
			rsaKey512 = IntPtr.Zero;
			rsaKey1024 = IntPtr.Zero;
			rsaKey2048 = IntPtr.Zero;
			defaultContext = IntPtr.Zero;
			tmpRsaKeyCallback = new TmpRsaKeyCallback(OnTmpRsaKey);
			threadIdCallback = new ThreadIdCallback(GetThreadId);
			lockingCallback = new LockingCallback(OnLocking);
			hostnameCallback = new HostnameCallback(OnServerName);
			InitLibrary();
			_m__SSL_library_init();
			_m__SSL_load_error_strings();
			_m__OpenSSL_add_all_algorithms();
			_m__OpenSSL_add_ssl_algorithms();
			_m__ERR_clear_error();
			rsaKey512 = _m__RSA_generate_key(512, (IntPtr)RsaExponent, IntPtr.Zero, IntPtr.Zero);
			rsaKey1024 = _m__RSA_generate_key(1024, (IntPtr)RsaExponent, IntPtr.Zero, IntPtr.Zero);
			rsaKey2048 = _m__RSA_generate_key(2048, (IntPtr)RsaExponent, IntPtr.Zero, IntPtr.Zero);
			InitLocks();
		}

		/// <summary>
		/// Opens the library with the platform's loader, then binds by reflection. For each static
		/// field whose name starts with "_m__", the rest of the name is looked up as an export; for
		/// example, field _m__SSL_read resolves the symbol SSL_read. The address is wrapped in a
		/// delegate of the field's own type.
		/// </summary>
		private static void InitLibrary()
		{
			string libraryName = "jnetssl";
			Func<string, IntPtr> open;
			Func<IntPtr, string, IntPtr> lookup;
			if (PlatformInfo.IsWindows())
			{
				open = new Func<string, IntPtr>(WindowsNative.LoadLibrary);
				lookup = new Func<IntPtr, string, IntPtr>(WindowsNative.GetProcAddress);
			}
			else
			{
				open = new Func<string, IntPtr>(LibDl.Open);
				lookup = new Func<IntPtr, string, IntPtr>(LibDl.Lookup);
				// Only on non-Windows systems does the name get the ".so" suffix; Windows passes
				// the bare name to LoadLibrary.
				libraryName = "jnetssl.so";
			}
			IntPtr library = open(libraryName);
			// Both zero and -1 count as a failed load, and the same pair marks a failed symbol
			// lookup below.
			if (library == IntPtr.Zero || library == (IntPtr)(-1))
			{
				throw new DllNotFoundException(string.Format("Can't found '{0}'", libraryName));
			}
			foreach (FieldInfo field in typeof(OpenSslNative).GetTypeInfo().DeclaredFields)
			{
				if (field.Name.StartsWith("_m__") && field.IsStatic)
				{
					IntPtr address = lookup(library, field.Name.Substring(4));
					// A missing export is only written to the console and leaves that field null,
					// so calling its wrapper later throws.
					if (address == IntPtr.Zero || address == (IntPtr)(-1))
					{
						Console.WriteLine("* DEBUG: SSLAPI InitLibrary: Can't found: {0}", field.Name.Substring(4));
					}
					else
					{
						Delegate function = Marshal.GetDelegateForFunctionPointer(address, field.FieldType);
						field.SetValue(null, function);
					}
				}
			}
			SessionReleaser = new Action<IntPtr>(_m__SSL_free.Invoke);
		}

		/// <summary>
		/// Builds one server context and registers it under the given host names. Throws
		/// ArgumentNullException when either path is null or empty. Throws a plain Exception when a
		/// file does not exist, the context cannot be created, or the cipher list, certificate or
		/// key is rejected.
		/// </summary>
		internal unsafe static IntPtr CreateServerContext(string certificateFile, string privateKeyFile, string protocol, string[] hostNames, string ciphers = null)
		{
			if (string.IsNullOrEmpty(certificateFile) || string.IsNullOrEmpty(privateKeyFile))
			{
				throw new ArgumentNullException();
			}
			if (!File.Exists(certificateFile) || !File.Exists(privateKeyFile))
			{
				throw new Exception("Can't find certificate file or private key file.");
			}
			IntPtr context = IntPtr.Zero;
			if (string.IsNullOrEmpty(protocol))
			{
				protocol = string.Empty;
			}
			// Matching is case-insensitive through ToLower; for example, "TLSv1.2" becomes
			// "tlsv1.2" and selects TLSv1_2_method. Null, empty or unlisted values such as
			// "tls1.3" fall to TLS_method.
			switch (protocol.ToLower())
			{
			case "ssl3":
			case "sslv3":
				context = _m__SSL_CTX_new(_m__SSLv3_method());
				break;
			case "tls1":
			case "tls1.0":
			case "tls1_0":
			case "tlsv1":
			case "tlsv1.0":
			case "tlsv1_0":
				context = _m__SSL_CTX_new(_m__TLSv1_method());
				break;
			case "tls1.1":
			case "tls1_1":
			case "tlsv1_1":
			case "tlsv1.1":
				context = _m__SSL_CTX_new(_m__TLSv1_1_method());
				break;
			case "tls1.2":
			case "tls1_2":
			case "tlsv1_2":
			case "tlsv1.2":
				context = _m__SSL_CTX_new(_m__TLSv1_2_method());
				break;
			default:
				context = _m__SSL_CTX_new(_m__TLS_method());
				break;
			}
			if (context == IntPtr.Zero)
			{
				throw new Exception("Create ssl ctx failure. error:" + GetErrorString(GetErrorCode()));
			}
			// The cipher list is applied only when one is given. On rejection, the error text is
			// read before the context is freed, and the exception carries it.
			if (!string.IsNullOrEmpty(ciphers) && _m__SSL_CTX_set_cipher_list(context, ciphers) != 1)
			{
				string text = GetErrorString(GetErrorCode());
				_m__SSL_CTX_free(context);
				context = IntPtr.Zero;
				throw new Exception("*** Set Ssl Ciphers Failed:" + text);
			}
			// The certificate file also serves as the verify-locations file, and that call's
			// result is ignored; the verify chain depth is set to 10.
			_m__SSL_CTX_load_verify_locations(context, certificateFile, null);
			_m__SSL_CTX_set_verify_depth(context, 10);
			// Copies the ASCII bytes of a fixed string to the start of a 100-byte unmanaged buffer
			// and passes all 100 bytes as the session id context.
			IntPtr sessionIdBuffer = Marshal.AllocHGlobal(100);
			byte[] bytes = Encoding.ASCII.GetBytes("1111abedef");
			Marshal.Copy(bytes, 0, sessionIdBuffer, bytes.Length);
			_m__SSL_CTX_set_session_id_context(context, (char*)sessionIdBuffer.ToPointer(), 100);
			// Both files are read as PEM; check_private_key then confirms the loaded key matches
			// the certificate.
			if (_m__SSL_CTX_use_certificate_file(context, certificateFile, SslFileType.Pem) != 1)
			{
				throw new Exception("Use certificate failure.");
			}
			if (_m__SSL_CTX_use_PrivateKey_file(context, privateKeyFile, SslFileType.Pem) != 1)
			{
				throw new Exception("Use privateKey failure.");
			}
			if (_m__SSL_CTX_check_private_key(context) != 1)
			{
				throw new Exception("Check private key failure.");
			}
			// Callback registration must not abort context creation: a result other than 1 is only
			// logged, and any exception, such as one from an unbound delegate, is swallowed.
			try
			{
				if (SetServerNameCallback(context, hostnameCallback) != 1)
				{
					Console.WriteLine("ssl api设置域名回调函数失败，  Err: {0}", GetErrorString(GetErrorCode()));
				}
			}
			catch
			{
			}
			// Example with two calls. Context A with ["a.com"] makes A the default and maps a.com
			// to A. Context B with ["*", "a.com"] then makes B the default through "*" and maps
			// "*" to B, but leaves a.com on A because an existing key is never replaced. Empty
			// names are skipped, and a null array registers nothing and keeps the default
			// unchanged.
			if (hostNames != null)
			{
				foreach (string hostName in hostNames)
				{
					if (string.IsNullOrEmpty(hostName))
					{
						continue;
					}
					if (hostName == "*")
					{
						defaultContext = context;
					}
					if (defaultContext == IntPtr.Zero)
					{
						defaultContext = context;
					}
					if (!hostContexts.ContainsKey(hostName))
					{
						hostContexts[hostName] = context;
					}
				}
			}
			return context;
		}

		/// <summary>
		/// Returns the cached key for lengths 512, 1024 and 2048; any other length generates a new
		/// key on every call.
		/// </summary>
		private static IntPtr OnTmpRsaKey(IntPtr ssl, int isExport, int keyLength)
		{
			Console.WriteLine("SslApi: Call TMP RSA CB: len:" + keyLength);
			return keyLength switch
			{
				512 => rsaKey512, 
				1024 => rsaKey1024, 
				2048 => rsaKey2048, 
				_ => _m__RSA_generate_key(keyLength, (IntPtr)RsaExponent, IntPtr.Zero, IntPtr.Zero), 
			};
		}

		/// <summary>
		/// Creates one monitor object per lock index reported by CRYPTO_num_locks; a count below 1
		/// leaves the array unset.
		/// </summary>
		private static void InitLocks()
		{
			int count = _m__CRYPTO_num_locks();
			if (count < 1)
			{
				return;
			}
			locks = new object[count];
			for (int i = 0; i < count; i++)
			{
				locks[i] = new object();
			}
		}

		/// <summary>
		/// Identifies the calling thread by its managed thread id, widened to UIntPtr.
		/// </summary>
		private static UIntPtr GetThreadId()
		{
			Console.WriteLine("ssl api 获取线程ID");
			return (UIntPtr)(ulong)Thread.CurrentThread.ManagedThreadId;
		}

		/// <summary>
		/// Bit 1 of mode selects acquire, otherwise release, of the monitor at index type; type
		/// must be below the count InitLocks used. Monitor.Exit must run on the thread that called
		/// Enter, so a lock taken here has to be released on the same thread.
		/// </summary>
		private static void OnLocking(int mode, int type, IntPtr file, int line)
		{
			if ((mode & 1) == 1)
			{
				Monitor.Enter(locks[type]);
			}
			else
			{
				Monitor.Exit(locks[type]);
			}
		}

		/// <summary>
		/// Switches ssl to the context registered under hostName, unless hostName equals the name
		/// the client sent. An unmapped hostName leaves the SSL object on its current context.
		/// </summary>
		internal static void SetHostContext(IntPtr ssl, string hostName)
		{
			string text = GetServerName(ssl);
			if (hostName == text)
			{
				return;
			}
			IntPtr value;
			if (!hostContexts.TryGetValue(hostName, out value))
			{
				value = IntPtr.Zero;
			}
			if (!(value == IntPtr.Zero))
			{
				_m__SSL_set_SSL_CTX(ssl, value);
			}
		}

		/// <summary>
		/// Returns Failed for a null SSL object, an empty client name, or a name with no registered
		/// context. Otherwise it moves the SSL object to that context, skipping the call when it
		/// already uses it, and returns None.
		/// </summary>
		private static HostnameMatchResult OnServerName(IntPtr ssl, IntPtr alert, IntPtr arg)
		{
			if (ssl == IntPtr.Zero)
			{
				return HostnameMatchResult.Failed;
			}
			string text = GetServerName(ssl);
			if (string.IsNullOrEmpty(text))
			{
				return HostnameMatchResult.Failed;
			}
			IntPtr value;
			if (!hostContexts.TryGetValue(text, out value))
			{
				value = IntPtr.Zero;
			}
			if (value == IntPtr.Zero)
			{
				return HostnameMatchResult.Failed;
			}
			if (value != _m__SSL_get_SSL_CTX(ssl))
			{
				_m__SSL_set_SSL_CTX(ssl, value);
			}
			return HostnameMatchResult.None;
		}

		/// <summary>
		/// Building a string over a null pointer yields an empty string, which callers treat as no
		/// name sent.
		/// </summary>
		private unsafe static string GetServerName(IntPtr ssl)
		{
			return new string(_m__SSL_get_servername(ssl, 0));
		}

		internal static void FreeContext(IntPtr context)
		{
			if (!(context == IntPtr.Zero))
			{
				_m__SSL_CTX_free(context);
			}
		}

		/// <summary>
		/// Returns IntPtr.Zero until a default context exists, so CreateServerContext with at least
		/// one non-empty host name must run first.
		/// </summary>
		internal static IntPtr NewSsl()
		{
			if (defaultContext == IntPtr.Zero)
			{
				return IntPtr.Zero;
			}
			return _m__SSL_new(defaultContext);
		}

		/// <summary>
		/// Shuts the SSL object down before releasing it; a zero handle is ignored.
		/// </summary>
		internal static void DisposeSsl(IntPtr ssl)
		{
			if (!(ssl == IntPtr.Zero))
			{
				_m__SSL_shutdown(ssl);
				SessionReleaser(ssl);
			}
		}

		/// <summary>
		/// ERR_error_string_n writes the text, null-terminated and truncated to fit, into a pinned
		/// 1024-byte buffer, which is then read back as an ANSI string.
		/// </summary>
		private unsafe static string GetErrorString(ulong code)
		{
			byte[] array = new byte[1024];
			fixed (byte* buffer = array)
			{
				_m__ERR_error_string_n(code, buffer, 1024);
				return Marshal.PtrToStringAnsi((IntPtr)buffer);
			}
		}

		/// <summary>
		/// Maps each known code to its OpenSSL constant name; any other value comes back as its
		/// decimal number, for example 9 gives "9".
		/// </summary>
		internal static string DescribeSslError(SslErrorCode code)
		{
			return code switch
			{
				SslErrorCode.ZeroReturn => "SSL_ERROR_ZERO_RETURN", 
				SslErrorCode.WantX509Lookup => "SSL_ERROR_WANT_x509_LOOKUP", 
				SslErrorCode.WantWrite => "SSL_ERROR_WANT_WRITE", 
				SslErrorCode.WantRead => "SSL_ERROR_WANT_READ", 
				SslErrorCode.WantConnect => "SSL_ERROR_WANT_CONNECT", 
				SslErrorCode.WantAccept => "SSL_ERROR_WANT_ACCEPT", 
				SslErrorCode.Syscall => "SSL_ERROR_SYSCALL", 
				SslErrorCode.SslError => "SSL_ERROR_SSL", 
				SslErrorCode.None => "SSL_ERROR_NONE", 
				_ => ((int)code).ToString(), 
			};
		}

		internal static int ReadRaw(IntPtr ssl, IntPtr buffer, int count)
		{
			return _m__SSL_read(ssl, buffer, count);
		}

		internal static int WriteRaw(IntPtr ssl, IntPtr buffer, int count)
		{
			return _m__SSL_write(ssl, buffer, count);
		}

		/// <summary>
		/// Classifies the result of the preceding read, write or handshake on the same SSL object;
		/// pass that call's return value unchanged.
		/// </summary>
		internal static SslErrorCode GetSslError(IntPtr ssl, int result)
		{
			return _m__SSL_get_error(ssl, result);
		}

		/// <summary>
		/// Pops the oldest code from OpenSSL's per-thread error queue; 0 means the queue is empty.
		/// </summary>
		internal static ulong GetErrorCode()
		{
			return _m__ERR_get_error();
		}

		/// <summary>
		/// Passes native code a function pointer to callback together with control code 53. The
		/// pointer stays valid only while the delegate is reachable, which the static
		/// hostnameCallback field ensures.
		/// </summary>
		private static int SetServerNameCallback(IntPtr context, HostnameCallback callback)
		{
			return _m__SSL_CTX_callback_ctrl(context, 53, Marshal.GetFunctionPointerForDelegate<HostnameCallback>(callback));
		}

		private int SetServerNameArg(IntPtr context, IntPtr arg)
		{
			return setTlsExtCallbackFn(context, 54, 0, arg);
		}

		internal static int ConnectSsl(IntPtr ssl)
		{
			return getIntFn(ssl);
		}

		internal static IntPtr NewBio(IntPtr method)
		{
			return _m__BIO_new(method);
		}

		internal static IntPtr MemoryBioMethod()
		{
			return _m__BIO_s_mem();
		}

		internal static int SetMemEofReturn(IntPtr bio, int value)
		{
			return _m__BIO_set_mem_eof_return(bio, value);
		}

		/// <summary>
		/// Puts the SSL object in server mode, so DoHandshake runs the accepting side.
		/// </summary>
		internal static void SetAcceptState(IntPtr ssl)
		{
			_m__SSL_set_accept_state(ssl);
		}

		/// <summary>
		/// Attaches the read and write BIOs. With memory BIOs from NewBio(MemoryBioMethod()),
		/// incoming encrypted bytes can be fed to the read BIO with WriteBytes. Outgoing bytes can
		/// be drained from the write BIO with PendingBytes and ReadBytes.
		/// </summary>
		internal static void SetBio(IntPtr ssl, IntPtr readBio, IntPtr writeBio)
		{
			_m__SSL_set_bio(ssl, readBio, writeBio);
		}

		internal static int ReadSsl(IntPtr ssl)
		{
			return readSslNativeFn(ssl);
		}

		internal static int PendingBytes(IntPtr bio)
		{
			return _m__BIO_ctrl_pending(bio);
		}

		/// <summary>
		/// count must not exceed buffer.Length, since the whole array is marshaled and native code
		/// writes up to count bytes into it.
		/// </summary>
		internal static int ReadBytes(IntPtr bio, byte[] buffer, int count)
		{
			return _m__BIO_read(bio, buffer, count);
		}

		internal static int WriteBytes(IntPtr bio, byte[] buffer, int count)
		{
			return _m__BIO_write(bio, buffer, count);
		}

		internal static int DoHandshake(IntPtr ssl)
		{
			return _m__SSL_do_handshake(ssl);
		}

		internal static int ShutdownSsl(IntPtr ssl)
		{
			return shutdownSslFn(ssl);
		}

		private delegate SslErrorCode GetSslErrorFn(IntPtr p0, int p1);

		private unsafe delegate void ErrorStringFn(ulong p0, byte* p1, int p2);

		private delegate void SslFreeFn(IntPtr p0);

		private delegate int CallbackCtrlFn(IntPtr p0, int p1, IntPtr p2);

		private delegate IntPtr SetSslContextFn(IntPtr p0, IntPtr p1);

		private unsafe delegate sbyte* GetServerNameFn(IntPtr p0, int p1);

		private delegate int GetIntFn(IntPtr p0);

		private delegate IntPtr NewMethodFn();

		private delegate UIntPtr ThreadIdCallback();

		private delegate int SetCtxCtrlFn(IntPtr p0, IntPtr p1, IntPtr p2, IntPtr p3);

		/// <summary>
		/// Returned to native code by OnServerName, which produces only None and Failed.
		/// </summary>
		private enum HostnameMatchResult
		{
			None = 0,
			Matched = 1,
			Mismatch = 2,
			Failed = 3
		}

		private delegate void InitSslFn();

		private enum SslVerifyMode
		{
			VerifyNone = 1,
			VerifyPeer = 2,
			VerifyFailIfNoCert = 4
		}

		private delegate void SetAcceptStateFn(IntPtr p0);

		private enum SslSessionFlags
		{
			Default = 0,
			Cache = 1,
			Tickets = 2,
			Compression = 4
		}

		private delegate IntPtr GetSslHandleFn(IntPtr p0);

		private delegate int SetCipherListFn(IntPtr p0, [MarshalAs(UnmanagedType.LPStr)] string p1);

		private delegate int ReadSslNativeFn(IntPtr p0);

		private delegate IntPtr RsaKeyFactoryFn(int p0, IntPtr p1, IntPtr p2, IntPtr p3);

		private delegate int ReadBytesFn(IntPtr p0, [MarshalAs(UnmanagedType.LPArray)] byte[] p1, int p2);

		private delegate void LoadErrorStringsFn();

		private delegate int DoHandshakeFn(IntPtr p0);

		private delegate IntPtr Tls11MethodFn();

		private delegate IntPtr Sslv3MethodFn();

		private delegate IntPtr NewContextFn(IntPtr p0);

		private delegate int UseCertificateFn(IntPtr p0, [MarshalAs(UnmanagedType.LPStr)] string p1, SslFileType p2);

		private delegate int LoadVerifyLocationsFn(IntPtr p0, [MarshalAs(UnmanagedType.LPStr)] string p1, [MarshalAs(UnmanagedType.LPStr)] string p2);

		private delegate void SetVerifyCallbackFn(IntPtr p0, int p1, [MarshalAs(UnmanagedType.FunctionPtr)] Delegate p2);

		private unsafe delegate int SetSessionIdContextFn(IntPtr p0, char* p1, int p2);

		private delegate int SetOptionsFn(IntPtr p0, int p1);

		private delegate int SetCtxFlagFn(IntPtr p0);

		private delegate int ReadRawFn(IntPtr p0, IntPtr p1, int p2);

		private delegate ulong GetErrorCodeFn();

		private delegate void FreeSslFn(IntPtr p0);

		private delegate int CryptoLockCountFn();

		private delegate int SetTlsExtCallbackFn(IntPtr p0, int p1, int p2, IntPtr p3);

		[SuppressUnmanagedCodeSecurity]
		private delegate IntPtr GetSslContextFn(IntPtr p0);

		private delegate IntPtr CreateFn(IntPtr p0);

		private delegate IntPtr NewObjectFn(IntPtr p0);

		private delegate IntPtr TmpRsaKeyCallback(IntPtr p0, int p1, int p2);

		private delegate int SetMemEofReturnFn(IntPtr p0, int p1);

		private delegate void LockingCallback(int p0, int p1, IntPtr p2, int p3);

		private delegate void InitCryptoFn();

		private delegate HostnameMatchResult HostnameCallback(IntPtr p0, IntPtr p1, IntPtr p2);

		private delegate void CleanupFn();

		/// <summary>
		/// Values follow OpenSSL's SSL_ERROR_* numbering, so GetSslError can hand back the native
		/// result as this enum directly.
		/// </summary>
		internal enum SslErrorCode
		{
			None = 0,
			SslError = 1,
			WantRead = 2,
			WantWrite = 3,
			WantX509Lookup = 4,
			Syscall = 5,
			ZeroReturn = 6,
			WantConnect = 7,
			WantAccept = 8
		}

		private delegate void SetBioPairFn(IntPtr p0, IntPtr p1, IntPtr p2);

		/// <summary>
		/// CreateServerContext passes only Pem.
		/// </summary>
		internal enum SslFileType
		{
			Pem = 1,
			Asn1 = 2,
			Der = 3,
			Raw = 4
		}

		private delegate IntPtr GetSslNextFn(IntPtr p0);

		private delegate void SetSessionFn(IntPtr p0, IntPtr p1);

		private delegate int CtrlPendingFn(IntPtr p0);

		private delegate int InitFn();

		private delegate int WriteBytesFn(IntPtr p0, [MarshalAs(UnmanagedType.LPArray)] byte[] p1, int p2);

		private delegate IntPtr Tls10MethodFn();

		private delegate int ShutdownSslFn(IntPtr p0);

		private delegate IntPtr Tls12MethodFn();

		private delegate IntPtr TlsAnyMethodFn();

		private delegate void FreeContextFn(IntPtr p0);

		private delegate int UsePrivateKeyFn(IntPtr p0, [MarshalAs(UnmanagedType.LPStr)] string p1, SslFileType p2);

		private delegate void SetVerifyDepthFn(IntPtr p0, int p1);

		private delegate int CheckPrivateKeyFn(IntPtr p0);

		private delegate IntPtr ContextHandleFn(IntPtr p0);

		private delegate int ShutdownContextFn(IntPtr p0);

		private delegate int ContextCtrlFn(IntPtr p0);

		private delegate int WriteRawFn(IntPtr p0, IntPtr p1, int p2);
	}
}
