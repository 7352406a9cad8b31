/*
 * Gathers the settings a platform setup needs: product, sandbox, deployment and client
 * credentials, plus platform flags, a server switch and a tick interval. The six string settings
 * carry the DataAnnotations Required attribute, which only takes effect when a validator is run
 * over the object; the setters themselves accept any value.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Jalmetra.Egs.Sdk.Platform
{
    public class EgsSdkPlatformOptions
    {
        private string productName;
        private string productId;
        private string sandboxId;
        private string deploymentId;
        private string clientId;
        private string clientSecret;

        public EgsPlatformFlags PlatformFlags { get; set; }

        public bool IsServer { get; set; }

        /// <summary>
        /// Defaults to 100 milliseconds; no lower or upper bound is checked, so zero or negative
        /// spans are stored as given.
        /// </summary>
        public TimeSpan TickInterval { get; set; } = TimeSpan.FromMilliseconds(100.0);

        /// <summary>
        /// With default Required settings, validation rejects null, empty and whitespace-only
        /// strings here and on the five properties below.
        /// </summary>
        [Required]
        public string ProductName
        {
            get
            {
                return this.productName;
            }
            set
            {
                this.productName = value;
            }
        }

        [Required]
        public string ProductId
        {
            get
            {
                return this.productId;
            }
            set
            {
                this.productId = value;
            }
        }

        [Required]
        public string SandboxId
        {
            get
            {
                return this.sandboxId;
            }
            set
            {
                this.sandboxId = value;
            }
        }

        [Required]
        public string DeploymentId
        {
            get
            {
                return this.deploymentId;
            }
            set
            {
                this.deploymentId = value;
            }
        }

        [Required]
        public string ClientId
        {
            get
            {
                return this.clientId;
            }
            set
            {
                this.clientId = value;
            }
        }

        [Required]
        public string ClientSecret
        {
            get
            {
                return this.clientSecret;
            }
            set
            {
                this.clientSecret = value;
            }
        }
    }
}
