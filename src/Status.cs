/*
 * Status codes returned by every native call declared in these files; callers compare the result
 * with OK and throw a RendezvousException for other codes.
 */
namespace TIBCO.Rendezvous
{
	/// <summary>
	/// Status codes returned by the native library.
	/// </summary>
	public enum Status : int
	{
		OK = 0,
		InitFailure = 1,
		InvalidTransport = 2,
		InvalidArgument = 3,
		NotInitialized = 4,
		ArgumentsConflict = 5,
		ServiceNotFound = 16,
		NetworkNotFound = 17,
		DaemonNotFound = 18,
		NoMemory = 19,
		InvalidSubject = 20,
		DaemonNotConnected = 21,
		VersionMismatch = 22,
		SubjectCollision = 23,
		VCNotConnected = 24,
		NotPermitted = 27,
		/// <summary>
		/// The Environment.StringEncoding setter also uses InvalidName, in its exception path.
		/// </summary>
		InvalidName = 30,
		InvalidType = 31,
		InvalidSize = 32,
		InvalidCount = 33,
		NotFound = 35,
		IDInUse = 36,
		IDConflict = 37,
		ConversionFailed = 38,
		ReservedHandler = 39,
		EncoderFailed = 40,
		DecoderFailed = 41,
		InvalidMessage = 42,
		InvalidField = 43,
		InvalidInstance = 44,
		CorruptMessage = 45,
		/// <summary>
		/// Transport.SendRequest treats Timeout as a normal result and returns null instead of
		/// throwing.
		/// </summary>
		Timeout = 50,
		Interrupted = 51,
		InvalidDispatchable = 52,
		InvalidDispatcher = 53,
		InvalidEvent = 60,
		InvalidCallback = 61,
		InvalidQueue = 62,
		InvalidQueueGroup = 63,
		InvalidTimeInterval = 64,
		SocketLimit = 67,
		OSError = 68,
		InsufficientBuffer = 70,
		EOF = 71,
		InvalidFile = 72,
		FileNotFound = 73,
		IOFailed = 74,
		NotFileOwner = 80,
		TooManyNeighbors = 90,
		AlreadyExists = 91,
		InvalidEventHandler = 92,
		PortBusy = 100,
		IPMOnly = 117,
	}
}
