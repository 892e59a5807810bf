/*
 * Moves referenced types to a configured namespace, optionally in another assembly. A matching
 * non-definition type reference is renamed in place when the type stays in its assembly. Otherwise
 * a deferred action imports a new reference, adds the assembly reference if it is missing, and
 * passes both references to a chain of handlers, each testing context.Data for one kind of
 * reference site. Custom attribute arguments that hold a moved type are rewritten by swapping in a
 * rebuilt attribute, and generic parameter constraints are visited explicitly, with a guard
 * against re-entering a parameter already being visited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class MoveToNamespace : PostProcessAssemblyUpdaterStepBase
    {
        protected override void Visit(TypeReference typeReference, Context context)
        {
            base.Visit(typeReference, context);
            // Only references are rewritten; a TypeDefinition reaching this point is left as
            // declared.
            if (typeReference.IsDefinition)
                return;
            TypeReferenceSpec candidate = typeReference.AsReferenceSpec();

            // When several entries match, the first in configuration order is used.
            MoveToNamespaceConfig config = updateContext.Configuration.MoveToNamespace.FirstOrDefault(cfg => cfg.Source.Matches(candidate));
            if (config == null) return;

            // This path creates a new reference object and may add an assembly reference to the
            // module, so it is queued as a post-processor instead of changing the model while it
            // is being visited.
            if (config.IsInDifferentAssembly)
            {
                PostProcessors.Add(() =>
                {
                    TypeReference fixedTypeReference = UpdatedTypeReferenceFor(typeReference, config);
                    // The cast relies on the imported reference being scoped to the target
                    // assembly's name.
                    AddReferenceIfRequired((AssemblyNameReference) fixedTypeReference.Scope);
                    ReportUpdateApplied(false);

                    // Handlers are tried in order, and the first one to return true ends the
                    // chain. Each tests context.Data for its own kind of site, so usually only one
                    // applies. The return-type handler always returns false, and the result of the
                    // property handler is ignored.
                    if (HandleReferenceInInstruction(typeReference, fixedTypeReference, context)) return;
                    if (HandleReferenceInGenericParameterConstraint(typeReference, fixedTypeReference, context)) return;
                    if (HandleReferenceInTypeDefinition(typeReference, fixedTypeReference, context)) return;
                    if (HandleReferenceInMethodReturnType(typeReference, fixedTypeReference, context)) return;
                    if (HandleReferenceInMethodReference(typeReference, fixedTypeReference, context)) return;
                    if (HandleReferenceInParameter(typeReference, fixedTypeReference, context)) return;
                    if (HandleReferenceInFieldReference(typeReference, fixedTypeReference, context)) return;
                    if (HandleReferenceInLocalVariableDeclaration(typeReference, fixedTypeReference, context)) return;
                    if (HandleReferenceInGenericInstance(typeReference, fixedTypeReference, context.Data)) return;
                    if (HandleReferenceInPropertyReference(typeReference, fixedTypeReference, context)) ;
                });
            }
            else
            {
                // A move within the same assembly only needs the Namespace property of the
                // existing reference changed, with no new reference object or assembly reference,
                // so it is applied right away.
                string originalFullName = typeReference.FullName;
                typeReference.Namespace = config.Target;
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in '{2}'",
                    originalFullName, typeReference.FullName, context.ReferenceSiteDetails());
                ReportUpdateApplied(false);
            }
        }

        /// <summary>
        /// Covers type operands of IL instructions such as newarr, box or castclass. The operand
        /// must carry the same metadata token as the visited reference; otherwise the next handler
        /// is tried.
        /// </summary>
        private bool HandleReferenceInInstruction(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
        {
            Instruction instruction = context.Data as Instruction;
            if (instruction == null)
                return false;
            TypeReference operand = instruction.Operand as TypeReference;
            if (operand == null || operand.MetadataToken != originalTypeReference.MetadataToken)
                return false;

            updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in '{2}'.", 
                originalTypeReference.FullName, updatedTypeReference.FullName, context.ReferenceSiteDetails());
            instruction.Operand = updatedTypeReference;
            return true;
        }

        /// <summary>
        /// Resolves the target assembly by name through the module's resolver and creates a
        /// reference with the configured namespace and the original simple name in that assembly's
        /// main module. It then imports the reference into the module being updated, which gives a
        /// reference whose scope names the target assembly.
        /// </summary>
        private TypeReference UpdatedTypeReferenceFor(TypeReference typeReference, MoveToNamespaceConfig config)
        {
            AssemblyDefinition assemblyDefinition = updateContext.Assembly.MainModule.AssemblyResolver.Resolve(AssemblyNameReference.Parse(config.NewAssemblyName));
            TypeReference newTypeReference = new TypeReference(
                config.Target,
                typeReference.Name,
                assemblyDefinition.MainModule,
                assemblyDefinition.MainModule);
            TypeReference fixedTypeReference = updateContext.Assembly.MainModule.ImportReference(newTypeReference);
            return fixedTypeReference;
        }

        /// <summary>
        /// Replaces every constraint whose metadata token matches. It returns true whenever the
        /// site is a generic parameter, even if no constraint matched, so the remaining handlers
        /// are skipped.
        /// </summary>
        private bool HandleReferenceInGenericParameterConstraint(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
        {
            GenericParameter genericParameter = context.Data as GenericParameter;
            if (genericParameter == null) return false;

            for (int i = 0; i < genericParameter.Constraints.Count; i++)
            {
                TypeReference constraintReference = genericParameter.Constraints[i];
                if (constraintReference.MetadataToken != originalTypeReference.MetadataToken)
                    continue;
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in generic constraint '{2}' of '{3}'.", 
                    originalTypeReference.FullName, updatedTypeReference.FullName, genericParameter.FullName, genericParameter.Owner);
                genericParameter.Constraints[i] = updatedTypeReference;
            }
            return true;
        }

        /// <summary>
        /// The log entry is written before the checks. The property type, the declaring type or
        /// both may be replaced.
        /// </summary>
        private bool HandleReferenceInPropertyReference(TypeReference typeReference, TypeReference updatedTypeReference, Context context)
        {
            PropertyReference propertyReference = context.Data as PropertyReference;
            if (propertyReference == null) return false;

            updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in '{2}' (property).", 
                typeReference.FullName, updatedTypeReference.FullName, propertyReference.FullName);
            if (propertyReference.PropertyType.MetadataToken == typeReference.MetadataToken)
                propertyReference.PropertyType = updatedTypeReference;
            if (propertyReference.DeclaringType.MetadataToken == typeReference.MetadataToken)
                propertyReference.DeclaringType = updatedTypeReference;
            return true;
        }

        /// <summary>
        /// Replaces the base type and any implemented interface that match, but logs only the base
        /// type change. Returns true for any type-definition site, whether or not anything matched.
        /// </summary>
        private bool HandleReferenceInTypeDefinition(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
        {
            TypeDefinition typeDefinition = context.Data as TypeDefinition;
            if (typeDefinition == null) return false;

            // The site may also be an interface or an attribute of the type, so only the reference
            // that is the base type replaces it.
            if (typeDefinition.BaseType != null && typeDefinition.BaseType.MetadataToken == originalTypeReference.MetadataToken)
            {
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in '{2}' (base type).",
                    typeDefinition.BaseType.FullName, updatedTypeReference.FullName, typeDefinition.FullName);
                typeDefinition.BaseType = updatedTypeReference;
            }
            foreach (InterfaceImplementation implementation in typeDefinition.Interfaces)
            {
                if (implementation.InterfaceType.MetadataToken == originalTypeReference.MetadataToken)
                    implementation.InterfaceType = updatedTypeReference;
            }
            return true;
        }

        /// <summary>
        /// Takes the referencer as an object so the local-variable and method-reference handlers
        /// can also pass a variable type or a method reference. Each matching generic argument is
        /// replaced; e.g. List&lt;Old&gt; becomes List&lt;New&gt; when Old moves.
        /// </summary>
        private bool HandleReferenceInGenericInstance(TypeReference typeReference, TypeReference updatedTypeReference, object referencer)
        {
            IGenericInstance genericInstance = referencer as IGenericInstance;
            if (genericInstance == null) return false;
            Mono.Collections.Generic.Collection<TypeReference> genericArgs = genericInstance.GenericArguments;
            for (int i = 0; i < genericArgs.Count; i++)
            {
                if (genericArgs[i].MetadataToken != typeReference.MetadataToken)
                    continue;
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in '{2}'.", 
                    typeReference.FullName, updatedTypeReference.FullName, genericInstance);
                genericArgs[i] = updatedTypeReference;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when the parameter's own type matches, so a parameter site with
        /// another type falls through to the remaining handlers.
        /// </summary>
        private bool HandleReferenceInParameter(TypeReference typeReference, TypeReference updatedTypeReference, Context context)
        {
            ParameterReference parameterReference = context.Data as ParameterReference;
            if (parameterReference == null || parameterReference.ParameterType.MetadataToken != typeReference.MetadataToken) 
                return false;

            updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in parameter '{2}' ({3}) of {4}.", 
                typeReference.FullName, updatedTypeReference.FullName, parameterReference.Name, parameterReference.Index + 1, context.ReferenceSiteDetails());
            parameterReference.ParameterType = updatedTypeReference;
            return true;
        }

        /// <summary>
        /// Replaces the variable's type when it is the moved type itself, then also rewrites
        /// generic arguments in case that type is a generic instance such as List&lt;Old&gt;. The
        /// result of the inner call is ignored, and the handler returns true for any variable site.
        /// </summary>
        private bool HandleReferenceInLocalVariableDeclaration(TypeReference originalTypeReference, TypeReference updatedTypeReference,
            Context context)
        {
            VariableReference variableReference = context.Data as VariableReference;
            if (variableReference == null) return false;
            if (variableReference.VariableType.MetadataToken == originalTypeReference.MetadataToken)
            {
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in local variable '{2}' of {3}.", 
                    originalTypeReference.FullName, updatedTypeReference.FullName, variableReference, context.ReferenceSiteDetails());
                variableReference.VariableType = updatedTypeReference;
            }

            HandleReferenceInGenericInstance(originalTypeReference, updatedTypeReference, variableReference.VariableType);

            return true;
        }

        private bool HandleReferenceInMethodReturnType(TypeReference originalTypeReference, TypeReference updatedTypeReference,
            Context context)
        {
            MethodReturnType methodReturnType = context.Data as MethodReturnType;
            if (methodReturnType == null) return false;
            // Matched by metadata token, as in the other handlers.
            if (methodReturnType.ReturnType.MetadataToken == originalTypeReference.MetadataToken)
            {
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in return type of '{2}'.", 
                    originalTypeReference.FullName, updatedTypeReference.FullName, methodReturnType.Method);
                methodReturnType.ReturnType = updatedTypeReference;
            }
            //don't return, as the method return type itself might need to be updated
            return false;
        }

        /// <summary>
        /// The declaring type is checked first, so when a field's declaring type and field type
        /// both match, only the declaring type is replaced by this call. Returning false when
        /// neither matches lets the chain continue.
        /// </summary>
        private bool HandleReferenceInFieldReference(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
        {
            FieldReference fieldReference = context.Data as FieldReference;
            if (fieldReference == null) 
                return false;
            
            if (fieldReference.DeclaringType.MetadataToken == originalTypeReference.MetadataToken)
            {
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as the declaring type of field '{2}'.", 
                    originalTypeReference.FullName, updatedTypeReference.FullName, fieldReference.FullName);
                fieldReference.DeclaringType = updatedTypeReference;
                return true;
            }
            if (fieldReference.FieldType.MetadataToken == originalTypeReference.MetadataToken)
            {
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as the field type of '{2}'.", 
                    originalTypeReference.FullName, updatedTypeReference.FullName, fieldReference.FullName);
                fieldReference.FieldType = updatedTypeReference;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Replaces the declaring type when it matches, then the generic arguments when the
        /// reference is a generic instance method. Returns true for any method-reference site, so
        /// later handlers are not tried.
        /// </summary>
        private bool HandleReferenceInMethodReference(TypeReference originalReferenceType, TypeReference updatedTypeReference,
            Context context)
        {
            MethodReference methodReference = context.Data as MethodReference;
            if (methodReference == null)
                return false;
            if (methodReference.DeclaringType.MetadataToken == originalReferenceType.MetadataToken)
            {
                updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' as the declaring type of method '{2}'.", 
                    originalReferenceType.FullName, updatedTypeReference.FullName, methodReference.FullName);
                methodReference.DeclaringType = updatedTypeReference;
            }

            HandleReferenceInGenericInstance(originalReferenceType, updatedTypeReference, methodReference);
            return true;
        }

        /// <summary>
        /// Compares by full assembly name, so repeated moves into the same assembly add the
        /// reference only once.
        /// </summary>
        private void AddReferenceIfRequired(AssemblyNameReference assemblyName)
        {
            if (updateContext.Assembly.MainModule.AssemblyReferences.Any(an => an.FullName == assemblyName.FullName))
                return;
            updateContext.Assembly.MainModule.AssemblyReferences.Add(assemblyName);
        }

        /// <summary>
        /// Sends the attribute's own type through the type-reference path, then builds a copy of
        /// the attribute that carries over its constructor arguments and named properties, swapping
        /// in new values for any that name a moved type. The original is replaced only if at least
        /// one value changed.
        /// </summary>
        protected override void Visit(CustomAttribute customAttribute, Context context)
        {
            // The context data is the element the attribute is applied to, captured here for the
            // deferred remove and add.
            ICustomAttributeProvider owner = (ICustomAttributeProvider)context.Data;
            bool hasChanges = false;
            Visit(customAttribute.Constructor.DeclaringType, context);

            CustomAttribute newCustomAttr = new CustomAttribute(customAttribute.Constructor);
            for (int i = 0; i < customAttribute.ConstructorArguments.Count; i++)
            {
                // A null result means the argument does not name a moved type, so it is copied
                // unchanged.
                var result = HandleCustomAttribute(customAttribute.ConstructorArguments[i], customAttribute, owner);
                if (!result.HasValue) { 
                    newCustomAttr.ConstructorArguments.Add(customAttribute.ConstructorArguments[i]);
                    continue;
                }
                hasChanges = true;
                newCustomAttr.ConstructorArguments.Add(result.Value);
            }

            for (int i = 0; i < customAttribute.Properties.Count; i++)
            {
                CustomAttributeNamedArgument prop = customAttribute.Properties[i];
                var result = HandleCustomAttribute(prop.Argument, customAttribute, owner);
                if (result.HasValue) {
                    prop = new CustomAttributeNamedArgument(customAttribute.Properties[i].Name, result.Value);
                    hasChanges = true;
                }
                newCustomAttr.Properties.Add(prop);
            }

            if (hasChanges)
            {
                PostProcessors.Add(() =>
                {
                    // Remove and re-add the attribute to cause the serialized constructor argument values to be recalculated
                    owner.CustomAttributes.Remove(customAttribute);
                    owner.CustomAttributes.Add(newCustomAttr);
                    ReportUpdateApplied(false);
                });
            }
        }

        /// <summary>
        /// Returns null unless the argument's value is a type reference matching a move entry.
        /// Otherwise it returns a new argument naming the type built by UpdatedTypeReferenceFor,
        /// which always targets the configured new assembly name.
        /// </summary>
        private CustomAttributeArgument? HandleCustomAttribute(CustomAttributeArgument argument, CustomAttribute customAttribute, ICustomAttributeProvider appliedTo)
        {
            TypeReference reference = argument.Value as TypeReference;
            if (reference == null)
                return null;
            var candidate = reference.AsReferenceSpec();
            MoveToNamespaceConfig config = updateContext.Configuration.MoveToNamespace.FirstOrDefault(cfg => cfg.Source.Matches(candidate));
            if (config == null) return null;

            TypeReference fixedTypeReference = UpdatedTypeReferenceFor(reference, config);
            // The argument keeps its declared type (System.Type); only the type it names changes.
            CustomAttributeArgument newArgument = new CustomAttributeArgument(argument.Type, fixedTypeReference);
            updateContext.Listener.Log(LogLevel.Info, "Type reference '{0}' replaced with '{1}' in custom attribute '{2}' applied to '{3}'.", 
                reference.FullName, fixedTypeReference.FullName, customAttribute.AttributeType.FullName, appliedTo);
            return newArgument;
        }

        /// <summary>
        /// Holds the hash codes of the generic parameters on the current visiting path. A parameter
        /// is skipped only while it is already being visited further up that path; once popped, it
        /// can be visited again from another site.
        /// </summary>
        private Stack<long> visitedGenericParameterHashes = new Stack<long>();

        protected override void Visit(GenericParameter genericParameter, Context context)
        {
            // Prevent infinite recursion
            if (visitedGenericParameterHashes.Contains(genericParameter.GetHashCode()))
                return;
            
            visitedGenericParameterHashes.Push(genericParameter.GetHashCode());
            
            base.Visit(genericParameter, context);
            foreach (var constraint in genericParameter.Constraints)
            {
                // Each constraint is visited as a type reference so that moved constraint types
                // reach the deferred handlers.
                VisitTypeReference(constraint, context.GenericParameter(genericParameter));
            }

            // Popped only after all constraints are visited, so the guard covers the whole nested
            // walk beneath this parameter.
            visitedGenericParameterHashes.Pop();
        }

    }
}
