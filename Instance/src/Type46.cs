/*
 * Writes a List<LinksList> as a JSON array whose element carries type="array". Entries are visited
 * in list order through the list's enumerator. Each entry gets its own item element, and inside it
 * the context writes either null or the serialized LinksList.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Runtime;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security;

using Microsoft.Identity.Client.Internal.Instance;
using Microsoft.Identity.Client.Internal.OAuth2;


[System.Runtime.CompilerServices.__BlockReflection]
public static class Type46
{
    public static void WriteArrayOflinksToJson(System.Runtime.Serialization.XmlWriterDelegator writer, object obj, System.Runtime.Serialization.Json.XmlObjectSerializerWriteContextComplexJson context, System.Runtime.Serialization.CollectionDataContract collectionContract)
    {
        List<LinksList> objSerialized = (List<LinksList>)obj;
        XmlDictionaryString itemName = context.CollectionItemName;
        // Counts every entry against the context's item quota before any of them is written.
        context.IncrementCollectionCountGeneric<LinksList>(writer, objSerialized);
        List<LinksList>.Enumerator enumerator = objSerialized.GetEnumerator();
        // Attributes must be written before any child content, so the array marker is set before
        // the loop writes items.
        writer.WriteAttributeString(null, "type", "", "array");
        while (enumerator.MoveNext())
        {
            LinksList item = enumerator.Current;
            // Unlike the string-array writer, each entry needs an explicit item element, because
            // the context writes only its content.
            writer.WriteStartElement(itemName, null);
            if (item == null)
                context.WriteNull(writer, typeof(LinksList), true);
            else                
                context.InternalSerializeReference(writer, item, item.GetType().TypeHandle.Equals(typeof(LinksList).TypeHandle), false, -3, typeof(LinksList).TypeHandle);
            
            writer.WriteEndElement();
        }
    }
}
