/*
 * Writes a LinksList as JSON with two string members, href and then rel, using the names at
 * memberNames[0] and memberNames[1] and writing each through context.WriteString.
 */
using System.Xml;
using System.Runtime;
using System.Runtime.Serialization.Json;
using System.Security;

using Microsoft.Identity.Client.Internal.Instance;
using Microsoft.Identity.Client.Internal.OAuth2;


[System.Runtime.CompilerServices.__BlockReflection]
public static class Type51
{
    public static void WritelinksToJson(System.Runtime.Serialization.XmlWriterDelegator writer, object obj, System.Runtime.Serialization.Json.XmlObjectSerializerWriteContextComplexJson context, System.Runtime.Serialization.ClassDataContract dataContract, XmlDictionaryString[] memberNames)
    {
        LinksList objSerialized = (LinksList)obj;
        // Counts both members against the context's item quota before either is written.
        context.IncrementItemCount(2);
        context.WriteString(writer, objSerialized.Href, memberNames[0], null);
        context.WriteString(writer, objSerialized.Rel, memberNames[1], null);
    }
}
