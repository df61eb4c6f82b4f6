/*
 * Writes an object[] as a JSON array. The enclosing element gets a type attribute of array. Each
 * entry is then wrapped in the collection's item name and written as null when it is null, or
 * through InternalSerializeReference otherwise.
 */
#nullable disable
#pragma warning disable 1591
[System.Runtime.CompilerServices.__BlockReflection]
public static class Type72{public static void WriteArrayOfanyTypeToJson(System.Runtime.Serialization.XmlWriterDelegator writer,object obj,System.Runtime.Serialization.Json.XmlObjectSerializerWriteContextComplexJson context,System.Runtime.Serialization.CollectionDataContract collectionContract){object[] array = ((object[])obj);
        System.Xml.XmlDictionaryString itemName = context.CollectionItemName;
        context.IncrementArrayCount(writer, array);
        // The attribute has to be written before the first child element, while the enclosing
        // element can still take attributes.
        writer.WriteAttributeString(null, "type", "", "array");
        for (int i = 0; (i < array.Length); i++)
            {
                writer.WriteStartElement(itemName, null);
                object element = array[i];
                if (element == null)
                    {
                        context.WriteNull(writer, typeof(object), true);
                    }
                else
                    {
                        context.InternalSerializeReference(writer, element, element.GetType().TypeHandle.Equals(typeof(object).TypeHandle), false, -3, typeof(object).TypeHandle);
                    }
                writer.WriteEndElement();
            }
    }
}
