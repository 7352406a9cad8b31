/*
 * Builds the exception from a code, passing the code's number and its name to the base.
 */
using System;

namespace Eft.Launcher
{
	public partial class JalmetraException
	{
		public JalmetraException(JalmetraExceptionCode code, Exception innerException, params string[] args)
			: base((int) code, $"{code}", innerException, args)
		{
		}
	}
}
