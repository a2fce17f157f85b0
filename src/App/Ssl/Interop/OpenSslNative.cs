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
		private static ConcurrentDictionary<string, IntPtr> hostContexts;

		private static IntPtr rsaKey512;

		private static IntPtr rsaKey1024;

		private static IntPtr rsaKey2048;

		private static IntPtr defaultContext;

		private const int RsaExponent = 65537;

		[MarshalAs(UnmanagedType.FunctionPtr)]
		private static TmpRsaKeyCallback tmpRsaKeyCallback;

		private static object[] locks;

		[MarshalAs(UnmanagedType.FunctionPtr)]
		private static ThreadIdCallback threadIdCallback;

		[MarshalAs(UnmanagedType.FunctionPtr)]
		private static LockingCallback lockingCallback;

		[MarshalAs(UnmanagedType.FunctionPtr)]
		private static HostnameCallback hostnameCallback;

		private static SetCipherListFn setCipherListFn;

		private static SetSessionFn setSessionFn;

		private static RsaKeyFactoryFn rsaKeyFactoryFn;

		private static InitFn initFn;

		private static LoadErrorStringsFn loadErrorStringsFn;

		private static Tls10MethodFn tls10MethodFn;

		private static Tls11MethodFn tls11MethodFn;

		private static Tls12MethodFn tls12MethodFn;

		private static Sslv3MethodFn sslv3MethodFn;

		private static TlsAnyMethodFn tlsAnyMethodFn;

		private static NewContextFn newContextFn;

		private static FreeContextFn freeContextFn;

		private static UseCertificateFn useCertificateFn;

		private static UsePrivateKeyFn usePrivateKeyFn;

		private static LoadVerifyLocationsFn loadVerifyLocationsFn;

		private static SetVerifyModeFn setVerifyModeFn;

		[MarshalAs(UnmanagedType.FunctionPtr)]
		private static SetVerifyCallbackFn setVerifyCallbackFn;

		private static CheckPrivateKeyFn checkPrivateKeyFn;

		private static SetTmpDhFn setTmpDhFn;

		[MarshalAs(UnmanagedType.FunctionPtr)]
		private static GetNextProtoFn getNextProtoFn;

		private static SetOptionsFn setOptionsFn;

		private static ShutdownContextFn shutdownContextFn;

		private static SetCtxFlagFn setCtxFlagFn;

		private static ContextCtrlFn contextCtrlFn;

		private static ReadSslFn readSslFn;

		private static DataCopyFn dataCopyFn;

		internal static Action<IntPtr> SessionReleaser;

		private static ReadRawFn readRawFn;

		private static WriteRawFn writeRawFn;

		private static GetSslErrorFn getSslErrorFn;

		private static GetErrorCodeFn getErrorCodeFn;

		private static ErrorStringFn errorStringFn;

		private static FreeSslFn freeSslFn;

		private static SslFreeFn sslFreeFn;

		private static CryptoLockCountFn cryptoLockCountFn;

		private static SetVerifyCallbackNativeFn setVerifyCallbackNativeFn;

		private static SetTlsExtCallbackFn setTlsExtCallbackFn;

		private static SetHostnameFn setHostnameFn;

		[MarshalAs(UnmanagedType.FunctionPtr)]
		private static GetSslFn getSslFn;

		private static ErrorStringPtrFn errorStringPtrFn;

		private static CreateFn createFn;

		private static GetIntFn getIntFn;

		private static GetNextProtoFn nextProtoFn;

		private static NewMethodFn newMethodFn;

		private static SetCtxOptionFn setCtxOptionFn;

		private static SetCtxCtrlFn setCtxCtrlFn;

		private static InitCryptoFn initCryptoFn;

		private static InitSslFn initSslFn;

		private static CleanupFn cleanupFn;

		private static SetBioFn setBioFn;

		private static SetBioPairFn setBioPairFn;

		private static GetSslHandleFn getSslHandleFn;

		private static GetSslNextFn getSslNextFn;

		private static ReadSslNativeFn readSslNativeFn;

		private static WriteSslNativeFn writeSslNativeFn;

		[MarshalAs(UnmanagedType.FunctionPtr)]
		private static ReadBytesFn readBytesFn;

		private static WriteBytesFn writeBytesFn;

		[MarshalAs(UnmanagedType.FunctionPtr)]
		private static PendingFn pendingFn;

		[MarshalAs(UnmanagedType.FunctionPtr)]
		private static ShutdownSslFn shutdownSslFn;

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
			initFn();
			loadErrorStringsFn();
			initCryptoFn();
			initSslFn();
			cleanupFn();
			rsaKey512 = rsaKeyFactoryFn(512, (IntPtr)RsaExponent, IntPtr.Zero, IntPtr.Zero);
			rsaKey1024 = rsaKeyFactoryFn(1024, (IntPtr)RsaExponent, IntPtr.Zero, IntPtr.Zero);
			rsaKey2048 = rsaKeyFactoryFn(2048, (IntPtr)RsaExponent, IntPtr.Zero, IntPtr.Zero);
			InitLocks();
		}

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
				libraryName = "jnetssl.so";
			}
			IntPtr library = open(libraryName);
			if (library == IntPtr.Zero || library == (IntPtr)(-1))
			{
				throw new DllNotFoundException(string.Format("Can't found '{0}'", libraryName));
			}
			foreach (FieldInfo field in typeof(OpenSslNative).GetTypeInfo().DeclaredFields)
			{
				if (field.Name.StartsWith("_m__") && field.IsStatic)
				{
					IntPtr address = lookup(library, field.Name.Substring(4));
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
			SessionReleaser = new Action<IntPtr>(dataCopyFn.Invoke);
		}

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
			switch (protocol.ToLower())
			{
			case "ssl3":
			case "sslv3":
				context = newContextFn(sslv3MethodFn());
				break;
			case "tls1":
			case "tls1.0":
			case "tls1_0":
			case "tlsv1":
			case "tlsv1.0":
			case "tlsv1_0":
				context = newContextFn(tls10MethodFn());
				break;
			case "tls1.1":
			case "tls1_1":
			case "tlsv1_1":
			case "tlsv1.1":
				context = newContextFn(tls11MethodFn());
				break;
			case "tls1.2":
			case "tls1_2":
			case "tlsv1_2":
			case "tlsv1.2":
				context = newContextFn(tls12MethodFn());
				break;
			default:
				context = newContextFn(tlsAnyMethodFn());
				break;
			}
			if (context == IntPtr.Zero)
			{
				throw new Exception("Create ssl ctx failure. error:" + GetErrorString(GetErrorCode()));
			}
			if (!string.IsNullOrEmpty(ciphers) && setCipherListFn(context, ciphers) != 1)
			{
				string text = GetErrorString(GetErrorCode());
				freeContextFn(context);
				context = IntPtr.Zero;
				throw new Exception("*** Set Ssl Ciphers Failed:" + text);
			}
			loadVerifyLocationsFn(context, certificateFile, null);
			setVerifyModeFn(context, 10);
			IntPtr sessionIdBuffer = Marshal.AllocHGlobal(100);
			byte[] bytes = Encoding.ASCII.GetBytes("1111abedef");
			Marshal.Copy(bytes, 0, sessionIdBuffer, bytes.Length);
			setTmpDhFn(context, (char*)sessionIdBuffer.ToPointer(), 100);
			if (useCertificateFn(context, certificateFile, SslVerifyMode.VerifyNone) != 1)
			{
				throw new Exception("Use certificate failure.");
			}
			if (usePrivateKeyFn(context, privateKeyFile, SslVerifyMode.VerifyNone) != 1)
			{
				throw new Exception("Use privateKey failure.");
			}
			if (checkPrivateKeyFn(context) != 1)
			{
				throw new Exception("Check private key failure.");
			}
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
			if (hostNames != null)
			{
				string[] array = hostNames;
				foreach (string text2 in array)
				{
					if (string.IsNullOrEmpty(text2))
					{
						continue;
					}
					if (text2 == "*")
					{
						defaultContext = context;
					}
					if (defaultContext == IntPtr.Zero)
					{
						defaultContext = context;
					}
					if (!hostContexts.ContainsKey(text2))
					{
						hostContexts[text2] = context;
					}
				}
			}
			return context;
		}

		private static IntPtr OnTmpRsaKey(IntPtr ssl, int isExport, int keyLength)
		{
			Console.WriteLine("SslApi: Call TMP RSA CB: len:" + keyLength);
			return keyLength switch
			{
				512 => rsaKey512, 
				1024 => rsaKey1024, 
				2048 => rsaKey2048, 
				_ => rsaKeyFactoryFn(keyLength, (IntPtr)RsaExponent, IntPtr.Zero, IntPtr.Zero), 
			};
		}

		private static void InitLocks()
		{
			int count = cryptoLockCountFn();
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

		private static UIntPtr GetThreadId()
		{
			Console.WriteLine("ssl api 获取线程ID");
			return (UIntPtr)(ulong)Thread.CurrentThread.ManagedThreadId;
		}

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
				setHostnameFn(ssl, value);
			}
		}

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
			if (value != getSslFn(ssl))
			{
				setHostnameFn(ssl, value);
			}
			return HostnameMatchResult.None;
		}

		private unsafe static string GetServerName(IntPtr ssl)
		{
			return new string(errorStringPtrFn(ssl, 0));
		}

		internal static void FreeContext(IntPtr context)
		{
			if (!(context == IntPtr.Zero))
			{
				freeContextFn(context);
			}
		}

		internal static IntPtr GetDefaultContext()
		{
			if (defaultContext == IntPtr.Zero)
			{
				return IntPtr.Zero;
			}
			return getNextProtoFn(defaultContext);
		}

		internal static void DisposeContext(IntPtr ssl)
		{
			if (!(ssl == IntPtr.Zero))
			{
				readSslFn(ssl);
				SessionReleaser(ssl);
			}
		}

		private unsafe static string GetErrorString(ulong code)
		{
			byte[] array = new byte[1024];
			fixed (byte* buffer = array)
			{
				errorStringFn(code, buffer, 1024);
				return Marshal.PtrToStringAnsi((IntPtr)buffer);
			}
		}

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
			return readRawFn(ssl, buffer, count);
		}

		internal static int WriteRaw(IntPtr ssl, IntPtr buffer, int count)
		{
			return writeRawFn(ssl, buffer, count);
		}

		internal static SslErrorCode GetSslError(IntPtr ssl, int result)
		{
			return getSslErrorFn(ssl, result);
		}

		internal static ulong GetErrorCode()
		{
			return getErrorCodeFn();
		}

		private static int SetServerNameCallback(IntPtr context, HostnameCallback callback)
		{
			return setVerifyCallbackNativeFn(context, 53, Marshal.GetFunctionPointerForDelegate<HostnameCallback>(callback));
		}

		private int SetServerNameArg(IntPtr context, IntPtr arg)
		{
			return setTlsExtCallbackFn(context, 54, 0, arg);
		}

		internal static int ConnectSsl(IntPtr ssl)
		{
			return getIntFn(ssl);
		}

		internal static IntPtr GetSslHandle(IntPtr ssl)
		{
			return nextProtoFn(ssl);
		}

		internal static IntPtr NewSslMethod()
		{
			return newMethodFn();
		}

		internal static int SetCtxOption(IntPtr ssl, int option)
		{
			return setCtxOptionFn(ssl, option);
		}

		internal static void FreeSslHandle(IntPtr ssl)
		{
			setBioFn(ssl);
		}

		internal static void SetBio(IntPtr ssl, IntPtr readBio, IntPtr writeBio)
		{
			setBioPairFn(ssl, readBio, writeBio);
		}

		internal static int ReadSsl(IntPtr ssl)
		{
			return readSslNativeFn(ssl);
		}

		internal static int WriteSsl(IntPtr ssl)
		{
			return writeSslNativeFn(ssl);
		}

		internal static int ReadBytes(IntPtr ssl, byte[] buffer, int count)
		{
			return readBytesFn(ssl, buffer, count);
		}

		internal static int WriteBytes(IntPtr ssl, byte[] buffer, int count)
		{
			return writeBytesFn(ssl, buffer, count);
		}

		internal static int PendingBytes(IntPtr ssl)
		{
			return pendingFn(ssl);
		}

		internal static int ShutdownSsl(IntPtr ssl)
		{
			return shutdownSslFn(ssl);
		}

		private delegate SslErrorCode GetSslErrorFn(IntPtr p0, int p1);

		private unsafe delegate void ErrorStringFn(ulong p0, byte* p1, int p2);

		private delegate void SslFreeFn(IntPtr p0);

		private delegate int SetVerifyCallbackNativeFn(IntPtr p0, int p1, IntPtr p2);

		private delegate IntPtr SetHostnameFn(IntPtr p0, IntPtr p1);

		private unsafe delegate sbyte* ErrorStringPtrFn(IntPtr p0, int p1);

		private delegate int GetIntFn(IntPtr p0);

		private delegate IntPtr NewMethodFn();

		private delegate UIntPtr ThreadIdCallback();

		private delegate int SetCtxCtrlFn(IntPtr p0, IntPtr p1, IntPtr p2, IntPtr p3);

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

		private delegate void SetBioFn(IntPtr p0);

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

		private delegate int PendingFn(IntPtr p0);

		private delegate IntPtr Tls11MethodFn();

		private delegate IntPtr Sslv3MethodFn();

		private delegate IntPtr NewContextFn(IntPtr p0);

		private delegate int UseCertificateFn(IntPtr p0, [MarshalAs(UnmanagedType.LPStr)] string p1, SslVerifyMode p2);

		private delegate int LoadVerifyLocationsFn(IntPtr p0, [MarshalAs(UnmanagedType.LPStr)] string p1, [MarshalAs(UnmanagedType.LPStr)] string p2);

		private delegate void SetVerifyCallbackFn(IntPtr p0, int p1, [MarshalAs(UnmanagedType.FunctionPtr)] Delegate p2);

		private unsafe delegate int SetTmpDhFn(IntPtr p0, char* p1, int p2);

		private delegate int SetOptionsFn(IntPtr p0, int p1);

		private delegate int SetCtxFlagFn(IntPtr p0);

		private delegate int ReadSslFn(IntPtr p0);

		private delegate int ReadRawFn(IntPtr p0, IntPtr p1, int p2);

		private delegate ulong GetErrorCodeFn();

		private delegate void FreeSslFn(IntPtr p0);

		private delegate int CryptoLockCountFn();

		private delegate int SetTlsExtCallbackFn(IntPtr p0, int p1, int p2, IntPtr p3);

		[SuppressUnmanagedCodeSecurity]
		private delegate IntPtr GetSslFn(IntPtr p0);

		private delegate IntPtr CreateFn(IntPtr p0);

		private delegate IntPtr GetNextProtoFn(IntPtr p0);

		private delegate IntPtr TmpRsaKeyCallback(IntPtr p0, int p1, int p2);

		private delegate int SetCtxOptionFn(IntPtr p0, int p1);

		private delegate void LockingCallback(int p0, int p1, IntPtr p2, int p3);

		private delegate void InitCryptoFn();

		private delegate HostnameMatchResult HostnameCallback(IntPtr p0, IntPtr p1, IntPtr p2);

		private delegate void CleanupFn();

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

		internal enum SslFileType
		{
			Pem = 1,
			Asn1 = 2,
			Der = 3,
			Raw = 4
		}

		private delegate IntPtr GetSslNextFn(IntPtr p0);

		private delegate void SetSessionFn(IntPtr p0, IntPtr p1);

		private delegate int WriteSslNativeFn(IntPtr p0);

		private delegate int InitFn();

		private delegate int WriteBytesFn(IntPtr p0, [MarshalAs(UnmanagedType.LPArray)] byte[] p1, int p2);

		private delegate IntPtr Tls10MethodFn();

		private delegate int ShutdownSslFn(IntPtr p0);

		private delegate IntPtr Tls12MethodFn();

		private delegate IntPtr TlsAnyMethodFn();

		private delegate void FreeContextFn(IntPtr p0);

		private delegate int UsePrivateKeyFn(IntPtr p0, [MarshalAs(UnmanagedType.LPStr)] string p1, SslVerifyMode p2);

		private delegate void SetVerifyModeFn(IntPtr p0, int p1);

		private delegate int CheckPrivateKeyFn(IntPtr p0);

		private delegate IntPtr ContextHandleFn(IntPtr p0);

		private delegate int ShutdownContextFn(IntPtr p0);

		private delegate int ContextCtrlFn(IntPtr p0);

		private delegate void DataCopyFn(IntPtr p0);

		private delegate int WriteRawFn(IntPtr p0, IntPtr p1, int p2);
	}
}
