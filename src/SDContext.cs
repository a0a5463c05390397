using System;
using System.Runtime.InteropServices;

namespace TIBCO.Rendezvous
{
    /// <summary>
    /// Secure Daemon
    /// <para> The SDContext class allows authentication and authorization for the TIBCO Rendezvous daemon. It uses certificates to protect communications
    /// between the applications and the daemon as well between the daemons themselves. The daemon authenticates the publishers and the subscribers, based on certificates. To confirm identity, the daemon's certificate includes a list of the valid publishers and subscribers.</para>
    ///<para> It is important to observe that access control over TIBCO Rendezvous communications should be based upon identities, roles and policies.
    /// In addition, there are three types of applications that use these secure daemons, therefore you need three kinds of certificates: <br></br><br></br>
    /// - For daemons use a server certificate/key pair <br></br>
    /// <br></br>
    /// - For subscriber applications a private/public certificate (can be that of a server or a client)<br></br>
    /// <br></br>
    /// - For publisher applications a client certificate that can be self signed </para>
    ///
    /// <para>All these applications can have Distinguished Names (DN) that are constructed based upon a private root CA.</para>
    ///
    /// </summary>
    public sealed class SDContext
    {
        /// <summary>
        /// Both constants are null strings, and they are passed to EncodeString like any other
        /// argument.
        /// </summary>
        public const string SecureDaemonAnyName = null;
        public const string SecureDaemonAnyCertificate = null;

        [DllImport("tibrvsd", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvSecureDaemon_SetDaemonCert(System.IntPtr daemonName, System.IntPtr daemonCert);
        [DllImport("tibrvsd", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvSecureDaemon_SetUserCertWithKey(System.IntPtr userCertWithKey, System.IntPtr password);
        [DllImport("tibrvsd", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvSecureDaemon_SetUserCertWithKeyBin(System.IntPtr userCertWithKey, uint userCertWithKey_size, System.IntPtr password);
        [DllImport("tibrvsd", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvSecureDaemon_SetUserNameWithPassword(System.IntPtr userName, System.IntPtr password);

        /// <summary>
        /// All members are static, so code outside this assembly cannot create an instance.
        /// </summary>
        internal SDContext()
        {

        }
        /// <summary>
        /// The SetDaemonCertificate method specifies the certificate for a daemon.
        /// </summary>
        /// <param name="daemonName">Specifies the daemon's name.</param>
        /// <param name="daemonCert">Specifies the daemon's certificate.</param>
        public static void SetDaemonCertificate(string daemonName, string daemonCert)
        {
            System.IntPtr nativeDaemonName;
            System.IntPtr nativeDaemonCert;

            // Both strings are encoded into unmanaged buffers that are freed after the call,
            // before the status is checked.
            nativeDaemonName = Environment.EncodeString(daemonName);
            nativeDaemonCert = Environment.EncodeString(daemonCert);
            Status rc = tibrvSecureDaemon_SetDaemonCert(nativeDaemonName, nativeDaemonCert);

            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(nativeDaemonName);
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(nativeDaemonCert);

            if (rc != Status.OK)
            {
                throw new RendezvousException(rc);
            }
        }
        /// <summary>
        /// The SetUserCertificateWithKey method specifies the user certificate with key.
        /// </summary>
        /// <param name="userCertificateWithKey">Specifies the certificate and key for the user, protected with a password.</param>
        /// <param name="password">Specifies the password that was used to protect the certificate and key.</param>
        public static void SetUserCertificateWithKey(string userCertificateWithKey, string password)
        {
            System.IntPtr nativeUserCertificateWithKey;
            System.IntPtr nativePassword;

            // The certificate and password buffers are freed whatever the native call returns.
            nativeUserCertificateWithKey = Environment.EncodeString(userCertificateWithKey);
            nativePassword = Environment.EncodeString(password);
            Status rc = tibrvSecureDaemon_SetUserCertWithKey(nativeUserCertificateWithKey, nativePassword);

            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(nativeUserCertificateWithKey);
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(nativePassword);

            if (rc != Status.OK)
            {
                throw new RendezvousException(rc);
            }
        }
        public static void SetUserCertificateWithKey(byte[] userCertificateWithKeyBinaryFormat, string password)
        {
            System.IntPtr nativeUserCertificateWithKeyBinaryFormat;
            uint len;
            System.IntPtr nativePassword;

            // A null array throws NullReferenceException here, before any memory is allocated.
            len = (uint)userCertificateWithKeyBinaryFormat.Length;
            // The bytes are copied into an unmanaged block because the native call takes a pointer
            // and a byte count. An empty array gives a length of 0.
            nativeUserCertificateWithKeyBinaryFormat = System.Runtime.InteropServices.Marshal.AllocHGlobal(userCertificateWithKeyBinaryFormat.Length);
            System.Runtime.InteropServices.Marshal.Copy(userCertificateWithKeyBinaryFormat, 0, nativeUserCertificateWithKeyBinaryFormat, userCertificateWithKeyBinaryFormat.Length);
            nativePassword = Environment.EncodeString(password);

            Status rc = tibrvSecureDaemon_SetUserCertWithKeyBin(nativeUserCertificateWithKeyBinaryFormat, len, nativePassword);

            // Each buffer is released with the call that matches how it was allocated: FreeHGlobal
            // for AllocHGlobal, and FreeCoTaskMem for the encoded string.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(nativeUserCertificateWithKeyBinaryFormat);
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(nativePassword);

            if (rc != Status.OK)
            {
                throw new RendezvousException(rc);
            }
        }
        public static void SetUserNameWithPassword(string username, string password)
        {
            System.IntPtr nativeUserName;
            System.IntPtr nativePassword;

            nativeUserName = Environment.EncodeString(username);
            nativePassword = Environment.EncodeString(password);

            Status rc = tibrvSecureDaemon_SetUserNameWithPassword(nativeUserName, nativePassword);

            // Both buffers are freed before the status is checked, so they are released even when
            // the call fails.
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(nativePassword);
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(nativeUserName);

            if (rc != Status.OK)
            {
                throw new RendezvousException(rc);
            }

        }
    }
}
