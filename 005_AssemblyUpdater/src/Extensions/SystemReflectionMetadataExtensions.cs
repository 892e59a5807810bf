/*
 * Reads names out of System.Reflection.Metadata handles by looking up the strings they point to in
 * a MetadataReader. It covers method names and the full name of a custom attribute's type, which
 * it reaches through the attribute's constructor handle.
 */
using System.Reflection.Metadata;

namespace AssemblyUpdater.Extensions
{
    public static class SystemReflectionMetadataExtensions
    {
        // MethodDefinition's Name is a handle, so we need to look it up
        public static string Name(this EntityHandle self, MetadataReader reader)
        {
            if (self.Kind == HandleKind.MemberReference)
            {
                var memberRef = reader.GetMemberReference((MemberReferenceHandle)self);
                return reader.GetString(memberRef.Name);
            }

            // Any handle that is not a member reference is cast as a method definition, and the
            // cast throws for any other kind.
            var methodDef = reader.GetMethodDefinition((MethodDefinitionHandle)self);
            return reader.GetString(methodDef.Name);
        }

        public static string FullTypeName(this CustomAttribute self, MetadataReader reader)
        {
            if (self.Constructor.Kind == HandleKind.MemberReference)
            {
                var ctorRef = reader.GetMemberReference((MemberReferenceHandle)self.Constructor);
                // The parent of the constructor reference is taken to be a type reference.
                var declaringType = reader.GetTypeReference((TypeReferenceHandle)ctorRef.Parent);
                return MakeTypeName(reader, declaringType.Namespace, declaringType.Name);
            }
 
            var methodDef = reader.GetMethodDefinition((MethodDefinitionHandle) self.Constructor);
            var typeDef = reader.GetTypeDefinition(methodDef.GetDeclaringType());
            return MakeTypeName(reader, typeDef.Namespace, typeDef.Name);
        }

        static string MakeTypeName(MetadataReader reader, StringHandle namespaceHandle, StringHandle typeNameHandle)
        {
            // A type with an empty namespace comes out with a leading dot, as in ".Foo".
            return reader.GetString(namespaceHandle) + "." + reader.GetString(typeNameHandle);
        }
    }
}
