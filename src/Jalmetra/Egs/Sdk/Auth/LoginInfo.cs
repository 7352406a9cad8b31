/*
 * Carries a login's selected account identifier and local user identifier as settable strings,
 * both null until assigned.
 */
namespace Jalmetra.Egs.Sdk.Auth
{
    public class LoginInfo
    {
        private string localUserId;

        public string SelectedAccountId { get; set; }

        public string LocalUserId
        {
            get
            {
                return this.localUserId;
            }
            set
            {
                this.localUserId = value;
            }
        }
    }
}
