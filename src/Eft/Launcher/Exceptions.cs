/*
 * Exception types that carry a numeric code and formatting arguments along with the message.
 */
using System;

namespace Eft.Launcher
{
	public partial class JalmetraException : CodeException
	{
		/// <summary>
		/// Presents the stored integer Code as the enum value.
		/// </summary>
		public JalmetraExceptionCode JalmetraExceptionCode => (JalmetraExceptionCode) Code;
        
		/// <summary>
		/// Chains with a null second argument and forwards the string arguments.
		/// </summary>
		public JalmetraException(JalmetraExceptionCode code, params string[] args) : this(code, null, args)
		{
            
		}
	}
    
	public class CodeException : Exception
	{
		public int Code { get; set; }
		public object[] Args { get; set; }
		public CodeException(int code, string message, params object[] args)
			: this(code, message, null, args) { }
        
		public CodeException(int code, string message, Exception innerException, params object[] args) 
			: base(message, innerException)
		{ 
			Code = code;
			// A null args array becomes an empty one, so Args is never null.
			Args = args ?? new object[0];
		}
	}
}
