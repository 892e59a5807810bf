/*
 * Rewrites references to configured source types so they point at their target types, as one
 * visitor step over a Mono.Cecil assembly. The Visit overrides check the places a type can appear
 * against the configuration via MatchingConfigurationFor. These are base, field, return, property,
 * parameter and local types, declaring types, generic arguments and constraints, and an
 * instruction's type operand. A match is replaced with ApplyTypeReferenceUpdating's result, logged
 * through the shared updateContext listener and reported with ReportUpdateApplied. Whether
 * base.Visit runs first, only when nothing matched, or not at all decides which inner parts are
 * still visited.
 */
using System;
using System.Linq;
using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;
using VisitorContext = Unity.Cecil.Visitor.Context;

namespace AssemblyUpdater.Steps
{
    public class TypeReferenceUpdater : AssemblyUpdaterStepBase
    {
        protected override void Visit(TypeDefinition typeDefinition, VisitorContext context)
        {
            // A type without a base type yields null here, which MatchingConfigurationFor treats
            // as no match.
            var config = MatchingConfigurationFor(typeDefinition.BaseType);

            if (config != null)
            {
                var oldTypeName = typeDefinition.BaseType.FullName;
                typeDefinition.BaseType = ApplyTypeReferenceUpdating(config, typeDefinition.BaseType);
                updateContext.Listener.Log(LogLevel.Info,
                    "Type reference '{0}' replaced with '{1}' as base type of '{2}'.", oldTypeName,
                    typeDefinition.BaseType.FullName, typeDefinition.FullName);
                ReportUpdateApplied(config.ForceUpdateRound);
            }

            // The type's members are visited whether or not its base type was replaced.
            base.Visit(typeDefinition, context);
        }

        protected override void Visit(FieldReference fieldReference, VisitorContext context)
        {
            var declaringType = fieldReference.DeclaringType;
            var config = MatchingConfigurationFor(declaringType);

            // Once the declaring type is replaced, the field reference is not visited any further,
            // so its inner parts are only examined when nothing matched.
            if (config == null)
            {
                base.Visit(fieldReference, context);
                return;
            }

            var oldTypeName = fieldReference.DeclaringType.FullName;
            fieldReference.DeclaringType = ApplyTypeReferenceUpdating(config, declaringType);

            updateContext.Listener.Log(LogLevel.Info,
                                       "Type reference '{0}' replaced with '{1}' in '{2}'.", oldTypeName,
                                       fieldReference.DeclaringType.FullName, context.ReferenceSiteDetails());

            ReportUpdateApplied(config.ForceUpdateRound);
        }

        protected override void Visit(FieldDefinition fieldDefinition, VisitorContext context)
        {
            var fieldType = fieldDefinition.FieldType;
            // Matching uses the element type, so a field of type Old[] can match Old, yet the
            // whole field type is what is passed on for replacement.
            var config = MatchingConfigurationFor(fieldType.GetElementType());

            if (config == null)
            {
                base.Visit(fieldDefinition, context);
                return;
            }

            var oldType = fieldDefinition.FieldType.FullName;
            fieldDefinition.FieldType = ApplyTypeReferenceUpdating(config, fieldType);
            updateContext.Listener.Log(LogLevel.Info,
                                       "Type reference '{0}' replaced with '{1}' as the field type of '{2}'.", oldType,
                                       fieldDefinition.FieldType.FullName, fieldDefinition);

            ReportUpdateApplied(config.ForceUpdateRound);
        }

        protected override void Visit(GenericInstanceType genericInstanceType, VisitorContext context)
        {
            // Arguments are checked and replaced in place one by one, so several arguments of one
            // instance can be updated and reported separately.
            for (var i = 0; i < genericInstanceType.GenericArguments.Count; ++i)
            {
                var config = MatchingConfigurationFor(genericInstanceType.GenericArguments[i]);

                if (config == null)
                    continue;

                var oldArg = genericInstanceType.GenericArguments[i].FullName;
                // The instance is described before the argument is swapped, so the log names the
                // type as it was.
                var oldInstanceTypeDescription = genericInstanceType.ToString();
                genericInstanceType.GenericArguments[i] = ApplyTypeReferenceUpdating(config, genericInstanceType.GenericArguments[i]);
                updateContext.Listener.Log(LogLevel.Info,
                    "Type reference '{0}' replaced with '{1}' as a generic parameter type in '{2}'.", 
                    oldArg, 
                    genericInstanceType.GenericArguments[i].FullName,
                    oldInstanceTypeDescription);

                ReportUpdateApplied(config.ForceUpdateRound);
            }

            // Arguments that are generic instances themselves are visited below, so their
            // arguments are matched too.
            base.Visit(genericInstanceType, context);
        }

        protected override void Visit(MethodDefinition methodDefinition, VisitorContext context)
        {
            // Parameters and the body are visited before the return type is rewritten. The log
            // still shows the old return type because the new one is assigned only afterwards.
            base.Visit(methodDefinition, context);

            var returnType = methodDefinition.ReturnType;
            var config = MatchingConfigurationFor(returnType.GetElementType());

            if (config == null)
                return;

            var updatedType = ApplyTypeReferenceUpdating(config, returnType);
            updateContext.Listener.Log(LogLevel.Info,
                                       "Type reference '{0}' replaced with '{1}' as the return type of '{2}'.", returnType.FullName,
                                       updatedType.FullName, methodDefinition);

            methodDefinition.ReturnType = updatedType;
            ReportUpdateApplied(config.ForceUpdateRound);
        }

        protected override void Visit(MethodReference methodReference, VisitorContext context)
        {
            // genericInstanceMethods just pulls in a MethodDefinition which we'll update separately
            if (methodReference.IsGenericInstance && !methodReference.IsDefinition)
            {
                base.Visit(methodReference, context);
                return;
            }

            // References match the return type as is, without GetElementType. Return and declaring
            // types are checked independently, so one reference can report two updates.
            var config = MatchingConfigurationFor(methodReference.ReturnType);
            if (config != null)
            {
                var updatedType = ApplyTypeReferenceUpdating(config, methodReference.ReturnType);
                updateContext.Listener.Log(LogLevel.Info,
                                           "Type reference '{0}' replaced with '{1}' as return type of '{2}' in '{3}'.",
                                           methodReference.ReturnType.FullName, updatedType.FullName, methodReference,
                                           context.ReferenceSiteDetails());

                methodReference.ReturnType = updatedType;
                ReportUpdateApplied(config.ForceUpdateRound);
            }

            config = MatchingConfigurationFor(methodReference.DeclaringType);
            if (config != null)
            {
                var updatedType = ApplyTypeReferenceUpdating(config, methodReference.DeclaringType);
                updateContext.Listener.Log(LogLevel.Info,
                                           "Type reference '{0}' replaced with '{1}' as the declaring type of '{2}' in '{3}'.",
                                           methodReference.DeclaringType.FullName, updatedType.FullName, methodReference,
                                           context.ReferenceSiteDetails());

                methodReference.DeclaringType = updatedType;
                ReportUpdateApplied(config.ForceUpdateRound);
            }

            // The base visit follows whether or not anything was replaced.
            base.Visit(methodReference, context);
        }

        protected override void Visit(PropertyDefinition propertyDefinition, VisitorContext context)
        {
            // As with method definitions, the base visit runs before the property type is checked
            // and replaced.
            base.Visit(propertyDefinition, context);

            var propertyType = propertyDefinition.PropertyType;
            var config = MatchingConfigurationFor(propertyType.GetElementType());

            if (config == null)
                return;

            var updatedType = ApplyTypeReferenceUpdating(config, propertyType);
            updateContext.Listener.Log(LogLevel.Info,
                                       "Type reference '{0}' replaced with '{1}' as the property type of '{2}'.", propertyType.FullName,
                                       updatedType.FullName, propertyDefinition);

            propertyDefinition.PropertyType = updatedType;
            ReportUpdateApplied(config.ForceUpdateRound);
        }

        protected override void Visit(ParameterDefinition parameterDefinition, VisitorContext context)
        {
            var config = MatchingConfigurationFor(parameterDefinition.ParameterType.GetElementType());

            // When the parameter type is replaced, base.Visit is skipped for this parameter.
            if (config == null)
            {
                base.Visit(parameterDefinition, context);
                return;
            }

            var updatedType = ApplyTypeReferenceUpdating(config, parameterDefinition.ParameterType);
            updateContext.Listener.Log(LogLevel.Info,
                                       "Type reference '{0}' replaced with '{1}' in '{2}' parameter type of {3}.",
                                       parameterDefinition.ParameterType.FullName, updatedType.FullName, parameterDefinition.Name,
                                       parameterDefinition.Method);

            parameterDefinition.ParameterType = updatedType;
            ReportUpdateApplied(config.ForceUpdateRound);
        }

        protected override void Visit(VariableDefinition variableDefinition, VisitorContext context)
        {
            var config = MatchingConfigurationFor(variableDefinition.VariableType.GetElementType());

            // Same rule as for parameters: a replaced local is not visited further.
            if (config == null)
            {
                base.Visit(variableDefinition, context);
                return;
            }

            var updatedType = ApplyTypeReferenceUpdating(config, variableDefinition.VariableType);
            updateContext.Listener.Log(LogLevel.Info,
                                       "Type reference '{0}' replaced with '{1}' as type of local variable in '{2}'.",
                                       variableDefinition.VariableType.FullName, updatedType.FullName, context.ReferenceSiteDetails());

            variableDefinition.VariableType = updatedType;

            ReportUpdateApplied(config.ForceUpdateRound);
        }

        protected override void Visit(GenericParameter genericParameter, VisitorContext context)
        {
            // Constraints are replaced in place by index, and this override does not call
            // base.Visit.
            for (var i = 0; i < genericParameter.Constraints.Count; ++i)
            {
                var config = MatchingConfigurationFor(genericParameter.Constraints[i]);
                if (config == null)
                    continue;

                var updatedType = ApplyTypeReferenceUpdating(config, genericParameter.Constraints[i]);
                updateContext.Listener.Log(LogLevel.Info,
                                           "Type reference '{0}' replaced with '{1}' in generic constraint of '{2}'.",
                                           genericParameter.Constraints[i].FullName, updatedType.FullName,
                                           genericParameter.Owner.HumanReadableName());
                genericParameter.Constraints[i] = updatedType;
                ReportUpdateApplied(config.ForceUpdateRound);
            }
        }

        protected override void Visit(TypeReference typeReference, VisitorContext context)
        {
            // Only references in the NewInstanceType role are handled, and in that role
            // context.Data is taken to be the instruction holding the type. Every other role
            // returns without visiting.
            if (context.Role != Role.NewInstanceType)
                return;

            var config = MatchingConfigurationFor(typeReference);

            if (config == null)
                return;

            var instruction = (Instruction)context.Data;

            var updatedType = ApplyTypeReferenceUpdating(config, typeReference);
            updateContext.Listener.Log(LogLevel.Info,
                                       "Type reference '{0}' replaced with '{1}' in '{2}'.",
                                       typeReference.FullName, updatedType.FullName, context.ReferenceSiteDetails());

            // ApplyTypeReferenceUpdating returns a separate reference, so the new type takes
            // effect only once it is stored as the instruction's operand.
            instruction.Operand = updatedType;
            ReportUpdateApplied(config.ForceUpdateRound);
        }

        /// <summary>
        /// Builds the replacement by turning the configured target into a reference in the
        /// original's module, under the scope from ResolveResolvingScope, and resolving it to a
        /// definition. That definition is imported into the updated assembly's main module and
        /// given the original's type modifiers. When resolution fails, an error is logged and the
        /// original reference is returned unchanged.
        /// </summary>
        TypeReference ApplyTypeReferenceUpdating(TypeReferenceUpdateConfig config, TypeReference typeReference)
        {
            var target = config.Target;
            var resolvingScope = ResolveResolvingScope(target, typeReference.Scope);

            var targetTypeReference = config.Target.AsTypeReference(typeReference.Module, resolvingScope);
            var resolvedTarget = targetTypeReference.Resolve();
            if (resolvedTarget == null)
            {
                updateContext.Listener.Log(LogLevel.Error, "Failed to resolve type '{0}' referenced in configuration: {1}", typeReference, config);
                return typeReference;
            }

            // Importing gives a reference owned by the main module of the assembly being updated,
            // which Cecil expects before the reference is stored into that module's metadata.
            var importedReference = updateContext.Assembly.MainModule.ImportReference(resolvedTarget);
            
            return importedReference.WithSameTypeModifiersAs(typeReference);
        }

        /// <summary>
        /// Searches for a config whose Source matches the type itself, then each enclosing type in
        /// turn via DeclaringType. A direct match returns the stored config. A match on the
        /// immediately enclosing type returns a new config that nests the inner spec under both
        /// Source and Target. For example, with Old.Outer configured as New.Outer, a reference to
        /// Old.Outer/Inner yields Source Old.Outer/Inner and Target New.Outer/Inner.
        /// </summary>
        TypeReferenceUpdateConfig MatchingConfigurationFor(TypeReference type)
        {
            if (type == null) return null;

            var other = type.AsReferenceSpec();
            var curr = other;
            var original = type;

            while (type != null)
            {
                // SingleOrDefault throws when more than one configured Source matches the same
                // spec, so each type may match at most one entry.
                var match = updateContext.Configuration.TypesToReplace.SingleOrDefault(c => c.Source.Matches(other));
                if (match != null)
                {
                    // Detaching curr from its enclosing spec lets Concat hang the configured
                    // Source or Target in that place.
                    curr.DeclaringType = null;
                    return original == type ? match : new TypeReferenceUpdateConfig(Concat(match.Source, curr), Concat(match.Target, curr));
                }

                type = type.DeclaringType;

                // curr trails other by one level, so it holds the spec just inside the one checked
                // next.
                curr = other;
                other = other.DeclaringType;
            }
            return null;
        }

        /// <summary>
        /// Copies remainder, walks to the outermost declaring spec of the copy and hangs a copy of
        /// root there. For example, remainder Inner with root New.Outer gives New.Outer/Inner.
        /// </summary>
        TypeReferenceSpec Concat(TypeReferenceSpec root, TypeReferenceSpec remainder)
        {
            var newSpec = new TypeReferenceSpec(remainder);
            var deepestNested = newSpec;
            while (deepestNested.HasDeclaringType) deepestNested = deepestNested.DeclaringType;
            deepestNested.DeclaringType = new TypeReferenceSpec(root);
            return newSpec;
        }
    }

}
