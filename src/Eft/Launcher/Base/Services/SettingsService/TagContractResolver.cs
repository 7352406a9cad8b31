/*
 * Newtonsoft.Json calls CreateProperty for each member while building a type's contract, and this
 * resolver marks untagged members as ignored, so they are skipped both when writing and when
 * reading.
 */
using Eft.Launcher.Services.SettingsService;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Linq;
using System.Reflection;

namespace Eft.Launcher.Base.Services.SettingsService
{
    /// <summary>
    /// Serializes only the members whose TagAttribute names the given tag (ForSave for the settings file).
    /// </summary>
    public class TagContractResolver : DefaultContractResolver
    {
        private readonly string _tag;

        public TagContractResolver(string tag)
        {
            _tag = tag;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            // A member without TagAttribute gives null here, and null != true, so untagged members
            // are ignored too.
            if (member.GetCustomAttribute<TagAttribute>()?.Tags.Contains(_tag) != true)
            {
                property.Ignored = true;
            }

            return property;
        }
    }
}
