using System;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using ElveZo.Globals;
using ElveZo.Configuration.Globals;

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
}
