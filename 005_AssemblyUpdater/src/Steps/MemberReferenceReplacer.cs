/*
 * Redirects IL instruction operands that point at configured methods, property or event accessors,
 * and fields so they point at replacement members in the assembly being updated. Method and field
 * visits act only when the visitor context carries an Instruction. A method reference is first
 * checked as a property accessor, then as an event accessor, then as a plain method. It is then
 * either renamed in place, or a new MethodReference is built with mapped generic parameters,
 * parameters and return type. In that second case the IL edit is queued in PostProcessors, and
 * when it runs it adds pops, an ldnull or numeric conversions so the stack stays balanced.
 * Everything reads and writes the shared updateContext, which holds the configuration, the main
 * module, the log listener and the Cancel flag.
 */
namespace AssemblyUpdater.Steps
{
    using APIUpdater.Framework;
    using APIUpdater.Framework.Configuration;
    using APIUpdater.Framework.Log;
    using APIUpdater.Framework.Util;
    using Mono.Cecil;
    using Mono.Cecil.Cil;
    using Mono.Cecil.Rocks;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using Unity.Cecil.Visitor;

    /// <summary>
    /// Field operands are swapped as soon as they are visited. Method replacements that need more
    /// than a rename are stored as lambdas in the inherited PostProcessors list instead of being
    /// applied inline.
    /// </summary>
    public class MemberReferenceReplacer : PostProcessAssemblyUpdaterStepBase
    {
        /// <summary>
        /// Virtual, so a subclass can supply its own set of replacements. Each lookup below
        /// enumerates this property again.
        /// </summary>
        protected virtual IEnumerable<MemberReferenceReplacementConfig> ConfiguredUpdates => updateContext.Configuration.MemberReferencesToReplace;

        protected override void Visit(PropertyDefinition propertyDefinition, Context context)
        {
            // Only the property type and its attributes are walked here; accessor bodies are not
            // edited from this method.
            VisitTypeReference(propertyDefinition.PropertyType, context.ReturnType(propertyDefinition));

            foreach (var ca in propertyDefinition.CustomAttributes)
                Visit(ca, context.Attribute(propertyDefinition));
        }

        protected override void Visit(EventDefinition eventDefinition, Context context)
        {
            VisitTypeReference(eventDefinition.EventType, context.ReturnType(eventDefinition));

            foreach (var ca in eventDefinition.CustomAttributes)
                Visit(ca, context.Attribute(eventDefinition));
        }

        protected override void Visit(MethodReference methodReference, Context context)
        {
            // Method references outside an instruction operand, such as those reached through
            // attributes or signatures, are left unchanged.
            var inst = context.Data as Instruction;
            if (inst == null)
                return;

            var replacement = MemberReferenceReplacementFor(methodReference);

            if (replacement == null)
                return;

            // updatedName is used only by the simple-rename path below.
            var updatedName = methodReference.FixMethodName(replacement.Target.MemberName);

            // If it's a simple replacement, just chage the name of the target method
            var isSimpleReplacement = !methodReference.IsGenericInstance && replacement.IsSimpleNameReplacement() &&
                (methodReference.ReturnType.Name == replacement.Target.ElementType.EntityName || replacement.Target.ElementType.IsWildcard());

            if (isSimpleReplacement)
            {
                // The instruction is repointed at once with no post-processor, so no stack
                // rebalancing or numeric conversion runs on this path.
                var updatedMethodReference = methodReference.CloneWithName(updatedName);
                inst.Operand = updatedMethodReference;

                updateContext.Listener.Log(LogLevel.Debug, "Member replacement to '{0}' replaced with '{1}' in method '{2} ({3})'.", methodReference.FullName, updatedMethodReference.FullName, MethodBodyFrom(context).Method.FullName, inst);
                ReportUpdateApplied(replacement.ForceUpdateRound);
                return;
            }

            // Null means the target type could not be resolved; ResolveTypeDefinition has already
            // logged the error and set Cancel.
            var resolvedTargetType = ResolvedTargetType(replacement, methodReference);
            if (resolvedTargetType == null)
                return;

            var resolvedTarget = ResolveReplacement(replacement, resolvedTargetType, methodReference);
            if (resolvedTarget == null)
            {
                // The calling method's full name and debug information are logged so the failing
                // call site can be found; the instruction keeps its original operand.
                updateContext.Listener.Log(LogLevel.Error, "Failed to resolve replacement method {0} in{3}{1}{3}\t{2}", replacement.Target, MethodBodyFrom(context).Method.FullName, MethodBodyFrom(context).Method.DebugInformation, Environment.NewLine);
                return;
            }

            // ApplyReplacement only queues the IL edit, but the update round is reported here
            // right away.
            ApplyReplacement(methodReference, replacement, context, resolvedTarget, inst);

            ReportUpdateApplied(replacement.ForceUpdateRound);
        }

        protected override void Visit(FieldReference fieldReference, Context context)
        {
            var inst = context.Data as Instruction;
            if (inst == null)
                return;

            // The field is turned into a reference spec so it can be matched against configured
            // sources.
            var refSpec = fieldReference.AsReferenceSpec();

            // SingleOrDefault throws if two configured sources match the same field, so
            // configurations must not overlap.
            var replacement = ConfiguredUpdates.SingleOrDefault(c => c.Source.Matches(refSpec));

            if (replacement == null)
                return;

            // The member name is compared exactly as well, in addition to the spec match.
            if (fieldReference.Name != replacement.Source.MemberName)
                return;

            var updatedName = replacement.Target.MemberName;

            var resolvedTargetType = ResolvedTargetType(replacement, fieldReference);
            if (resolvedTargetType == null)
                return;

            // The new reference keeps the original field type and changes only the name and the
            // declaring type. That type is imported into the main module so the operand belongs to
            // the module being written.
            inst.Operand = new FieldReference(updatedName, fieldReference.FieldType, updateContext.Assembly.MainModule.ImportReference(resolvedTargetType));

            updateContext.Listener.Log(LogLevel.Debug, "Field reference '{0}' replaced with '{1}' in method '{2} ({3})'.", fieldReference.FullName, inst.Operand, MethodBodyFrom(context).Method.FullName, inst);
            ReportUpdateApplied(replacement.ForceUpdateRound);
        }

        private MemberReferenceReplacementConfig MemberReferenceReplacementFor(MethodReference methodReference)
        {
            // Property and event lookups are tried only when the declaring type resolves; if it
            // does not, a warning is logged and the plain method lookup still runs.
            var typeDef = ResolveIgnoringAssemblyResolutionFailures(methodReference.DeclaringType);
            if (typeDef != null)
            {
                // A property or event configuration takes priority over a method configuration for
                // the same accessor.
                var replacement = MemberReferenceReplacementForProperty(methodReference) ?? MemberReferenceReplacementForEvent(methodReference, typeDef);
                if (replacement != null)
                    return replacement;
            }
            else
                updateContext.Listener.Log(LogLevel.Warning, "Failed to resolve type {0} while checking whether member {1} is a property/event", methodReference.DeclaringType.FullName,
                    methodReference.FullName);

            // GetElementMethod strips any generic instantiation, so the spec describes the open
            // method. When the reference declares generic parameters, their names are copied in so
            // configured generic signatures can match.
            var method = methodReference.GetElementMethod().AsReferenceSpec();
            if (methodReference.HasGenericParameters)
            {
                method.GenericArguments = methodReference.GenericParameters.Select(ga => ga.Name).ToList();
            }

            // Only method configurations are considered. More than one match throws.
            return ConfiguredUpdates.Where(c => c.Source.IsMethod).SingleOrDefault(c => c.Source.Matches(method));
        }

        private MemberReferenceReplacementConfig MemberReferenceReplacementForProperty(MethodReference method)
        {
            var typeDef = ResolveIgnoringAssemblyResolutionFailures(method.DeclaringType);
            if (typeDef == null)
            {
                updateContext.Listener.Log(LogLevel.Warning, "Failed to resolve type {0} while checking whether member {1} is a property", method.DeclaringType.FullName,
                    method.FullName);
                return null;
            }

            // A method counts as an accessor when its name equals the getter or setter name of any
            // property on the resolved type, for example get_Foo. The first such property is used.
            var property = typeDef.Properties.FirstOrDefault(p => p.GetMethod?.Name == method.Name || p.SetMethod?.Name == method.Name);
            if (property == null)
                return null;

            // The spec is built from the property's name and type rather than the accessor's,
            // because property configurations describe the property itself.
            var propertyToFind = new MemberReferenceSpec(method.DeclaringType.AsReferenceSpec(), property.Name, property.PropertyType.AsReferenceSpec(), false);

            return ConfiguredUpdates.Where(c => !c.Source.IsMethod).SingleOrDefault(c => c.Source.Matches(propertyToFind));
        }

        private MemberReferenceReplacementConfig MemberReferenceReplacementForEvent(MethodReference method, TypeDefinition resolvedType)
        {
            // Works like the property lookup, but for add and remove accessors. The type has
            // already been resolved by the caller.
            var eventDef = resolvedType.Events.FirstOrDefault(p => p.AddMethod?.Name == method.Name || p.RemoveMethod?.Name == method.Name);
            if (eventDef == null)
                return null;

            var eventSpec = new MemberReferenceSpec(method.DeclaringType.AsReferenceSpec(), eventDef.Name, eventDef.EventType.AsReferenceSpec(), false);

            return ConfiguredUpdates.Where(c => !c.Source.IsMethod).SingleOrDefault(c => c.Source.Matches(eventSpec));
        }

        /// <summary>
        /// The replacement is resolved to a definition because IsStatic, HasThis and the
        /// extension-method flag decide how the IL is rewritten. If resolution fails, the error is
        /// logged and nothing is queued. The lambda captures inst and context and runs later
        /// against the caller's method body.
        /// </summary>
        protected virtual void ApplyReplacement(MethodReference originalReference, MemberReferenceReplacementConfig configuredReplacement, Context context,
            MethodReference replacement, Instruction inst)
        {
            var resolvedReplacement = replacement.Resolve();
            if (resolvedReplacement == null)
            {
                resolvedReplacement = replacement.Resolve();
                if (resolvedReplacement == null)
                {
                    updateContext.Listener.Log(LogLevel.Error, "Failed to resolve replacement method {0} in{3}{1}{3}\t{2}", configuredReplacement.Target, MethodBodyFrom(context).Method.FullName, MethodBodyFrom(context).Method.DebugInformation, Environment.NewLine);
                    return;
                }
            }
            PostProcessors.Add(() =>
            {
                var methodBody = MethodBodyFrom(context);
                var il = methodBody.GetILProcessor();

                // If the call is an instance call but the replacement is a static member or extension method
                var callReplacingInstanceWithStatic = originalReference.HasThis && resolvedReplacement.IsStatic;
                // An instance call becomes a static call. A plain static method has no receiver,
                // so the receiver already on the stack is popped. An extension method takes the
                // receiver as its first argument, so it stays.
                if (callReplacingInstanceWithStatic)
                {
                    if (!resolvedReplacement.IsExtensionMethod())
                        il.InsertBefore(inst, Instruction.Create(OpCodes.Pop));
                    // inst is reassigned because the call instruction may be swapped out. The
                    // rebalancing and conversion steps below must anchor on the instruction that
                    // is now in the body.
                    inst = ReplaceInstanceMemberWithStatic(inst, il, replacement);
                }
                else
                {
                    // The replacement is imported into the main module. A generic instance call
                    // gets the original type arguments applied again to the new method.
                    var instRef = updateContext.Assembly.MainModule.ImportReference(replacement);
                    
                    if (originalReference.IsGenericInstance)
                    {
                        instRef = MakeGenericInstanceMethod(originalReference, instRef);
                    }

                    // The calling convention of the element method is aligned with the resolved
                    // definition so the emitted signature agrees with the real target.
                    if (instRef.HasThis != resolvedReplacement.HasThis)
                    {
                        instRef.GetElementMethod().HasThis = resolvedReplacement.HasThis;
                    }

                    inst.Operand = instRef;
                }

                // Both helpers insert instructions relative to inst, so they must run after the
                // operand or instruction has been replaced.
                RebalanceStackIfNeeded(originalReference, replacement, il, inst);
                InjectNumericConversions(originalReference, configuredReplacement, methodBody, inst);

                updateContext.Listener.Log(LogLevel.Debug, "Member '{0}' replaced with '{1}' in method '{2}'.", originalReference.FullName, replacement.FullName,
                    methodBody.Method.FullName);
            });
        }

        /// <summary>
        /// Called only when the original is a generic instance, so the cast holds. Example: a call
        /// Foo&lt;int&gt;() becomes Bar&lt;int&gt;(), with the same type arguments in the same
        /// order.
        /// </summary>
        private static MethodReference MakeGenericInstanceMethod(MethodReference originalMethod, MethodReference replacement)
        {
            var gim = (GenericInstanceMethod)originalMethod;
            var newGm = new GenericInstanceMethod(replacement);
            foreach (var arg in gim.GenericArguments)
            {
                newGm.GenericArguments.Add(arg);
            }

            return newGm;
        }

        private TypeDefinition ResolveIgnoringAssemblyResolutionFailures(TypeReference tbr)
        {
            // Types scoped to a Windows Runtime assembly are skipped without any attempt at
            // resolution, and the result is null.
            var assemblyRef = tbr.Scope as AssemblyNameReference;
            if (assemblyRef?.IsWindowsRuntime ?? false)
                return null;

            try
            {
                // GetElementType strips array, byref and generic instantiation so the underlying
                // definition is what gets resolved. Only AssemblyResolutionException is caught;
                // other exceptions propagate.
                return tbr.GetElementType().Resolve();
            }
            catch (AssemblyResolutionException)
            {
                updateContext.Listener.Log(LogLevel.Warning, "Failed to resolve assembly {0} when resolving type {1}.", assemblyRef.FullName, tbr.FullName);
                return null;
            }
        }

        private void RebalanceStackIfNeeded(MethodReference methodReference, MethodReference resolvedReplacement, ILProcessor il, Instruction insertPoint)
        {
            var voidTypeRef = updateContext.Assembly.MainModule.TypeSystem.Void;
            // If the original call returned void but the replacement returns a value, that value
            // would be left on the stack, so a pop is inserted after the call. The comparison is
            // by full name.
            if (methodReference.ReturnType.FullName == voidTypeRef.FullName && resolvedReplacement.ReturnType.FullName != voidTypeRef.FullName)
            {
                il.InsertAfter(insertPoint, Instruction.Create(OpCodes.Pop));
            }
        }

        /// <summary>
        /// Returns the instruction that now holds the replacement, which is either the original
        /// ldftn or a new call.
        /// </summary>
        private Instruction ReplaceInstanceMemberWithStatic(Instruction inst, ILProcessor ilProcessor, MethodReference resolvedTarget)
        {
            if (inst.OpCode == OpCodes.Ldftn)
            {
                // The extension method is used as a delegate. This means we should not call it but put its method pointer on the stack.
                // So we still need to push 'this' on the stack which was 'popped' by the replaced instruction.
                ilProcessor.InsertBefore(inst, Instruction.Create(OpCodes.Ldnull));
                // ldftn keeps its opcode; only the target method changes.
                inst.Operand = updateContext.Assembly.MainModule.ImportReference(resolvedTarget);
            }
            else
            {
                // A callvirt or other opcode is replaced by call, because the target is static.
                // The new instruction takes the old one's place in the body.
                var newInst = Instruction.Create(OpCodes.Call, updateContext.Assembly.MainModule.ImportReference(resolvedTarget));
                ilProcessor.Replace(inst, newInst);
                inst = newInst;
            }

            return inst;
        }

        protected void InjectNumericConversions(MethodReference methodReference, MemberReferenceReplacementConfig replacement, MethodBody caller, Instruction inst)
        {
            // A wildcard element type gives no concrete type to convert to, so no conversions are
            // injected.
            if (replacement.Target.ElementType.IsWildcard())
                return;

            ImplicitNumericConversionUpdater.InjectConversionsIfRequired(
                updateContext, 
                caller, 
                replacement, 
                inst, 
                methodReference, 
                replacement.Target.ElementType.FullyQualifiedName
            );
        }

        /// <summary>
        /// The parent context's Data must be the MethodDefinition that owns the instruction;
        /// otherwise the cast throws.
        /// </summary>
        protected static MethodBody MethodBodyFrom(Context context) => ((MethodDefinition)context.Parent.Data).Body;

        private TypeReference ResolvedTargetType(MemberReferenceReplacementConfig replacement, MemberReference originalMember)
        {
            // The scope used to build the target type comes from the configured target declaring
            // type and the original member's scope.
            var resolutionScope = ResolveResolvingScope(replacement.Target.DeclaringType, originalMember.DeclaringType.Scope);

            // A simple name replacement keeps the source type, taken through
            // UpdatedSourceTypeReference. Any other replacement uses the configured target
            // declaring type.
            var declaringTypeSpec = replacement.IsSimpleNameReplacement() ? replacement.UpdatedSourceTypeReference(updateContext.Configuration) : replacement.Target.DeclaringType;
            var targetTypeReference = declaringTypeSpec.AsTypeReference(originalMember.Module, resolutionScope);
            var targetType = ResolveTypeDefinition(targetTypeReference);
            // An unresolved target has already cancelled the update; null tells the caller to stop.
            if (targetType == null)
                return null;
            // A generic declaring type on the original is instantiated again on the target with
            // the same type arguments. Example: a member of Source<int> maps to Target<int>.
            if (originalMember.DeclaringType.IsGenericInstance)
            {
                var genericInstanceTypeReference = (GenericInstanceType)originalMember.DeclaringType;

                return targetType.MakeGenericInstanceType(genericInstanceTypeReference.GenericArguments.ToArray());
            }
            else
                return targetType;
        }

        /// <summary>
        /// Returns a resolved definition, or null after logging an error. On failure it also sets
        /// Cancel on the shared update context, so one missing type flags the whole update.
        /// </summary>
        private TypeDefinition ResolveTypeDefinition(TypeReference typeReference)
        {
            var resolvedType = typeReference.Resolve();
            if (resolvedType == null)
            {
                updateContext.Listener.Log(LogLevel.Error, "Failed to resolve type '{0}'", typeReference.FullName);
                updateContext.Cancel = true;
                return null;
            }

            return resolvedType;
        }

        /// <summary>
        /// Resolves the replacement method in the given target type that can be associated with the configured replacement.
        /// </summary>
        /// <param name="replacement">The configuration for the updated member reference.</param>
        /// <param name="targetType">The resolved type that needs to contain the replacement method.</param>
        /// <param name="originalMethod">The implementation details of the method which is being replaced.</param>
        /// <returns>A <see cref="MethodReference"/> to the resolved method if successful; <c>null</c> otherwise.</returns>
        private MethodReference ResolveReplacement(MemberReferenceReplacementConfig replacement, TypeReference targetType, MethodReference originalMethod)
        {
            // Properties are checked first, then events, then methods. Properties and events use
            // SingleOrDefault, so more than one match throws.
            var resolvedTargetType = targetType.Resolve();
            if (resolvedTargetType == null)
                return null;

            var property = resolvedTargetType.Properties.SingleOrDefault(p => replacement.Target.Matches(p.AsReferenceSpec()));
            if (property != null)
            {
                // A getter has the same return type as the property, a setter should have void
                return originalMethod.ReturnType != TypeSystem.Void ? property.GetMethod : property.SetMethod;
            }

            var @event = resolvedTargetType.Events.SingleOrDefault(p => replacement.Target.Matches(p.AsReferenceSpec()));
            if (@event != null)
            {
                // An add accessor maps to the event's add method; any other accessor maps to the
                // remove method.
                return originalMethod.IsEventAddMethod() ? @event.AddMethod : @event.RemoveMethod;
            }

            // Could be a method or a delegate.
            var methodName = replacement.Target.MemberName;
            // The original return type is only a placeholder; SetReturnType replaces it in both
            // paths.
            var reference = new MethodReference(methodName, originalMethod.ReturnType, targetType);

            if (replacement.Target.HasGenericArguments)
            {
                // The generic path returns a reference that has not been imported;
                // ApplyReplacement imports it later.
                return ResolveGenericMethod(replacement, reference, originalMethod);
            }

            // In the non-generic path, parameters are added before the return type is set, and the
            // finished reference is imported into the main module.
            AddParametersToReference(reference, originalMethod, replacement, targetType);
            SetReturnType(reference, replacement, targetType, originalMethod);

            return updateContext.Assembly.MainModule.ImportReference(reference);
        }

        // Looks up the configured updated type for the given type reference - that is, an API that has previously been 
        // replaced itself by a type replacement.
        private TypeReference ResolvePossibleMappedType(TypeReference typeReference, TypeReference scope)
        {
            // The element type is matched so that an array of a mapped type is also found; being
            // an array is restored through MakeArray. With no mapping, the input is returned
            // unchanged.
            var typeReferenceSpec = typeReference.GetElementType().AsReferenceSpec();
            var typeReplacement = updateContext.Configuration.TypesToReplace.FirstOrDefault(c => c.Source.Matches(typeReferenceSpec));
            if (typeReplacement == null)
                return typeReference;

            var updateTypeSpec = typeReplacement.Target;
            if (typeReference.IsArray)
                updateTypeSpec = updateTypeSpec.MakeArray();

            return TypeReferenceFor(updateTypeSpec, scope);
        }

        private MethodReference ResolveGenericMethod(MemberReferenceReplacementConfig update, MethodReference replacement, MethodReference originalMethod)
        {
            // Debug.Assert is checked only in debug builds.
            Debug.Assert(originalMethod.IsGenericInstance);

            // When respecifying method signature like this, declare generic parameters first. (They are being used when adding
            // the rest of the parameters).
            AddGenericParametersTo(replacement, update.Target.GenericArguments);
            // Generic parameters must already exist here, because a generic return type resolves
            // to one of them by position.
            SetReturnType(replacement, update, replacement.DeclaringType, originalMethod);

            // The following call depends on generic parameters being declared
            AddParametersToReference(replacement, originalMethod, update, replacement.DeclaringType);

            return replacement;
        }

        // In this call we achieve two things:
        // 1. Resolve the return type given a type mapping. 
        // 2. Set the correct modifiers to it (such as ELEMENT_TYPE_BYREF).
        private void SetReturnType(MethodReference method, MemberReferenceReplacementConfig update, TypeReference resolvedTargetType, IMethodSignature originalMethod)
        {
            method.ReturnType = ResolveTypeReferenceSpec(update.Target.ElementType, originalMethod.ReturnType, method, update, resolvedTargetType);
        }

        /// <summary>
        /// For a type that is not a generic parameter, a wildcard spec keeps the original type;
        /// otherwise the type is built from the spec. The result then goes through any configured
        /// type mapping. For a generic parameter, the replacement's own generic parameter is
        /// returned with the original modifiers, such as byref or array.
        /// </summary>
        private TypeReference ResolveTypeReferenceSpec(TypeReferenceSpec targetTypeSpec, TypeReference tbm, MethodReference replacement, MemberReferenceReplacementConfig update, TypeReference scope)
        {
            // GetElementType strips byref, pointer and array wrappers so the generic-parameter
            // check sees the core type.
            var elementType = tbm.GetElementType() ?? tbm;
            
            // When the reference is a generic type, we need to resolve it over the generic parameters of the owning type.
            if (!elementType.IsGenericParameter)
                return ResolvePossibleMappedType(targetTypeSpec.IsWildcard() ? tbm : TypeReferenceFor(targetTypeSpec, scope), scope);

            var owningTypeReplacement = update.Target;
            // Example: the target declares generic arguments ["T", "U"] and the spec names "U", so
            // position is 1 and the replacement's GenericParameters[1] is used. With a wildcard
            // spec, the original parameter's own position is used instead.
            var position = targetTypeSpec.IsWildcard()
                ? ((GenericParameter) elementType).Position
                : owningTypeReplacement.GenericArguments.IndexOf(targetTypeSpec.EntityName);

            var parameter = replacement.GenericParameters[position];
            return parameter.WithSameTypeModifiersAs(tbm);
        }

        /// <summary>
        /// A generic parameter maps by position to the replacement method's generic parameters. Any
        /// other type is resolved to its definition, which sets Cancel on failure, and then run
        /// through type mapping.
        /// </summary>
        private TypeReference ResolveCecilTypeReference(TypeReference tbm, MethodReference replacement, TypeReference scope)
        {
            var elementType = tbm.GetElementType() ?? tbm;

            // When the reference is a generic type, we need to resolve it over the generic parameters of the owning type.
            GenericParameter genericParameter;
            if ((genericParameter = elementType as GenericParameter) != null)
            {
                return replacement.GenericParameters[genericParameter.Position];
            }

            return ResolvePossibleMappedType(ResolveTypeDefinition(tbm), scope);
        }

        /// <summary>
        /// Parameters are created in the order given and owned by the reference, so their positions
        /// match the configured generic argument list.
        /// </summary>
        private static void AddGenericParametersTo(MethodReference reference, IEnumerable<string> genericParameters)
        {
            var definitions = genericParameters.Select(name => new GenericParameter(name, reference));
            foreach (var gp in definitions)
                reference.GenericParameters.Add(gp);
        }

        /// <summary>
        /// When the configuration keeps the original parameter list, the original types are copied
        /// with mapping applied. Otherwise the configured parameter types are paired by index with
        /// the original parameters.
        /// </summary>
        private void AddParametersToReference(MethodReference reference, MethodReference originalMethod, MemberReferenceReplacementConfig replacement, TypeReference targetType)
        {
            if (replacement.Target.HasSameParameterListAsOriginal())
            {
                CopyParameters(originalMethod, reference, targetType, replacement);
                return;
            }

            var archetypeParameters = replacement.Target.ParameterTypes.ToList();
            var originalParams = originalMethod.Parameters.ToList();

            // 1. Is this an instance method -> extension method change? The first parameter is of the same type as the 'this' of the original and our replacement takes 1 more param
            if (IsInstanceMethodBeingReplacedWithExtensionMethod(originalMethod, archetypeParameters, originalParams))
            {
                // Example: the original is an instance method Foo.M(int) and the configured
                // parameters are (Foo, int). The counts are 2 and 1 + 1, and the first type
                // matches Foo, so a Foo parameter is added for the receiver. After it is removed
                // from the list, [int] pairs with the original [int].
                reference.Parameters.Add(ParameterDefinitionFor(reference, archetypeParameters[0], targetType, originalMethod.DeclaringType));
                archetypeParameters.RemoveAt(0);
            }

            // 2. Is this an extension method -> instance method change? The first original parameter is the same type as the replacement target
            if (IsExtensionMethodBeingReplacedWithInstanceMethod(originalMethod, archetypeParameters, originalParams, targetType))
            {
                // Example: the original is a static Ext(Foo, int) and the configured parameters
                // are [int]. Dropping Foo leaves [int] aligned with [int].
                originalParams.RemoveAt(0);
            }

            for (var i = 0; i < archetypeParameters.Count; i++)
            {
                ParameterDefinition pdef = null;
                var originalParamType = originalParams[i].ParameterType;

                if (originalParamType.IsGenericParameter)
                {
                    var gop = (GenericParameter)originalParamType;
                    // A method generic parameter maps to the reference's own generic parameter at
                    // the same position. These exist only if they were declared first, as
                    // ResolveGenericMethod does.
                    if (gop.Type == GenericParameterType.Method)
                    {
                        pdef = new ParameterDefinition(reference.GenericParameters[gop.Position]);
                    }
                    else
                    {
                        // Type generics have 1:1 mapping.
                        var declaringType = reference.DeclaringType.GetElementType();
                        pdef = new ParameterDefinition(declaringType.GenericParameters[gop.Position]);
                    }
                }
                else
                {
                    // A non-generic parameter type comes from the configured spec. A wildcard spec
                    // keeps the original type.
                    pdef = ParameterDefinitionFor(reference, archetypeParameters[i], targetType, originalParamType);
                }

                reference.Parameters.Add(pdef);
            }
        }

        /// <summary>
        /// Returns true if the given reference is a reference to an instance method that is being replaced with a
        /// extension method that has the same type as the original owning type as its first parameter.
        /// </summary>
        /// <param name="originalMethod">The reference to the original method.</param>
        /// <param name="paramTypes">The types of the parameters of the replacement.</param>
        /// <param name="originalParams">The parameters of the original method.</param>
        private static bool IsInstanceMethodBeingReplacedWithExtensionMethod(MethodReference originalMethod, List<TypeReferenceSpec> paramTypes, List<ParameterDefinition> originalParams)
        {
            // All three must hold: the original has a receiver, the replacement has exactly one
            // more parameter, and its first parameter matches the original declaring type.
            return originalMethod.HasThis && paramTypes.Count == originalParams.Count + 1 && paramTypes[0].Matches(originalMethod.DeclaringType.AsReferenceSpec());
        }

        /// <summary>
        /// Indicates where an extension method is being replaced with an instance method.
        /// </summary>
        /// <param name="originalMethod">The reference to the original method.</param>
        /// <param name="paramTypes">The types of the parameters of the replacement.</param>
        /// <param name="originalParams">The parameters of the original method.</param>
        /// <param name="targetType">The type that is being replaced.</param>
        /// <returns><c>true</c> if the original is an extension method being replaced with an instance method.</returns>
        private static bool IsExtensionMethodBeingReplacedWithInstanceMethod(MethodReference originalMethod, List<TypeReferenceSpec> paramTypes, List<ParameterDefinition> originalParams, TypeReference targetType)
        {
            // The first original parameter is compared with the target type by full name only.
            return !originalMethod.HasThis &&
                paramTypes.Count + 1 == originalParams.Count &&
                originalMethod.Parameters[0].ParameterType.FullName == targetType.FullName;
        }

        private void CopyParameters(MethodReference from, MethodReference to, TypeReference targetType, MemberReferenceReplacementConfig update)
        {
            foreach (var param in from.Parameters)
            {
                // Each parameter type is mapped, and then its byref or array modifiers are copied
                // from the original parameter type.
                var newTypeRef = ResolveCecilTypeReference(param.ParameterType, to, targetType).WithSameTypeModifiersAs(param.ParameterType);
                to.Parameters.Add(new ParameterDefinition(newTypeRef));
            }
        }

        private ParameterDefinition ParameterDefinitionFor(MethodReference methodOwner, TypeReferenceSpec typeSpec, TypeReference resolutionScope, TypeReference originalParamType)
        {
            // A wildcard spec keeps the original parameter type; otherwise the type is built from
            // the spec in the given scope.
            var type = typeSpec.IsWildcard() ? originalParamType : TypeReferenceFor(typeSpec, resolutionScope);

            // If this is a generic instance, we need to "adjust" it to the owning scope's generic parameter
            if (!originalParamType.IsGenericInstance)
                return new ParameterDefinition(type);

            var origGenericInst = (GenericInstanceType)originalParamType;
            // Example: an original parameter List<T>, where T is method generic parameter 0,
            // becomes a generic instance over the chosen type with argument
            // methodOwner.GenericParameters[0]. Concrete arguments and type-level generic
            // parameters are kept as they are.
            var resultInstance = new GenericInstanceType(type);
            foreach (var origGenArg in origGenericInst.GenericArguments.ToArray())
            {
                var resultGenArg = origGenArg;
                // If the generic argument is a generic parameter, we need to adjust it to the owning method's generic parameter
                if (origGenArg is GenericParameter genArg)
                {
                    if (origGenArg.MetadataType == MetadataType.MVar)
                    {
                        resultGenArg = methodOwner.GenericParameters[genArg.Position];
                    }
                }
                resultInstance.GenericArguments.Add(resultGenArg);
            }

            return new ParameterDefinition(resultInstance);
        }

        private TypeReference TypeReferenceFor(TypeReferenceSpec typeSpec, TypeReference resolutionScope)
        {
            IMetadataScope scope;
            // When the spec names a defining assembly, the scope is this module's assembly
            // reference with that name, or null if there is none. Otherwise the scope of
            // resolutionScope is used.
            if (!string.IsNullOrWhiteSpace(typeSpec.DefiningAssembly))
            {
                // Attempt to resolve the assembly from our referenced assemblies.
                var assemblyReference = resolutionScope.Module.AssemblyReferences.FirstOrDefault(ar => ar.Name == typeSpec.DefiningAssembly);
                scope = assemblyReference;
            }
            else
                scope = resolutionScope.Scope;

            // Resolution goes through ResolveTypeDefinition, so a failure is logged and sets
            // Cancel. The array wrapper is added back only after resolution.
            var typeReference = ResolveTypeDefinition(typeSpec.AsTypeReference(updateContext.Assembly.MainModule, scope));

            return typeSpec.IsArray ? typeReference.MakeArrayType() : typeReference;
        }
    }
}
