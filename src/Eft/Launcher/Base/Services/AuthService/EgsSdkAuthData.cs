/*
 * Carries two user identifiers and two tokens; internal setters let only this assembly assign
 * them.
 */
namespace Eft.Launcher.Base.Services.AuthService
{
	public class EgsSdkAuthData
	{
		public string LocalUserId { get; internal set; }

		public string SelectedAccountId { get; internal set; }

		public string AuthToken { get; internal set; }

		public string ConnectToken { get; internal set; }
	}
}
