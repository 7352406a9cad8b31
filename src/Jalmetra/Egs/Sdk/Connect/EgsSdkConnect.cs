/*
 * Defines two holders that each carry just a local user identifier string, null until set.
 */
namespace Jalmetra.Egs.Sdk.Connect
{
    public class ExternalAccountMappingsInfo
    {
        private string localUserId;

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

    /// <summary>
    /// Shares its name with the Auth login type but lives in another namespace and has no selected
    /// account property.
    /// </summary>
    public class LoginInfo
    {
        private string localUserId;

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
