/*
 * Maps JSON type names to message classes and back for Json.NET type-name handling. The
 * constructor scans every loaded assembly once for visible, non-static classes whose namespace
 * starts with one of the given prefixes, and keys each by its name with the postfix removed, in
 * lower case. BindToName writes the reverse form, with only the first letter lowered, and
 * BindToType lower-cases the incoming name before the lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Serialization;

namespace Eft.Launcher.Services.BackendService.WebSocket.Settings
{
  public class WebSocketDefaultSerializationBinder : ISerializationBinder
  {
    private readonly Dictionary<string, Type> _nameToType;
    private readonly string _postfix;

    public WebSocketDefaultSerializationBinder(string[] messageNamespaces, string postfix)
    {
      _postfix = postfix;
      // Skipping the class whose name equals the postfix drops the base class itself; two classes
      // that reduce to the same key make ToDictionary throw.
      _nameToType = AppDomain.CurrentDomain.GetAssemblies()
                             .SelectMany(asm => asm.GetTypes())
                             .Where(t => t.IsClass &&
                                         t.IsVisible &&
                                         t.Namespace != null &&
                                         !(t.IsAbstract && t.IsSealed) &&
                                         t.Name != _postfix &&
                                         messageNamespaces.Any(n => t.Namespace.StartsWith(n)))
                             .ToDictionary(t => t.Name.Replace(_postfix, "").ToLowerInvariant());
    }

    public void BindToName(Type serializedType, out string assemblyName, out string typeName)
    {
      assemblyName = null;
      // Replace removes the postfix wherever it appears. For example, QueueStatusWsMessage with
      // postfix WsMessage becomes "queueStatus", which BindToType looks up as "queuestatus".
      typeName = serializedType.Name?.Length > 0
                   ? serializedType.Name.First().ToString().ToLowerInvariant() + serializedType.Name.Substring(1).Replace(_postfix, "")
                   : "";
    }

    public Type BindToType(string assemblyName, string typeName)
    {
      // An unknown name throws a plain Exception instead of returning null; assemblyName is not
      // used.
      if (!_nameToType.TryGetValue(typeName.ToLowerInvariant(), out var type))
        throw new Exception(nameof(typeName) + ": " + typeName + " - no such type was found");
      return type;
    }
  }
}
