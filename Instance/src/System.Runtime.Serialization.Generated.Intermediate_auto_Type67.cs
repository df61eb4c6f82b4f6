/*
 * Writes an IdentityProviderService as a JSON object with one member, PassiveAuthEndpoint, written
 * through WriteUri under memberNames[0].
 */
#nullable disable
#pragma warning disable 1591
[System.Runtime.CompilerServices.__BlockReflection]
public static class Type67{public static void WriteIdentityProviderServiceToJson(System.Runtime.Serialization.XmlWriterDelegator writer,object obj,System.Runtime.Serialization.Json.XmlObjectSerializerWriteContextComplexJson context,System.Runtime.Serialization.ClassDataContract classContract,System.Xml.XmlDictionaryString[] memberNames){Microsoft.Identity.Client.Internal.Instance.IdentityProviderService service = (Microsoft.Identity.Client.Internal.Instance.IdentityProviderService)obj;
        // The count rises by one, matching the one member written.
        context.IncrementItemCount(1);
        context.WriteUri(writer, service.PassiveAuthEndpoint, memberNames[0], null);
    }
}
