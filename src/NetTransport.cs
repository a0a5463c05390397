/*
 * Wraps a native transport handle in a managed object whose inherited id field holds that handle.
 * Each constructor encodes its string arguments into unmanaged buffers, calls a native create
 * function, frees the buffers, and either throws RendezvousException on a non-OK status or stores
 * the new handle in id. The properties forward to native getters and setters by id, keep the
 * object reachable across each call, and turn any failing status into an exception. The finalizer
 * destroys the handle only while id differs from INVALID_TRANSPORT.
 */
using System;
using System.Runtime.InteropServices;


namespace TIBCO.Rendezvous
{
    /// <summary>
    /// Class NetTransport defines and implements network transports
    /// connected through a daemon.
    /// </summary>
    public class NetTransport:Transport
    {
        /// <summary>
        /// Every import returns a Status and takes the transport as its uint id; callers in this
        /// class treat anything other than Status.OK as a failure.
        /// </summary>
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvTransport_SetDescription(uint transport, System.IntPtr description);
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvTransport_GetDescription(uint transport, out System.IntPtr description);
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvTransport_Create(out uint tibrvTransport, System.IntPtr service, System.IntPtr network, System.IntPtr daemon);
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvTransport_CreateLicensed(out uint tibrvTransport, System.IntPtr service, System.IntPtr network, System.IntPtr daemon, System.IntPtr licenseTicket);
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvTransport_SetBatchMode (uint tibrvTransport, TransportBatchMode mode);
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvTransport_GetService(uint tibrvTransport, out System.IntPtr serviceString);
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvTransport_GetNetwork(uint tibrvTransport, out System.IntPtr networkString);
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvTransport_GetDaemon(uint tibrvTransport, out System.IntPtr daemonString);
        [DllImport("tibrv", CallingConvention = CallingConvention.Cdecl)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern TIBCO.Rendezvous.Status tibrvTransport_RequestReliability(uint tibrvTransport, double reliability);

        // internal constructor
        internal NetTransport(uint id) : base(id)
        {

        }
        // .NET constructor
        public NetTransport() : base(INVALID_TRANSPORT)
        {
            uint transportId;
            Status rc = Status.OK;

            // Null pointers are passed for service, network and daemon here, so no buffers need
            // encoding or freeing in this constructor.
            rc = tibrvTransport_Create(out transportId, System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero);
            if (rc != Status.OK)
            {
                throw new RendezvousException(rc);
            }
            // id is written only after a successful create, so a constructor that throws never
            // records a native handle.
            id = transportId;
        }
        public NetTransport(string service, string network, string daemon) : base(INVALID_TRANSPORT)
        {
            uint transportId;
            Status rc = Status.OK;
            System.IntPtr nativeService;
            System.IntPtr nativeNetwork;
            System.IntPtr nativeDaemon;

            nativeService = Environment.EncodeString(service);
            nativeNetwork = Environment.EncodeString(network);
            nativeDaemon = Environment.EncodeString(daemon);

            rc = tibrvTransport_Create(out transportId, nativeService, nativeNetwork, nativeDaemon);
            // The buffers are freed before rc is checked, so they are released whether the create
            // succeeded or failed, and no path skips the free.
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(nativeService);
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(nativeNetwork);
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(nativeDaemon);

            if (rc != Status.OK)
            {
                throw new RendezvousException(rc);
            }
            id = transportId;
        }
        /// <summary>
        /// Follows the same encode, call, free, check order as the three-string constructor, with
        /// the license ticket as a fourth buffer passed to the licensed create call.
        /// </summary>
        public NetTransport(string service,string network,string daemon,string licenseTicket) : base(0)
        {
            uint transportId;
            Status rc = Status.OK;
            System.IntPtr Service;
            System.IntPtr Network;
            System.IntPtr Daemon;
            System.IntPtr LicenseTicket;

            Service = Environment.EncodeString(service);
            Network = Environment.EncodeString(network);
            Daemon = Environment.EncodeString(daemon);
            LicenseTicket = Environment.EncodeString(licenseTicket);

            rc = tibrvTransport_CreateLicensed(out transportId, Service, Network, Daemon, LicenseTicket);

            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(Service);
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(Network);
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(Daemon);
            // All four buffers are freed before the status check, so a rejected license ticket
            // still releases its memory.
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(LicenseTicket);

            if (rc != Status.OK)
            {
                throw new RendezvousException(rc);
            }
            id = transportId;
        }

        /// <summary>
        /// Any exception from Destroy is swallowed, because an exception escaping a finalizer would
        /// terminate the process.
        /// </summary>
        ~NetTransport()
        {
            if (id != INVALID_TRANSPORT)
            {
                try
                {
                    this.Destroy();
                }
                catch
                {

                }
            }
        }
        /// <value>
        /// Property <c>Description</c> gets or sets the description of the transport on the network.
        /// </value>
        public string Description
        {
            get
            {
                System.IntPtr description;
                Status rc;

                rc = tibrvTransport_GetDescription(id, out description);
                // KeepAlive keeps this object reachable until the native call has returned, so the
                // finalizer cannot destroy the handle while the call is still using it.
                System.GC.KeepAlive(this);
                if (rc != Status.OK)
                {
                    throw new RendezvousException(rc);
                }
                // This line is reached only after an OK status, so the pointer is never decoded
                // when the native getter failed.
                return Environment.DecodeString(description);
            }
            set
            {
                System.IntPtr description;
                Status rc;

                description = Environment.EncodeString(value);

                rc = tibrvTransport_SetDescription(id, description);
                System.GC.KeepAlive(this);

                // The buffer is freed after the native call and before the status check, so a
                // rejected description does not leak.
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(description);

                if (rc != Status.OK)
                {
                    throw new RendezvousException(rc);
                }
            }
        }
        /// <value>
        /// Property <c>Reliability</c> Set the desired message reliability interval for a transport.
        /// </value>

        public double Reliability
        {
            // This property is write-only, and the value goes to the native call without any range
            // check here. An unacceptable interval is reported only through the returned status.
            set
            {
                Status rc;

                rc = tibrvTransport_RequestReliability(id, value);
                System.GC.KeepAlive(this);
                if (rc != Status.OK)
                {
                    throw new RendezvousException(rc);
                }
            }
        }
        /// <value>
        /// Property <c>BatchMode</c> raises or lowers the batching priority for this transport.
        /// </value>

        public TransportBatchMode BatchMode
        {
            set
            {
                Status rc;

                // The enum value is passed unchanged as the native argument, so its numeric values
                // must match what the native function expects.
                rc = tibrvTransport_SetBatchMode(id, value);
                System.GC.KeepAlive(this);
                if (rc != Status.OK)
                {
                    throw new RendezvousException(rc);
                }
            }
        }

        public string Service
        {
            get
            {
                System.IntPtr refStr;
                Status rc = Status.OK;

                // Uses the same pattern as the Description getter: call, KeepAlive, status check,
                // then decode. No setter exists, so the service can only be fixed at construction.
                rc = tibrvTransport_GetService(id, out refStr);

                System.GC.KeepAlive(this);
                if (rc != Status.OK)
                {
                    throw new RendezvousException(rc);
                }

                return Environment.DecodeString(refStr);
            }
        }

        public string Network
        {
            get
            {
                System.IntPtr refStr;
                Status rc = Status.OK;

                // Same call, KeepAlive, check and decode order as Service; a failing status throws
                // before refStr is read.
                rc = tibrvTransport_GetNetwork(id,out refStr);

                System.GC.KeepAlive(this);
                if (rc != Status.OK)
                {
                    throw new RendezvousException(rc);
                }

                return Environment.DecodeString(refStr);
            }
        }

        public string Daemon
        {
            get
            {
                System.IntPtr refStr;
                Status rc = Status.OK;

                // Same pattern as Service and Network: refStr is decoded only after the status has
                // been confirmed as OK.
                rc = tibrvTransport_GetDaemon(id,out refStr);

                System.GC.KeepAlive(this);
                if (rc != Status.OK)
                {
                    throw new RendezvousException(rc);
                }

                return Environment.DecodeString(refStr);
            }
        }
    }
}
