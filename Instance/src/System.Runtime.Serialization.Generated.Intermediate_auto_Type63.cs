/*
 * Writes a DrsMetadataResponse to a JSON-backed XML writer as six members, in the order of
 * memberNames[0] to memberNames[5]. Claims, CorrelationId, Error and ErrorDescription go through
 * context.WriteString. ErrorCodes and IdentityProviderService each get their own start and end
 * element, and inside it are written either as null or through InternalSerializeReference. The
 * item count rises by five at the start and by one more before the last member, six in all.
 */
#nullable disable
#pragma warning disable 1591
[System.Runtime.CompilerServices.__BlockReflection]
public static class Type63{public static void WriteDrsMetadataResponseToJson(System.Runtime.Serialization.XmlWriterDelegator writer,object obj,System.Runtime.Serialization.Json.XmlObjectSerializerWriteContextComplexJson context,System.Runtime.Serialization.ClassDataContract classContract,System.Xml.XmlDictionaryString[] memberNames){Microsoft.Identity.Client.Internal.Instance.DrsMetadataResponse response = (Microsoft.Identity.Client.Internal.Instance.DrsMetadataResponse)obj;
        context.IncrementItemCount(5);
        context.WriteString(writer, response.Claims, memberNames[0], null);
        context.WriteString(writer, response.CorrelationId, memberNames[1], null);
        context.WriteString(writer, response.Error, memberNames[2], null);
        writer.WriteStartElement(memberNames[3], null);
        string[] errorCodes = response.ErrorCodes;
        if (errorCodes == null)
            {
                context.WriteNull(writer, typeof(string[]), true);
            }
        else
            {
                // The third argument is true only when the value's runtime type handle equals the
                // declared string[] handle.
                context.InternalSerializeReference(writer, errorCodes, errorCodes.GetType().TypeHandle.Equals(typeof(string[]).TypeHandle), false, -3, typeof(string[]).TypeHandle);
            }
        // Both branches leave the element open, so this single end element closes either the null
        // marker or the serialized array.
        writer.WriteEndElement();
        context.WriteString(writer, response.ErrorDescription, memberNames[4], null);
        context.IncrementItemCount(1);
        writer.WriteStartElement(memberNames[5], null);
        Microsoft.Identity.Client.Internal.Instance.IdentityProviderService identityProviderService = response.IdentityProviderService;
        if (identityProviderService == null)
            {
                context.WriteNull(writer, typeof(Microsoft.Identity.Client.Internal.Instance.IdentityProviderService), true);
            }
        else
            {
                context.InternalSerializeReference(writer, identityProviderService, identityProviderService.GetType().TypeHandle.Equals(typeof(Microsoft.Identity.Client.Internal.Instance.IdentityProviderService).TypeHandle), false, -3, typeof(Microsoft.Identity.Client.Internal.Instance.IdentityProviderService).TypeHandle);
            }
        writer.WriteEndElement();
    }
}
