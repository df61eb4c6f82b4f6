/*
 * Writes an AdfsWebFingerResponse to JSON in memberNames order. The five members shared with the
 * OAuth2ResponseBase writer come first, followed by links and subject. Strings go through
 * context.WriteString. The error-code array and the links list each get their own member element,
 * and inside it the context writes either null or the serialized collection.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Runtime;
using System.Runtime.Serialization.Json;
using System.Security;

using Microsoft.Identity.Client.Internal.Instance;
using Microsoft.Identity.Client.Internal.OAuth2;


[System.Runtime.CompilerServices.__BlockReflection]
public static class Type41
{
    public static void WriteAdfsWebFingerResponseToJson(System.Runtime.Serialization.XmlWriterDelegator writer, object obj, System.Runtime.Serialization.Json.XmlObjectSerializerWriteContextComplexJson context, System.Runtime.Serialization.ClassDataContract dataContract, XmlDictionaryString[] memberNames)
    {
        AdfsWebFingerResponse objSerialized = (AdfsWebFingerResponse)obj;
        // The first five members are counted here and the other two at the later call, seven in
        // all.
        context.IncrementItemCount(5);
        context.WriteString(writer, objSerialized.Claims, memberNames[0], null);
        context.WriteString(writer, objSerialized.CorrelationId, memberNames[1], null);
        context.WriteString(writer, objSerialized.Error, memberNames[2], null);
        // An explicit start and end pair surrounds the collection, and the context writes only its
        // content between them.
        writer.WriteStartElement(memberNames[3], null);
        string[] errorCodes = objSerialized.ErrorCodes;
        if (errorCodes == null)
            context.WriteNull(writer, typeof(string[]), true);
        else            
            context.InternalSerializeReference(writer, errorCodes, errorCodes.GetType().TypeHandle.Equals(typeof(string[]).TypeHandle), false, -3, typeof(string[]).TypeHandle);
        
        writer.WriteEndElement();
        context.WriteString(writer, objSerialized.ErrorDescription, memberNames[4], null);
        
        context.IncrementItemCount(2);
        
        writer.WriteStartElement(memberNames[5], null);
        List<LinksList> linksObj = objSerialized.Links;
        if (linksObj == null)
            context.WriteNull(writer, typeof(List<LinksList>), true);
        else            
            context.InternalSerializeReference(writer, linksObj, linksObj.GetType().TypeHandle.Equals(typeof(List<LinksList>).TypeHandle), false, -3, typeof(List<LinksList>).TypeHandle);
        
        writer.WriteEndElement();
        
        // Subject is written last, at index 6, which matches the member order the reader expects.
        context.WriteString(writer, objSerialized.Subject, memberNames[6], null);
    }
}
