/*
 * Maps the JSON "$type" name to a CLR class and back. A name is the class name with the postfix
 * removed; it is matched case-insensitively on read and written with a lowercased first letter.
 * The table is built once, from the assemblies loaded when the binder is constructed.
 */
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PriteRix.WebSockets
{
    public class WebSocketDefaultSerializationBinder : ISerializationBinder
    {
        private readonly string _postfix;
        
        private readonly System.Collections.Generic.Dictionary<string, Type> _typeMap;
        
        public WebSocketDefaultSerializationBinder(string[] messageNamespaces, string postfix)
        {
            if (messageNamespaces == null) throw new ArgumentNullException(nameof(messageNamespaces));
            
            _postfix = postfix;
            
            // Candidates are public, non-static classes in any namespace that starts with a given
            // prefix, excluding a class named exactly the postfix. With postfix "Message",
            // ChatMessage gets the key "chat". Two classes that reduce to the same key make
            // ToDictionary throw.
            _typeMap = AppDomain.CurrentDomain
                .GetAssemblies()
                .SelectMany(asm => asm.GetTypes())
                .Where(t => t.IsClass && t.IsVisible && t.Namespace != null && (!t.IsAbstract || !t.IsSealed) && t.Name != _postfix &&
                            messageNamespaces.Any(n => t.Namespace.StartsWith(n)))
                .ToDictionary(t => t.Name.Replace(_postfix, "").ToLowerInvariant());
        }
        
        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            assemblyName = null;
            // ChatMessage is written as "chat". Replace removes every occurrence of the postfix,
            // not only a trailing one.
            typeName = serializedType.Name?.Length > 0
                ? serializedType.Name.First().ToString().ToLowerInvariant() + serializedType.Name.Substring(1).Replace(_postfix, "")
                : "";
        }

        public Type BindToType(string assemblyName, string typeName)
        {
            // The lookup is lowercased, so "Chat" and "chat" both resolve. An unknown name throws,
            // and HandleMessage logs it.
            if (!_typeMap.TryGetValue(typeName.ToLowerInvariant(), out var type))
                throw new Exception("Unsupported message type: " + typeName + ".");
            
            return type;
        }
    }
}
