/*
 * Settings for starting the SDK. Product name and version are marked Required by data annotations,
 * while per-category log levels and platform options start as empty collections.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Jalmetra.Egs.Sdk.Logging;
using Jalmetra.Egs.Sdk.Platform;

namespace Jalmetra.Egs.Sdk
{
    public class EgsSdkOptions
    {
        [Required]
        public string ProductName { get; set; }

        [Required]
        public string ProductVersion { get; set; }

        public IDictionary<EgsLogCategory, EgsLogLevel> Logging { get; set; } = new Dictionary<EgsLogCategory, EgsLogLevel>();

        public EgsSdkPlatformOptions[] Platforms { get; set; } = Array.Empty<EgsSdkPlatformOptions>();
    }
}
