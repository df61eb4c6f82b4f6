/*
 * Writes an OAuth2ResponseBase to JSON through the data-contract JSON write context, emitting five
 * members in the order of memberNames: claims, correlation id, error, error codes and error
 * description. String members go through context.WriteString. The error-code array gets its own
 * member element, and inside it the context writes either null or the serialized array.
 */
using System;
using System.Xml;
using System.Runtime;
using System.Runtime.Serialization.Json;
using System.Security;

using Microsoft.Identity.Client.Internal.Instance;
using Microsoft.Identity.Client.Internal.OAuth2;


[System.Runtime.CompilerServices.__BlockReflection]
public static class Type31
{
    public static void WriteOAuth2ResponseBaseToJson(System.Runtime.Serialization.XmlWriterDelegator writer, object obj, System.Runtime.Serialization.Json.XmlObjectSerializerWriteContextComplexJson context, System.Runtime.Serialization.ClassDataContract dataContract, XmlDictionaryString[] memberNames)
    {
        OAuth2ResponseBase objSerialized = (OAuth2ResponseBase)obj;
        // Counts the five members against the context's item quota before any of them is written.
        context.IncrementItemCount(5);
        context.WriteString(writer, objSerialized.Claims, memberNames[0], null);
        context.WriteString(writer, objSerialized.CorrelationId, memberNames[1], null);
        context.WriteString(writer, objSerialized.Error, memberNames[2], null);
        // Unlike the string members, the array needs an explicit start and end element pair,
        // because the context writes only its content between them.
        writer.WriteStartElement(memberNames[3], null);
        string[] errorCodes = objSerialized.ErrorCodes;
        if (errorCodes == null)
            context.WriteNull(writer, typeof(string[]), true);
        else            
            context.InternalSerializeReference(writer, errorCodes, errorCodes.GetType().TypeHandle.Equals(typeof(string[]).TypeHandle), false, -3, typeof(string[]).TypeHandle);
        
        writer.WriteEndElement();
        context.WriteString(writer, objSerialized.ErrorDescription, memberNames[4], null);
    }
}
