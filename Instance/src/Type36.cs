/*
 * Writes a string[] as a JSON array. The array element is marked with type="array", and each entry
 * is written through context.WriteString as an item named by the context's collection item name.
 */
using System.Xml;
using System.Runtime;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security;

using Microsoft.Identity.Client.Internal.Instance;
using Microsoft.Identity.Client.Internal.OAuth2;


[System.Runtime.CompilerServices.__BlockReflection]
public static class Type36
{
    public static void WriteArrayOfstringToJson(System.Runtime.Serialization.XmlWriterDelegator writer, object obj, System.Runtime.Serialization.Json.XmlObjectSerializerWriteContextComplexJson context, System.Runtime.Serialization.CollectionDataContract collectionContract)
    {
        string[] objSerialized = (string[])obj;
        XmlDictionaryString itemName = context.CollectionItemName;
        // Counts every entry against the context's item quota before any of them is written.
        context.IncrementArrayCount(writer, objSerialized);
        writer.WriteAttributeString(null, "type", "", "array");
        for (int i = 0; i < objSerialized.Length; i++)
        {
            string item = objSerialized[i];
            context.WriteString(writer, item, itemName, null);
        }
    }
}
