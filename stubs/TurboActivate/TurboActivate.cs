// Stand-in for the TurboActivate licensing client (wyDay.TurboActivate) and the licence server it talks to.
// It reaches no server and always refuses: never activated, no trial days left, no trial extension.
// No key, setting or date changes that. The two exception classes at the top came with the project.
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;

namespace wyDay.TurboActivate
{
	/// <summary>
	/// Base type for licensing errors, carrying only a message.
	/// </summary>
	public class TurboActivateException : Exception
	{
		public TurboActivateException(string message)
			: base(message)
		{
		}
	}

	/// <summary>
	/// Thrown when the verified trial period is over; the message tells the user to request an
	/// extension.
	/// </summary>
	public class TrialExpiredException : TurboActivateException
	{
		public TrialExpiredException()
			: base("The verified trial has expired. You must request a trial extension from ElveZo, LLC.")
		{

		}
	}

	/// <summary>
	/// Thrown when the licence server can't be reached.
	/// </summary>
	public class InternetException : TurboActivateException
	{
		public InternetException()
			: base("Connection to the licence server failed.")
		{
		}
	}

	/// <summary>
	/// Thrown when the product details (the GUID and the product file) can't be used.
	/// </summary>
	public class ProductDetailsException : TurboActivateException
	{
		public ProductDetailsException()
			: base("The product details file could not be loaded.")
		{
		}
	}

	/// <summary>
	/// Thrown when the trial extension has already been used.
	/// </summary>
	public class TrialExtUsedException : TurboActivateException
	{
		public TrialExtUsedException()
			: base("The trial extension has already been used.")
		{
		}
	}

	/// <summary>
	/// Thrown when the trial extension has expired.
	/// </summary>
	public class TrialExtExpiredException : TurboActivateException
	{
		public TrialExtExpiredException()
			: base("The trial extension has expired.")
		{
		}
	}

	/// <summary>
	/// Where the trial is kept and whether it is checked with the licence server.
	/// </summary>
	[Flags]
	public enum TA_Flags : uint
	{
		TA_SYSTEM = 1,
		TA_USER = 2,
		TA_VERIFIED_TRIAL = 4
	}

	/// <summary>
	/// The licensing client for one product. No licence server is reachable, so the product is never
	/// activated, no trial days remain and no trial extension is accepted.
	/// </summary>
	public class TurboActivate
	{
		public TurboActivate(string guid, string pdetsFilename)
		{
		}

		public bool IsActivated()
		{
			return false;
		}

		public uint TrialDaysRemaining(TA_Flags flags)
		{
			return 0;
		}

		public void ExtendTrial(string extensionCode, TA_Flags flags)
		{
			throw new InternetException();
		}
	}
}
